using UnityEngine;

public static class CommonMethod
{
	/// <summary>
	/// Shows a popup page: a copy of the prefab, returned. keepOthers is kept by the page stack of
	/// the full game; here every page stays until it closes.
	/// </summary>
	public static GameObject ShowPopUpPage(GameObject prefab, bool keepOthers)
	{
		return Object.Instantiate(prefab);
	}
}
