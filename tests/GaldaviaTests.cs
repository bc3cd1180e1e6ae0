using System;
using System.Collections.Generic;
using System.Linq;
using Device.Dalbelio;
using GALDAVIA.Sdk.Unity;
using GALDAVIA.Sdk.Unity.Auth;
using GALDAVIA.Sdk.Unity.Payment;
using GALDAVIA.Sdk.Unity.WebGL;
using Servers;
using SimpleJSON;
using UnityEngine;
using Xunit;

public class GaldaviaTests : HostTest
{
	static PortalServer Portal { get { return PortalServer.Instance; } }

	public GaldaviaTests()
	{
		TORVORIOUnitySDK.Reset();
		UnityPlayerActivity.Reset();
	}

	static void Initialize(Action<Action> initialize)
	{
		bool done = false;
		initialize(() => done = true);
		TestHost.RunUntil(() => done);
	}

	static LoginResult Login()
	{
		LoginResult result = null;
		GALDAVIASDK.AuthClient.Login(r => result = r);
		TestHost.RunUntil(() => result != null);
		return result;
	}

	static ValidateResult Validate()
	{
		ValidateResult result = null;
		GALDAVIASDK.AuthClient.Validate(r => result = r);
		TestHost.RunUntil(() => result != null);
		return result;
	}

	PurchaseResult purchased;

	PurchaseResult Purchase(string orderId)
	{
		var item = new PaymentItem("gem_100", "100 Gems", 4.99, 1, "", "gems");
		GALDAVIASDK.PaymentClient.Purchase(new PaymentData(orderId, TestHost.GameDomain + "api/iap_drarivo/dalbelio_purchase", "msg", item), r => purchased = r);
		TestHost.RunUntil(() => purchased != null);
		return purchased;
	}

	[Fact]
	public void Initialize_ReadsSdkConfig_SetsLanguagePortalAndFloatBall()
	{
		Initialize(done => GALDAVIASDK.Initialize("en", done));

		Assert.Equal("en-US", GALDAVIASDK.LanguageCode);
		Assert.Equal("en-US", TORVORIOUnitySDK.Language);
		Assert.False((bool)TORVORIOUnitySDK.PortalConfig[0]);
		Assert.Equal(Portal.BaseUrl + "pages/redeem", TORVORIOUnitySDK.PortalConfig[1]);
		Assert.True(TORVORIOUnitySDK.FloatBallShown);
		Assert.Null(TORVORIOUnitySDK.AdsOverlayServiceId);

		GALDAVIASDK.SetLanguage("ja");
		Assert.Equal("ja-JP", GALDAVIASDK.LanguageCode);
		Assert.Equal("ja-JP", TORVORIOUnitySDK.Language);
		GALDAVIASDK.SetLanguage("fr");
		Assert.Equal("vi-VN", GALDAVIASDK.LanguageCode);
	}

	[Fact]
	public void InitializeGlobalVersion_HideLogo_GlobalDomainsAndNoFloatBall()
	{
		Initialize(done => GALDAVIASDK.InitializeGlobalVersion("zh-TW", true, done));

		Assert.Equal("zh-TW", GALDAVIASDK.LanguageCode);
		Assert.Equal("zh-TW", TORVORIOUnitySDK.Language);
		Assert.Equal("https://api.platform.example/api/v1", TORVORIOUnitySDK.Environment[1]);
		Assert.True((bool)TORVORIOUnitySDK.PortalConfig[0]);
		Assert.False(TORVORIOUnitySDK.FloatBallInited);
		Assert.False(TORVORIOUnitySDK.FloatBallShown);
	}

	[Fact]
	public void Initialize_AdsOn_ShowsOverlayForSignedInUser()
	{
		CannedServer.Start().ReplyJson = "{\"adsOn\":true,\"languages\":{},\"faqPageUrls\":{},\"noticePageUrls\":{},\"customEventRecordOn\":true}";
		TORVORIOUnitySDK.SdkConfigUrl = "http://127.0.0.1:" + CannedServer.Port + "/sdk-conf.json";
		TORVORIOUnitySDK.Preferences["token"] = "stored-token";

		Initialize(done => GALDAVIASDK.Initialize(done));
		Assert.Equal("drarivo-service", TORVORIOUnitySDK.AdsOverlayServiceId);
		TestHost.RunUntil(() => Portal.TrackedEvents.Any(e => e.EventName == "showAdsEvent"));
	}

	[Fact]
	public void Login_TokenFromLoginPage_ValidatedWhileAppPausedOnlyForPage()
	{
		var pauses = new List<bool>();
		EngineHost.PauseChanged += pauses.Add;
		LoginResult result;
		try { result = Login(); }
		finally { EngineHost.PauseChanged -= pauses.Add; }

		Assert.Null(result.Exception);
		Assert.Equal(new[] { true, false }, pauses);
		Assert.Equal(result.Token, TORVORIOUnitySDK.Preferences["token"]);
		AuthInfo info = GALDAVIASDK.AuthClient.Info;
		Assert.Equal(result.Token, info.Token);
		Assert.StartsWith("SN", info.UserSn);
		Assert.False(string.IsNullOrEmpty(info.UserId));
		Assert.Equal(info.UserSn, TORVORIOUnitySDK.Preferences["userSn"]);
		Assert.Equal(info.UserSn, SingularSDK.CustomUserId);
	}

