using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Where the game's downloadable assets come from (dlUrl, ending with "/") and where downloaded
/// ones are kept (localPath).
/// </summary>
public class AssetsDownloader
{
	public static string dlUrl = (Environment.GetEnvironmentVariable("ASSETS_DL_URL") ?? APIPath.API_MAIN_DOMAIN + "assets").TrimEnd('/') + "/";

	public static string localPath = Path.Combine(Application.persistentDataPath, "assets");
}
