/*
 * Drives the BC8X and pay-center purchase kits through whole purchases, restores and collects. The
 * checks look at transactions on GameServer, coin balances on CoinServer, PlayerPrefs keys, opened
 * URLs and popups. Kit builds a kit on a named GameObject and stores it in that kit class's static
 * Instance. Buy starts the kit's LetsGo coroutine through the IBuy subclasses; Buy, the fails and
 * successes counters and navBar come from KitTest. TestHost.RunUntil and EngineHost frames pump
 * coroutines until the awaited state appears, and EngineHost.Focus(true) marks the app regaining
 * focus, which is when the BC8X kit claims.
 */
using System;
using System.Linq;
using Device.Dalbelio;
using EcchiGamer.Sdk.Unity;
using Servers;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>The BC8X and pay center kits, PayCenterHelper, and their SDK, coin and gateway stand-ins.</summary>
public class PayCenterTests : KitTest
{
	/// <summary>
	/// Each subclass adds only an IBuy.Buy that starts the kit's LetsGo coroutine for the item and
	/// both callbacks, and keeps the coroutine handle in the kit's co field.
	/// </summary>
	class BC8XKit : BC8XPaykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class PayCenterKit : PayCenterPatKit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }

	/// <summary>
	/// xUnit makes a new instance for every test, so this runs before each one. It clears static
	/// SDK and activity state from earlier tests and makes the player a non-guest, which the guest
	/// test overrides. It also routes the coin host to CoinServer's local port.
	/// </summary>
	public PayCenterTests()
	{
		EcchiGamerSDK.Reset();
		UnityPlayerActivity.Reset();
		LoginManager.instance.IsGuest = false;
		UnityWebRequest.HostMap["coins.example"] = "http://127.0.0.1:" + CoinServer.Port;
	}

	/// <summary>
	/// Any name but BC8X gives the pay-center kit. Tests that send getSdkMessage reach the kit
	/// through this GameObject's name.
	/// </summary>
	static PayKit Kit(string name)
	{
		if (name == "BC8X") return BC8XPaykit.Instance = new GameObject("8XPayKit").AddComponent<BC8XKit>();
		return PayCenterPatKit.Instance = new GameObject("Main Camera").AddComponent<PayCenterKit>();
	}

	/// <summary>
	/// Keeps all that the parameterless CashGem sets and replaces only price, which the pay-center
	/// kit checks to decide whether to ask for confirmation.
	/// </summary>
	static PayGems CashGem(float price)
	{
		PayGems item = CashGem();
		item.price = price;
		return item;
	}

	/// <summary>
	/// Gives the SDK a token and seeds CoinServer with this balance for it. The token is returned
	/// because the kit passes it on, for example as the token query of the payment page URL.
	/// </summary>
	static string SignIn(int coins)
	{
		EcchiGamerSDK.Token = "ecchi-token";
		CoinServer.Instance.SetCoins(EcchiGamerSDK.Token, coins);
		return EcchiGamerSDK.Token;
	}

	/// <summary>
	/// Finds the popup by its instantiated clone name. It is null before the BC8X kit shows it and
	/// after it is destroyed, so tests use it both to wait for the popup and to check that it never
	/// appeared.
	/// </summary>
	static PaymentGatewaySelection GatewayPopup()
	{
		GameObject page = GameObject.Find("PaymentGatewaySelection(Clone)");
		return page == null ? null : page.GetComponent<PaymentGatewaySelection>();
	}

	[Fact]
	public void BC8X_GatewayPopupClosedWithoutChoice_Fails()
	{
		// Closing the popup without a choice must fail once. The extra 40 frames give any late
		// coroutine time to create a transaction or call success before the checks run.
		Buy(Kit("BC8X"), CashGem());
		TestHost.RunUntil(() => GatewayPopup() != null);

		GatewayPopup().OnClose();
		TestHost.RunUntil(() => fails == 1);
		EngineHost.RunFrames(40);
		Assert.Empty(GameServer.Instance.Transactions);
		Assert.Empty(successes);
	}

	[Theory]
	[InlineData(PaymentGatewaySelection.paymentGateway.WeChat, false)]
	[InlineData(PaymentGatewaySelection.paymentGateway.AliPay, true)]
	public void BC8X_GatewayChosen_OpensResultUrlAndClaimsOnFocus(PaymentGatewaySelection.paymentGateway gateway, bool paid)
	{
		// An older paid but uncollected transaction comes first. Regaining focus collects it
		// whatever happens to the new payment, which is why one reward list shows when unpaid and
		// two when paid.
		string older = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 2);
		Buy(Kit("BC8X"), CashGem());
		TestHost.RunUntil(() => GatewayPopup() != null);
		// The clicked button decides the gateway recorded on the transaction and the purchase_type
		// in the opened URL, which is the enum cast to int.
		if (gateway == PaymentGatewaySelection.paymentGateway.WeChat) GatewayPopup().OnWeChatH5Clicked();
		else GatewayPopup().OnAliPayH5Clicked();
		TestHost.RunUntil(() => AndroidDevice.OpenedUrls.Count == 1);

		// Before opening the URL the kit saves the transaction id, product type 1 and setting id
		// 1, the keys that Restore reads.
		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal((1, 1), (PlayerPrefs.GetInt("product_type"), PlayerPrefs.GetInt("product_setting_id")));
		Assert.Equal(gateway.ToString(), Tx(tx).Gateway);
		Assert.Contains("purchase_type=" + (int)gateway, AndroidDevice.OpenedUrls[0]);
		// The nav bar stays blocked while the user is away on the payment page.
		Assert.True(navBar.IsBlocked);

		if (paid) GameServer.Instance.SetPaid(tx);   // as the 8X gateway reports a payment
		EngineHost.Focus(true);
		// Collecting the older transaction adds a reward list but does not reach this purchase's
		// callbacks; successes only ever holds the new transaction id.
		TestHost.RunUntil(() => fails == (paid ? 0 : 1) && Tx(older).State == TransactionState.Collected && !navBar.IsBlocked);
		TestHost.RunUntil(() => Popups(MessagePopup.Kind.RewardList).Count == (paid ? 2 : 1));
		EngineHost.RunFrames(5);

		Assert.Equal(paid ? 0 : 1, fails);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid ? new[] { tx } : new string[0], successes.Select(s => s["transaction_id"].Value).ToArray());
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void PayCenter_GuestBindsAccountThenFails(bool bound)
	{
		// As a guest the kit binds the saved guest account instead of paying, and one frame is
		// enough for the bind request to reach the SDK.
		LoginManager.instance.IsGuest = true;
		PlayerPrefs.SetString(ConfigKey.kEcchiGuestAccount, "guest@example.org");
		Buy(Kit("PayCenter"), CashGem());
		EngineHost.Frame();
		Assert.Equal("guest@example.org", EcchiGamerSDK.PendingBindEmail);

		// Both bind outcomes end the purchase as failed, and neither creates a transaction, as the
		// last assertion checks.
		if (bound) EcchiGamerSDK.CompleteBind("u42");
		else EcchiGamerSDK.FailBind("denied");
		TestHost.RunUntil(() => fails == 1);

		MessagePopup alert = Popups(MessagePopup.Kind.Alert).Single();
		Assert.Equal(!bound, LoginManager.instance.IsGuest);
		if (bound)
		{
			Assert.Equal(Localization.Get("4008_ACCOUNT_BINDED_SUCCESS"), alert.message);
			// A bound account is stored as account type 5 with the SDK user id prefixed, so u42
			// becomes ecchi_u42.
			Assert.Equal(("5", "ecchi_u42"), (Config.CurrentUserData[ConfigKey.kAccountType].Value, Config.CurrentUserData[ConfigKey.kUsername].Value));
		}
		else Assert.Equal(Localization.Get("4009_ACCOUNT_BINDED_FAILED") + " : denied", alert.message);
		Assert.Empty(GameServer.Instance.Transactions);
	}

	[Fact]
	public void PayCenter_TooFewCoins_OffersThePublisherPaymentPage()
	{
		// 100 coins is less than the 499 price, so the kit offers the publisher payment page
		// instead of paying.
		string token = SignIn(100);
		Buy(Kit("PayCenter"), CashGem());
		TestHost.RunUntil(() => Popups(MessagePopup.Kind.AlertWithCancel).Count == 1);

		// Pressing OK fails the purchase at once and opens the payment page with the sign-in token
		// as its query.
		Popups(MessagePopup.Kind.AlertWithCancel)[0].OnOk();
		Assert.Equal(1, fails);
		Assert.Equal(EcchiGamerSDK.PaymentPageUrl + "?token=" + token, AndroidDevice.OpenedUrls.Single());
		Assert.Empty(GameServer.Instance.Transactions);
	}

	[Theory]
	[InlineData(499f)]
	[InlineData(0f)]      // no confirm dialog for a free item
	public void PayCenter_EnoughCoins_ConfirmsPaysAndClaims(float price)
	{
		// With price 0 the balance still drops by 499, so the charge does not follow item.price;
		// that field only decides whether the confirm dialog shows.
		string token = SignIn(1000);
		Buy(Kit("PayCenter"), CashGem(price));
		if (price > 0)
		{
			TestHost.RunUntil(() => Popups(MessagePopup.Kind.Confirm).Count == 1);
			MessagePopup confirm = Popups(MessagePopup.Kind.Confirm)[0];
			// The confirm text is filled with the current balance (1000) and the item name.
			Assert.Equal(string.Format(Localization.Get("Purchase_confirm_parameter"), 1000, "100 Gems"), confirm.message);
			confirm.OnOk();
		}
		TestHost.RunUntil(() => successes.Count == 1 && !navBar.IsBlocked);     // a free item got there with no dialog

		string tx = successes[0]["transaction_id"].Value;
		Assert.False(PlayerPrefs.HasKey("transaction_id"));     // collected: its keys are gone
		Assert.Equal(("paycenter", TransactionState.Collected), (Tx(tx).PaidBy, Tx(tx).State));
		Assert.Equal(1000 - 499, CoinServer.Instance.GetCoins(token));
		Assert.Equal(100, Popups(MessagePopup.Kind.RewardList).Single().rewards.Single().Value);
	}

	[Fact]
	public void PayCenterHelper_Pay_RunsStartCallbackAndTheNativePayment()
	{
		// A free purchase is completed first, and its reward list is the first of the two awaited
		// at the end. Pay is then called directly for a second transaction that is not yet paid.
		SignIn(1000);
		PayKit kit = Kit("PayCenter");
		Buy(kit, CashGem(0));
		TestHost.RunUntil(() => successes.Count == 1 && !navBar.IsBlocked);
		Assert.Equal(0, fails);
		string tx = TestHost.CreateTransaction(APIPath.PurchaseGem, 1);
		bool started = false;
		// The start callback is a static hook on PayCenterHelper. Pay runs it synchronously, then
		// hands the token and transaction id to the native SDK call that InvokedSDK records.
		PayCenterHelper.SetStartPaymentCallback(() => started = true);

		PayCenterHelper.Pay("ecchi-token", tx);
		Assert.True(started);
		Assert.Equal(new[] { "ecchi-token", tx }, UnityPlayerActivity.InvokedSDK.Single());
		TestHost.RunUntil(() => fails == 1);      // the native payment answers unpaid

		GameServer.Instance.SetPaid(tx);
		// Once the server marks the transaction paid, a getSdkMessage whose COID holds its id
		// makes the kit collect it, which adds the second reward list.
		AndroidDevice.UnitySendMessage(kit.gameObject.name, "getSdkMessage", "{\"RCODE\":\"0000\",\"COID\":\"" + tx + "\"}");
		TestHost.RunUntil(() => Tx(tx).State == TransactionState.Collected && Popups(MessagePopup.Kind.RewardList).Count == 2);
		Assert.Single(successes);      // the purchase's success callback was used by its own claim
	}

	[Theory]
	[InlineData("BC8X")]
	[InlineData("PayCenter")]
	public void CashPurchase_UncollectedListFails_FailsAndReleasesBlocker(string name)
	{
		SignIn(1000);
		// The server's list of uncollected transactions fails, and the purchase must still fail
		// and release the blocker. BC8X only asks for that list after a gateway is picked and
		// focus returns, hence the extra steps for it.
		GameServer.Instance.FailUncollected = true;
		Buy(Kit(name), CashGem(0));
		if (name == "BC8X")
		{
			TestHost.RunUntil(() => GatewayPopup() != null);
			GatewayPopup().OnWeChatH5Clicked();
			TestHost.RunUntil(() => AndroidDevice.OpenedUrls.Count == 1);
			EngineHost.Focus(true);
		}
		TestHost.RunUntil(() => fails == 1 && !navBar.IsBlocked);
	}

	[Fact]
	public void BC8X_CollectRetryAnswer_AsksAgainAndCollects()
	{
		// The server answers the first collect with a retry, so the shared check expects the kit
		// to ask again and end collected.
		GameServer.Instance.RetryCollects = 1;
		AssertCollectTransaction(Kit("BC8X"), true);
	}

	[Theory]
	[InlineData(PayCenterZoneSelection.purchaseZone.AliPayCard, "10_918", "")]
	[InlineData(PayCenterZoneSelection.purchaseZone.AliPayAliQR, "", "USD")]
	[InlineData(PayCenterZoneSelection.purchaseZone.AliPayExtendAliQR, "", "USD")]
	[InlineData(PayCenterZoneSelection.purchaseZone.UnionPay, "1_7", "")]
	[InlineData(PayCenterZoneSelection.purchaseZone.WeChat, "12_13", "USD")]
	[InlineData(PayCenterZoneSelection.purchaseZone.CreditCard, "1_1", "")]
	[InlineData(PayCenterZoneSelection.purchaseZone.AboardCreditCard, "1_9", "")]
	[InlineData(PayCenterZoneSelection.purchaseZone.AliPayGateURL, "", "USD")]
	public void PayCenterHelper_PayCodeAndCurrencyByZone(PayCenterZoneSelection.purchaseZone zone, string code, string currency)
	{
		// The zone is static state on PayCenterHelper that both getters read. An empty string
		// means that zone has no pay code or no currency.
		PayCenterHelper.SetPaymentPurchaseZone(zone);
		Assert.Equal((code, currency), (PayCenterHelper.GetPaymentPurchasePayCode(), PayCenterHelper.GetPaymentCurrencyType()));
	}

	[Theory]
	[InlineData("BC8X")]
	[InlineData("PayCenter")]
	public void NonCashItem_EndsAsInPayKit(string name)
	{
		// A non-cash item must end the way the base PayKit ends it, and for BC8X without showing
		// the gateway popup.
		AssertNonCashItemEndsAsInPayKit(Kit(name));
		Assert.Null(GatewayPopup());
	}

	[Theory]
	[InlineData("BC8X")]
	[InlineData("PayCenter")]
	public void Restore_SavedKeys_RebuildsItemAndCollects(string name)
	{
		PayKit kit = Kit(name);
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseSubscribe, 1);
		// Product type 5 in the saved keys must rebuild a PaySubscribe before collecting.
		SaveKeys(tx, 5);
		AssertRestoreCollects(kit, tx, typeof(PaySubscribe));
	}

	[Fact]
	public void BC8X_RestoreWithoutKeys_CallsBackAtOnce()
	{
		AssertRestoreWithoutKeysCallsBack(Kit("BC8X"));
	}

	[Theory]
	[InlineData("BC8X")]
	[InlineData("PayCenter")]
	public void CollectTransaction_UnpaidShowsNothingAndReleasesBlocker(string name)
	{
		// With false the transaction is unpaid, so the collect shows no reward but must still
		// unblock the nav bar.
		AssertCollectTransaction(Kit(name), false);
	}

	[Theory]
	[InlineData("0000")]
	[InlineData("9999")]
	public void BC8X_GetSdkMessage_SettlesTheCurrentPurchase(string rcode)
	{
		AssertSdkMessageSettles(Kit("BC8X"), rcode);
	}
}
