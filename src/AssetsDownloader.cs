using System.IO;
using UnityEngine;

/// <summary>
/// Where the game's downloadable assets come from (dlUrl, ending with "/", on the game server) and
/// where downloaded ones are kept (localPath).
/// </summary>
public class AssetsDownloader
{
	public static string dlUrl = APIPath.API_MAIN_DOMAIN + "assets/";

	public static string localPath = Path.Combine(Application.persistentDataPath, "assets");
}
