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

public class TorvatraTests : HostTest
{
	/// <summary>PayKit.Instance is the DrariVo kit: this only starts the TORVATRA kit's own LetsGo.</summary>
	class Kit : TORVATRAPaykit
	{
		public void Buy<T>(T item, Action<JSONNode> success, Action fail) where T : Payable
		{
			co = StartCoroutine(LetsGo(item, success, fail));
		}
	}

	readonly NavBar navBar;
	readonly Kit kit;

	public TorvatraTests()
	{
		NativePlugin.Reset();
		AiadSdkWrapper.Spent.Clear();
		navBar = new GameObject("NavBar").AddComponent<NavBar>();
		kit = new GameObject("TorvatraKit").AddComponent<Kit>();
	}

	static INativePlugin Plugin()
	{
		SdkPlugin.Initialize();
		return SdkPlugin.nativePlugin;
	}

	static PayGems CashGems(float price = 499)
	{
		return new PayGems { id = 1, name = "100 gems", price = price, productId = "gem_100", iconPath = "icons/x.png", isPayCash = true };
	}

	static bool Alerted(string key)
	{
		return Utility.OpenPopups.Any(p => p.kind == MessagePopup.Kind.Alert && p.message == Localization.Get(key));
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

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void Initialize_FailingSetUpOrBadInfo_Reboots(bool failSetUp)
	{
		NativePlugin.FailSetUp = failSetUp;
		NativePlugin.Settings.Remove("communityInfo");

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
		NativePlugin.WebViewOpened += (kind, url) => TorvatraServer.Instance.SetPaid(PaymentIdOf(url));
		JSONNode reply = null;
		kit.Buy(CashGems(), r => reply = r, () => { });
		TestHost.RunUntil(() => reply != null && !navBar.IsBlocked);

		string tx = reply["transaction_id"].Value;
		TorvatraServer.PaymentRecord payment = Assert.Single(TorvatraServer.Instance.Payments.Values);
		Assert.Equal(TestHost.GameDomain + "api/" + APIPath.TORVATRAPurchase, (string)payment.Order["callbackUrl"]);
		var item = payment.Order["paymentItems"][0];
		Assert.Equal(tx, (string)item["itemId"]);
		Assert.Equal(499, (int)item["unitPrice"]);
		Assert.Equal(AssetsDownloader.dlUrl + "common/gem_100.png", (string)item["imageUrl"]);
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
		Assert.Equal(tx, PlayerPrefs.GetString("transaction_id"));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void CashPurchase_UnpaidOrFailedPage_ShowsCancelAndFails(bool pageFails)
	{
		Plugin();
		// A page that cannot load (its payment gone) answers Failed; an unpaid one Cancelled.
		if (pageFails) NativePlugin.WebViewOpened += (kind, url) => TorvatraServer.Instance.Reset();
		bool failed = false, succeeded = false;
		kit.Buy(CashGems(), r => succeeded = true, () => failed = true);
		TestHost.RunUntil(() => failed);

		Assert.False(succeeded);
		Assert.True(Alerted("payment_cancel_context"));
		Assert.False(navBar.IsBlocked);
		Assert.Equal(TransactionState.Created, Assert.Single(GameServer.Instance.Transactions.Values).State);
	}

	[Fact]
	public void CashPurchase_PostingError_Fails()
	{
		Plugin();
		bool failed = false;
		kit.Buy(CashGems(0), r => { }, () => failed = true);
		TestHost.RunUntil(() => failed);

		Assert.Empty(TorvatraServer.Instance.Payments);
		Assert.False(navBar.IsBlocked);
	}

	[Fact]
	public void CashPurchase_SdkNotInitialized_Fails()
	{
		bool failed = false;
		kit.Buy(CashGems(), r => { }, () => failed = true);
		TestHost.RunUntil(() => failed);

		Assert.Empty(TorvatraServer.Instance.Payments);
	}

	[Fact]
	public void NonCashPurchase_EndsAsInPayKit()
	{
		JSONNode reply = null;
		kit.Buy(new PayGems { id = 1 }, r => reply = r, () => { });
		TestHost.RunUntil(() => reply != null && !navBar.IsBlocked);

		Assert.True(GameServer.Instance.Transactions.ContainsKey(reply["transaction_id"].Value));
		Assert.True(Alerted("purchaseSuccess"));
		Assert.Empty(TorvatraServer.Instance.Payments);
		Assert.Empty(NativePlugin.Calls);
	}

	[Fact]
	public void Restore_SavedKeys_CollectsAndClearsKeys()
	{
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchasePackage, 1);
		PlayerPrefs.SetString("transaction_id", tx);
		PlayerPrefs.SetInt("product_type", 2);
		PlayerPrefs.SetInt("product_setting_id", 1);
		bool finished = false;
		kit.Restore(() => { }, () => finished = true);
		Assert.IsType<PayPack>(kit.restoreItem);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		TestHost.RunUntil(() => finished);

		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
	}

	[Fact]
	public void Restore_NoKeys_CallsBackAndClearsKeys()
	{
		PlayerPrefs.SetInt("product_type", 1);
		bool called = false;
		kit.Restore(() => called = true, () => { });

		Assert.True(called);
		Assert.False(PlayerPrefs.HasKey("product_type"));
	}

	[Fact]
	public void CollectTransaction_ShowsRewards()
	{
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 2);
		bool finished = false;
		kit.StartCoroutine(kit.CollectTransaction(tx, () => finished = true));
		TestHost.RunUntil(() => finished);

		MessagePopup popup = Assert.Single(Utility.OpenPopups, p => p.kind == MessagePopup.Kind.RewardList);
		Assert.Equal(220, Assert.Single(popup.rewards).Value);
	}

	[Theory]
	[InlineData("0000")]
	[InlineData("9999")]
	public void GetSdkMessage_SuccessCollects_OtherCodeFails(string rcode)
	{
		int succeeded = 0;
		bool failed = false;
		kit.Buy(new PayGems { id = 2, name = "220 gems", productId = "gem_220" }, r => succeeded++, () => failed = true);
		TestHost.RunUntil(() => succeeded == 1 && !navBar.IsBlocked);
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 2);
		PlayerPrefs.SetString("transaction_id", tx);

		AndroidDevice.UnitySendMessage("TorvatraKit", "getSdkMessage", "{\"RCODE\":\"" + rcode + "\",\"COID\":\"" + tx + "\"}");
		TestHost.RunUntil(() => succeeded == 2 || failed);

		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		if (rcode == "0000")
		{
			Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
			UserActivityStream.PurchaseRecord record = UserActivityStream.Instance.purchases.Last();
			Assert.Equal("completed", record.status);
			Assert.Equal(220, Assert.Single(record.rewards).Value);
		}
		else
		{
			Assert.Equal(TransactionState.Paid, GameServer.Instance.Transactions[tx].State);
		}
	}
}
