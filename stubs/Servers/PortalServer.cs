// Stand-in for the publisher portal of both SDKs (DALBELIO, GALDAVIA) on http://127.0.0.1:18081/:
// readiness, the login page (issues a token; also at the global versions' path "login.html"), user
// info and logout for a Bearer token, payments and their pages (unpaid until a test's SetPaid, which
// then calls the order's callback URL), the SDK and domain config JSON, and event tracking. API paths
// may carry the SDK's "/api/v1" prefix. The global hosts reach it through UnityWebRequest.HostMap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class PortalPayment
    {
        public string PaymentId;
        public string OrderId;
        public string CallbackUrl;
        public string ItemName;
        public double Amount;
        public string Currency;
        public long OrderTime;
        public bool Paid;
    }

    public sealed class TrackedEvent
    {
        public string EventName;
        public string EventValue;
        /// <summary>The Bearer token sent with it, null without one.</summary>
        public string Token;
    }

    public sealed class PortalServer : StandInServer
    {
        public const int Port = 18081;

        static readonly object startGate = new object();
        static PortalServer instance;
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>The running server, or null before Start.</summary>
        public static PortalServer Instance { get { return instance; } }

        /// <summary>Starts the server once per process; later calls return the running one.</summary>
        public static PortalServer Start()
        {
            lock (startGate)
            {
                if (instance == null) instance = new PortalServer();
                return instance;
            }
        }

        class User
        {
            public string UserSn;
            public string Uuid;
        }

        /// <summary>Test hook: the login page refuses to sign anyone in (403, no token).</summary>
        public volatile bool RefuseLogin;

        /// <summary>Test hook: the SDK config turns the ads overlay on (adsOn).</summary>
        public volatile bool AdsOn;

        /// <summary>Test hook: the SDK and domain config addresses answer an error page (200, HTML).</summary>
        public volatile bool ConfigNotJson;

        /// <summary>The JSON body of the last logout, null before one.</summary>
        public volatile JObject LogoutBody;

        readonly object gate = new object();
        readonly Dictionary<string, User> users = new Dictionary<string, User>();
        readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        readonly Dictionary<string, PortalPayment> payments = new Dictionary<string, PortalPayment>();
        readonly List<TrackedEvent> trackedEvents = new List<TrackedEvent>();
        int nextUser, nextPayment;

        PortalServer() : base(Port)
        {
        }

        /// <summary>The API domain listed in the domain config (the SDK adds "/api/v1").</summary>
        public string ApiDomain { get { return BaseUrl.TrimEnd('/'); } }
        public string LoginUrl { get { return BaseUrl + "login"; } }
        string SdkConfigUrl { get { return BaseUrl + "sdk-conf.json"; } }
        string DomainConfigUrl { get { return BaseUrl + "domain-conf.json"; } }

        public List<TrackedEvent> TrackedEvents
        {
            get { lock (gate) return trackedEvents.ToList(); }
        }

        /// <summary>The payments in the order they were made.</summary>
        public List<PortalPayment> Payments
        {
            get { lock (gate) return payments.Values.ToList(); }
        }

        public void Reset()
        {
            lock (gate)
            {
                users.Clear();
                tokens.Clear();
                payments.Clear();
                trackedEvents.Clear();
            }
            RefuseLogin = false;
            AdsOn = false;
            ConfigNotJson = false;
            LogoutBody = null;
        }

        /// <summary>
        /// Test hook: the player pays this payment; the portal then posts {orderId, paymentId, status}
        /// as JSON to its callback URL. Returns that call's HTTP status.
        /// </summary>
        public int SetPaid(string paymentId)
        {
            PortalPayment payment;
            lock (gate)
            {
                if (!payments.TryGetValue(paymentId, out payment)) throw new ArgumentException("unknown payment " + paymentId);
                payment.Paid = true;
            }
            string body = JsonConvert.SerializeObject(new { orderId = payment.OrderId, paymentId = payment.PaymentId, status = "paid" });
            using (HttpResponseMessage answer = http.PostAsync(payment.CallbackUrl, new StringContent(body, Encoding.UTF8, "application/json")).Result)
                return (int)answer.StatusCode;
        }

        protected override Reply Handle(Request r)
        {
            string path = r.Path.StartsWith("api/v1/") ? r.Path.Substring(7) : r.Path;
            if (ConfigNotJson && path.EndsWith("-conf.json")) return Reply.Text(200, Html("Error", "<p>Service unavailable</p>"), "text/html");
            switch (path)
            {
                case "readiness": return Reply.Text(200, "OK");
                case "cps/track": return r.Method == "POST" ? Track(r) : Api(405, "method not allowed");
                case "login":
                case "login.html": return LoginPage(r);
                case "user/get-user-info": return UserInfo(r);
                case "user/logout": return r.Method == "POST" ? Logout(r) : Api(405, "method not allowed");
                case "payment": return r.Method == "POST" ? CreatePayment(r) : Api(405, "method not allowed");
                case "payment-page": return PaymentPage(r);
                case "sdk-conf.json": return Reply.Json(200, SdkConfig());
                case "domain-conf.json":
                    return Reply.Json(200, new { configUrls = new[] { DomainConfigUrl }, apiDomains = new[] { ApiDomain }, loginUrls = new[] { LoginUrl } });
            }
            return Api(404, "no such endpoint");
        }

        /// <summary>The portal's reply envelope {code, data, message}.</summary>
        static Reply Api(int status, string message, int code = -1, object data = null)
        {
            return Reply.Json(status, new { code = code == -1 ? status : code, data = data, message = message });
        }

        User SignedIn(Request r)
        {
            string token = r.BearerToken;
            lock (gate)
            {
                User user;
                return token != null && tokens.TryGetValue(token, out user) ? user : null;
            }
        }

        /// <summary>
        /// Without a callback query: the sign-in page (HTML). With the SDK's query (merchantId,
        /// serviceId, callback): signs in the account named by "account" (default "player") and
        /// answers 200 with the deep-link URL as the plain-text body: callback + "?token=..." (or
        /// "&token=..." when the callback has a query). Refused: 403, no token.
        /// </summary>
        Reply LoginPage(Request r)
        {
            string callback = r.Field("callback");
            if (callback == null) return Reply.Text(200, Html("Sign in", "<form><input name=\"account\"><button>Sign in</button></form>"), "text/html");
            if (RefuseLogin) return Reply.Text(403, "login refused");
            if (r.Field("merchantId") == null || r.Field("serviceId") == null) return Reply.Text(400, "merchantId and serviceId are required");
            string account = r.Field("account") ?? "player";
            string token = Guid.NewGuid().ToString("N");
            lock (gate)
            {
                User user;
                if (!users.TryGetValue(account, out user))
                {
                    user = new User { UserSn = "SN" + (++nextUser), Uuid = Guid.NewGuid().ToString() };
                    users[account] = user;
                }
                tokens[token] = user;
            }
            return Reply.Text(200, callback + (callback.Contains("?") ? "&" : "?") + "token=" + Uri.EscapeDataString(token));
        }

        Reply UserInfo(Request r)
        {
            User user = SignedIn(r);
            if (user == null) return Api(401, "invalid token");
            return Api(200, "ok", 0, new { userSn = user.UserSn, uuid = user.Uuid });
        }

        Reply Logout(Request r)
        {
            string token = r.BearerToken;
            LogoutBody = r.Json;
            lock (gate)
            {
                if (token == null || !tokens.Remove(token)) return Api(401, "invalid token");
            }
            return Api(200, "ok", 0);
        }

        /// <summary>Creates an unpaid payment from a PaymentRequestBody (JSON).</summary>
        Reply CreatePayment(Request r)
        {
            User user = SignedIn(r);
            if (user == null) return Api(401, "invalid token");
            JObject body = r.Json;
            JObject item = body == null ? null : body["item"] as JObject;
            string orderId = r.Field("orderId");
            string callbackUrl = r.Field("callbackUrl");
            Uri callback;
            if (orderId == null) return Api(400, "orderId is required");
            if (callbackUrl == null || !Uri.TryCreate(callbackUrl, UriKind.Absolute, out callback) || !callback.Scheme.StartsWith("http"))
                return Api(400, "callbackUrl must be an http URL");
            if (item == null || string.IsNullOrEmpty((string)item["itemId"])) return Api(400, "item is required");
            double unitPrice = item.Value<double?>("unitPrice") ?? 0;
            int quantity = item.Value<int?>("quantity") ?? 0;
            if (unitPrice <= 0 || quantity <= 0) return Api(400, "item needs a positive unitPrice and quantity");
            lock (gate)
            {
                var payment = new PortalPayment
                {
                    PaymentId = "P" + (++nextPayment), OrderId = orderId, CallbackUrl = callbackUrl,
                    ItemName = (string)item["itemName"], Amount = unitPrice * quantity,
                    Currency = r.Field("currency") ?? "USD",
                    OrderTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                payments[payment.PaymentId] = payment;
                return Api(200, "ok", 1, new
                {
                    paymentId = payment.PaymentId, paymentStatus = 0, orderTime = payment.OrderTime,
                    transactionUrl = BaseUrl + "payment-page?paymentId=" + payment.PaymentId
                });
            }
        }

        /// <summary>The payment page: shows the payment and its status (nobody pays here).</summary>
        Reply PaymentPage(Request r)
        {
            string id = r.Field("paymentId");
            lock (gate)
            {
                PortalPayment p;
                if (id == null || !payments.TryGetValue(id, out p)) return Reply.Text(404, Html("Payment", "<p>Unknown payment</p>"), "text/html");
                string body = "<h1>" + WebUtility.HtmlEncode(p.ItemName ?? "") + "</h1><p>Order " + WebUtility.HtmlEncode(p.OrderId) +
                              "</p><p>Amount " + p.Amount + " " + WebUtility.HtmlEncode(p.Currency) + "</p><p id=\"status\">" + (p.Paid ? "PAID" : "UNPAID") + "</p>";
                return Reply.Text(200, Html("Payment " + p.PaymentId, body), "text/html");
            }
        }

        static string Html(string title, string body)
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) +
                   "</title></head><body>" + body + "</body></html>";
        }

        Reply Track(Request r)
        {
            string name = r.Field("eventName");
            if (name == null) return Api(400, "eventName is required");
            lock (gate)
                trackedEvents.Add(new TrackedEvent { EventName = name, EventValue = r.Field("eventValue"), Token = r.BearerToken });
            return Api(200, "ok", 0);
        }

        /// <summary>The flat SDKConfigResult both SDKs parse; its pages are on this server.</summary>
        object SdkConfig()
        {
            var languages = new Dictionary<string, string>
            {
                { "en", "en-US" }, { "en-US", "en-US" }, { "zh-TW", "zh-TW" }, { "zh-CN", "zh-CN" }, { "ja", "ja-JP" }, { "ja-JP", "ja-JP" }, { "vi-VN", "vi-VN" },
            };
            var faq = languages.Values.Distinct().ToDictionary(l => l, l => BaseUrl + "pages/faq?lang=" + l);
            var notice = languages.Values.Distinct().ToDictionary(l => l, l => BaseUrl + "pages/notice?lang=" + l);
            return new
            {
                adsOn = AdsOn,
                languages = languages,
                configUrl = SdkConfigUrl,
                redeemCodePageUrl = BaseUrl + "pages/redeem",
                topUpPageUrl = BaseUrl + "pages/top-up",
                transactionRecordPageUrl = BaseUrl + "pages/transactions",
                notificationPageUrl = BaseUrl + "pages/notifications",
                webSiteUrl = BaseUrl + "pages/home",
                faqPageUrls = faq,
                noticePageUrls = notice,
                adsPageUrl = BaseUrl + "pages/ads",
                contactUsEmail = "support@portal.example",
                appsflyerExcludeList = new string[0],
                singularExcludeList = new string[0],
                matomoExcludeList = new string[0],
                customEventRecordExcludeList = new string[0],
                appsflyerOn = false,
                singularOn = true,
                matomoOn = true,
                customEventRecordOn = true,
            };
        }
    }
}
