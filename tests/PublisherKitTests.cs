using System;
using System.Collections.Generic;
using System.Linq;
using JsGame.Sdk.Unity;
using Newtonsoft.Json.Linq;
using Nutaku.Unity;
using SDKKimoji;
using Servers;
using SimpleJSON;
using UnityEngine;
using Xunit;

/// <summary>The JsGame, Kimoji and Nutaku kits against their publisher SDK stand-ins.</summary>
public class PublisherKitTests : HostTest
{
	// PayKit.Instance names the DrariVo kit in this build, so each test starts the kit's own LetsGo.
	public interface IBuy { void Buy(Payable item, Action<JSONNode> ok, Action fail); }
	class JsGameKit : JsGamePaykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class KimojiKit : KimojiPayKit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class NutakuKit : NutakuPatKit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }

	readonly NavBar navBar;
	readonly List<JSONNode> successes = new List<JSONNode>();
	int fails;

	public PublisherKitTests()
	{
		JsGameUnitySDK.Reset();
		KimojiSdk.Reset();
		RestApiHelper.Reset();
		navBar = new GameObject("NavBar").AddComponent<NavBar>();
	}

	static PayKit Kit(string name)
	{
		switch (name)
		{
			case "JsGame": return JsGamePaykit.Instance = new GameObject("PayKit").AddComponent<JsGameKit>();
			case "Kimoji": return new GameObject("KimojiPayKit").AddComponent<KimojiKit>();
			default: return NutakuPatKit.Instance = new GameObject("Main Camera").AddComponent<NutakuKit>();
		}
	}

	void Buy(PayKit kit, Payable item)
	{
		((IBuy)kit).Buy(item, r => successes.Add(r), () => fails++);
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
	[InlineData(false)]
	[InlineData(true)]
	public void JsGame_CashPurchase_ShowPayThenFocusClaim(bool paid)
	{
		MainGameController.RunningGame.playerInfo.UserID = "u7";
		PlayerPrefs.SetInt("ServerId", 3);
		PayKit kit = Kit("JsGame");
		Buy(kit, CashGem());
		TestHost.RunUntil(() => JsGameUnitySDK.Instance.Pending != null);

		JsGameUnitySDK.PayOrder order = JsGameUnitySDK.Instance.Pending;
		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal(new[] { "u7", "4.99", "3", "100 Gems", "gems", tx }, new[] { order.userId, order.amount, order.server, order.name, order.desc, order.orderId });
		Assert.True(navBar.IsBlocked);

		if (paid) JsGameUnitySDK.Instance.PayPending();
		EngineHost.Focus(true);
		TestHost.RunUntil(() => fails > 0 && !navBar.IsBlocked && (!paid || Tx(tx).State == TransactionState.Collected));
		TestHost.RunUntil(() => successes.Count == (paid ? 1 : 0));
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid, Popups(MessagePopup.Kind.RewardList).Any());
	}

	[Fact]
	public void JsGame_PayPageFailure_EndsInFail()
	{
		PayKit kit = Kit("JsGame");
		Buy(kit, CashGem());
		TestHost.RunUntil(() => JsGameUnitySDK.Instance.Pending != null);

		JsGameUnitySDK.Instance.CancelPending();
		Assert.Equal(1, fails);
		Assert.False(navBar.IsBlocked);
		Assert.False(Utility.IsLoadingIndicatorShown);
		Assert.Contains("code:" + JsGameUnitySDK.CodeCancelled, JsGameUnitySDK.Instance.Toasts.Single());
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void Kimoji_CashPurchase_PurchaseThenFocusClaim(bool paid)
	{
		PayKit kit = Kit("Kimoji");
		Buy(kit, CashGem());
		TestHost.RunUntil(() => KimojiSdk.instance.Pending != null);

		PurchaseCallBack call = KimojiSdk.instance.Pending;
		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal(("100 Gems", 499, TestHost.GameDomain + "api/" + APIPath.KimojiPurchase), (call.name, call.price, call.callbackUrl));
		JObject extra = JObject.Parse(call.extra);
		Assert.Equal(new[] { tx, "kimoji-game-key", "android" }, new[] { (string)extra["transactionId"], (string)extra["gameAPIKey"], (string)extra["platformCode"] });

		if (paid) KimojiSdk.instance.PayPending();
		EngineHost.Focus(true);
		TestHost.RunUntil(() => fails > 0 && !navBar.IsBlocked && (!paid || successes.Count == 1));
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		if (paid) Assert.Equal(tx, successes.Single()["transaction_id"].Value);
	}

	[Theory]
	[InlineData(0f, "")]            // a price Kimoji refuses: the error answers at once
	[InlineData(499f, "cancel")]    // the player closes the pay page
	public void Kimoji_PurchaseError_EndsInFail(float price, string how)
	{
		PayKit kit = Kit("Kimoji");
		PayGems item = CashGem();
		item.price = price;
		Buy(kit, item);
		TestHost.RunUntil(() => KimojiSdk.instance.Pending != null || fails > 0);
		if (how == "cancel") KimojiSdk.instance.CancelPending();

		Assert.Equal(1, fails);
		Assert.False(navBar.IsBlocked);
		Assert.Empty(successes);
	}

	[Theory]
	[InlineData(WebViewEventKind.Succeeded)]
	[InlineData(WebViewEventKind.Failed)]
	[InlineData(WebViewEventKind.Cancelled)]
	public void Nutaku_CashPurchase_PaymentViewResult(WebViewEventKind kind)
	{
		PayKit kit = Kit("Nutaku");
		PayPack pack = new PayPack { id = 1, name = "Starter", desc = "pack", price = 999, usd = 9.99, iconPath = "/icons/pack_1.png", isPayCash = true };
		Buy(kit, pack);
		TestHost.RunUntil(() => SdkPlugin.OpenPayment != null);

		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal(2, PlayerPrefs.GetInt("product_type"));
		Nutaku.Unity.Payment payment = SdkPlugin.OpenPayment;
		PaymentItem item = payment.paymentItems.Single();
		Assert.Equal(TestHost.GameDomain + "api/" + APIPath.NutakuPurchase, payment.callbackUrl);
		Assert.Equal((tx, "Starter", 9, AssetsDownloader.dlUrl + "icons/pack_1.png"), (item.itemId, item.itemName, item.unitPrice, item.imageUrl));

		if (kind == WebViewEventKind.Succeeded) SdkPlugin.PayPending();
		else SdkPlugin.ClosePending(kind);
		bool paid = kind == WebViewEventKind.Succeeded;
		TestHost.RunUntil(() => fails > 0 && !navBar.IsBlocked && (!paid || successes.Count == 1));
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid, Popups(MessagePopup.Kind.RewardList).Any());
	}

	[Fact]
	public void Nutaku_PaymentRefused_EndsInFail()
	{
		PayKit kit = Kit("Nutaku");
		PayGems item = CashGem();
		item.usd = 0.5;     // sent as unitPrice 0: the payment API answers 400
		Buy(kit, item);
		TestHost.RunUntil(() => fails > 0);

		Assert.Null(SdkPlugin.OpenPayment);
		Assert.False(navBar.IsBlocked);
		Assert.False(Utility.IsLoadingIndicatorShown);
	}

	[Theory]
	[InlineData("JsGame")]
	[InlineData("Kimoji")]
	[InlineData("Nutaku")]
	public void NonCashItem_EndsAsInPayKit(string name)
	{
		PayKit kit = Kit(name);
		Buy(kit, new PayPack { id = 1, isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1 && !navBar.IsBlocked);

		Assert.Equal(0, fails);
		Assert.Equal("package", Tx(successes[0]["transaction_id"].Value).Kind);
		Assert.Contains(Popups(MessagePopup.Kind.Alert), p => p.message == Localization.Get("purchaseSuccess"));
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
	}

	[Theory]
	[InlineData("JsGame", true)]
	[InlineData("Kimoji", true)]
	[InlineData("Nutaku", true)]
	[InlineData("Nutaku", false)]
	public void Restore_CollectsTheSavedTransaction(string name, bool saved)
	{
		PayKit kit = Kit(name);
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchasePeriodPackage, 1);
		if (saved)
		{
			PlayerPrefs.SetString("transaction_id", tx);
			PlayerPrefs.SetInt("product_type", 6);
			PlayerPrefs.SetInt("product_setting_id", 1);
		}
		bool called = false, finished = false;
		kit.Restore(() => called = true, () => finished = true);

		Assert.Equal(!saved, called);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		if (!saved) return;
		Assert.IsType<PayPeriodPack>(kit.restoreItem);
		TestHost.RunUntil(() => finished);
		Assert.Equal(TransactionState.Collected, Tx(tx).State);
		Assert.Equal(80, Popups(MessagePopup.Kind.RewardList).Single().rewards.Single().Value);
	}

	[Theory]
	[InlineData("JsGame")]
	[InlineData("Kimoji")]
	[InlineData("Nutaku")]
	public void CollectTransaction_UnpaidShowsNothingAndReleasesBlocker(string name)
	{
		PayKit kit = Kit(name);
		string tx = TestHost.CreateTransaction(APIPath.PurchaseGem, 1);
		navBar.EnableBlocker();
		bool finished = false;
		kit.StartCoroutine(Run(kit.CollectTransaction(tx, () => finished = true), () => finished = true));
		TestHost.RunUntil(() => finished && !navBar.IsBlocked);

		Assert.Empty(Utility.OpenPopups);
		Assert.False(Utility.IsLoadingIndicatorShown);
		Assert.Equal(TransactionState.Created, Tx(tx).State);
	}

	static System.Collections.IEnumerator Run(System.Collections.IEnumerator inner, Action done)
	{
		yield return inner;
		done();
	}

	[Theory]
	[InlineData("JsGame", "0000")]
	[InlineData("Kimoji", "0000")]
	[InlineData("Nutaku", "0000")]
	[InlineData("Nutaku", "1001")]
	public void GetSdkMessage_SettlesTheCurrentPurchase(string name, string rcode)
	{
		PayKit kit = Kit(name);
		Buy(kit, new PayGems { id = 2, isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1);
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 1);
		PlayerPrefs.SetString("transaction_id", tx);
		navBar.EnableBlocker();

		AndroidDevice.UnitySendMessage(kit.gameObject.name, "getSdkMessage", "{\"RCODE\":\"" + rcode + "\",\"COID\":\"" + tx + "\"}");
		bool ok = rcode == "0000";
		TestHost.RunUntil(() => (ok ? successes.Count == 2 : fails == 1) && !navBar.IsBlocked);

		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.Equal(ok ? TransactionState.Collected : TransactionState.Paid, Tx(tx).State);
		if (ok) Assert.Equal(rcode, successes[1]["RCODE"].Value);
	}
}
