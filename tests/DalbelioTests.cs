/*
 * Binds the shared publisher-SDK tests to H365SDK and its H365UnitySDK device. Each override
 * forwards to the matching H365SDK entry point, or gives the value the shared tests expect, so
 * every test in PublisherSdkTests runs once against this SDK. StartPurchase builds the same gem
 * item the shared tests check and maps the payment result into Purchased. The one test of its own
 * makes four data-analyst calls, waits until the portal has recorded each event, and then checks
 * what reached the device and Singular.
 */
using System;
using System.Linq;
using DALBELIO.Sdk.Unity;
using DALBELIO.Sdk.Unity.Auth;
using DALBELIO.Sdk.Unity.Payment;
using DALBELIO.Sdk.Unity.WebGL;
using Device.Dalbelio;
using UnityEngine;
using Xunit;

/// <summary>H365SDK (src/DALBELIO) against its device (H365UnitySDK) and the portal stand-ins: the shared tests, and the events only it reports.</summary>
public class DalbelioTests : PublisherSdkTests<H365UnitySDK>
{
	protected override void Initialize(string languageCode, Action done) { H365SDK.Initialize(languageCode, done); }
	protected override void InitializeGlobalVersion(string languageCode, bool hideLogo, Action done) { H365SDK.InitializeGlobalVersion(languageCode, hideLogo, done); }
	protected override string LanguageCode { get { return H365SDK.LanguageCode; } }
	protected override void SetLanguage(string languageCode) { H365SDK.SetLanguage(languageCode); }
	protected override void Login(Action<LoginResult> done) { H365SDK.AuthClient.Login(done); }
	protected override void Validate(Action<ValidateResult> done) { H365SDK.AuthClient.Validate(done); }
	protected override void Logout(Action<LogoutResult> done) { H365SDK.AuthClient.Logout(done); }
	protected override AuthInfo Info { get { return H365SDK.AuthClient.Info; } }
	protected override string DefaultLanguageCode { get { return "en-US"; } }
	protected override string ServiceId { get { return "dalbelio-service"; } }
	protected override string GlobalApiDomain { get { return "https://api.gameportal.example/api/v1"; } }
	/// <summary>
	/// True makes the shared tests require an "updateUserNotification True" device call after
	/// Initialize and after a login.
	/// </summary>
	protected override bool NotifiesUser { get { return true; } }

	protected override void StartPurchase(string orderId, Action<Purchased> done)
	{
		var item = new PaymentItem("gem_100", "100 Gems", 4.99, 1, "", "gems");
		// r.Info can be absent, and the null-conditional reads then leave PaymentId and
		// TransactionUrl null instead of throwing. Purchase_Refused_ReportedAtOnceWithoutPage
		// relies on that null PaymentId.
		H365SDK.PaymentClient.Purchase(new PaymentData(orderId, TestHost.GameDomain + "api/iap_dalbelio/dalbelio_purchase", "msg", item),
			r => done(new Purchased { Exception = r.Exception, PaymentId = r.Info?.PaymentId, TransactionUrl = r.Info?.TransactionUrl }));
	}

	protected override object AuthClient { get { return H365SDK.AuthClient; } }
	protected override GALDAVIA.Sdk.Unity.Domain.DomainService DomainService { get { return H365SDK.DomainService; } }
	protected override GALDAVIA.Sdk.Unity.Mobile.IDeepLinkHelper NewDeepLinkHelper() { return new DALBELIO.Sdk.Unity.Android.AndroidDeepLinkHelper(); }
	protected override Action<Action> AddDispatcher(GameObject go) { return go.AddComponent<MainThreadDispatcher>().Add; }

	protected override GameObject AddJsLib(Action<LoginResult> login, Action<int, string> raw, Action paid)
	{
		var go = new GameObject("JsLib");
		var js = go.AddComponent<JsLibCommunicate>();
		js.SetUserTokenCallback(login);
		// Only the status code and body are passed on, so the shared JsLib test can compare them
		// as one tuple, e.g. (200, "{\"code\":1}").
		js.SetRawResponseCallback(r => raw(r.StatusCode, r.Data));
		js.SetPaymentFinishCallback(paid);
		return go;
	}

	[Fact]
	public void DataAnalyst_LevelTutorialAdsAndRegistration_ReachPortalDeviceAndSingular()
	{
		// Singular events recorded before this test are counted, so the check below looks only at
		// the events this test causes.
		int singular = SingularSDK.Events.Count;
		H365SDK.DataAnalystManager.LevelAchieved(3, 120);
		H365SDK.DataAnalystManager.TutorialCompletion("t1", "Intro");
		H365SDK.DataAnalystManager.ShowAds();
		H365SDK.DataAnalystManager.Registration();
		// The portal receives events asynchronously, so the host is pumped until all four are
		// recorded, the level event with level 3 in its value and the tutorial event with its
		// name.
		TestHost.RunUntil(() => Tracked("levelAchievedEvent", "\"level\":3") && Tracked("tutorialCompletionEvent", "Intro") && Tracked("showAdsEvent") && Tracked("gameRegister"));

		// The device's last tracking entry must be gameRegister, and Registration must be the only
		// new Singular event, so the level, tutorial and ads calls send nothing to Singular.
		Assert.Equal("gameRegister", Native.Tracking.Last().Key);
		Assert.Equal("Registration", SingularSDK.Events.Skip(singular).Single().Name);
	}
}
