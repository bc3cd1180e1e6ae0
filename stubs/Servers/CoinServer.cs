// Stand-in for the publisher's coin service (https://coins.example, reached through
// UnityWebRequest.HostMap) on http://127.0.0.1:18082/: coin balances of accounts named by the
// publisher token (EcchiGamerSDK.Token), the balance query the pay center makes and the spend the
// game server makes for a pay-center order. Coins come only from a test's own SetCoins.
using System.Collections.Generic;

namespace Servers
{
    public sealed class CoinServer : StandInServer
    {
        public const int Port = 18082;

        static readonly object startGate = new object();
        static CoinServer instance;

        /// <summary>The running server, or null before Start.</summary>
        public static CoinServer Instance { get { return instance; } }

        /// <summary>Starts the server once per process; later calls return the running one.</summary>
        public static CoinServer Start()
        {
            lock (startGate)
            {
                if (instance == null) instance = new CoinServer();
                return instance;
            }
        }

        readonly object gate = new object();
        readonly Dictionary<string, int> coins = new Dictionary<string, int>();

        CoinServer() : base(Port)
        {
        }

        /// <summary>Test hook: the account of this publisher token holds n coins (creates it).</summary>
        public void SetCoins(string user, int n)
        {
            lock (gate) coins[user] = n;
        }

        /// <summary>The balance of an account, or null when there is none.</summary>
        public int? GetCoins(string user)
        {
            lock (gate)
            {
                int n;
                return coins.TryGetValue(user, out n) ? n : (int?)null;
            }
        }

        public void Reset()
        {
            lock (gate) coins.Clear();
        }

        protected override Reply Handle(Request r)
        {
            switch (r.Path)
            {
                case "api/getUserCoins": return UserCoins(r);
                case "api/spendCoins": return r.Method == "POST" ? Spend(r) : Reply.Json(405, Answer("fail", "method not allowed", "", 0));
            }
            return Reply.Json(404, Answer("fail", "no such endpoint", "", 0));
        }

        /// <summary>The reply the pay center parses (the service spells "resason").</summary>
        static object Answer(string result, string reason, string account, int n)
        {
            return new { result = result, resason = reason, account = account, coins = n };
        }

        /// <summary>The token: a Bearer header (pay center) or a token field (game server).</summary>
        static string Token(Request r)
        {
            return r.BearerToken ?? r.Field("token");
        }

        Reply UserCoins(Request r)
        {
            string token = Token(r);
            lock (gate)
            {
                int n;
                if (token == null || !coins.TryGetValue(token, out n)) return Reply.Json(401, Answer("fail", "invalid token", "", 0));
                return Reply.Json(200, Answer("success", "", token, n));
            }
        }

        Reply Spend(Request r)
        {
            string token = Token(r);
            int amount;
            if (!int.TryParse(r.Field("amount"), out amount) || amount < 0)
                return Reply.Json(400, Answer("fail", "amount is required", "", 0));
            lock (gate)
            {
                int n;
                if (token == null || !coins.TryGetValue(token, out n)) return Reply.Json(401, Answer("fail", "invalid token", "", 0));
                if (n < amount) return Reply.Json(400, Answer("fail", "not enough coins", token, n));
                coins[token] = n - amount;
                return Reply.Json(200, Answer("success", "", token, n - amount));
            }
        }
    }
}
