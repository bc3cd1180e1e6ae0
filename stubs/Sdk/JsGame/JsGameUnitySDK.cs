// Stand-in for the JsGame publisher SDK (JsGame.Sdk.Unity.JsGameUnitySDK): the members JsGamePaykit calls.
// ShowPay opens the publisher's pay page for one order; the page answers nothing on its own (unpaid).
// Only a test's own call settles it: PayPending() pays the order (the publisher notifies the game
// server's callback URL with the order id) and answers ok; CancelPending() answers fail.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace JsGame.Sdk.Unity
{
    public class JsGameUnitySDK
    {
        public delegate void PaySuccess(string msg, string money);
        public delegate void PayFail(string msg, int code, string money);

        /// <summary>One order on the pay page.</summary>
        public class PayOrder
        {
            public string userId, amount, server, name, desc, orderId;
            internal PaySuccess ok;
            internal PayFail fail;
        }

        public const int CodeCancelled = -1;

        static JsGameUnitySDK _instance;
        public static JsGameUnitySDK Instance
        {
            get { return _instance ?? (_instance = new JsGameUnitySDK()); }
        }

        /// <summary>The game's notify URL as set in the publisher console: on the game's own server.</summary>
        static string NotifyUrl { get { return APIPath.API_MAIN_DOMAIN + "api/iap_jsgame/jsgame_purchase"; } }
        public PayOrder Pending { get; private set; }
        public readonly List<string> Toasts = new List<string>();

        public void ShowPay(string userId, string amount, string server, string name, string desc, string orderId, PaySuccess ok, PayFail fail)
        {
            var order = new PayOrder { userId = userId, amount = amount, server = server, name = name, desc = desc, orderId = orderId, ok = ok, fail = fail };
            decimal money;
            if (string.IsNullOrEmpty(orderId) || !decimal.TryParse(amount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out money) || money <= 0)
            {
                if (fail != null) fail("invalid order", 1, amount);
                return;
            }
            Pending = order;
        }

        public void ToastMesssage(string text)
        {
            Toasts.Add(text);
        }

        /// <summary>Test hook: the player pays the open order; the game server is notified, then ok answers.</summary>
        public void PayPending()
        {
            PayOrder order = Take();
            using (var http = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "order_id", order.orderId }, { "user_id", order.userId }, { "money", order.amount }, { "server", order.server } });
                http.PostAsync(NotifyUrl, form).Result.EnsureSuccessStatusCode();
            }
            if (order.ok != null) order.ok("success", order.amount);
        }

        /// <summary>Test hook: the player leaves the pay page without paying.</summary>
        public void CancelPending()
        {
            PayOrder order = Take();
            if (order.fail != null) order.fail("cancelled", CodeCancelled, order.amount);
        }

        PayOrder Take()
        {
            PayOrder order = Pending;
            if (order == null) throw new InvalidOperationException("no open pay page");
            Pending = null;
            return order;
        }

        /// <summary>Test hook: forget state between tests.</summary>
        public static void Reset() { _instance = null; }
    }
}