	[Fact]
	public void Login_Refused_ReportsFailureWithoutToken()
	{
		Portal.RefuseLogin = true;
		LoginResult result = Login();

		Assert.NotNull(result.Exception);
		Assert.Null(result.Token);
		Assert.Null(GALDAVIASDK.AuthClient.Info.UserSn);
		Assert.False(TORVORIOUnitySDK.Preferences.ContainsKey("token"));
	}

	[Fact]
	public void Login_StoredTokenAfterRestart_SkipsLoginPage()
	{
		string token = Login().Token;
		EngineHost.Reset();

		LoginResult again = Login();
		Assert.Equal(token, again.Token);
		Assert.Single(TORVORIOUnitySDK.Calls, c => c.StartsWith("openURL "));
		Assert.StartsWith("SN", GALDAVIASDK.AuthClient.Info.UserSn);
	}

	[Fact]
	public void Validate_WithoutLoginFails_AfterLoginAnswersUser()
	{
		ValidateResult result = Validate();
		Assert.NotNull(result.Exception);
		Assert.Null(GALDAVIASDK.AuthClient.Info.UserSn);

		Login();
		result = Validate();
		Assert.Null(result.Exception);
		Assert.Equal(GALDAVIASDK.AuthClient.Info.UserSn, result.UserSn);
	}

	[Fact]
	public void Logout_ClearsTokenAndProfile()
	{
		Login();
		LogoutResult result = null;
		GALDAVIASDK.AuthClient.Logout(r => result = r);
		TestHost.RunUntil(() => result != null);

		Assert.Null(result.Exception);
		Assert.Null(GALDAVIASDK.AuthClient.Info.Token);
		Assert.Null(GALDAVIASDK.AuthClient.Info.UserSn);
		Assert.False(TORVORIOUnitySDK.Preferences.ContainsKey("token"));
		Assert.False(TORVORIOUnitySDK.Preferences.ContainsKey("userSn"));
	}

	[Fact]
	public void Purchase_CreatesPaymentOpensPage_ResultAfterResume()
	{
		string token = Login().Token;
		PurchaseResult result;
		bool pendingWhilePaused = false, deliveredAtResume = false;
		Action<bool> onPause = paused => { if (paused) pendingWhilePaused = purchased == null; else deliveredAtResume = purchased != null; };
		EngineHost.PauseChanged += onPause;
		try { result = Purchase("order-1"); }
		finally { EngineHost.PauseChanged -= onPause; }

		Assert.True(pendingWhilePaused && deliveredAtResume);
		Assert.Null(result.Exception);
		PortalPayment payment = Assert.Single(Portal.Payments);
		Assert.Equal(payment.PaymentId, result.Info.PaymentId);
		Assert.Equal("order-1", payment.OrderId);
		Assert.Equal(4.99, payment.Amount);
		Assert.False(payment.Paid);
		string[] page = Assert.Single(TORVORIOUnitySDK.PaymentPages);
		Assert.StartsWith(result.Info.TransactionUrl + "&", page[0]);
		Assert.Equal(new[] { payment.PaymentId, token }, page.Skip(1));
		Assert.Equal("unpaid", TORVORIOUnitySDK.LastPaymentPageResult);
	}

	[Fact]
	public void Purchase_Refused_ReportedAtOnceWithoutPage()
	{
		PurchaseResult result = Purchase("order-2");

		Assert.NotNull(result.Exception);
		Assert.Null(result.Info);
		Assert.Empty(Portal.Payments);
		Assert.Empty(TORVORIOUnitySDK.PaymentPages);
	}

	[Fact]
	public void DataAnalyst_InstallStepAndCheckoutEvents_ReachPortalAndDevice()
	{
		Login();
		Purchase("order-3");
		TestHost.RunUntil(() => Portal.TrackedEvents.Any(e => e.EventName == "initiatedCheckoutEvent"));

		List<string> events = Portal.TrackedEvents.Select(e => e.EventName).ToList();
		Assert.Contains("gameInstall", events);
		Assert.Contains("gameStart", events);
		Assert.Contains("stepCompletionEvent", events);
		Assert.Contains(Portal.TrackedEvents, e => e.EventName == "initiatedCheckoutEvent" && e.EventValue.Contains("gem_100"));
		Assert.Equal(new[] { "gameInstall", "setUserSn", "gameStart" }, TORVORIOUnitySDK.Tracking.Select(t => t.Key));
	}

	[Fact]
	public void DataAnalyst_SecondStart_ReportsGameStartNotInstall()
	{
		Login();
		EngineHost.Reset();
		TORVORIOUnitySDK.Tracking.Clear();

		Assert.NotNull(GALDAVIASDK.Config);
		Assert.Equal(new[] { "gameStart" }, TORVORIOUnitySDK.Tracking.Select(t => t.Key));
	}

