using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// An image loaded from an asset file: the downloaded copy under AssetsDownloader.localPath when
/// there is one, otherwise from AssetsDownloader.dlUrl.
/// </summary>
public class ImageFromFile : MonoBehaviour
{
	/// <summary>
	/// The asset's path, e.g. "/currency/coin.png".
	/// </summary>
	public string filePath;
	/// <summary>
	/// The image's bytes once loaded; null until then or when it could not be loaded.
	/// </summary>
	public byte[] imageData;
	/// <summary>
	/// The file or URL the image was loaded from.
	/// </summary>
	public string source;

	public void LoadTex()
	{
		imageData = null;
		if (string.IsNullOrEmpty(filePath))
			return;
		string relative = filePath.TrimStart('/');
		string local = Path.Combine(AssetsDownloader.localPath, relative);
		if (File.Exists(local))
		{
			source = local;
			imageData = File.ReadAllBytes(local);
		}
		else
		{
			source = AssetsDownloader.dlUrl + relative;
			StartCoroutine(Download(source));
		}
	}

	private IEnumerator Download(string url)
	{
		WWW www = new WWW(url);
		yield return www;
		if (string.IsNullOrEmpty(www.error))
			imageData = www.bytes;
		else
			Debug.LogWarning("ImageFromFile: " + url + ": " + www.error);
	}
}
