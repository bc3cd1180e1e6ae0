// Stand-in for the Kimoji publisher SDK (namespace SDKKimoji): the members KimojiPayKit calls.
// Purchase checks the order (name, price > 0, callback URL, extra parameters naming a transaction and
// this game's API key) and opens the pay page; the page answers nothing on its own (unpaid). Only a
// test's own call settles it: PayPending() pays (Kimoji posts to the order's callback URL with the
// extra parameters) and answers the success callback; CancelPending() answers the error callback.
using System;
using System.Collections.Generic;
using System.Net.Http;
using LitJson;
using Newtonsoft.Json;

namespace SDKKimoji
{
    public delegate void CallBack(JsonData result);
    public delegate void CallBackErr(string error);

    /// <summary>The extra parameters Kimoji hands back to the game server with the payment.</summary>
    public class PurchaseExtraParam
    {
        public string transactionId;
        public string gameAPIKey;
        public string platformCode;
    }

    /// <summary>The answer to one Purchase: delivered to the callbacks given to Subscribe.</summary>
    public class PurchaseCallBack
    {
        /// <summary>What Purchase was given (read by tests).</summary>
        public string name { get; internal set; }
        public string callbackUrl { get; internal set; }
        public string extra { get; internal set; }
        public int price { get; internal set; }
        CallBack onSuccess;
        CallBackErr onError;
        string error;
        JsonData result;
        bool answered;

        public void Subscribe(CallBack onSuccess, CallBackErr onError)
        {
            this.onSuccess = onSuccess;
            this.onError = onError;
            Deliver();
        }

        internal void Answer(JsonData result, string error)
        {
            this.result = result;
            this.error = error;
            answered = true;
            Deliver();
        }

        void Deliver()
        {
            if (!answered || (onSuccess == null && onError == null)) return;
            answered = false;
            if (error != null) { if (onError != null) onError(error); }
            else if (onSuccess != null) onSuccess(result);
        }
    }

    public class KimojiSdk
    {
        public static KimojiSdk instance = new KimojiSdk();

        /// <summary>The game's registration on the Kimoji platform.</summary>
        const string GameApiKey = "kimoji-game-key";
        const string PlatformCode = "android";

        public PurchaseCallBack Pending { get; private set; }

        public string getGameApiKey() { return GameApiKey; }
        public string getPlatformCode() { return PlatformCode; }

        public PurchaseCallBack Purchase(string name, int price, string callbackUrl, string extraParameters)
        {
            var call = new PurchaseCallBack { name = name, price = price, callbackUrl = callbackUrl, extra = extraParameters };
            string error = Check(call);
            if (error != null)
                call.Answer(null, error);
            else
                Pending = call;
            return call;
        }

        string Check(PurchaseCallBack call)
        {
            if (string.IsNullOrEmpty(call.name)) return "item name is required";
            if (call.price <= 0) return "price must be positive";
            if (string.IsNullOrEmpty(call.callbackUrl)) return "callback url is required";
            PurchaseExtraParam extra = null;
            try { extra = JsonConvert.DeserializeObject<PurchaseExtraParam>(call.extra ?? ""); } catch (Newtonsoft.Json.JsonException) { }
            if (extra == null || string.IsNullOrEmpty(extra.transactionId)) return "extra parameters need a transaction id";
            if (extra.gameAPIKey != GameApiKey) return "unknown game api key";
            return null;
        }

        /// <summary>Test hook: the player pays the open order; the callback URL is posted, then success answers.</summary>
        public void PayPending()
        {
            PurchaseCallBack call = Take();
            using (var http = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "extra", call.extra }, { "name", call.name }, { "price", call.price.ToString() } });
                http.PostAsync(call.callbackUrl, form).Result.EnsureSuccessStatusCode();
            }
            JsonData result = new JsonData();
            result["status"] = "paid";
            result["extra"] = call.extra;
            call.Answer(result, null);
        }

        /// <summary>Test hook: the player closes the pay page without paying.</summary>
        public void CancelPending()
        {
            Take().Answer(null, "cancelled");
        }

        PurchaseCallBack Take()
        {
            PurchaseCallBack call = Pending;
            if (call == null) throw new InvalidOperationException("no open purchase");
            Pending = null;
            return call;
        }

        /// <summary>Test hook: forget state between tests.</summary>
        public static void Reset() { instance = new KimojiSdk(); }
    }
}
