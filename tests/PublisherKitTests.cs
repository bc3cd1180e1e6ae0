/*
 * Runs the JsGame, Kimoji and Nutaku purchase kits through cash purchases, cancellations, restores
 * and SDK messages. It checks what each kit sends its publisher SDK and how the purchase ends. Kit
 * builds the kit on a named GameObject; the JsGame and Nutaku kits are also stored in their static
 * Instance, while the Kimoji kit is not. Each cash purchase saves its transaction id in
 * PlayerPrefs before the test pays, cancels or closes the SDK's pending order. The JsGame and
 * Kimoji kits claim when focus returns, and the Nutaku kit claims when its payment view reports.
 */
using System;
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
public class PublisherKitTests : KitTest
{
	/// <summary>
	/// Each wrapper only starts the kit's LetsGo coroutine through IBuy and keeps the coroutine
	/// handle in co.
	/// </summary>
	class JsGameKit : JsGamePaykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class KimojiKit : KimojiPayKit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class NutakuKit : NutakuPatKit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }

	/// <summary>
	/// Clears the static state of both SDKs and of RestApiHelper that an earlier test may have
	/// left.
	/// </summary>
	public PublisherKitTests()
	{
		JsGameUnitySDK.Reset();
		KimojiSdk.Reset();
		RestApiHelper.Reset();
	}

	/// <summary>
	/// Any name other than JsGame or Kimoji gives the Nutaku kit.
	/// </summary>
	static PayKit Kit(string name)
	{
		switch (name)
		{
			case "JsGame": return JsGamePaykit.Instance = new GameObject("PayKit").AddComponent<JsGameKit>();
			case "Kimoji": return new GameObject("KimojiPayKit").AddComponent<KimojiKit>();
			default: return NutakuPatKit.Instance = new GameObject("Main Camera").AddComponent<NutakuKit>();
		}
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void JsGame_CashPurchase_ShowPayThenFocusClaim(bool paid)
	{
		// The order must carry the user id, the ServerId pref as text, the price 499 as 4.99, the
		// item name, the fixed description gems and the saved transaction id.
		MainGameController.RunningGame.playerInfo.UserID = "u7";
		PlayerPrefs.SetInt("ServerId", 3);
		PayKit kit = Kit("JsGame");
		Buy(kit, CashGem());
		TestHost.RunUntil(() => JsGameUnitySDK.Instance.Pending != null);

		JsGameUnitySDK.PayOrder order = JsGameUnitySDK.Instance.Pending;
		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal(new[] { "u7", "4.99", "3", "100 Gems", "gems", tx }, new[] { order.userId, order.amount, order.server, order.name, order.desc, order.orderId });
		Assert.True(navBar.IsBlocked);

		// Without PayPending the focus claim finds the transaction unpaid, so the purchase fails
		// and the transaction stays Created with no reward list.
		if (paid) JsGameUnitySDK.Instance.PayPending();
		EngineHost.Focus(true);
		TestHost.RunUntil(() => (paid ? Tx(tx).State == TransactionState.Collected : fails > 0) && !navBar.IsBlocked);
		TestHost.RunUntil(() => successes.Count == (paid ? 1 : 0));
		Assert.Equal(paid ? 0 : 1, fails);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid, Popups(MessagePopup.Kind.RewardList).Any());
	}

	[Fact]
	public void JsGame_PayPageFailure_EndsInFail()
	{
		PayKit kit = Kit("JsGame");
		Buy(kit, CashGem());
		TestHost.RunUntil(() => JsGameUnitySDK.Instance.Pending != null);

		// Cancelling ends the purchase synchronously and shows a toast that contains the SDK's
		// cancel code.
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
		// This SDK takes the price as is (499, not 4.99). Its extra field is a JSON string holding
		// the transaction id, the game key and the platform.
		Assert.Equal(("100 Gems", 499, TestHost.GameDomain + "api/" + APIPath.KimojiPurchase), (call.name, call.price, call.callbackUrl));
		JObject extra = JObject.Parse(call.extra);
		Assert.Equal(new[] { tx, "kimoji-game-key", "android" }, new[] { (string)extra["transactionId"], (string)extra["gameAPIKey"], (string)extra["platformCode"] });

		if (paid) KimojiSdk.instance.PayPending();
		EngineHost.Focus(true);
		TestHost.RunUntil(() => (paid ? successes.Count == 1 : fails > 0) && !navBar.IsBlocked);
		Assert.Equal(paid ? 0 : 1, fails);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		if (paid) Assert.Equal(tx, successes.Single()["transaction_id"].Value);
	}

	[Fact]
	public void Kimoji_PurchaseError_EndsInFail()
	{
		Buy(Kit("Kimoji"), CashGem());
		TestHost.RunUntil(() => KimojiSdk.instance.Pending != null);
		// A cancelled purchase fails once and releases the blocker without any success.
		KimojiSdk.instance.CancelPending();

		Assert.Equal(1, fails);
		Assert.False(navBar.IsBlocked);
		Assert.Empty(successes);
	}

	[Fact]
	public void Kimoji_SdkThrows_EndsInFail()
	{
		KimojiSdk.instance = null;      // the SDK is not set up: starting the purchase throws
		Buy(Kit("Kimoji"), CashGem());
		TestHost.RunUntil(() => fails == 1 && !navBar.IsBlocked);
	}

	[Fact]
	public void Kimoji_CollectRetryAnswer_AsksAgainAndCollects()
	{
		GameServer.Instance.RetryCollects = 1;
		AssertCollectTransaction(Kit("Kimoji"), true);
	}

	[Fact]
	public void JsGame_RestoreCollectFails_KeepsKeysForALaterRestore()
	{
		PayKit kit = Kit("JsGame");
		// Product type 6 with a transaction not yet paid. The first Restore must unblock and keep
		// the keys, and the second, after SetPaid, rebuilds a PayPeriodPack and collects.
		string tx = TestHost.CreateTransaction(APIPath.PurchasePeriodPackage, 1);     // not paid yet: the collect fails
		SaveKeys(tx, 6);
		navBar.EnableBlocker();
		kit.Restore(() => { }, () => { });
		TestHost.RunUntil(() => !navBar.IsBlocked);
		Assert.True(PlayerPrefs.HasKey("transaction_id"));

		GameServer.Instance.SetPaid(tx);
		AssertRestoreCollects(kit, tx, typeof(PayPeriodPack));
	}

	[Fact]
	public void JsGame_SdkSuccessCollectFails_KeepsKeys()
	{
		PayKit kit = Kit("JsGame");
		// A non-cash purchase comes first. The later SDK message calls its success callback again
		// even though the collect fails.
		Buy(kit, new PayGems { id = 2, name = "220 Gems", isPayCash = false });
		TestHost.RunUntil(() => successes.Count == 1);
		string tx = TestHost.CreateTransaction(APIPath.PurchaseGem, 1);     // not paid: the collect fails
		SaveKeys(tx, 1);

		AndroidDevice.UnitySendMessage(kit.gameObject.name, "getSdkMessage", "{\"RCODE\":\"0000\",\"COID\":\"" + tx + "\"}");
		TestHost.RunUntil(() => successes.Count == 2);
		Assert.True(PlayerPrefs.HasKey("transaction_id"));
	}

	[Theory]
	[InlineData(WebViewEventKind.Succeeded)]
	[InlineData(WebViewEventKind.Failed)]
	[InlineData(WebViewEventKind.Cancelled)]
	public void Nutaku_CashPurchase_PaymentViewResult(WebViewEventKind kind)
	{
		PayKit kit = Kit("Nutaku");
		// usd 9.99 is sent as unitPrice 9, and the icon path joins the download URL without its
		// leading slash. product_type is saved as 2 for a pack.
		PayPack pack = new PayPack { id = 1, name = "Starter", desc = "pack", price = 999, usd = 9.99, iconPath = "/icons/pack_1.png", isPayCash = true };
		Buy(kit, pack);
		TestHost.RunUntil(() => SdkPlugin.OpenPayment != null);

		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal(2, PlayerPrefs.GetInt("product_type"));
		Nutaku.Unity.Payment payment = SdkPlugin.OpenPayment;
		PaymentItem item = payment.paymentItems.Single();
		Assert.Equal(TestHost.GameDomain + "api/" + APIPath.NutakuPurchase, payment.callbackUrl);
		Assert.Equal((tx, "Starter", 9, AssetsDownloader.dlUrl + "icons/pack_1.png"), (item.itemId, item.itemName, item.unitPrice, item.imageUrl));

		// Only Succeeded pays. Failed and Cancelled close the view and end in fail, leaving the
		// transaction Created.
		if (kind == WebViewEventKind.Succeeded) SdkPlugin.PayPending();
		else SdkPlugin.ClosePending(kind);
		bool paid = kind == WebViewEventKind.Succeeded;
		TestHost.RunUntil(() => (paid ? successes.Count == 1 : fails > 0) && !navBar.IsBlocked);
		Assert.Equal(paid ? 0 : 1, fails);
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

		// The refused payment never opens a view, and the flow still undoes the blocker and the
		// loading indicator.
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
		AssertNonCashItemEndsAsInPayKit(Kit(name));
	}

	[Theory]
	[InlineData("JsGame")]
	[InlineData("Kimoji")]
	[InlineData("Nutaku")]
	public void Restore_SavedKeys_RebuildsItemAndCollects(string name)
	{
		PayKit kit = Kit(name);
		// All three kits must rebuild a PayPeriodPack from product type 6 and collect.
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchasePeriodPackage, 1);
		SaveKeys(tx, 6);
		AssertRestoreCollects(kit, tx, typeof(PayPeriodPack));
	}

	[Fact]
	public void Nutaku_RestoreWithoutKeys_CallsBackAtOnce()
	{
		AssertRestoreWithoutKeysCallsBack(Kit("Nutaku"));
	}

	[Theory]
	[InlineData("JsGame")]
	[InlineData("Kimoji")]
	[InlineData("Nutaku")]
	public void CollectTransaction_UnpaidShowsNothingAndReleasesBlocker(string name)
	{
		AssertCollectTransaction(Kit(name), false);
	}

	[Theory]
	[InlineData("JsGame", "0000")]
	[InlineData("Kimoji", "0000")]
	[InlineData("Nutaku", "0000")]
	[InlineData("Nutaku", "1001")]
	public void GetSdkMessage_SettlesTheCurrentPurchase(string name, string rcode)
	{
		AssertSdkMessageSettles(Kit(name), rcode);
	}
}
