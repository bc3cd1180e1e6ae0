// Stand-in for the game server (APIPath endpoints) on http://127.0.0.1:18080/: creates transactions
// for mall items read from mall_settings.json, lists and collects paid ones with the item's rewards,
// gives the 8X gateway page URL (the gateway is not served; only a test's SetPaid pays its orders),
// pays pay-center orders with the coin service, binds publisher accounts, and takes the payment
// callbacks that mark a transaction paid. State is in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public enum TransactionState { Created, Paid, Collected }

    public sealed class Transaction
    {
        public string Id;
        /// <summary>"gem", "package", "period_package" or "subscribe".</summary>
        public string Kind;
        public int ItemId;
        public float Price;
        public TransactionState State;
        /// <summary>8X gateway chosen (purchase_type), else null.</summary>
        public string Gateway;
        /// <summary>What paid it: the callback path, "paycenter" or "test".</summary>
        public string PaidBy;
    }

    public sealed class GameServer : StandInServer
    {
        public const int Port = 18080;

        /// <summary>The coin service the pay center spends from.</summary>
        static readonly string CoinServiceUrl = "http://127.0.0.1:" + CoinServer.Port + "/";

        static readonly object startGate = new object();
        static GameServer instance;
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>The running server, or null before Start.</summary>
        public static GameServer Instance { get { return instance; } }

        /// <summary>
        /// Starts the server once per process; later calls return the running one. The mall
        /// settings (Resources/mall_settings.json beside the program) are read before the port is
        /// taken, so a failed read leaves it free.
        /// </summary>
        public static GameServer Start()
        {
            lock (startGate)
            {
                if (instance == null)
                {
                    string path = Path.Combine(AppContext.BaseDirectory, "Resources", "mall_settings.json");
                    instance = new GameServer(JsonConvert.DeserializeObject<MallFile>(File.ReadAllText(path)));
                }
                return instance;
            }
        }

#pragma warning disable CS0649 // filled from mall_settings.json
        class Reward
        {
            public int type;
            public int value;
        }

        class MallEntry
        {
            public int id;
            public float price;
            public int gems;
            public List<Reward> rewards = new List<Reward>();
            public List<Reward> bonusReward = new List<Reward>();
        }

        class MallFile
        {
            public List<MallEntry> items = new List<MallEntry>();
            public List<MallEntry> packages = new List<MallEntry>();
            public List<MallEntry> periodPackages = new List<MallEntry>();
            public List<MallEntry> subscribes = new List<MallEntry>();
        }

#pragma warning restore CS0649

        class Binding
        {
            public string username;
            public string loginId;
        }

        static readonly Dictionary<string, string> purchaseKinds = new Dictionary<string, string>
        {
            { "mall/purchase_gem", "gem" },
            { "mall/purchase_package", "package" },
            { "mall/purchase_period_package", "period_package" },
            { "mall/subscribe", "subscribe" },
        };

        static readonly HashSet<string> callbackPaths = new HashSet<string>
        {
            "api/iap_drarivo/dalbelio_purchase",
            "api/iap_dalbelio/dalbelio_purchase",
            "api/iap_kimoji/kimoji_purchase",
            "api/iap_nutaku/nutaku_purchase",
            "api/iap_torvatra/torvatra_purchase",
            "api/iap_jsgame/jsgame_purchase",
        };

        /// <summary>8X gateways by purchase_type (PaymentGatewaySelection.paymentGateway).</summary>
        static readonly Dictionary<string, string> gateways = new Dictionary<string, string> { { "10", "WeChat" }, { "20", "AliPay" } };

        readonly Dictionary<string, Dictionary<int, MallEntry>> mall = new Dictionary<string, Dictionary<int, MallEntry>>();
        readonly object gate = new object();
        readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
        readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();
        int nextTransaction;

        /// <summary>Test hook: the collect answers retry "1" this many times before it collects.</summary>
        public volatile int RetryCollects;

        /// <summary>Test hook: the uncollected-record list answers 500.</summary>
        public volatile bool FailUncollected;

        GameServer(MallFile file) : base(Port)
        {
            mall["gem"] = file.items.ToDictionary(e => e.id);
            mall["package"] = file.packages.ToDictionary(e => e.id);
            mall["period_package"] = file.periodPackages.ToDictionary(e => e.id);
            mall["subscribe"] = file.subscribes.ToDictionary(e => e.id);
        }

        /// <summary>A copy of the transactions by id (the entries are the live records).</summary>
        public Dictionary<string, Transaction> Transactions
        {
            get { lock (gate) return new Dictionary<string, Transaction>(transactions); }
        }

        /// <summary>Forgets all transactions and bindings (ids keep counting, so they stay unique).</summary>
        public void Reset()
        {
            lock (gate)
            {
                transactions.Clear();
                bindings.Clear();
            }
            RetryCollects = 0;
            FailUncollected = false;
        }

        /// <summary>Test hook: the payment of a created transaction succeeds (as the 8X gateway would report).</summary>
        public void SetPaid(string transactionId)
        {
            lock (gate)
            {
                Transaction tx;
                if (!transactions.TryGetValue(transactionId, out tx)) throw new ArgumentException("unknown transaction " + transactionId);
                if (tx.State == TransactionState.Created)
                {
                    tx.State = TransactionState.Paid;
                    tx.PaidBy = "test";
                }
            }
        }

        protected override Reply Handle(Request r)
        {
            string kind;
            if (purchaseKinds.TryGetValue(r.Path, out kind)) return r.Method == "POST" ? Purchase(r, kind) : NotAllowed();
            if (callbackPaths.Contains(r.Path)) return r.Method == "POST" ? PaymentCallback(r) : NotAllowed();
            switch (r.Path)
            {
                case "mall/uncollected_record": return FailUncollected ? Error(500, "uncollected list failed") : Uncollected(r);
                case "mall/collect_transaction": return r.Method == "POST" ? Collect(r) : NotAllowed();
                case "mall/bc8x_purchase": return r.Method == "POST" ? BC8XPurchase(r) : NotAllowed();
                case "mall/paycenter_purchase": return r.Method == "POST" ? PayCenterPurchase(r) : NotAllowed();
                case "user/account_binding": return r.Method == "POST" ? AccountBinding(r) : NotAllowed();
            }
            return Reply.Json(404, new { error = "no such endpoint" });
        }

        static Reply NotAllowed()
        {
            return Reply.Json(405, new { error = "method not allowed" });
        }

        static Reply Error(int status, string message)
        {
            return Reply.Json(status, new { error = message });
        }

        Reply Purchase(Request r, string kind)
        {
            int id;
            if (!int.TryParse(r.Field("id"), out id)) return Error(400, "id is required");
            MallEntry entry;
            if (!mall[kind].TryGetValue(id, out entry)) return Error(404, "unknown item");
            lock (gate)
            {
                var tx = new Transaction { Id = "TX" + (++nextTransaction), Kind = kind, ItemId = id, Price = entry.price, State = TransactionState.Created };
                transactions[tx.Id] = tx;
                return Reply.Json(200, new { transaction_id = tx.Id, id = id });
            }
        }

        Reply Uncollected(Request r)
        {
            lock (gate)
            {
                var list = transactions.Values.Where(t => t.State == TransactionState.Paid).Select(t => t.Id).ToList();
                return Reply.Json(200, new { transactionIdList = list });
            }
        }

        Reply Collect(Request r)
        {
            string id = r.Field("transaction_id");
            if (id == null) return Error(400, "transaction_id is required");
            lock (gate)
            {
                if (RetryCollects > 0) { RetryCollects--; return Reply.Json(200, new { retry = "1" }); }
                Transaction tx;
                if (!transactions.TryGetValue(id, out tx)) return Error(400, "unknown transaction");
                if (tx.State == TransactionState.Created) return Error(400, "transaction not paid");
                if (tx.State == TransactionState.Collected) return Error(400, "transaction already collected");
                tx.State = TransactionState.Collected;
                MallEntry entry = mall[tx.Kind][tx.ItemId];
                List<Reward> rewards = tx.Kind == "gem" ? new List<Reward> { new Reward { type = 1, value = entry.gems } }
                    : tx.Kind == "subscribe" ? entry.bonusReward
                    : entry.rewards;
                return Reply.Json(200, new { transaction_id = tx.Id, rewards = rewards });
            }
        }

        /// <summary>
        /// The order id a payment callback names: orderId (portal), order_id (JsGame), transaction_id
        /// (Nutaku, TORVATRA) or the transactionId in Kimoji's extra parameters.
        /// </summary>
        static string OrderId(Request r)
        {
            string id = r.Field("orderId", "order_id", "transaction_id");
            if (id != null) return id;
            string extra = r.Field("extra");
            return extra == null ? null : (string)JObject.Parse(extra)["transactionId"];
        }

        Reply PaymentCallback(Request r)
        {
            string order = OrderId(r);
            if (order == null) return Error(400, "order id is required");
            string status = r.Field("status");
            if (status != null && status != "paid")
                return Error(400, "payment not paid: " + status);
            lock (gate)
            {
                Transaction tx;
                // Some channels send the order id with a "51-" prefix.
                if (!transactions.TryGetValue(order, out tx) && order.StartsWith("51-"))
                    transactions.TryGetValue(order.Substring(3), out tx);
                if (tx == null) return Error(404, "unknown order");
                if (tx.State == TransactionState.Created)
                {
                    tx.State = TransactionState.Paid;
                    tx.PaidBy = r.Path;
                }
                return Reply.Json(200, new { result = "ok" });
            }
        }

        Reply BC8XPurchase(Request r)
        {
            string id = r.Field("transaction_id");
            string type = r.Field("purchase_type");
            if (id == null) return Error(400, "transaction_id is required");
            if (type == null || !gateways.ContainsKey(type)) return Error(400, "unknown purchase_type");
            lock (gate)
            {
                Transaction tx;
                if (!transactions.TryGetValue(id, out tx)) return Error(400, "unknown transaction");
                if (tx.State != TransactionState.Created) return Error(400, "transaction already paid");
                tx.Gateway = gateways[type];
                string url = BaseUrl + "gateway/8x?transaction_id=" + Uri.EscapeDataString(id) + "&purchase_type=" + type;
                return Reply.Json(200, new { transaction_id = id, resultUrl = url });
            }
        }

        /// <summary>Pays a created transaction with the player's coins at the coin service.</summary>
        Reply PayCenterPurchase(Request r)
        {
            string id = r.Field("transaction_id");
            string token = r.Field("token");
            if (id == null || token == null) return Error(400, "token and transaction_id are required");
            float price;
            lock (gate)
            {
                Transaction tx;
                if (!transactions.TryGetValue(id, out tx)) return Error(400, "unknown transaction");
                if (tx.State != TransactionState.Created) return Error(400, "transaction already paid");
                price = tx.Price;
            }
            string body = JsonConvert.SerializeObject(new { token = token, amount = (int)Math.Ceiling(price) });
            HttpResponseMessage answer;
            try
            {
                answer = http.PostAsync(CoinServiceUrl + "api/spendCoins", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            }
            catch (Exception e)
            {
                return Error(502, "coin service unreachable: " + e.GetBaseException().Message);
            }
            JObject spent = JObject.Parse(answer.Content.ReadAsStringAsync().Result);
            if (!answer.IsSuccessStatusCode) return Error(400, (string)spent["resason"] ?? "coin payment refused");
            lock (gate)
            {
                Transaction tx = transactions[id];
                if (tx.State == TransactionState.Created)
                {
                    tx.State = TransactionState.Paid;
                    tx.PaidBy = "paycenter";
                }
            }
            return Reply.Json(200, new { result = "ok", transaction_id = id, coins = (int)spent["coins"] });
        }

        /// <summary>Binds a publisher account (login_type 5: uid + access_token) to a game login.</summary>
        Reply AccountBinding(Request r)
        {
            string type = r.Field("login_type");
            string uid = r.Field("uid");
            string token = r.Field("access_token");
            if (type != "5") return Error(400, "unsupported login_type");
            if (uid == null || token == null) return Error(400, "uid and access_token are required");
            lock (gate)
            {
                Binding binding;
                if (!bindings.TryGetValue(uid, out binding))
                {
                    binding = new Binding { username = "ecchi_" + uid, loginId = Guid.NewGuid().ToString("N") };
                    bindings[uid] = binding;
                }
                return Reply.Json(200, new { result = "ok", uid = uid, username = binding.username, login_id = binding.loginId });
            }
        }
    }
}
