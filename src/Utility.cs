using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The common popups and the loading indicator: scene objects that the player's buttons end.
/// </summary>
public static class Utility
{
	private static readonly List<MessagePopup> popups = new List<MessagePopup>();
	private static GameObject halfIndicator;
	private static GameObject fullIndicator;

	/// <summary>
	/// The popups on screen, oldest first.
	/// </summary>
	public static List<MessagePopup> OpenPopups
	{
		get
		{
			popups.RemoveAll(p => p == null);
			return new List<MessagePopup>(popups);
		}
	}

	public static bool IsLoadingIndicatorShown
	{
		get { return IsShown(halfIndicator) || IsShown(fullIndicator); }
	}

	/// <summary>
	/// Shows the loading indicator (full screen or half) at once; delay is not waited here.
	/// </summary>
	public static void showLoadingIndicator(bool fullScreen, float delay = 0f)
	{
		GameObject indicator = fullScreen ? fullIndicator : halfIndicator;
		if (indicator == null)
		{
			indicator = new GameObject(fullScreen ? "FullLoadingIndicator" : "HalfLoadingIndicator");
			if (fullScreen) fullIndicator = indicator; else halfIndicator = indicator;
		}
		indicator.SetActive(true);
	}

	public static void hideHalfLoadingIndicator()
	{
		if (halfIndicator != null)
			halfIndicator.SetActive(false);
	}

	/// <summary>
	/// An alert with one button; onClose runs when it closes. The button text, alignment and depth
	/// are how it looks.
	/// </summary>
	public static void ShowAlertMessageBox(string title, string msg, string btn = "", Action onClose = null, NGUIText.Alignment alignment = NGUIText.Alignment.Center, int depth = 0)
	{
		MessagePopup popup = Show("AlertMessageBox", MessagePopup.Kind.Alert, title, msg);
		popup.onCloseDelegate = onClose;
	}

	public static void ShowAlertWithCancel(string title, string msg, Action ok, Action cancel)
	{
		MessagePopup popup = Show("AlertWithCancel", MessagePopup.Kind.AlertWithCancel, title, msg);
		popup.onOk = ok;
		popup.onCancel = cancel;
	}

	public static void ShowConfirmDialog(string title, string msg, Action ok, Action cancel, bool showTitle)
	{
		MessagePopup popup = Show("ConfirmDialog", MessagePopup.Kind.Confirm, title, msg);
		popup.onOk = ok;
		popup.onCancel = cancel;
	}

	public static void ShowRewardListPopup(RewardData[] rewards, bool showTitle = true)
	{
		MessagePopup popup = Show("RewardListPopup", MessagePopup.Kind.RewardList, string.Empty, string.Empty);
		popup.rewards = rewards;
	}

	public static void ShowRewardListPopup(RewardData reward, bool showTitle = true)
	{
		ShowRewardListPopup(new RewardData[] { reward }, showTitle);
	}

	private static MessagePopup Show(string name, MessagePopup.Kind kind, string title, string msg)
	{
		MessagePopup popup = new GameObject(name).AddComponent<MessagePopup>();
		popup.kind = kind;
		popup.title = title;
		popup.message = msg;
		popups.Add(popup);
		return popup;
	}

	private static bool IsShown(GameObject indicator)
	{
		return indicator != null && indicator.activeSelf;
	}
}
