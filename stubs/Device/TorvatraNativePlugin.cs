// Stand-in for the TORVATRA SDK's Android side: the Java classes com.torvatra.asdk.unity.NativePlugin
// (set up, login info / settings / social API / community JSON from its settings, web view,
// recommended games, toast, the store and other pages; results through UnitySendMessage to the
// plugin's GameObject) and com.torvatra.asdk.api.dmp.AiadSdkWrapper (spend, recorded).
// The payment page answers unpaid: it reads the page's state from the payment server when it
// closes, and only a test's own call (on the server) sets it paid.
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Device.Torvatra
{
    [JavaClass("com.torvatra.asdk.unity.NativePlugin")]
    public class NativePlugin
    {
        /// <summary>The device's settings: the JSON the plugin answers with.</summary>
        public static JObject Settings = DefaultSettings();

        /// <summary>Test switch: setUp throws, as a plugin that cannot start.</summary>
        public static bool FailSetUp;

        /// <summary>Test switch: getRecommendedGames answers with an error.</summary>
        public static bool FailRecommendedGames;

        /// <summary>Every call that reached the device, as "name" or "name arg".</summary>
        public static readonly List<string> Calls = new List<string>();

        public static readonly List<string> Toasts = new List<string>();

        /// <summary>Raised when a web view page opens: (page kind, url). A test may act on the page here.</summary>
        public static event Action<int, string> WebViewOpened;

        private static readonly HttpClient client = new HttpClient();

        private readonly string gameObjectName;

        public NativePlugin(string gameObjectName)
        {
            this.gameObjectName = gameObjectName;
        }

        public static void Reset()
        {
            Settings = DefaultSettings();
            FailSetUp = false;
            FailRecommendedGames = false;
            Calls.Clear();
            Toasts.Clear();
            WebViewOpened = null;
        }

        private static JObject DefaultSettings()
        {
            return JObject.Parse(@"{
                ""loginInfo"": {""userId"": ""1001"", ""nickname"": ""player"", ""language"": ""en""},
                ""sdkSettings"": {""titleId"": ""torvatra-title"", ""environment"": ""sandbox""},
                ""socialApiInfo"": {""endpoint"": ""http://127.0.0.1:18083/"", ""accessToken"": ""device-token""},
                ""communityInfo"": {""available"": true, ""title"": ""Community""},
                ""recommendedGames"": [{""appId"": ""g1"", ""title"": ""Game One"", ""iconUrl"": ""http://127.0.0.1:18083/icons/g1.png""}]
            }");
        }

        public void setUp()
        {
            Calls.Add("setUp");
            if (FailSetUp)
            {
                throw new InvalidOperationException("set up failed");
            }
        }

        public void reboot() { Calls.Add("reboot"); }

        public void tearDown() { Calls.Add("tearDown"); }

        public string getLoginInfoAsJson() { return Section("loginInfo"); }

        public string getSdkSettingsAsJson() { return Section("sdkSettings"); }

        public string getSocialApiInfoAsJson() { return Section("socialApiInfo"); }

        public string getCommunityInfoAsJson() { return Section("communityInfo"); }

        private static string Section(string name)
        {
            var section = Settings[name];
            return section == null ? "null" : section.ToString();
        }

        /// <summary>
        /// Opens the page; the app is paused while it is open. When it closes (a few frames later) the
        /// answer goes to OnWebViewResult: a payment page (kind 1) Succeeded when its server says
        /// paid, Cancelled when unpaid, Failed when it cannot load; another page Cancelled (closed).
        /// </summary>
        public void openWebView(int kind, string url, string subjectId)
        {
            Calls.Add("openWebView " + url);
            DevicePage.Open("TORVATRA WebView", () =>
            {
                var webViewEvent = kind == 1 ? PaymentPageResult(url) : new JObject
                {
                    ["kind"] = 2, ["value"] = url, ["message"] = "closed"
                };
                Send("OnWebViewResult", new JObject {["subjectId"] = subjectId, ["webViewEvent"] = webViewEvent});
            });
            var opened = WebViewOpened;
            if (opened != null) opened(kind, url);
        }

        private static JObject PaymentPageResult(string url)
        {
            try
            {
                using (var answer = client.GetAsync(Http.Route(url)).Result)
                {
                    var page = JObject.Parse(answer.Content.ReadAsStringAsync().Result);
                    if (!answer.IsSuccessStatusCode)
                    {
                        return new JObject {["kind"] = 1, ["value"] = url, ["message"] = (string) page["error"]};
                    }
                    bool paid = (string) page["status"] == "paid";
                    return new JObject
                    {
                        ["kind"] = paid ? 0 : 2, ["value"] = (string) page["paymentId"], ["message"] = paid ? "paid" : "closed unpaid"
                    };
                }
            }
            catch (Exception ex)
            {
                return new JObject {["kind"] = 1, ["value"] = url, ["message"] = ex.Message};
            }
        }

        public void getRecommendedGames(string subjectId)
        {
            Calls.Add("getRecommendedGames");
            var result = new JObject {["subjectId"] = subjectId, ["isError"] = FailRecommendedGames};
            if (!FailRecommendedGames)
            {
                result["games"] = Settings["recommendedGames"] ?? new JArray();
            }
            Send("OnGetRecommendedGamesResult", result);
        }

        public void showToast(string message, string subjectId)
        {
            Calls.Add("showToast " + message);
            Toasts.Add(message);
            Send("OnShowToastResult", new JObject {["subjectId"] = subjectId});
        }

        public void openGameStore() { Calls.Add("openGameStore"); }

        public void openMyGames() { Calls.Add("openMyGames"); }

        public void openInformation() { Calls.Add("openInformation"); }

        public void openCommunity() { Calls.Add("openCommunity"); }

        public void openTermsOfService() { Calls.Add("openTermsOfService"); }

        public void openRecommendedGame(string appId) { Calls.Add("openRecommendedGame " + appId); }

        public void openUpgradeDialogForGuest() { Calls.Add("openUpgradeDialogForGuest"); }

        public void openOfferWallAsDialog() { Calls.Add("openOfferWallAsDialog"); }

        public void openOfferWallAsFullScreen() { Calls.Add("openOfferWallAsFullScreen"); }

        public void openBannerItem(string redirectUrl) { Calls.Add("openBannerItem " + redirectUrl); }

        private void Send(string method, JObject message)
        {
            AndroidDevice.UnitySendMessage(gameObjectName, method, message.ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    [JavaClass("com.torvatra.asdk.api.dmp.AiadSdkWrapper")]
    public static class AiadSdkWrapper
    {
        /// <summary>Every amount spent, in order.</summary>
        public static readonly List<double> Spent = new List<double>();

        public static void spend(double amount)
        {
            Spent.Add(amount);
        }
    }
}
