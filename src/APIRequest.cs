using System;
using System.Collections;
using SimpleJSON;

/// <summary>
/// One call of the game API: a path under APIPath.API_MAIN_DOMAIN, a method and its fields.
/// </summary>
public class APIRequest
{
	public string path;
	public string method;
	public Hashtable paras;
	/// <summary>
	/// When set, a data-out-of-sync reply shows no alert.
	/// </summary>
	public bool dontShowDataOutOfSync;

	public APIRequest(string path, string method, Hashtable paras = null)
	{
		this.path = path;
		this.method = method;
		this.paras = paras ?? new Hashtable();
	}

	/// <summary>
	/// Sends the request; ok gets the reply, fail runs on any error (an out-of-sync reply included).
	/// </summary>
	public static void APICall(string path, string method, Hashtable paras, Action<JSONNode> ok, Action fail, bool forceSSL = false)
	{
		APIRequest request = new APIRequest(path, method, paras);
		APIRequester.Instance.SendAPIRequestWithResponse(request, ok, (www, error) => {
			if (fail != null)
				fail();
		}, null, APIRequester.DEFAULT_TIMEOUT, forceSSL);
	}
}
