using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared fixture: the server stand-ins start once per process and the game's settings point at
/// them; before each test the engine (objects, coroutines, PlayerPrefs, scene) and the servers'
/// state are reset.
/// </summary>
public static class TestHost
{
	public static readonly string GameDomain = "http://127.0.0.1:" + GameServer.Port + "/";
	static readonly object gate = new object();
	static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
	static bool started;

	public static void Start()
	{
		lock (gate)
		{
			if (started) return;
			string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
			Directory.CreateDirectory(dir);
			PlayerPrefs.FilePath = Path.Combine(dir, "playerprefs.json");
			Application.persistentDataPath = Path.Combine(dir, "persistent");
			Environment.SetEnvironmentVariable("API_MAIN_DOMAIN", GameDomain);
			GameServer.Start();
			PortalServer.Start();
			CoinServer.Start();
			TorvatraServer.Start();
			started = true;
		}
	}

	/// <summary>Called before each test (HostTest does it).</summary>
	public static void Reset()
	{
		Start();
		EngineHost.Reset();
		GameServer.Instance.Reset();
		PortalServer.Instance.Reset();
		CoinServer.Instance.Reset();
		TorvatraServer.Instance.Reset();
		APIPath.API_MAIN_DOMAIN = GameDomain;
	}

	/// <summary>Runs frames until done() holds; fails the test after wallSeconds.</summary>
	public static void RunUntil(Func<bool> done, double wallSeconds = 10)
	{
		Assert.True(EngineHost.RunUntil(done, wallSeconds), "timed out waiting");
	}

	/// <summary>Creates a transaction on the game server for a mall item, as a purchase does.</summary>
	public static string CreateTransaction(string path, int id)
	{
		var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "id", id.ToString() } });
		string reply = http.PostAsync(GameDomain + path, form).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
		return (string)JObject.Parse(reply)["transaction_id"];
	}

	/// <summary>A created transaction, then paid (the test's own call).</summary>
	public static string CreatePaidTransaction(string path, int id)
	{
		string tx = CreateTransaction(path, id);
		GameServer.Instance.SetPaid(tx);
		return tx;
	}
}

/// <summary>Base of the engine tests: each test starts from a reset engine and servers.</summary>
public abstract class HostTest
{
	protected HostTest()
	{
		TestHost.Reset();
	}
}

/// <summary>
/// A loopback server that gives one canned JSON reply to every request (for replies the game
/// server stand-in never sends).
/// </summary>
public sealed class CannedServer : StandInServer
{
	public const int Port = 18089;
	static CannedServer instance;
	public string ReplyJson = "{}";
	public int Status = 200;

	CannedServer() : base(Port) { }

	public static CannedServer Start()
	{
		lock (typeof(CannedServer))
			return instance ?? (instance = new CannedServer());
	}

	protected override Reply Handle(Request request)
	{
		return new Reply { Status = Status, Body = ReplyJson, ContentType = "application/json" };
	}
}
