using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Base of the popup pages. OnClose ends the page at the end of the frame (its close), then
/// destroys it and raises onCloseDelegate, so whatever a button did before closing is seen first.
/// </summary>
public class PopupPageContainer : MonoBehaviour
{
	public Action onCloseDelegate;

	protected virtual void Start()
	{
	}

	public void OnClose()
	{
		StartCoroutine(Close());
	}

	private IEnumerator Close()
	{
		yield return new WaitForEndOfFrame();
		Destroy(gameObject);
		if (onCloseDelegate != null)
			onCloseDelegate();
	}
}