	[Fact]
	public void DomainCheck_SavedDomainsDead_MovesToStandInDomains()
	{
		PlayerPrefs.SetString("H365DomainSettings_saved_login_url", "http://127.0.0.1:1/login");
		PlayerPrefs.SetString("H365DomainSettings_saved_api_domain", "http://127.0.0.1:1");
		PlayerPrefs.SetString("H365DomainSettings_saved_domain", "http://127.0.0.1:1");
		PlayerPrefs.SetString("UpdatedDomainTimeMillis", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());

		Validate();

		Assert.Equal(Portal.LoginUrl, GALDAVIASDK.DomainService.CurrentLoginUrl);
		Assert.Equal(Portal.ApiDomain + "/api/v1", GALDAVIASDK.DomainService.CurrentH365ApiDomain);
		Assert.Equal(Portal.ApiDomain, PlayerPrefs.GetString("H365DomainSettings_saved_api_domain"));
		Assert.Equal(new[] { Portal.ApiDomain, Portal.ApiDomain + "/api/v1", Portal.LoginUrl }, TORVORIOUnitySDK.Environment);
	}

	static PayGems CashGem()
	{
		return new PayGems { id = 1, name = "100 Gems", price = 499, isPayCash = true };
	}

	[Fact]
	public void DrariVoPayForIt_CashUnpaid_Fails()
	{
		Login();
		bool failed = false, succeeded = false;
		PayKit.PayForIt(CashGem(), r => succeeded = true, () => failed = true);
		TestHost.RunUntil(() => failed);

		Assert.False(succeeded);
		string tx = PlayerPrefs.GetString("transaction_id");
		Assert.Equal(tx, Assert.Single(Portal.Payments).OrderId);
		Assert.Equal(1, PlayerPrefs.GetInt("product_type"));
		Assert.Equal(TransactionState.Created, GameServer.Instance.Transactions[tx].State);
	}

	[Fact]
	public void DrariVoPayForIt_CashPaid_CollectsAndShowsRewards()
	{
		Login();
		TORVORIOUnitySDK.PaymentPageOpened += id => Portal.SetPaid(id);
		JSONNode reply = null;
		PayKit.PayForIt(CashGem(), r => reply = r, () => { });
		TestHost.RunUntil(() => reply != null);

		string tx = Assert.Single(Portal.Payments).OrderId;
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
		Assert.Equal(tx, reply["transactionIdList"][0].Value);
		Assert.Equal(100, Assert.Single(Assert.Single(Utility.OpenPopups, p => p.kind == MessagePopup.Kind.RewardList).rewards).Value);
	}

	/// <summary>A cash purchase the portal refuses (nobody signed in): the kit keeps its item and keys.</summary>
	static void StartRefusedCashPurchase(Action<JSONNode> success, Action fail)
	{
		PayKit.PayForIt(CashGem(), success, fail);
		TestHost.RunUntil(() => Utility.OpenPopups.Any(p => p.kind == MessagePopup.Kind.Alert));
		Assert.True(PlayerPrefs.HasKey("transaction_id"));
	}

	[Fact]
	public void DrariVoSdkMessage_Code0000_CollectsCoidAndReportsPurchase()
	{
		JSONNode reply = null;
		StartRefusedCashPurchase(r => reply = r, () => { });
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 1);
		int reported = UserActivityStream.Instance.purchases.Count;

		AndroidDevice.UnitySendMessage("PayKit", "getSdkMessage", "{\"RCODE\":\"0000\",\"COID\":\"" + tx + "\"}");
		TestHost.RunUntil(() => reply != null);

		Assert.Equal(tx, reply["COID"].Value);
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
		Assert.Equal("completed", UserActivityStream.Instance.purchases[reported].status);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
	}

	[Fact]
	public void DrariVoSdkMessage_OtherCode_FailsAndClearsKeys()
	{
		bool failed = false;
		StartRefusedCashPurchase(r => { }, () => failed = true);

		AndroidDevice.UnitySendMessage("PayKit", "getSdkMessage", "{\"RCODE\":\"9999\"}");
		TestHost.RunUntil(() => failed);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.False(PlayerPrefs.HasKey("product_setting_id"));
	}

	[Fact]
	public void JsLibCommunicate_EachReceiverHandsItsStringToItsCallback()
	{
		var go = new GameObject("JsLib");
		var js = go.AddComponent<JsLibCommunicate>();
		var logins = new List<LoginResult>();
		RawResponse raw = null;
		bool paid = false;
		js.SetUserTokenCallback(logins.Add);
		js.SetRawResponseCallback(r => raw = r);
		js.SetPaymentFinishCallback(() => paid = true);

		go.SendMessage("GetUserTokenCallback", "tok");
		js.SetUserTokenCallback(logins.Add);
		go.SendMessage("GetUserTokenCallback", "");
		go.SendMessage("RawResponseCallback", "{\"code\":1}");
		go.SendMessage("PaymentFinishCallback", "done");

		Assert.Equal("tok", logins[0].Token);
		Assert.Null(logins[1].Token);
		Assert.NotNull(logins[1].Exception);
		Assert.Equal("{\"code\":1}", raw.Data);
		Assert.Equal(200, raw.StatusCode);
		Assert.True(paid);
	}
}
