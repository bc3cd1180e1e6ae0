using System;
using System.Collections.Generic;
using System.Linq;
using DALBELIO.Sdk.Unity;
using Device.Dalbelio;
using Servers;
using SimpleJSON;
using UnityEngine;
using Xunit;

/// <summary>H365Paykit and H365ENPaykit paying through H365SDK against its stand-ins.</summary>
public class H365KitTests : HostTest
{
	// PayKit.Instance names the DrariVo kit in this build, so each test starts the kit's own LetsGo.
	public interface IBuy { void Buy(Payable item, Action<JSONNode> ok, Action fail); }
	class H365Kit : H365Paykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class H365ENKit : H365ENPaykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }

	static PortalServer Portal { get { return PortalServer.Instance; } }
	readonly NavBar navBar;
	readonly List<JSONNode> successes = new List<JSONNode>();
	int fails;

	public H365KitTests()
	{
		H365UnitySDK.Reset();
		navBar = new GameObject("NavBar").AddComponent<NavBar>();
	}

	static PayKit Kit(string name)
	{
		if (name == "H365") return H365Paykit.Instance = new GameObject("PayKit").AddComponent<H365Kit>();
		return H365ENPaykit.Instance = new GameObject("PayKit").AddComponent<H365ENKit>();
	}

	void Buy(PayKit kit, Payable item)
	{
		((IBuy)kit).Buy(item, r => successes.Add(r), () => fails++);
	}

	static void Login()
	{
		bool done = false;
		H365SDK.AuthClient.Login(r => done = r.Exception == null);
		TestHost.RunUntil(() => done);
	}

	static PayGems CashGem()
	{
		return new PayGems { id = 1, name = "100 Gems", desc = "gems", price = 499, usd = 4.99, gems = 100, isPayCash = true };
	}

	static Transaction Tx(string id)
	{
		return GameServer.Instance.Transactions[id];
	}

	static List<MessagePopup> Popups(MessagePopup.Kind kind)
	{
		return Utility.OpenPopups.Where(p => p.kind == kind).ToList();
	}

	[Theory]
	[InlineData("H365", false, 499.0)]
	[InlineData("H365", true, 499.0)]
	[InlineData("H365EN", false, 4.99)]
	[InlineData("H365EN", true, 4.99)]
	public void CashPurchase_AfterLogin_PaymentWithTransactionIdThenClaim(string name, bool paid, double amount)
	{
		Login();
		PayKit kit = Kit(name);
		if (paid) H365UnitySDK.PaymentPageOpened += id => Portal.SetPaid(id);
		Buy(kit, CashGem());
		TestHost.RunUntil(() => fails > 0 && !navBar.IsBlocked && (!paid || successes.Count == 1));

		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal((1, 1), (PlayerPrefs.GetInt("product_type"), PlayerPrefs.GetInt("product_setting_id")));
		PortalPayment payment = Portal.Payments.Single();
		Assert.Equal((tx, TestHost.GameDomain + "api/iap_dalbelio/dalbelio_purchase", "100 Gems"), (payment.OrderId, payment.CallbackUrl, payment.ItemName));
		Assert.Equal(amount, payment.Amount, 4);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid, Popups(MessagePopup.Kind.RewardList).Any());
		if (paid) Assert.Equal(tx, successes.Single()["transactionIdList"][0].Value);
	}

	[Theory]
	[InlineData("H365", "gem", typeof(PayGems))]
	[InlineData("H365", "pack", typeof(PayPack))]
	[InlineData("H365", "subscribe", typeof(PaySubscribe))]
	[InlineData("H365", "period", typeof(PayPeriodPack))]
	[InlineData("H365EN", "subscribe", typeof(PaySubscribe))]
	public void RefusedPayment_KeysSaved_RestoreRebuildsItemAndCollects(string name, string kind, Type itemType)
	{
		PayKit kit = Kit(name);
		Payable item = kind == "gem" ? CashGem()
			: kind == "pack" ? new PayPack { id = 1, name = "Starter", price = 999, isPayCash = true }
			: kind == "subscribe" ? (Payable)new PaySubscribe { id = 1, name = "Month Card", price = 499, isPayCash = true }
			: new PayPeriodPack { id = 1, name = "Weekly", price = 299, isPayCash = true };
		Buy(kit, item);     // nobody signed in: the portal refuses the payment
		TestHost.RunUntil(() => Popups(MessagePopup.Kind.Alert).Any() && !navBar.IsBlocked);
		Assert.Equal(0, fails);
		Assert.Empty(Portal.Payments);

		string tx = PlayerPrefs.GetString("transaction_id");
		GameServer.Instance.SetPaid(tx);
		bool called = false, finished = false;
		kit.Restore(() => called = true, () => finished = true);

		Assert.IsType(itemType, kit.restoreItem);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		TestHost.RunUntil(() => finished);
		Assert.False(called);
		Assert.Equal(TransactionState.Collected, Tx(tx).State);
	}

	[Theory]
	[InlineData("H365")]
	[InlineData("H365EN")]
	public void Restore_NoKeys_CallsBackAtOnceAndClearsKeys(string name)
	{
		PayKit kit = Kit(name);
		PlayerPrefs.SetInt("product_type", 1);
		bool called = false;
		kit.Restore(() => called = true, () => { });

		Assert.True(called);
		Assert.Null(kit.restoreItem);
		Assert.False(PlayerPrefs.HasKey("product_type"));
	}

	[Theory]
	[InlineData("H365")]
	[InlineData("H365EN")]
	public void NonCashItem_EndsAsInPayKit(string name)
	{
		PayKit kit = Kit(name);
		Buy(kit, new PayPack { id = 1, isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1 && !navBar.IsBlocked);

		Assert.Equal(0, fails);
		Assert.Equal("package", Tx(successes[0]["transaction_id"].Value).Kind);
		Assert.Contains(Popups(MessagePopup.Kind.Alert), p => p.message == Localization.Get("purchaseSuccess"));
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.Empty(Portal.Payments);
	}

	[Theory]
	[InlineData("H365", true)]
	[InlineData("H365", false)]
	[InlineData("H365EN", true)]
	[InlineData("H365EN", false)]
	public void CollectTransaction_PaidShowsRewards_UnpaidNothing_ReleasesBlocker(string name, bool paid)
	{
		PayKit kit = Kit(name);
		string tx = paid ? TestHost.CreatePaidTransaction(APIPath.PurchasePackage, 1) : TestHost.CreateTransaction(APIPath.PurchasePackage, 1);
		navBar.EnableBlocker();
		bool finished = false;
		kit.StartCoroutine(Run(kit.CollectTransaction(tx), () => finished = true));
		TestHost.RunUntil(() => finished && !navBar.IsBlocked);

		Assert.False(Utility.IsLoadingIndicatorShown);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid ? new[] { 300 } : new int[0], Popups(MessagePopup.Kind.RewardList).SelectMany(p => p.rewards).Select(r => r.Value));
	}

	static System.Collections.IEnumerator Run(System.Collections.IEnumerator inner, Action done)
	{
		yield return inner;
		done();
	}

	[Theory]
	[InlineData("H365", "0000")]
	[InlineData("H365", "1001")]
	[InlineData("H365EN", "0000")]
	[InlineData("H365EN", "1001")]
	public void GetSdkMessage_SettlesTheCurrentPurchase(string name, string rcode)
	{
		PayKit kit = Kit(name);
		Buy(kit, new PayGems { id = 2, name = "220 Gems", isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1);
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 1);
		PlayerPrefs.SetString("transaction_id", tx);
		navBar.EnableBlocker();
		int reported = UserActivityStream.Instance.purchases.Count;

		AndroidDevice.UnitySendMessage("PayKit", "getSdkMessage", "{\"RCODE\":\"" + rcode + "\",\"COID\":\"" + tx + "\"}");
		bool ok = rcode == "0000";
		TestHost.RunUntil(() => (ok ? successes.Count == 2 : fails == 1) && !navBar.IsBlocked);

		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.Equal(ok ? TransactionState.Collected : TransactionState.Paid, Tx(tx).State);
		Assert.Equal(ok ? 1 : 0, UserActivityStream.Instance.purchases.Count - reported);
		if (ok) Assert.Equal(tx, successes[1]["COID"].Value);
	}
}
