using System.IO;
using UnityEngine;

/// <summary>
/// An image loaded from a downloaded asset file under AssetsDownloader.localPath.
/// </summary>
public class ImageFromFile : MonoBehaviour
{
	/// <summary>
	/// The asset's path, e.g. "/currency/coin.png".
	/// </summary>
	public string filePath;
	/// <summary>
	/// The image's bytes once loaded; null while the file is not there.
	/// </summary>
	public byte[] imageData;

	public void LoadTex()
	{
		string local = Path.Combine(AssetsDownloader.localPath, filePath.TrimStart('/'));
		imageData = File.Exists(local) ? File.ReadAllBytes(local) : null;
	}
}
