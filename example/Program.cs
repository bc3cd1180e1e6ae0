using System;
using System.IO;
using GALDAVIA.Sdk.Unity;
using GALDAVIA.Sdk.Unity.Auth;
using Servers;
using SimpleJSON;
using UnityEngine;

/// <summary>
/// The start: the host's part of a run. Starts the server stand-ins on loopback, points the settings
/// at them, builds the scene objects the game expects, runs the splash, logs in through the publisher
/// SDK and buys one item through PayKit.PayForIt as the shop would, printing what came back.
/// </summary>
public static class Program
{
	public static int Main()
	{
		PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "game-example-playerprefs.json");
		GameServer.Start();
		PortalServer.Start();
		APIPath.API_MAIN_DOMAIN = "http://127.0.0.1:" + GameServer.Port + "/";

		new GameObject("NavBar").AddComponent<NavBar>();
		var splash = new GameObject("Splash");
		var logo1 = new GameObject("symenia");
		var logo2 = new GameObject("sylator");
		var delay = splash.AddComponent<DelayToNextScene>();
		delay.symenia = logo1;
		delay.sylator = logo2;
		EngineHost.RunUntil(() => Application.loadedLevelName == delay.next, 30);
		Console.WriteLine("splash done, scene: " + Application.loadedLevelName);

		bool initialized = false;
		GALDAVIASDK.Initialize(() => initialized = true);
		EngineHost.RunUntil(() => initialized, 30);
		LoginResult login = null;
		GALDAVIASDK.AuthClient.Login(r => login = r);
		EngineHost.RunUntil(() => login != null, 30);
		Console.WriteLine("login: " + (login.Exception == null ? "token " + login.Token : login.Exception.Message));

		string outcome = null;
		var item = new PayGems { id = 1, name = "100 Gems", price = 499, gems = 100, isPayCash = false };
		PayKit.PayForIt(item, (JSONNode reply) => outcome = "success: " + reply.ToString(), () => outcome = "fail");
		EngineHost.RunUntil(() => outcome != null, 30);
		Console.WriteLine("purchase " + (outcome ?? "timed out"));
		foreach (var popup in Utility.OpenPopups)
			Console.WriteLine("popup: " + popup.title + " / " + popup.message);
		return outcome != null && outcome.StartsWith("success") ? 0 : 1;
	}
}
