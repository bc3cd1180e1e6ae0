// Stand-in for the Nutaku Unity SDK (namespace Nutaku.Unity): the members NutakuPatKit calls.
// The Nutaku payment API is held in memory here: PostPayment checks the payment and stores it
// (201 with the stored payment, 400 when the payment is not valid), GetPayment reads it back.
// The payment view answers nothing on its own (unpaid). Only a test's own call settles it:
// SdkPlugin.PayPending() marks the payment paid, calls its callbackUrl on the game server, then
// answers Succeeded; SdkPlugin.ClosePending(kind) answers Cancelled or Failed, unpaid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace Nutaku.Unity
{
    public class PaymentItem
    {
        public string itemId;
        public string itemName;
        public int unitPrice;
        public int quantity;
        public string imageUrl;
        public string description;
    }

    public class Payment
    {
        public string paymentId;
        public string callbackUrl;
        public string finishPageUrl;
        public string status;
        public string orderedTime;
        public string transactionUrl;
        public List<PaymentItem> paymentItems = new List<PaymentItem>();
    }

    public class RawResult
    {
        public int statusCode;
        public byte[] body;
    }

    public class RestApiResult<T>
    {
        public List<T> entry = new List<T>();
        public T GetFirstEntry() { return entry.Count > 0 ? entry[0] : default(T); }
    }

    public static class RestApi
    {
        public static RestApiResult<T> HandleRequestCallback<T>(RawResult raw)
        {
            if (raw.statusCode < 200 || raw.statusCode > 299)
                throw new InvalidOperationException("Nutaku API answered " + raw.statusCode);
            return JsonConvert.DeserializeObject<RestApiResult<T>>(Encoding.UTF8.GetString(raw.body));
        }
    }

    public static class RestApiHelper
    {
        internal const string StatusUnpaid = "unpaid", StatusPaid = "paid";
        internal static readonly Dictionary<string, Payment> Payments = new Dictionary<string, Payment>();
        static int nextId;

        public static void PostPayment(Payment payment, MonoBehaviour mono, Action<RawResult> callback)
        {
            mono.StartCoroutine(Answer(callback, () =>
            {
                string error = Check(payment);
                if (error != null) return Result(400, new { error = error });
                var stored = JsonConvert.DeserializeObject<Payment>(JsonConvert.SerializeObject(payment));
                stored.paymentId = "P" + (++nextId);
                stored.status = StatusUnpaid;
                stored.orderedTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                stored.transactionUrl = "nutaku-payment://" + stored.paymentId;
                Payments[stored.paymentId] = stored;
                return Result(201, new RestApiResult<Payment> { entry = { stored } });
            }));
        }

        public static void GetPayment(string paymentId, string value, MonoBehaviour mono, Action<RawResult> callback)
        {
            mono.StartCoroutine(Answer(callback, () =>
            {
                Payment stored;
                if (paymentId == null || !Payments.TryGetValue(paymentId, out stored)) return Result(404, new { error = "unknown payment" });
                return Result(200, new RestApiResult<Payment> { entry = { stored } });
            }));
        }

        static string Check(Payment payment)
        {
            if (payment == null) return "no payment";
            if (string.IsNullOrEmpty(payment.callbackUrl)) return "callbackUrl is required";
            if (payment.paymentItems == null || payment.paymentItems.Count == 0) return "paymentItems is required";
            foreach (PaymentItem item in payment.paymentItems)
            {
                if (string.IsNullOrEmpty(item.itemId) || string.IsNullOrEmpty(item.itemName)) return "itemId and itemName are required";
                if (item.unitPrice <= 0) return "unitPrice must be positive";
                if (item.quantity <= 0) return "quantity must be positive";
            }
            return null;
        }

        // The answer arrives on a later frame, as a web request's would.
        static IEnumerator Answer(Action<RawResult> callback, Func<RawResult> make)
        {
            yield return null;
            callback(make());
        }

        static RawResult Result(int status, object body)
        {
            return new RawResult { statusCode = status, body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)) };
        }

        /// <summary>Test hook: forget every payment.</summary>
        public static void Reset() { Payments.Clear(); SdkPlugin.Reset(); }
    }

    public enum WebViewEventKind { Succeeded, Failed, Cancelled }

    public class WebViewEvent
    {
        public WebViewEventKind kind;
        public string value;
        public string[] values;
        public string message;
    }

    public static class SdkPlugin
    {
        static Payment openPayment;
        static Action<WebViewEvent> openCallback;

        /// <summary>The payment whose page is open, or null.</summary>
        public static Payment OpenPayment { get { return openPayment; } }

        public static void OpenPaymentView(Payment payment, Action<WebViewEvent> callback)
        {
            Payment stored;
            if (payment == null || payment.paymentId == null || !RestApiHelper.Payments.TryGetValue(payment.paymentId, out stored))
            {
                callback(new WebViewEvent { kind = WebViewEventKind.Failed, message = "unknown payment", values = new string[0] });
                return;
            }
            openPayment = stored;
            openCallback = callback;
        }

        /// <summary>Test hook: the player pays on the open page; the game server's callbackUrl is called.</summary>
        public static void PayPending()
        {
            Payment payment = Take();
            payment.status = RestApiHelper.StatusPaid;
            using (var http = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "payment_id", payment.paymentId }, { "status", payment.status },
                    { "transaction_id", payment.paymentItems[0].itemId } });
                http.PostAsync(payment.callbackUrl, form).Result.EnsureSuccessStatusCode();
            }
            Answer(WebViewEventKind.Succeeded, payment, "paid");
        }

        /// <summary>Test hook: the page closes unpaid, with Cancelled or Failed.</summary>
        public static void ClosePending(WebViewEventKind kind, string message = null)
        {
            if (kind == WebViewEventKind.Succeeded) throw new ArgumentException("a page closes Succeeded only when paid");
            Answer(kind, Take(), message);
        }

        static Payment Take()
        {
            if (openPayment == null) throw new InvalidOperationException("no open payment view");
            Payment payment = openPayment;
            openPayment = null;
            return payment;
        }

        static void Answer(WebViewEventKind kind, Payment payment, string message)
        {
            Action<WebViewEvent> callback = openCallback;
            openCallback = null;
            callback(new WebViewEvent { kind = kind, value = payment.paymentId, values = new[] { payment.paymentId }, message = message });
        }

        internal static void Reset() { openPayment = null; openCallback = null; }
    }
}
