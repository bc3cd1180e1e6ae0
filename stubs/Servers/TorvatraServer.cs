// Stand-in for the TORVATRA publisher's payment API, on 127.0.0.1:18083: POST payments creates a
// payment and its page (transactionUrl); GET pay/<id> is that page, which stays unpaid. Only a
// test's own SetPaid marks a payment paid, which then calls the payment's callbackUrl on the game
// server with the order's transaction id (the payment item's itemId).
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class TorvatraServer : StandInServer
    {
        public const int Port = 18083;
        public static readonly string Url = "http://127.0.0.1:" + Port + "/";

        static readonly object startGate = new object();
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        static TorvatraServer instance;
        int nextId;

        public sealed class PaymentRecord
        {
            public string Id;
            /// <summary>The payment as posted, with the id, status, time and page URL it was given.</summary>
            public JObject Order;
            public bool Paid;
        }

        /// <summary>Payments by id.</summary>
        public readonly ConcurrentDictionary<string, PaymentRecord> Payments = new ConcurrentDictionary<string, PaymentRecord>();

        TorvatraServer() : base(Port) { }

        /// <summary>The running server, or null before Start.</summary>
        public static TorvatraServer Instance { get { return instance; } }

        /// <summary>Starts the server once per process; later calls return the running one.</summary>
        public static TorvatraServer Start()
        {
            lock (startGate)
                return instance ?? (instance = new TorvatraServer());
        }

        public void Reset()
        {
            Payments.Clear();
        }

        /// <summary>
        /// Test-only: the user paid on the page. Marks the payment paid and calls its callbackUrl
        /// (POST JSON {"paymentId", "transaction_id"}); returns the callback's HTTP status.
        /// </summary>
        public int SetPaid(string paymentId)
        {
            PaymentRecord record = Payments[paymentId];
            record.Paid = true;
            var body = new JObject
            {
                ["paymentId"] = record.Id,
                ["transaction_id"] = (string)record.Order["paymentItems"][0]["itemId"]
            };
            var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using (HttpResponseMessage answer = http.PostAsync((string)record.Order["callbackUrl"], content).Result)
                return (int)answer.StatusCode;
        }

        protected override Reply Handle(Request r)
        {
            if (r.Path == "payments" && r.Method == "POST") return PostPayment(r);
            if (r.Path.StartsWith("pay/") && r.Method == "GET") return Page(r.Path.Substring("pay/".Length));
            return Reply.Json(404, new { error = "not found" });
        }

        Reply PostPayment(Request r)
        {
            if (r.BearerToken == null) return Reply.Json(401, new { error = "unauthorized" });
            string error = r.Json == null ? "a JSON payment is required" : Check(r.Json);
            if (error != null) return Reply.Json(400, new { error = error });

            string id = "P" + Interlocked.Increment(ref nextId);
            JObject order = r.Json;
            order["paymentId"] = id;
            order["status"] = 1;
            order["orderedTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            order["transactionUrl"] = Url + "pay/" + id;
            Payments[id] = new PaymentRecord { Id = id, Order = order };
            return Reply.Json(201, new JObject { ["entry"] = new JArray(order) });
        }

        Reply Page(string id)
        {
            PaymentRecord record;
            if (!Payments.TryGetValue(id, out record)) return Reply.Json(404, new { error = "unknown payment" });
            return Reply.Json(200, new { paymentId = record.Id, status = record.Paid ? "paid" : "unpaid" });
        }

        /// <summary>A payment needs a callbackUrl and items with an id, a price above 0 and a quantity.</summary>
        static string Check(JObject order)
        {
            if (string.IsNullOrEmpty((string)order["callbackUrl"])) return "callbackUrl is required";
            var items = order["paymentItems"] as JArray;
            if (items == null || items.Count == 0) return "paymentItems is required";
            foreach (JToken item in items)
                if (string.IsNullOrEmpty((string)item["itemId"]) || ((int?)item["unitPrice"] ?? 0) <= 0 || ((int?)item["quantity"] ?? 0) <= 0)
                    return "invalid payment item";
            return null;
        }
    }
}
