using System;
using UnityEngine;

/// <summary>
/// The alert, confirm and reward list popups Utility shows. Its buttons: OnOk and OnCancel run the
/// matching callback and close the popup; closing also raises onCloseDelegate.
/// </summary>
public class MessagePopup : PopupPageContainer
{
	public enum Kind
	{
		Alert,
		AlertWithCancel,
		Confirm,
		RewardList
	}

	public Kind kind;
	public string title;
	public string message;
	public RewardData[] rewards;
	public Action onOk;
	public Action onCancel;

	public void OnOk()
	{
		if (onOk != null)
			onOk();
		OnClose();
	}

	public void OnCancel()
	{
		if (onCancel != null)
			onCancel();
		OnClose();
	}
}
