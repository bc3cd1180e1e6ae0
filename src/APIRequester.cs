using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using SimpleJSON;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Sends APIRequests to the game server over HTTP and answers on the frame loop.
/// A 2xx JSON reply goes to the response callback. A 409 reply means the player's data is out of
/// sync with the server: an alert shows unless the request's dontShowDataOutOfSync is set, and the
/// reply goes to the modify callback (to the error callback when there is none). Any other status,
/// no connection, a reply that is no JSON or the timeout goes to the error callback.
/// </summary>
public class APIRequester : MonoBehaviour
{
	public const float DEFAULT_TIMEOUT = 30f;
	public const int HTTP_DATA_OUT_OF_SYNC = 409;

	private static APIRequester _instance;
	public static APIRequester Instance
	{
		get
		{
			if (_instance == null)
			{
				GameObject go = new GameObject("APIRequester");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<APIRequester>();
			}
			return _instance;
		}
	}

	/// <param name="timeout">Seconds of real time to wait for the reply.</param>
	/// <param name="forceSSL">Asks for a secure connection; the scheme is APIPath.API_MAIN_DOMAIN's own (the
	/// loopback server speaks plain HTTP).</param>
	public void SendAPIRequestWithResponse(APIRequest request, Action<JSONNode> onResponse, Action<WWW, APIError> onError, Action<JSONNode> onModify = null, float timeout = DEFAULT_TIMEOUT, bool forceSSL = false)
	{
		StartCoroutine(Send(request, onResponse, onError, onModify, timeout));
	}

	private IEnumerator Send(APIRequest request, Action<JSONNode> onResponse, Action<WWW, APIError> onError, Action<JSONNode> onModify, float timeout)
	{
		string url = APIPath.API_MAIN_DOMAIN + request.path;
		WWW www;
		if (request.method == NetworkHandler.HTTP_METHOD_GET)
		{
			www = new WWW(url + QueryString(request.paras));
		}
		else
		{
			WWWForm form = new WWWForm();
			foreach (DictionaryEntry field in request.paras)
				form.AddField(field.Key.ToString(), field.Value == null ? string.Empty : field.Value.ToString());
			www = new WWW(url, form);
		}

		Stopwatch clock = Stopwatch.StartNew();
		while (!www.isDone)
		{
			if (clock.Elapsed.TotalSeconds > timeout)
			{
				Debug.LogWarning("API timeout: " + url);
				if (onError != null)
					onError(www, new APIError());
				www.Dispose();
				yield break;
			}
			yield return null;
		}

		int status = StatusCode(www);
		JSONNode reply = null;
		try
		{
			reply = JSON.Parse(www.text);
		}
		catch (Exception)
		{
		}

		if (status == HTTP_DATA_OUT_OF_SYNC)
		{
			if (!request.dontShowDataOutOfSync)
				Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("data_out_of_sync"));
			if (onModify != null)
				onModify(reply);
			else if (onError != null)
				onError(www, new APIError());
		}
		else if (status >= 200 && status < 300 && reply != null)
		{
			if (onResponse != null)
				onResponse(reply);
		}
		else
		{
			Debug.LogWarning("API error: " + url + " " + status + " " + www.error);
			if (onError != null)
				onError(www, new APIError());
		}
	}

	private static string QueryString(Hashtable paras)
	{
		StringBuilder query = new StringBuilder();
		foreach (DictionaryEntry field in paras)
		{
			query.Append(query.Length == 0 ? "?" : "&");
			query.Append(Uri.EscapeDataString(field.Key.ToString())).Append('=');
			query.Append(Uri.EscapeDataString(field.Value == null ? string.Empty : field.Value.ToString()));
		}
		return query.ToString();
	}

	/// <summary>
	/// The status from the reply's status line; 0 when no answer came.
	/// </summary>
	private static int StatusCode(WWW www)
	{
		string line;
		if (www.responseHeaders != null && www.responseHeaders.TryGetValue("STATUS", out line))
		{
			string[] parts = line.Split(' ');
			int code;
			if (parts.Length > 1 && int.TryParse(parts[1], out code))
				return code;
		}
		return 0;
	}
}
