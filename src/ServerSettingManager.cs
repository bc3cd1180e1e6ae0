/*
 * Reads the mall's gem items, packages, period packages and subscriptions from the JSON text of
 * the "mall_settings" resource and indexes each kind by id. The first read of Instance builds the
 * manager and loads it, and every later read returns that same object, so the dictionaries are
 * filled once per run.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class MallItemSetting
{
	public int id;
	public float price;
	public int gems;
	public string productId;
	public string adjustToken;
	public double adjustPrice;
	public int currencyType;
}

public class MallPackageSetting
{
	public int id;
	public string name;
	public float price;
	public string productId;
	public string adjustToken;
	public double adjustPrice;
	public string iconUrl;
	public int currencyType;
	/// <summary>
	/// Each entry is read from {"type", "value"} as RewardData declares, and the list stays empty
	/// when the JSON has no rewards key.
	/// </summary>
	public List<RewardData> rewards = new List<RewardData>();
}

/// <summary>
/// It has the same fields as a package; only its source array (periodPackages) and its own
/// dictionary tell it apart.
/// </summary>
public class MallPeriodPackageSetting : MallPackageSetting
{
}

public class MallSubscribeSetting
{
	public int id;
	public string name;
	public float price;
	public string productId;
	public string adjustToken;
	public double adjustPrice;
	public int currencyType;
	public List<RewardData> bonusReward = new List<RewardData>();
}

/// <summary>
/// The mall settings the server sends the game, read here from the "mall_settings" resource and
/// kept by id.
/// </summary>
public class ServerSettingManager
{
	private static ServerSettingManager _instance;
	public static ServerSettingManager Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new ServerSettingManager();
				_instance.Load();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Where payment callbacks go; empty means APIPath.API_MAIN_DOMAIN.
	/// </summary>
	public string paymentDomain = string.Empty;

	public Dictionary<int, MallItemSetting> dict_MallItemSetting = new Dictionary<int, MallItemSetting>();
	public Dictionary<int, MallPackageSetting> dict_MallPackageSetting = new Dictionary<int, MallPackageSetting>();
	public Dictionary<int, MallPeriodPackageSetting> dict_MallPeriodPackageSetting = new Dictionary<int, MallPeriodPackageSetting>();
	public Dictionary<int, MallSubscribeSetting> dict_MallSubscribeSetting = new Dictionary<int, MallSubscribeSetting>();

	/// <summary>
	/// This is the resource's top-level shape: a JSON object with the arrays items, packages,
	/// periodPackages and subscribes, where a missing array stays empty.
	/// </summary>
	private class MallSettings
	{
		public List<MallItemSetting> items = new List<MallItemSetting>();
		public List<MallPackageSetting> packages = new List<MallPackageSetting>();
		public List<MallPeriodPackageSetting> periodPackages = new List<MallPeriodPackageSetting>();
		public List<MallSubscribeSetting> subscribes = new List<MallSubscribeSetting>();
	}

	private void Load()
	{
		MallSettings settings = JsonConvert.DeserializeObject<MallSettings>(Resources.Load<TextAsset>("mall_settings").text);
		// These use indexer assignment, not Add, so a repeated id keeps the later entry; for
		// example, two items with id 3 leave the second one.
		foreach (var s in settings.items) dict_MallItemSetting[s.id] = s;
		foreach (var s in settings.packages) dict_MallPackageSetting[s.id] = s;
		foreach (var s in settings.periodPackages) dict_MallPeriodPackageSetting[s.id] = s;
		foreach (var s in settings.subscribes) dict_MallSubscribeSetting[s.id] = s;
	}
}
