using System;
using System.Collections.Generic;
using System.Linq;
using DALBELIO.Sdk.Unity;
using DALBELIO.Sdk.Unity.Auth;
using DALBELIO.Sdk.Unity.Payment;
using DALBELIO.Sdk.Unity.WebGL;
using Device.Dalbelio;
using Servers;
using UnityEngine;
using Xunit;

/// <summary>H365SDK (src/DALBELIO) against the device (H365UnitySDK) and portal stand-ins.</summary>
public class DalbelioTests : HostTest
{
	static PortalServer Portal { get { return PortalServer.Instance; } }

	public DalbelioTests()
	{
		H365UnitySDK.Reset();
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
		H365SDK.AuthClient.Login(r => result = r);
		TestHost.RunUntil(() => result != null);
		return result;
	}

	PurchaseResult purchased;

	PurchaseResult Purchase(string orderId)
	{
		purchased = null;
		var item = new PaymentItem("gem_100", "100 Gems", 4.99, 1, "", "gems");
		H365SDK.PaymentClient.Purchase(new PaymentData(orderId, TestHost.GameDomain + "api/iap_dalbelio/dalbelio_purchase", "msg", item), r => purchased = r);
		TestHost.RunUntil(() => purchased != null);
		return purchased;
	}

	static bool Tracked(string eventName, string valuePart = "")
	{
		return Portal.TrackedEvents.Any(e => e.EventName == eventName && (e.EventValue ?? "").Contains(valuePart));
	}

	[Fact]
	public void Initialize_ReadsSdkConfig_SetsLanguagePortalFloatBallAndNotification()
	{
		Initialize(done => H365SDK.Initialize("en", done));

		Assert.Equal("en-US", H365SDK.LanguageCode);
		Assert.Equal("en-US", H365UnitySDK.Language);
		Assert.Equal(false, H365UnitySDK.PortalConfig[0]);
		Assert.Equal(Portal.BaseUrl + "pages/redeem", H365UnitySDK.PortalConfig[1]);
		// The FAQ page is looked up by the requested code, which the config does not list.
		Assert.Equal("https://www.portal.example/qa?gt18=true&adult=true", H365UnitySDK.PortalConfig[6]);
		Assert.True(H365UnitySDK.FloatBallShown);
		Assert.Contains("updateUserNotification True", H365UnitySDK.Calls);
		Assert.Null(H365UnitySDK.AdsOverlayServiceId);

		H365SDK.SetLanguage("ja");
		Assert.Equal("ja-JP", H365SDK.LanguageCode);
		Assert.Equal("ja-JP", H365UnitySDK.Language);
	}

	[Fact]
	public void InitializeGlobalVersion_HideLogo_GlobalDomainsNoFloatBallNoNotification()
	{
		Initialize(done => H365SDK.InitializeGlobalVersion("zh-TW", true, done));

		Assert.Equal("zh-TW", H365SDK.LanguageCode);
		Assert.Equal("https://api.gameportal.example/api/v1", H365UnitySDK.Environment[1]);
		Assert.Equal(true, H365UnitySDK.PortalConfig[0]);
		Assert.False(H365UnitySDK.FloatBallInited);
		Assert.DoesNotContain(H365UnitySDK.Calls, c => c.StartsWith("updateUserNotification"));
	}

	[Fact]
	public void Initialize_AdsOn_ShowsOverlayForSignedInUser()
	{
		CannedServer.Start().ReplyJson = "{\"adsOn\":true,\"languages\":{},\"faqPageUrls\":{},\"noticePageUrls\":{},\"customEventRecordOn\":true}";
		H365UnitySDK.SdkConfigUrl = "http://127.0.0.1:" + CannedServer.Port + "/sdk-conf.json";
		H365UnitySDK.Preferences["token"] = "stored-token";

		Initialize(done => H365SDK.Initialize(done));
		Assert.Equal("dalbelio-service", H365UnitySDK.AdsOverlayServiceId);
		TestHost.RunUntil(() => Tracked("showAdsEvent"));
	}

	[Fact]
	public void Login_TokenFromLoginPage_OnStandInDomains_Validated()
	{
		var pauses = new List<bool>();
		EngineHost.PauseChanged += pauses.Add;
		LoginResult result;
		try { result = Login(); }
		finally { EngineHost.PauseChanged -= pauses.Add; }

		Assert.Null(result.Exception);
		Assert.Equal(new[] { true, false }, pauses);
		Assert.Equal(new[] { Portal.ApiDomain, Portal.ApiDomain + "/api/v1", Portal.LoginUrl }, H365UnitySDK.Environment);
		Assert.StartsWith(Portal.LoginUrl + "?", H365UnitySDK.Calls.Single(c => c.StartsWith("openURL ")).Substring(8));
		AuthInfo info = H365SDK.AuthClient.Info;
		Assert.Equal(result.Token, info.Token);
		Assert.Equal(result.Token, H365UnitySDK.Preferences["token"]);
		Assert.StartsWith("SN", info.UserSn);
		Assert.Equal(info.UserSn, H365UnitySDK.Preferences["userSn"]);
		Assert.Contains("updateUserNotification True", H365UnitySDK.Calls);
	}

