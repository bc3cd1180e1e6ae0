// Stand-in for the publisher SDKs' Android side: the Java classes games.dalbelio.sdk.TORVORIOUnitySDK
// (GALDAVIA) and games.dalbelio.sdk.H365UnitySDK (DALBELIO), which share one surface (static
// methods answering through a games.dalbelio.sdk.DeepLinkCallback proxy: onSuccess/onFailure with one
// string). Each class keeps its own preferences (token, user profile, first start), answers with
// device ids, channel and manifest URLs from its settings, and records what it is told (language,
// environment domains, portal config, float ball, ads overlay, tracking). The login page and the
// payment page pause the app while open and answer when they close, a few frames later: the login
// page is fetched from the portal, which answers the deep link carrying the token; the payment page
// shows the payment's state, unpaid unless a test's own call paid it while the page was open. Both
// pages are fetched through the engine's host setting (UnityWebRequest.HostMap).
// Also com.unity3d.player.UnityPlayer: its currentActivity's onInvokeSDK is the pay center's native
// payment, recorded and answered unpaid.
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Device.Dalbelio
{
    [JavaClass("games.dalbelio.sdk.TORVORIOUnitySDK")]
    public class TORVORIOUnitySDK : DalbelioUnitySDK<TORVORIOUnitySDK>
    {
    }

    [JavaClass("games.dalbelio.sdk.H365UnitySDK")]
    public class H365UnitySDK : DalbelioUnitySDK<H365UnitySDK>
    {
    }

    /// <summary>The shared surface; the state is per SDK class (TSelf).</summary>
    public abstract class DalbelioUnitySDK<TSelf> where TSelf : DalbelioUnitySDK<TSelf>
    {
        /// <summary>The publisher portal stand-in, where the manifest URLs point.</summary>
        private const string Portal = "http://127.0.0.1:18081/";

        // ---- settings (the app's manifest and the device) ----
        private const string Channel = "google";
        private const string DomainConfigUrl = Portal + "domain-conf.json";
        private const string SSAID = "ssaid-0001";
        private const string AppSetId = "app-set-id-0001";
        private const string SdkConfigUrl = Portal + "sdk-conf.json";

        // ---- what the device keeps and was told ----
        /// <summary>The SDK's preferences: "token", "userId", "userSn", "started".</summary>
        public static readonly Dictionary<string, string> Preferences = new Dictionary<string, string>();
        /// <summary>Every call, as "name" or "name arg".</summary>
        public static readonly List<string> Calls = new List<string>();
        public static string Language;
        /// <summary>The last environment: domain, apiDomain, loginDomain.</summary>
        public static string[] Environment;
        /// <summary>The last portal config: hideLogo, then the nine page URLs and the e-mail.</summary>
        public static object[] PortalConfig;
        public static bool FloatBallInited;
        public static bool FloatBallShown;
        /// <summary>The service id of the last ads overlay shown, null when none was.</summary>
        public static string AdsOverlayServiceId;
        /// <summary>gameTracking calls: (eventName, data).</summary>
        public static readonly List<KeyValuePair<string, string>> Tracking = new List<KeyValuePair<string, string>>();
        /// <summary>Payment pages opened: (url, paymentId, serviceToken).</summary>
        public static readonly List<string[]> PaymentPages = new List<string[]>();
        /// <summary>What the last payment page showed when it closed: "paid", "unpaid" or the error.</summary>
        public static string LastPaymentPageResult;

        /// <summary>Raised when a payment page opens (paymentId): a test may pay it here.</summary>
        public static event Action<string> PaymentPageOpened;

        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static void Reset()
        {
            Preferences.Clear();
            Calls.Clear();
            Language = null;
            Environment = null;
            PortalConfig = null;
            FloatBallInited = false;
            FloatBallShown = false;
            AdsOverlayServiceId = null;
            Tracking.Clear();
            PaymentPages.Clear();
            LastPaymentPageResult = null;
            PaymentPageOpened = null;
        }

        public static void initDeviceInfo(object activity, AndroidJavaProxy callback) { Answer("initDeviceInfo", callback, "initDeviceInfo success"); }

        public static void getSSAID(object activity, AndroidJavaProxy callback) { Answer("getSSAID", callback, SSAID); }

        public static void getGAID(AndroidJavaProxy callback) { Answer("getGAID", callback, Application.advertisingIdentifier); }

        public static void getAppSetId(AndroidJavaProxy callback) { Answer("getAppSetId", callback, AppSetId); }

        public static void getChannel(object activity, AndroidJavaProxy callback) { Answer("getChannel", callback, Channel); }

        public static void getSDKConfigURLFromManifest(object activity, AndroidJavaProxy callback) { Answer("getSDKConfigURLFromManifest", callback, SdkConfigUrl); }

        public static void getDomainConfigURLFromManifest(object activity, AndroidJavaProxy callback) { Answer("getDomainConfigURLFromManifest", callback, DomainConfigUrl); }

        public static void getCustomEventRecordDomainURLFromManifest(object activity, AndroidJavaProxy callback) { Answer("getCustomEventRecordDomainURLFromManifest", callback, Portal); }

        public static void setLanguage(object activity, string languageCode, AndroidJavaProxy callback)
        {
            Language = languageCode;
            Answer("setLanguage " + languageCode, callback, "setLanguage success");
        }

        public static void setVersion(object activity, string version, AndroidJavaProxy callback)
        {
            Answer("setVersion " + version, callback, "setVersion success");
        }

        public static void setEnvironment(string domain, string apiDomain, string loginDomain, AndroidJavaProxy callback)
        {
            Environment = new[] { domain, apiDomain, loginDomain };
            Answer("setEnvironment " + apiDomain, callback, "setEnvironment success");
        }

        public static void setPortalConfig(bool hideLogo, string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail, AndroidJavaProxy callback)
        {
            PortalConfig = new object[] { hideLogo, redeemCodePageUrl, topUpPageUrl, transactionRecordPageUrl, notificationPageUrl, webSiteUrl, faqPageUrl, noticePageUrl, adsPageUrl, contactUsEmail };
            Answer("setPortalConfig", callback, "setPortalConfig success");
        }

        public static void initFloatBall(object activity, bool flag, AndroidJavaProxy callback)
        {
            FloatBallInited = true;
            Answer("initFloatBall", callback, "initFloatBall success");
        }

        public static void showFloatingBall(object activity, AndroidJavaProxy callback)
        {
            FloatBallShown = true;
            Answer("showFloatingBall", callback, "showFloatingBall success");
        }

        public static void hideFloatingBall(AndroidJavaProxy callback)
        {
            FloatBallShown = false;
            Answer("hideFloatingBall", callback, "hideFloatingBall success");
        }

        public static void showAdsOverlay(object activity, string serviceId, AndroidJavaProxy callback)
        {
            AdsOverlayServiceId = serviceId;
            Answer("showAdsOverlay " + serviceId, callback, "showAdsOverlay success");
        }

        public static void gameTracking(object activity, string eventName, string data)
        {
            Calls.Add("gameTracking " + eventName);
            Tracking.Add(new KeyValuePair<string, string>(eventName, data));
        }

        public static void updateUserNotification(object activity, string serviceToken, bool autoShowNotification, AndroidJavaProxy callback)
        {
            Answer("updateUserNotification " + autoShowNotification, callback, "updateUserNotification success");
        }

        /// <summary>"true" on the first call after install (or Reset), then "false".</summary>
        public static void checkFirstTimeStart(object activity, AndroidJavaProxy callback)
        {
            bool first = !Preferences.ContainsKey("started");
            Preferences["started"] = "true";
            Answer("checkFirstTimeStart", callback, first ? "true" : "false");
        }

        public static void setTokenToPreference(object activity, string token, AndroidJavaProxy callback)
        {
            Preferences["token"] = token;
            Answer("setTokenToPreference", callback, token);
        }

        public static void getTokenFromPreference(object activity, AndroidJavaProxy callback) { Answer("getTokenFromPreference", callback, Preference("token")); }

        public static void cleanTokenFromPreference(object activity, AndroidJavaProxy callback)
        {
            Preferences.Remove("token");
            Answer("cleanTokenFromPreference", callback, "");
        }

        public static void setUserProfile(object activity, string userId, string userSn, AndroidJavaProxy callback)
        {
            Preferences["userId"] = userId;
            Preferences["userSn"] = userSn;
            Answer("setUserProfile " + userSn, callback, "setUserProfile success");
        }

        public static void getUserIdFromPreference(object activity, AndroidJavaProxy callback) { Answer("getUserIdFromPreference", callback, Preference("userId")); }

        public static void getUserSnFromPreference(object activity, AndroidJavaProxy callback) { Answer("getUserSnFromPreference", callback, Preference("userSn")); }

        public static void cleanUserProfileFromPreference(object activity, AndroidJavaProxy callback)
        {
            Preferences.Remove("userId");
            Preferences.Remove("userSn");
            Answer("cleanUserProfileFromPreference", callback, "");
        }

        /// <summary>
        /// The login page. When it closes it answers onSuccess with the deep link the portal sent
        /// back (carrying the token), or onFailure("") when the portal signed nobody in.
        /// </summary>
        public static void openURL(object activity, string url, AndroidJavaProxy callback)
        {
            Calls.Add("openURL " + url);
            DevicePage.Open(typeof(TSelf).Name + " Page", () =>
            {
                string link = Fetch(url, out int status);
                if (status >= 200 && status < 300 && !string.IsNullOrEmpty(link))
                {
                    callback.Invoke("onSuccess", new object[] { link.Trim() });
                }
                else
                {
                    callback.Invoke("onFailure", new object[] { "" });
                }
            });
        }

        /// <summary>
        /// The payment page: nobody pays on it. When it closes it reads the payment's state from the
        /// page and answers it ("paid" or "unpaid"; onFailure with the error when it cannot load).
        /// </summary>
        public static void openURLForPayment(object activity, string url, string paymentId, string serviceToken, AndroidJavaProxy callback)
        {
            PaymentPages.Add(new[] { url, paymentId, serviceToken });
            Calls.Add("openURLForPayment " + paymentId);
            DevicePage.Open(typeof(TSelf).Name + " Page", () =>
            {
                string page = Fetch(url, out int status);
                bool loaded = status >= 200 && status < 300;
                LastPaymentPageResult = !loaded ? (page ?? "") : page.Contains(">PAID<") ? "paid" : "unpaid";
                callback.Invoke(loaded ? "onSuccess" : "onFailure", new object[] { LastPaymentPageResult });
            });
            PaymentPageOpened?.Invoke(paymentId);
        }

        /// <summary>GET of a page: its body and status (0 and the error text without an answer).</summary>
        private static string Fetch(string url, out int status)
        {
            try
            {
                using (HttpResponseMessage response = client.GetAsync(Http.Route(url)).Result)
                {
                    status = (int)response.StatusCode;
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                status = 0;
                return e.GetBaseException().Message;
            }
        }

        private static string Preference(string key)
        {
            string value;
            return Preferences.TryGetValue(key, out value) ? value : "";
        }

        private static void Answer(string call, AndroidJavaProxy callback, string result)
        {
            Calls.Add(call);
            callback.Invoke("onSuccess", new object[] { result });
        }
    }

    [JavaClass("com.unity3d.player.UnityPlayer")]
    public class UnityPlayer
    {
        public static UnityPlayerActivity currentActivity = new UnityPlayerActivity();
    }

    /// <summary>The game's activity.</summary>
    public class UnityPlayerActivity
    {
        /// <summary>The pay center's payments: (token, coid).</summary>
        public static readonly List<string[]> InvokedSDK = new List<string[]>();

        /// <summary>The GameObject the pay center SDK answers (the pay center kit's host).</summary>
        private const string SdkMessageReceiver = "Main Camera";

        public static void Reset()
        {
            InvokedSDK.Clear();
        }

        /// <summary>The pay center's native payment: nobody pays here, so it answers unpaid.</summary>
        public void onInvokeSDK(string token, string coid)
        {
            InvokedSDK.Add(new[] { token, coid });
            var answer = new JObject { ["RCODE"] = "9999", ["RMSG"] = "unpaid", ["COID"] = coid };
            AndroidDevice.UnitySendMessage(SdkMessageReceiver, "getSdkMessage", answer.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
