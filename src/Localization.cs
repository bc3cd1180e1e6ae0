using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Game strings, read once from the "localization" resource (a JSON object of key to text).
/// </summary>
public static class Localization
{
	private static Dictionary<string, string> strings;

	/// <summary>
	/// A key with no string gives the key itself.
	/// </summary>
	public static string Get(string key)
	{
		if (strings == null)
			strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(Resources.Load<TextAsset>("localization").text);
		string text;
		return strings.TryGetValue(key, out text) ? text : key;
	}
}
