/*
 * Keeps finished purchases, in call order, in one lazily created shared instance and logs each one
 * as it is added.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's activity report; a finished purchase is recorded with its rewards.
/// </summary>
public class UserActivityStream
{
	public class PurchaseRecord
	{
		public int level;
		public string name;
		public string productId;
		public float price;
		public string status;
		public List<RewardData> rewards;
	}

	private static UserActivityStream _instance;
	public static UserActivityStream Instance
	{
		get
		{
			if (_instance == null)
				_instance = new UserActivityStream();
			return _instance;
		}
	}

	public readonly List<PurchaseRecord> purchases = new List<PurchaseRecord>();

	/// <summary>
	/// Name, product id, price and status are logged, while level and rewards are only stored. The
	/// rewards list is stored as passed, so later changes to it show in the record.
	/// </summary>
	public void PurchaseFinish(int level, string name, string productId, float price, string status, List<RewardData> rewards)
	{
		purchases.Add(new PurchaseRecord { level = level, name = name, productId = productId, price = price, status = status, rewards = rewards });
		Debug.LogFormat("PurchaseFinish: {0} {1} {2} {3}", name, productId, price, status);
	}
}