	[Fact]
	public void Login_Refused_ReportsFailureAndFailedStep()
	{
		Portal.RefuseLogin = true;
		LoginResult result = Login();

		Assert.NotNull(result.Exception);
		Assert.Null(result.Token);
		Assert.Null(H365SDK.AuthClient.Info.UserSn);
		Assert.False(H365UnitySDK.Preferences.ContainsKey("token"));
		TestHost.RunUntil(() => Tracked("stepCompletionEvent", "\"dalbelio_sdk_login\",\"isSuccess\":false"));
		Assert.True(Tracked("stepCompletionEvent", "\"dalbelio_sdk_call_login\",\"isSuccess\":true"));
	}

	[Fact]
	public void Validate_WithoutLoginFails_AfterLoginCachedResultAnswersAtOnce()
	{
		ValidateResult result = null;
		H365SDK.AuthClient.Validate(r => result = r);
		TestHost.RunUntil(() => result != null);
		Assert.NotNull(result.Exception);

		Login();
		result = null;
		H365SDK.AuthClient.Validate(r => result = r);
		Assert.NotNull(result);
		Assert.Null(result.Exception);
		Assert.Equal(H365SDK.AuthClient.Info.UserSn, result.UserSn);
	}

	[Fact]
	public void Logout_ClearsTokenAndProfile()
	{
		Login();
		LogoutResult result = null;
		H365SDK.AuthClient.Logout(r => result = r);
		TestHost.RunUntil(() => result != null);

		Assert.Null(result.Exception);
		Assert.Null(H365SDK.AuthClient.Info.Token);
		Assert.Null(H365SDK.AuthClient.Info.UserSn);
		Assert.False(H365UnitySDK.Preferences.ContainsKey("token"));
		Assert.False(H365UnitySDK.Preferences.ContainsKey("userSn"));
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
		Assert.Equal(("order-1", 4.99, false), (payment.OrderId, payment.Amount, payment.Paid));
		string[] page = Assert.Single(H365UnitySDK.PaymentPages);
		Assert.StartsWith(result.Info.TransactionUrl + "&", page[0]);
		Assert.Equal(new[] { payment.PaymentId, token }, page.Skip(1));
		Assert.Equal("unpaid", H365UnitySDK.LastPaymentPageResult);
	}

	[Fact]
	public void Purchase_Refused_ReportedAtOnceWithoutPage()
	{
		PurchaseResult result = Purchase("order-2");

		Assert.NotNull(result.Exception);
		Assert.Null(result.Info);
		Assert.Empty(Portal.Payments);
		Assert.Empty(H365UnitySDK.PaymentPages);
	}

	[Fact]
	public void DataAnalyst_Events_ReachPortalDeviceAndSingular()
	{
		int singular = SingularSDK.Events.Count;
		string token = Login().Token;
		Purchase("order-3");
		H365SDK.DataAnalystManager.LevelAchieved(3, 120);
		H365SDK.DataAnalystManager.TutorialCompletion("t1", "Intro");
		H365SDK.DataAnalystManager.ShowAds();
		H365SDK.DataAnalystManager.Registration();
		TestHost.RunUntil(() => Tracked("initiatedCheckoutEvent") && Tracked("levelAchievedEvent") && Tracked("tutorialCompletionEvent") && Tracked("showAdsEvent") && Tracked("gameRegister"));

		Assert.True(Tracked("gameInstall") && Tracked("gameStart") && Tracked("stepCompletionEvent", "dalbelio_sdk_validate"));
		Assert.Contains(Portal.TrackedEvents, e => e.EventName == "initiatedCheckoutEvent" && e.EventValue.Contains("gem_100") && e.Token == token);
		Assert.True(Tracked("levelAchievedEvent", "\"level\":3"));
		Assert.Equal(new[] { "gameInstall", "setUserSn", "gameStart", "gameRegister" }, H365UnitySDK.Tracking.Select(t => t.Key));
		Assert.Equal(H365SDK.AuthClient.Info.UserSn, SingularSDK.CustomUserId);
		Assert.Equal("Registration", SingularSDK.Events.Skip(singular).Single().Name);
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
		Assert.Equal((200, "{\"code\":1}"), (raw.StatusCode, raw.Data));
		Assert.True(paid);
	}
}
