using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Device.Torvatra;
using Servers;
using SimpleJSON;
using TORVATRA.Unity;
using UniRx;
using UnityEngine;
using Xunit;

/// <summary>The TORVATRA plugin (AndroidNativePlugin through SdkPlugin) and TORVATRAPaykit against the device and payment stand-ins.</summary>
public class TorvatraTests : KitTest
{
	/// <summary>
	/// Buy starts LetsGo as a coroutine and keeps its handle in co, so IBuy callers can run the
	/// kit's purchase flow directly.
	/// </summary>
	class Kit : TORVATRAPaykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }

	readonly Kit kit;

	/// <summary>
	/// NativePlugin and AiadSdkWrapper keep static logs that outlive one test, so they are cleared
	/// here before the kit is created; otherwise calls from an earlier test would show up in Calls,
	/// Toasts or Spent.
	/// </summary>
	public TorvatraTests()
	{
		NativePlugin.Reset();
		AiadSdkWrapper.Spent.Clear();
		kit = new GameObject("TorvatraKit").AddComponent<Kit>();
	}

	/// <summary>
	/// Initialization is what records "setUp" (or "reboot" on a failing set-up) in
	/// NativePlugin.Calls, so tests that check Calls must call this first.
	/// </summary>
	static INativePlugin Plugin()
	{
		SdkPlugin.Initialize();
		return SdkPlugin.nativePlugin;
	}

	static string PaymentIdOf(string url)
	{
		return url.Substring(url.LastIndexOf('/') + 1);
	}

	[Fact]
	public void Initialize_ReadsLoginInfoSettingsSocialAndCommunity()
	{
		INativePlugin plugin = Plugin();

		Assert.Equal("1001", plugin.loginInfo.userId);
		Assert.Equal("torvatra-title", plugin.settings.titleId);
		Assert.Equal(TorvatraServer.Url, plugin.socialApiInfo.endpoint);
		Assert.True(plugin.communityInfo.available);
		Assert.Equal(new[] { "setUp" }, NativePlugin.Calls);
	}

	[Fact]
	public void Initialize_FailingSetUp_Reboots()
	{
		NativePlugin.FailSetUp = true;

		Plugin();

		Assert.Equal("reboot", NativePlugin.Calls.Last());
	}

	[Fact]
	public void OpenWebView_GivesThePageEvent()
	{
		bool paused = false;
		Action<bool> onPause = p => paused = p;
		EngineHost.PauseChanged += onPause;
		WebViewEvent ev = null;
		// The engine is expected to pause while the web view is open and resume once its event
		// arrives, which the two RunUntil waits and the final paused check follow in that order.
		Plugin().OpenWebViewAsObservable(WebViewPageKind.Browser, "http://127.0.0.1:18083/news").Subscribe(e => ev = e);
		TestHost.RunUntil(() => paused);
		TestHost.RunUntil(() => ev != null);
		EngineHost.PauseChanged -= onPause;

		Assert.Equal(WebViewEventKind.Cancelled, ev.kind);
		Assert.Equal("http://127.0.0.1:18083/news", ev.value);
		Assert.False(paused);
	}

	[Fact]
	public void GetRecommendedGames_GivesGames_AndNoneOnError()
	{
		INativePlugin plugin = Plugin();
		List<RecommendedGame> games = null;
		plugin.GetRecommendedGamesAsObservable().Subscribe(g => games = g);
		TestHost.RunUntil(() => games != null);
		Assert.Equal("g1", Assert.Single(games).appId);

		// With the device call failing, the observable still emits, but an empty list instead of
		// an error.
		NativePlugin.FailRecommendedGames = true;
		games = null;
		plugin.GetRecommendedGamesAsObservable().Subscribe(g => games = g);
		TestHost.RunUntil(() => games != null);
		Assert.Empty(games);
	}

	[Fact]
	public void ShowToast_Completes()
	{
		bool completed = false;
		Plugin().ShowToastAsObservable("hello").Subscribe(_ => { }, () => completed = true);
		TestHost.RunUntil(() => completed);

		Assert.Equal("hello", Assert.Single(NativePlugin.Toasts));
	}

	[Fact]
	public void OpenCalls_ReachTheDevice()
	{
		INativePlugin plugin = Plugin();
		plugin.OpenGameStore();
		plugin.OpenMyGames();
		plugin.OpenInformation();
		plugin.OpenCommunity();
		plugin.OpenTermsOfServiceView();
		plugin.OpenRecommendedGame("g1");
		plugin.OpenUpgradeDialogForGuest();
		plugin.OpenOfferWallAsDialog();
		plugin.OpenOfferWallAsFullScreen();
		plugin.OpenBannerItem("http://127.0.0.1:18083/banner");
		EngineHost.RunFrames(2);

		Assert.Equal(new[] { "setUp", "openGameStore", "openMyGames", "openInformation", "openCommunity", "openTermsOfService",
			"openRecommendedGame g1", "openUpgradeDialogForGuest", "openOfferWallAsDialog", "openOfferWallAsFullScreen",
			"openBannerItem http://127.0.0.1:18083/banner" }, NativePlugin.Calls);
	}

	[Fact]
	public void DmpSpend_ReachesTheDevice()
	{
		DMP.Spend(4.99);
		Assert.Equal(4.99, Assert.Single(AiadSdkWrapper.Spent));
	}

	[Fact]
	public void PostPayment_HttpError_GivesHttpExceptionWithStatusAndBody()
	{
		Plugin();
		Exception error = null;
		RestApiHelper.Request.PostPayment(new Payment { callbackUrl = TestHost.GameDomain }).Subscribe(r => { }, e => error = e);
		TestHost.RunUntil(() => error != null);

		HttpException http = Assert.IsType<HttpException>(error);
		Assert.Equal(400, http.result.statusCode);
		Assert.Contains("paymentItems is required", Encoding.UTF8.GetString(http.result.body));
	}

	[Fact]
	public void CashPurchase_Paid_PostsItemThenClaimsAndCollects()
	{
		Plugin();
		// Marking the payment paid as soon as its page opens makes the page answer as a completed
		// payment.
		NativePlugin.WebViewOpened += (kind, url) => TorvatraServer.Instance.SetPaid(PaymentIdOf(url));
		Buy(kit, CashGem());
		TestHost.RunUntil(() => successes.Count == 1 && !navBar.IsBlocked);

		TorvatraServer.PaymentRecord payment = Assert.Single(TorvatraServer.Instance.Payments.Values);
		// The game server's transaction id travels to the payment API as the item's itemId, which
		// is how the test finds it.
		string tx = (string)payment.Order["paymentItems"][0]["itemId"];
		Assert.False(PlayerPrefs.HasKey("transaction_id"));     // collected: its keys are gone
		Assert.Equal(TestHost.GameDomain + "api/" + APIPath.TORVATRAPurchase, (string)payment.Order["callbackUrl"]);
		var item = payment.Order["paymentItems"][0];
		Assert.Equal(499, (int)item["unitPrice"]);
		Assert.Equal(AssetsDownloader.dlUrl + "common/gem_100.png", (string)item["imageUrl"]);
		Assert.Equal(TransactionState.Collected, Tx(tx).State);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void CashPurchase_UnpaidOrFailedPage_ShowsCancelAndFails(bool pageFails)
	{
		Plugin();
		// A page that cannot load (its payment gone) answers Failed; an unpaid one Cancelled.
		if (pageFails) NativePlugin.WebViewOpened += (kind, url) => TorvatraServer.Instance.Reset();
		Buy(kit, CashGem());
		TestHost.RunUntil(() => fails == 1);

		Assert.Empty(successes);
		Assert.Contains(Popups(MessagePopup.Kind.Alert), p => p.message == Localization.Get("payment_cancel_context"));
		Assert.False(navBar.IsBlocked);
		Assert.Equal(TransactionState.Created, Assert.Single(GameServer.Instance.Transactions.Values).State);
	}

	[Theory]
	[InlineData(false)]     // the page answers Cancelled
	[InlineData(true)]      // paid, then the uncollected-record list fails
	public void CashPurchase_WithoutFailCallback_ReleasesBlockerAndIndicator(bool paid)
	{
		Plugin();
		if (paid)
		{
			NativePlugin.WebViewOpened += (kind, url) => TorvatraServer.Instance.SetPaid(PaymentIdOf(url));
			// After payment succeeds, the listing of uncollected records fails, so the kit ends on
			// its error path.
			GameServer.Instance.FailUncollected = true;
		}
		((IBuy)kit).Buy(CashGem(), successes.Add, null);
		TestHost.RunUntil(() => !navBar.IsBlocked && !Utility.IsLoadingIndicatorShown);
		Assert.Empty(successes);
	}

	[Fact]
	public void CashPurchase_PostingError_Fails()
	{
		Plugin();
		PayGems item = CashGem();
		item.price = 0;     // the payment API refuses a unit price of 0
		Buy(kit, item);
		TestHost.RunUntil(() => fails == 1);

		Assert.Empty(TorvatraServer.Instance.Payments);
		Assert.False(navBar.IsBlocked);
	}

	[Fact]
	public void NonCashPurchase_EndsAsInPayKit()
	{
		AssertNonCashItemEndsAsInPayKit(kit);
		Assert.Empty(TorvatraServer.Instance.Payments);
		Assert.Empty(NativePlugin.Calls);
	}

	[Fact]
	public void Restore_SavedKeys_RebuildsItemAndCollects()
	{
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchasePackage, 1);
		SaveKeys(tx, 2);
		AssertRestoreCollects(kit, tx, typeof(PayPack));
	}

	[Fact]
	public void Restore_NoKeys_CallsBackAndClearsKeys()
	{
		AssertRestoreWithoutKeysCallsBack(kit);
	}

	[Fact]
	public void CollectTransaction_PaidShowsRewards()
	{
		AssertCollectTransaction(kit, true);
	}

	[Fact]
	public void CollectTransaction_RetryAnswer_AsksAgainAndCollects()
	{
		// The game server answers one collect with a retry, so the kit must ask again before the
		// transaction is collected.
		GameServer.Instance.RetryCollects = 1;
		AssertCollectTransaction(kit, true);
	}

	[Theory]
	[InlineData("0000")]
	[InlineData("9999")]
	public void GetSdkMessage_SettlesTheCurrentPurchase(string rcode)
	{
		AssertSdkMessageSettles(kit, rcode);
	}
}
