using UnityEngine;

public static class CommonMethod
{
	/// <summary>
	/// Shows a popup page: an active copy of the prefab, returned. keepOthers is kept by the page
	/// stack of the full game; here every page stays until it closes.
	/// </summary>
	public static GameObject ShowPopUpPage(GameObject prefab, bool keepOthers)
	{
		if (prefab == null)
		{
			Debug.LogError("ShowPopUpPage: no prefab");
			return null;
		}
		GameObject page = Object.Instantiate(prefab);
		page.SetActive(true);
		return page;
	}
}
