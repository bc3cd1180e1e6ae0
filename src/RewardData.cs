global using RewardType = DragonNewGlobal.Miscs.RewardType;
using Newtonsoft.Json;
using SimpleJSON;

namespace DragonNewGlobal
{
	/// <summary>
	/// Shared game enums. RewardType is also reachable as plain RewardType.
	/// </summary>
	public static class Miscs
	{
		public enum RewardType
		{
			Gem = 1
		}
	}
}

/// <summary>
/// One reward: JSON {"type": RewardType, "value": amount}.
/// </summary>
public class RewardData
{
	[JsonProperty("type")]
	public RewardType RewardType;
	[JsonProperty("value")]
	public int Value;

	public RewardData()
	{
	}

	public RewardData(JSONNode node)
	{
		RewardType = (RewardType)node["type"].AsInt;
		Value = node["value"].AsInt;
	}
}
