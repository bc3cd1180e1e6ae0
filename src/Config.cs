using SimpleJSON;
using UnityEngine;

/// <summary>
/// Game configuration. CurrentUserData is the signed-in user's data, kept in PlayerPrefs.
/// </summary>
public static class Config
{
	/// <summary>
	/// The battle multipliers; 1 leaves a stat as it is.
	/// </summary>
	public static float towerHpMultiple = 1f;
	public static float pvpAtkMultiple = 1f;
	public static float pvpHpMultiple = 1f;
	public static float pvpRhpMultiple = 1f;

	private const string kCurrentUserData = "CurrentUserData";
	private static JSONNode currentUserData;

	public static JSONNode CurrentUserData
	{
		get
		{
			if (currentUserData == null)
			{
				currentUserData = JSON.Parse(PlayerPrefs.GetString(kCurrentUserData, string.Empty)) ?? new JSONClass();
			}
			return currentUserData;
		}
	}

	/// <summary>
	/// Saves CurrentUserData.
	/// </summary>
	public static void UpdateCurrentUserData()
	{
		PlayerPrefs.SetString(kCurrentUserData, CurrentUserData.ToString());
		PlayerPrefs.Save();
	}
}
