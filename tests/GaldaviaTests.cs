/*
 * Holds the tests that both publisher SDKs run. They are written once against abstract entry
 * points, which DalbelioTests and GaldaviaTests bind to their SDK, followed by the extra tests of
 * the GALDAVIA binding and its DrariVo kit. Each test drives the SDK and then pumps the host with
 * TestHost.RunUntil until a callback result or a recorded portal event appears. It reads device
 * state through Native and server state through Portal. Await, Purchase and Tracked turn the SDKs'
 * callback style into values a test can assert on, and the constructor resets the device state
 * before each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using DALBELIO.Sdk.Unity.Auth;
using Device.Dalbelio;
using GALDAVIA.Sdk.Unity;
using GALDAVIA.Sdk.Unity.Payment;
using Servers;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>
/// The tests both publisher SDKs share. GALDAVIA (GALDAVIASDK) and DALBELIO (H365SDK) are two
/// copies of one SDK, each against its own device class (TDevice) and the one portal stand-in; the
/// results of both are DALBELIO's Auth types (GALDAVIA's derive from them). A subclass gives its
/// SDK's entry points.
/// </summary>
public abstract class PublisherSdkTests<TDevice> : HostTest where TDevice : DalbelioUnitySDK<TDevice>
{
	/// <summary>The state of this SDK's device stand-in.</summary>
	protected abstract class Native : DalbelioUnitySDK<TDevice> { }

	/// <summary>What a purchase answered: the error, or the payment's id and page.</summary>
	protected class Purchased { public Exception Exception; public string PaymentId, TransactionUrl; }

	/// <summary>
	/// Every test reads and configures the one PortalServer.Instance through this property, e.g.
	/// AdsOn, RefuseLogin or ConfigNotJson, set before the SDK call they affect.
	/// </summary>
	protected static PortalServer Portal { get { return PortalServer.Instance; } }

	protected PublisherSdkTests()
	{
		// xUnit builds a new instance for each test, so this runs before every test. Without it,
		// calls, preferences and tracking from an earlier test would break assertions such as
		// Native.Calls.Single.
		Native.Reset();
	}

	protected abstract void Initialize(string languageCode, Action done);
	protected abstract void InitializeGlobalVersion(string languageCode, bool hideLogo, Action done);
	protected abstract string LanguageCode { get; }
	protected abstract void SetLanguage(string languageCode);
	protected abstract void Login(Action<LoginResult> done);
	protected abstract void Validate(Action<ValidateResult> done);
	protected abstract void Logout(Action<LogoutResult> done);
	protected abstract AuthInfo Info { get; }
	/// <summary>PaymentClient.Purchase of "gem_100" at 4.99 with this order id.</summary>
	protected abstract void StartPurchase(string orderId, Action<Purchased> done);
	/// <summary>A new GameObject with the SDK's JsLibCommunicate, its callbacks set.</summary>
	protected abstract GameObject AddJsLib(Action<LoginResult> login, Action<int, string> raw, Action paid);
	/// <summary>The SDK's AuthClient, whose Navigator entries are internal.</summary>
	protected abstract object AuthClient { get; }
	protected abstract GALDAVIA.Sdk.Unity.Domain.DomainService DomainService { get; }
	protected abstract GALDAVIA.Sdk.Unity.Mobile.IDeepLinkHelper NewDeepLinkHelper();
	/// <summary>Adds the SDK's MainThreadDispatcher to go; gives its Add.</summary>
	protected abstract Action<Action> AddDispatcher(GameObject go);

	/// <summary>The language kept for a code the SDK config does not list.</summary>
	protected abstract string DefaultLanguageCode { get; }
	/// <summary>The service id of the SDK's conf resource.</summary>
	protected abstract string ServiceId { get; }
	/// <summary>
	/// The API domain that InitializeGlobalVersion must put second in Native.Environment.
	/// </summary>
	protected abstract string GlobalApiDomain { get; }
	/// <summary>DALBELIO also updates the user notification, at start and after a login.</summary>
	protected abstract bool NotifiesUser { get; }

	/// <summary>
	/// The callback stores the result, and the host is pumped until it is non-null. T is limited to
	/// classes so that null can mean "not answered yet", which means a callback answering null
	/// would keep the wait going.
	/// </summary>
	protected static T Await<T>(Action<Action<T>> start) where T : class
	{
		T result = null;
		start(r => result = r);
		TestHost.RunUntil(() => result != null);
		return result;
	}

	/// <summary>
	/// Same for callbacks without a result: a flag set by the callback ends the wait.
	/// </summary>
	protected static void Await(Action<Action> start)
	{
		bool done = false;
		start(() => done = true);
		TestHost.RunUntil(() => done);
	}

	/// <summary>
	/// A null EventValue counts as empty. With the default empty valuePart, any event of that name
	/// matches, e.g. Tracked("showAdsEvent").
	/// </summary>
	protected static bool Tracked(string eventName, string valuePart = "")
	{
		return Portal.TrackedEvents.Any(e => e.EventName == eventName && (e.EventValue ?? "").Contains(valuePart));
	}

	/// <summary>Calls the AuthClient's internal NavigationLogin or NavigationLogout.</summary>
	void Navigate(string method, Delegate done)
	{
		// The method is looked up on the runtime type, because the members are not public, and
		// done is passed as its single argument. Its delegate type must therefore match the
		// parameter, e.g. Action<LoginResult> for NavigationLogin.
		AuthClient.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AuthClient, new object[] { done });
	}

	/// <summary>
	/// A field rather than a local, so the pause handler in
	/// Purchase_CreatesPaymentOpensPage_ResultAfterResume can see whether a result existed at each
	/// pause change.
	/// </summary>
	Purchased purchased;

	Purchased Purchase(string orderId)
	{
		// Cleared first, so a result left by an earlier Purchase in the same test cannot end the
		// wait at once.
		purchased = null;
		StartPurchase(orderId, r => purchased = r);
		TestHost.RunUntil(() => purchased != null);
		return purchased;
	}

	[Fact]
	public void Initialize_ReadsSdkConfig_SetsLanguagePortalAndFloatBall()
	{
		// "en" must resolve to the full code "en-US", both in the SDK and on the device.
		Await(done => Initialize("en", done));

		Assert.Equal(("en-US", "en-US"), (LanguageCode, Native.Language));
		// The first PortalConfig entry is false here but true after InitializeGlobalVersion with
		// hideLogo; the second entry is the portal's redeem page.
		Assert.Equal(false, Native.PortalConfig[0]);
		Assert.Equal(Portal.BaseUrl + "pages/redeem", Native.PortalConfig[1]);
		Assert.True(Native.FloatBallShown);
		// The notifying SDK must have sent this exact call, and the other must not have.
		Assert.Equal(NotifiesUser, Native.Calls.Contains("updateUserNotification True"));
		// Without Portal.AdsOn no overlay service id is set; compare
		// Initialize_AdsOn_ShowsOverlayForSignedInUser.
		Assert.Null(Native.AdsOverlayServiceId);

		SetLanguage("ja");
		Assert.Equal(("ja-JP", "ja-JP"), (LanguageCode, Native.Language));
		// An unlisted code does not fail. Afterwards the SDK reports its DefaultLanguageCode,
		// which is "en-US" for one SDK and "vi-VN" for the other.
		SetLanguage("fr");
		Assert.Equal(DefaultLanguageCode, LanguageCode);
	}

	[Fact]
	public void InitializeGlobalVersion_HideLogo_GlobalDomainsNoFloatBallNoNotification_LoginAndPurchaseOnGlobalHosts()
	{
		Await(done => InitializeGlobalVersion("zh-TW", true, done));

		Assert.Equal(("zh-TW", "zh-TW"), (LanguageCode, Native.Language));
		// Environment holds the domain, API domain and login URL in that order, as
		// DomainCheck_SavedDomainsDead_MovesToStandInDomains shows. Here the second entry must be
		// the global API domain.
		Assert.Equal(GlobalApiDomain, Native.Environment[1]);
		Assert.Equal(true, Native.PortalConfig[0]);
		// The global version does not initialize the float ball and sends no notification update,
		// even for the notifying SDK.
		Assert.False(Native.FloatBallInited);
		Assert.DoesNotContain(Native.Calls, c => c.StartsWith("updateUserNotification"));

		// Each global host is mapped to the portal's base URL before login; without this mapping,
		// the login and purchase requests would not reach the portal.
		foreach (string url in Native.Environment) UnityWebRequest.HostMap[new Uri(url).Host] = Portal.BaseUrl;
		LoginResult login = Await<LoginResult>(Login);
		Assert.Null(login.Exception);
		// The login page must be the third Environment entry followed by a query. Substring(8)
		// drops the 8-character "openURL " prefix.
		Assert.StartsWith(Native.Environment[2] + "?", Native.Calls.Single(c => c.StartsWith("openURL ")).Substring(8));
		Assert.StartsWith("SN", Info.UserSn);
		Assert.Null(Purchase("order-g").Exception);
		// Exactly one payment reached the portal, carrying the game's order id.
		Assert.Equal("order-g", Assert.Single(Portal.Payments).OrderId);
	}

	[Fact]
	public void Initialize_AdsOn_ShowsOverlayForSignedInUser()
	{
		// With ads on and a token already stored, the SDK starts with a signed-in user.
		Portal.AdsOn = true;
		Native.Preferences["token"] = "stored-token";

		Await(done => Initialize("en", done));
		// The overlay gets the service id of the SDK's conf resource, and a showAdsEvent is
		// recorded afterwards.
		Assert.Equal(ServiceId, Native.AdsOverlayServiceId);
		TestHost.RunUntil(() => Tracked("showAdsEvent"));
	}

	[Fact]
	public void Login_TokenFromLoginPage_ValidatedWhileAppPausedOnlyForPage()
	{
		// Records every pause change during login. The handler is removed in finally so that a
		// failing assert does not leave it on the static event.
		var pauses = new List<bool>();
		EngineHost.PauseChanged += pauses.Add;
		LoginResult result;
		try { result = Await<LoginResult>(Login); }
		finally { EngineHost.PauseChanged -= pauses.Add; }

		Assert.Null(result.Exception);
		// The app must pause exactly once, for the login page, and resume once. Any further pause,
		// e.g. around validation, would add entries.
		Assert.Equal(new[] { true, false }, pauses);
		Assert.StartsWith(Portal.LoginUrl + "?", Native.Calls.Single(c => c.StartsWith("openURL ")).Substring(8));
		// The token is kept both in the SDK's info and in the device preferences under "token".
		Assert.Equal((result.Token, result.Token), (Info.Token, Native.Preferences["token"]));
		Assert.StartsWith("SN", Info.UserSn);
		Assert.False(string.IsNullOrEmpty(Info.UserId));
		Assert.Equal(Info.UserSn, Native.Preferences["userSn"]);
		Assert.Equal(NotifiesUser, Native.Calls.Contains("updateUserNotification True"));
	}

	[Fact]
	public void Login_Refused_ReportsFailureAndFailedStep()
	{
		// The portal refuses the login, so no token, user or stored preference may remain.
		Portal.RefuseLogin = true;
		LoginResult result = Await<LoginResult>(Login);

		Assert.NotNull(result.Exception);
		Assert.Null(result.Token);
		Assert.Null(Info.UserSn);
		Assert.False(Native.Preferences.ContainsKey("token"));
		// The login step failed while the call step succeeded. The failure event is awaited, and
		// the success event is expected to be recorded by then.
		TestHost.RunUntil(() => Tracked("stepCompletionEvent", "\"dalbelio_sdk_login\",\"isSuccess\":false"));
		Assert.True(Tracked("stepCompletionEvent", "\"dalbelio_sdk_call_login\",\"isSuccess\":true"));
	}

	[Fact]
	public void Login_StoredTokenAfterRestart_SkipsLoginPage()
	{
		// The first login opens the page and stores the token. EngineHost.Reset then restarts the
		// host, and the test relies on the stored token surviving it.
		string token = Await<LoginResult>(Login).Token;
		EngineHost.Reset();

		Assert.Equal(token, Await<LoginResult>(Login).Token);
		// Still one openURL call in total, because the second login reused the stored token
		// without opening the page.
		Assert.Single(Native.Calls, c => c.StartsWith("openURL "));
		Assert.StartsWith("SN", Info.UserSn);
	}

	[Fact]
	public void Validate_WithoutLoginFails_AfterLoginCachedResultAnswersAtOnce()
	{
		// Without a token, Validate must fail and leave no user.
		Assert.NotNull(Await<ValidateResult>(Validate).Exception);
		Assert.Null(Info.UserSn);

		Await<LoginResult>(Login);
		ValidateResult result = null;
		// After a login the result is cached, and the callback runs inside Validate. That is why
		// result is read without pumping the host.
		Validate(r => result = r);
		Assert.Null(result.Exception);
		Assert.Equal(Info.UserSn, result.UserSn);
	}

	[Fact]
	public void Logout_SendsDeviceFields_ClearsTokenAndProfile()
	{
		Await<LoginResult>(Login);
		LogoutResult result = Await<LogoutResult>(Logout);

		Assert.Null(result.Exception);
		// The logout body must name the device's OS and give "sdk" as utm_medium.
		Assert.Equal(("Android", "sdk"), ((string)Portal.LogoutBody["os"], (string)Portal.LogoutBody["utm_medium"]));
		// Logout clears both the in-memory info and the stored preferences.
		Assert.Null(Info.Token);
		Assert.Null(Info.UserSn);
		Assert.False(Native.Preferences.ContainsKey("token"));
		Assert.False(Native.Preferences.ContainsKey("userSn"));
	}

	[Fact]
	public void Purchase_CreatesPaymentOpensPage_ResultAfterResume()
	{
		string token = Await<LoginResult>(Login).Token;
		Purchased result;
		bool pendingWhilePaused = false, deliveredAtResume = false;
		// On pause the result must still be missing, and on resume it must already be present, so
		// the answer comes when the app returns from the payment page.
		Action<bool> onPause = paused => { if (paused) pendingWhilePaused = purchased == null; else deliveredAtResume = purchased != null; };
		EngineHost.PauseChanged += onPause;
		try { result = Purchase("order-1"); }
		finally { EngineHost.PauseChanged -= onPause; }

		Assert.True(pendingWhilePaused && deliveredAtResume);
		Assert.Null(result.Exception);
		PortalPayment payment = Assert.Single(Portal.Payments);
		Assert.Equal(payment.PaymentId, result.PaymentId);
		// The payment carries the order and the 4.99 price, and stays unpaid because nothing marks
		// it paid here.
		Assert.Equal(("order-1", 4.99, false), (payment.OrderId, payment.Amount, payment.Paid));
		// One page is opened: the transaction URL with an extra query, then the payment id and the
		// token.
		string[] page = Assert.Single(Native.PaymentPages);
		Assert.StartsWith(result.TransactionUrl + "&", page[0]);
		Assert.Equal(new[] { payment.PaymentId, token }, page.Skip(1));
		Assert.Equal("unpaid", Native.LastPaymentPageResult);
	}

	[Fact]
	public void NavigationLoginThenLogout_EachAnswersTheNavigator()
	{
		// Login and logout through the navigator entries, reached by reflection, must each answer
		// without error and change the signed-in state.
		Assert.Null(Await<LoginResult>(done => Navigate("NavigationLogin", done)).Exception);
		Assert.StartsWith("SN", Info.UserSn);
		Assert.Null(Await<LogoutResult>(done => Navigate("NavigationLogout", done)).Exception);
		Assert.Null(Info.Token);
	}

	[Fact]
	public void DeepLinkHelper_CallWhileLoginPageOpen_EachCallbackGetsItsOwnAnswer()
	{
		var helper = NewDeepLinkHelper();
		string page = null, channel = null;
		// The channel is asked while the login page is still open. Each callback must get its own
		// answer: "google" for the channel and the page text for the page.
		helper.OpenURL(Portal.LoginUrl, r => page = r);
		helper.GetChannel(r => channel = r);
		TestHost.RunUntil(() => page != null);

		Assert.Equal("google", channel);
		Assert.Contains("Sign in", page);
	}

	[Fact]
	public void MainThreadDispatcher_ActionsAddedFromOtherThreads_EachRunsOnce()
	{
		Action<Action> add = AddDispatcher(new GameObject("Dispatcher"));
		// Two producer threads add 500000 actions each while the test thread pumps the host, so
		// adding races with the dispatcher's runs.
		const int each = 500000;
		int ran = 0;
		Exception error = null;
		// An exception on a producer thread would not fail the test by itself, so it is caught and
		// checked after the wait.
		ThreadStart produce = () => { try { for (int i = 0; i < each; i++) add(() => ran++); } catch (Exception e) { error = e; } };
		var threads = new[] { new Thread(produce), new Thread(produce) };
		foreach (Thread t in threads) t.Start();
		// The wait ends when both threads have finished and either an error occurred or at least
		// 1,000,000 actions ran. The equality below then shows that no action was lost or run
		// twice.
		TestHost.RunUntil(() => threads.All(t => !t.IsAlive) && (error != null || ran >= 2 * each));
		Assert.Null(error);
		Assert.Equal(2 * each, ran);
	}

	[Fact]
	public void Purchase_StartedAgainFromResultCallback_SecondGetsItsResult()
	{
		Purchased second = null;
		// The second purchase starts inside the first one's callback. Nobody is signed in, so the
		// test only requires that the nested call still gets an answer, and that the answer is an
		// error.
		StartPurchase("order-a", r => StartPurchase("order-b", r2 => second = r2));
		TestHost.RunUntil(() => second != null);
		Assert.NotNull(second.Exception);
	}

	[Fact]
	public void ConfigPagesNotJson_InitializeUsesDefaults_DomainCheckUsesBundledDomains()
	{
		// The portal serves config pages that are not JSON. Initialize must still finish with
		// defaults and show the float ball.
		Portal.ConfigNotJson = true;
		Await(done => Initialize("en", done));
		Assert.True(Native.FloatBallShown);

		bool? update = null;
		// The domain check must then use the SDK's bundled domains, answer true and save the
		// portal's API domain.
		DomainService.CheckSavedDomainAvailable(u => update = u);
		TestHost.RunUntil(() => update != null);
		Assert.Equal((true, Portal.ApiDomain), (update.Value, PlayerPrefs.GetString("H365DomainSettings_saved_api_domain")));
	}

	[Fact]
	public void DomainCheck_EveryConfigUrlDead_AnswersNoUpdate()
	{
		// The saved config lists one config URL that the test treats as dead and no API domains or
		// login URLs, so the check must answer false.
		PlayerPrefs.SetString("H365DomainSettings_saved_domain_config", "{\"configUrls\":[\"http://127.0.0.1:1/conf.json\"],\"apiDomains\":[],\"loginUrls\":[]}");
		bool? update = null;
		DomainService.CheckSavedDomainAvailable(u => update = u);
		TestHost.RunUntil(() => update != null);
		Assert.False(update.Value);
	}

	[Fact]
	public void Purchase_Refused_ReportedAtOnceWithoutPage()
	{
		// Nobody is signed in, so the portal refuses: no payment is created and no page is opened.
		Purchased result = Purchase("order-2");

		Assert.NotNull(result.Exception);
		Assert.Null(result.PaymentId);
		Assert.Empty(Portal.Payments);
		Assert.Empty(Native.PaymentPages);
	}

	[Fact]
	public void DataAnalyst_InstallStepAndCheckoutEvents_ReachPortalDeviceAndSingular()
	{
		// A login and then a purchase produce the install, start, validate-step and checkout
		// events checked below.
		string token = Await<LoginResult>(Login).Token;
		Purchase("order-3");
		TestHost.RunUntil(() => Tracked("initiatedCheckoutEvent"));

		Assert.True(Tracked("gameInstall") && Tracked("gameStart") && Tracked("stepCompletionEvent", "dalbelio_sdk_validate"));
		// The checkout event names the item and carries the login token.
		Assert.Contains(Portal.TrackedEvents, e => e.EventName == "initiatedCheckoutEvent" && e.EventValue.Contains("gem_100") && e.Token == token);
		// The device receives exactly three tracking calls, in this order: install, the user
		// serial, then start.
		Assert.Equal(new[] { "gameInstall", "setUserSn", "gameStart" }, Native.Tracking.Select(t => t.Key));
		Assert.Equal(Info.UserSn, SingularSDK.CustomUserId);
	}

	[Fact]
	public void DataAnalyst_SecondStart_ReportsGameStartNotInstall()
	{
		Await<LoginResult>(Login);
		// Restarts the host and clears the device tracking. The second Initialize must then report
		// only gameStart.
		EngineHost.Reset();
		Native.Tracking.Clear();

		Await(done => Initialize("en", done));
		Assert.Equal(new[] { "gameStart" }, Native.Tracking.Select(t => t.Key));
	}

	[Fact]
	public void DomainCheck_SavedDomainsDead_MovesToStandInDomains()
	{
		// The saved login URL, API domain and domain are all dead addresses, and the update time
		// is set to the current Unix milliseconds.
		PlayerPrefs.SetString("H365DomainSettings_saved_login_url", "http://127.0.0.1:1/login");
		PlayerPrefs.SetString("H365DomainSettings_saved_api_domain", "http://127.0.0.1:1");
		PlayerPrefs.SetString("H365DomainSettings_saved_domain", "http://127.0.0.1:1");
		PlayerPrefs.SetString("UpdatedDomainTimeMillis", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());

		Await<ValidateResult>(Validate);

		Assert.Equal(Portal.ApiDomain, PlayerPrefs.GetString("H365DomainSettings_saved_api_domain"));
		// After Validate, Environment must list the portal's API domain, the same domain with
		// "/api/v1", and its login URL.
		Assert.Equal(new[] { Portal.ApiDomain, Portal.ApiDomain + "/api/v1", Portal.LoginUrl }, Native.Environment);
	}

	[Fact]
	public void JsLibCommunicate_EachReceiverHandsItsStringToItsCallback()
	{
		var logins = new List<LoginResult>();
		(int, string) raw = default;
		bool paid = false;
		// The first JsLib gets all three callbacks. The second gets only the login callback, so
		// only a token message is sent to it.
		GameObject js = AddJsLib(logins.Add, (status, data) => raw = (status, data), () => paid = true);

		js.SendMessage("GetUserTokenCallback", "tok");
		// An empty token must arrive as a login result with no token and an exception.
		AddJsLib(logins.Add, null, null).SendMessage("GetUserTokenCallback", "");
		js.SendMessage("RawResponseCallback", "{\"code\":1}");
		js.SendMessage("PaymentFinishCallback", "done");

		Assert.Equal("tok", logins[0].Token);
		Assert.Null(logins[1].Token);
		Assert.NotNull(logins[1].Exception);
		// The raw response is reported with status 200 and its body unchanged.
		Assert.Equal((200, "{\"code\":1}"), raw);
		Assert.True(paid);
	}
}

/// <summary>GALDAVIASDK (src/GALDAVIA) against its device (TORVORIOUnitySDK) and portal stand-ins, and the DrariVo kit that pays through it.</summary>
public class GaldaviaTests : PublisherSdkTests<TORVORIOUnitySDK>
{
	protected override void Initialize(string languageCode, Action done) { GALDAVIASDK.Initialize(languageCode, done); }
	protected override void InitializeGlobalVersion(string languageCode, bool hideLogo, Action done) { GALDAVIASDK.InitializeGlobalVersion(languageCode, hideLogo, done); }
	protected override string LanguageCode { get { return GALDAVIASDK.LanguageCode; } }
	protected override void SetLanguage(string languageCode) { GALDAVIASDK.SetLanguage(languageCode); }
	protected override void Login(Action<LoginResult> done) { GALDAVIASDK.AuthClient.Login(done); }
	protected override void Validate(Action<ValidateResult> done) { GALDAVIASDK.AuthClient.Validate(done); }
	protected override void Logout(Action<LogoutResult> done) { GALDAVIASDK.AuthClient.Logout(done); }
	protected override AuthInfo Info { get { return GALDAVIASDK.AuthClient.Info; } }
	protected override string DefaultLanguageCode { get { return "vi-VN"; } }
	protected override string ServiceId { get { return "drarivo-service"; } }
	protected override string GlobalApiDomain { get { return "https://api.platform.example/api/v1"; } }
	/// <summary>
	/// False makes the shared tests require that no notification update call is sent.
	/// </summary>
	protected override bool NotifiesUser { get { return false; } }

	protected override void StartPurchase(string orderId, Action<Purchased> done)
	{
		var item = new PaymentItem("gem_100", "100 Gems", 4.99, 1, "", "gems");
		GALDAVIASDK.PaymentClient.Purchase(new PaymentData(orderId, TestHost.GameDomain + "api/iap_drarivo/dalbelio_purchase", "msg", item),
			r => done(new Purchased { Exception = r.Exception, PaymentId = r.Info?.PaymentId, TransactionUrl = r.Info?.TransactionUrl }));
	}

	protected override object AuthClient { get { return GALDAVIASDK.AuthClient; } }
	protected override GALDAVIA.Sdk.Unity.Domain.DomainService DomainService { get { return GALDAVIASDK.DomainService; } }
	protected override GALDAVIA.Sdk.Unity.Mobile.IDeepLinkHelper NewDeepLinkHelper() { return new GALDAVIA.Sdk.Unity.Android.AndroidDeepLinkHelper(); }
	protected override Action<Action> AddDispatcher(GameObject go) { return go.AddComponent<MainThreadDispatcher>().Add; }

	protected override GameObject AddJsLib(Action<LoginResult> login, Action<int, string> raw, Action paid)
	{
		var go = new GameObject("JsLib");
		var js = go.AddComponent<GALDAVIA.Sdk.Unity.WebGL.JsLibCommunicate>();
		js.SetUserTokenCallback(login);
		js.SetRawResponseCallback(r => raw(r.StatusCode, r.Data));
		js.SetPaymentFinishCallback(paid);
		return go;
	}

	static PayGems CashGem()
	{
		// With price 499 and isPayCash set, the DrariVo kit takes the cash path through the
		// portal.
		return new PayGems { id = 1, name = "100 Gems", price = 499, isPayCash = true };
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void DrariVoPayForIt_CashAfterLogin_PaymentWithTransactionIdThenClaim(bool paid)
	{
		Await<LoginResult>(Login);
		// In the paid case the portal marks each payment paid as soon as its page opens. In the
		// unpaid case it stays open and the kit reports failure.
		if (paid) TORVORIOUnitySDK.PaymentPageOpened += id => Portal.SetPaid(id);
		JSONNode reply = null;
		bool failed = false;
		PayKit.PayForIt(CashGem(), r => reply = r, () => failed = true);
		// Waits for the success reply when paid, and for the fail callback otherwise.
		TestHost.RunUntil(() => paid ? reply != null : failed);

		// The portal's order id is the game server's transaction id.
		string tx = Assert.Single(Portal.Payments).OrderId;
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, GameServer.Instance.Transactions[tx].State);
		if (paid)
		{
			// The reply lists that transaction, and the single reward-list popup shows 100.
			Assert.Equal(tx, reply["transactionIdList"][0].Value);
			Assert.Equal(100, Assert.Single(Assert.Single(Utility.OpenPopups, p => p.kind == MessagePopup.Kind.RewardList).rewards).Value);
		}
		else
		{
			Assert.Null(reply);
			// Unpaid keeps the transaction id and product type 1 saved for a later Restore.
			Assert.Equal((tx, 1), (PlayerPrefs.GetString("transaction_id"), PlayerPrefs.GetInt("product_type")));
		}
	}

	/// <summary>A cash purchase the portal refuses (nobody signed in): the kit keeps its item and keys.</summary>
	static void StartRefusedCashPurchase(Action<JSONNode> success, Action fail)
	{
		// Without a login the portal refuses, and the kit shows an alert while keeping its saved
		// transaction key.
		PayKit.PayForIt(CashGem(), success, fail);
		TestHost.RunUntil(() => Utility.OpenPopups.Any(p => p.kind == MessagePopup.Kind.Alert));
		Assert.True(PlayerPrefs.HasKey("transaction_id"));
	}

	[Fact]
	public void DrariVoSdkMessage_Code0000_CollectsCoidAndReportsPurchase()
	{
		JSONNode reply = null;
		StartRefusedCashPurchase(r => reply = r, () => { });
		// A paid transaction on the game server, which the native message below settles.
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 1);
		int reported = UserActivityStream.Instance.purchases.Count;

		// Sent by name to the PayKit object as the native side does, with RCODE "0000" and the
		// transaction as COID.
		AndroidDevice.UnitySendMessage("PayKit", "getSdkMessage", "{\"RCODE\":\"0000\",\"COID\":\"" + tx + "\"}");
		TestHost.RunUntil(() => reply != null);

		Assert.Equal(tx, reply["COID"].Value);
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
		// The new purchase report, the first one after the count taken above, must be completed.
		Assert.Equal("completed", UserActivityStream.Instance.purchases[reported].status);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
	}

	[Fact]
	public void DrariVoSdkMessage_OtherCode_FailsAndClearsKeys()
	{
		bool failed = false;
		StartRefusedCashPurchase(r => { }, () => failed = true);

		// Any code other than "0000" must run fail and clear both the transaction and the
		// product-setting keys.
		AndroidDevice.UnitySendMessage("PayKit", "getSdkMessage", "{\"RCODE\":\"9999\"}");
		TestHost.RunUntil(() => failed);
		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.False(PlayerPrefs.HasKey("product_setting_id"));
	}
}
