using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Servers;
using SimpleJSON;
using UnityEngine;
using Xunit;

/// <summary>
/// Base of the tests of the kits that PayKit.Instance does not name (it is the DrariVo kit in this
/// build): a test kit derives from its kit only to start the kit's own LetsGo (IBuy). The checks
/// every kit's non-cash purchase, Restore, CollectTransaction and getSdkMessage share are here.
/// </summary>
public abstract class KitTest : HostTest
{
	public interface IBuy { void Buy(Payable item, Action<JSONNode> ok, Action fail); }

	protected readonly NavBar navBar;
	protected readonly List<JSONNode> successes = new List<JSONNode>();
	protected int fails;

	protected KitTest()
	{
		navBar = new GameObject("NavBar").AddComponent<NavBar>();
	}

	/// <summary>Starts the kit's purchase; successes and fails record its answers.</summary>
	protected void Buy(PayKit kit, Payable item)
	{
		((IBuy)kit).Buy(item, successes.Add, () => fails++);
	}

	protected static PayGems CashGem()
	{
		return new PayGems { id = 1, name = "100 Gems", desc = "gems", price = 499, usd = 4.99, gems = 100, productId = "gem_100", isPayCash = true };
	}

	protected static Transaction Tx(string id)
	{
		return GameServer.Instance.Transactions[id];
	}

	protected static List<MessagePopup> Popups(MessagePopup.Kind kind)
	{
		return Utility.OpenPopups.Where(p => p.kind == kind).ToList();
	}

	/// <summary>A non-cash item ends as in PayKit: the server's transaction, success and its alert, no saved keys.</summary>
	protected void AssertNonCashItemEndsAsInPayKit(PayKit kit)
	{
		Buy(kit, new PayPack { id = 1, isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1 && !navBar.IsBlocked);

		Assert.Equal(0, fails);
		Assert.Equal("package", Tx(successes[0]["transaction_id"].Value).Kind);
		Assert.Contains(Popups(MessagePopup.Kind.Alert), p => p.message == Localization.Get("purchaseSuccess"));
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
	}

	/// <summary>The keys a cash purchase saves for Restore.</summary>
	protected static void SaveKeys(string tx, int productType)
	{
		PlayerPrefs.SetString("transaction_id", tx);
		PlayerPrefs.SetInt("product_type", productType);
		PlayerPrefs.SetInt("product_setting_id", 1);
	}

	/// <summary>Restore with the saved keys of paid tx: the item rebuilt, tx collected with its rewards shown, then the keys cleared.</summary>
	protected static void AssertRestoreCollects(PayKit kit, string tx, Type itemType)
	{
		bool called = false, finished = false;
		kit.Restore(() => called = true, () => finished = true);

		Assert.IsType(itemType, kit.restoreItem);
		Assert.True(PlayerPrefs.HasKey("transaction_id"));
		TestHost.RunUntil(() => finished);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.False(called);
		Assert.Equal(TransactionState.Collected, Tx(tx).State);
		Assert.Single(Popups(MessagePopup.Kind.RewardList));
	}

	/// <summary>Restore without a saved transaction calls back at once and clears the keys.</summary>
	protected static void AssertRestoreWithoutKeysCallsBack(PayKit kit)
	{
		PlayerPrefs.SetInt("product_type", 1);
		bool called = false;
		kit.Restore(() => called = true, () => { });

		Assert.True(called);
		Assert.Null(kit.restoreItem);
		Assert.False(PlayerPrefs.HasKey("product_type"));
	}

	/// <summary>
	/// CollectTransaction of a paid or unpaid tx to its end: the blocker and loading indicator end
	/// released; only a paid one is collected, with its rewards shown.
	/// </summary>
	protected void AssertCollectTransaction(PayKit kit, bool paid)
	{
		string tx = paid ? TestHost.CreatePaidTransaction(APIPath.PurchasePackage, 1) : TestHost.CreateTransaction(APIPath.PurchasePackage, 1);
		navBar.EnableBlocker();
		bool finished = false;
		kit.StartCoroutine(Run(kit.CollectTransaction(tx), () => finished = true));
		TestHost.RunUntil(() => finished && !navBar.IsBlocked);

		Assert.False(Utility.IsLoadingIndicatorShown);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid ? new[] { 300 } : new int[0], Popups(MessagePopup.Kind.RewardList).SelectMany(p => p.rewards).Select(r => r.Value));
	}

	static IEnumerator Run(IEnumerator inner, Action done)
	{
		yield return inner;
		done();
	}

	/// <summary>
	/// getSdkMessage, sent by name as the native side does, while a purchase is current: RCODE
	/// "0000" collects the COID transaction, reports it and runs success; another code runs fail.
	/// Either way the saved keys are cleared and the blocker released.
	/// </summary>
	protected void AssertSdkMessageSettles(PayKit kit, string rcode)
	{
		Buy(kit, new PayGems { id = 2, name = "220 Gems", isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1);
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 1);
		PlayerPrefs.SetString("transaction_id", tx);
		navBar.EnableBlocker();
		int reported = UserActivityStream.Instance.purchases.Count;

		AndroidDevice.UnitySendMessage(kit.gameObject.name, "getSdkMessage", "{\"RCODE\":\"" + rcode + "\",\"COID\":\"" + tx + "\"}");
		bool ok = rcode == "0000";
		TestHost.RunUntil(() => (ok ? successes.Count == 2 : fails == 1) && !navBar.IsBlocked);

		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.Equal(ok ? TransactionState.Collected : TransactionState.Paid, Tx(tx).State);
		Assert.Equal(ok ? new[] { "completed" } : new string[0], UserActivityStream.Instance.purchases.Skip(reported).Select(p => p.status));
	}
}
