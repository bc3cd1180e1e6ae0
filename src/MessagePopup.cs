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
	public string buttonText;
	public NGUIText.Alignment alignment;
	public RewardData[] rewards;
	public bool showTitle;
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

/// <summary>
/// The loading indicator; fullScreen covers the whole screen, otherwise half of it.
/// </summary>
public class LoadingIndicator : MonoBehaviour
{
	public bool fullScreen;
	public float delay;
}
