// Stand-in for the EcchiGamer publisher SDK (EcchiGamer.Sdk.Unity.EcchiGamerSDK): the members
// PayCenterPatKit calls. OpenAccountBindGame opens the publisher's bind page for a guest; the page
// answers nothing on its own. Only a test's own call settles it: CompleteBind(userId) signs the
// player in (a token is issued) and answers success; FailBind(message) answers failure.
// OpenPayment opens the publisher's coin top-up page on the device (Application.OpenURL).
using System;
using UnityEngine;

namespace EcchiGamer.Sdk.Unity
{
    public class UserInfo
    {
        public string user_id;
    }

    public class BindData
    {
        public UserInfo user_info;
    }

    public class BindResult
    {
        public bool IsSuccess;
        public BindData Data;
        public Exception Exception;
    }

    public static class EcchiGamerSDK
    {
        /// <summary>The publisher's coin top-up page.</summary>
        public const string PaymentPageUrl = "https://coins.example/topup";

        /// <summary>The signed-in player's token; null until a bind or login.</summary>
        public static string Token { get; set; }

        /// <summary>The e-mail of the bind request waiting on its page, or null.</summary>
        public static string PendingBindEmail { get; private set; }
        static Action<BindResult> pendingBind;

        public static void OpenAccountBindGame(string gameId, string email, Action<BindResult> callback)
        {
            PendingBindEmail = email;
            pendingBind = callback;
        }

        public static void OpenPayment()
        {
            Application.OpenURL(PaymentPageUrl + "?token=" + Uri.EscapeDataString(Token ?? ""));
        }

        /// <summary>Test hook: the player signs in on the bind page as userId.</summary>
        public static void CompleteBind(string userId)
        {
            Action<BindResult> callback = Take();
            Token = "ecchi-" + Guid.NewGuid().ToString("N");
            callback(new BindResult { IsSuccess = true, Data = new BindData { user_info = new UserInfo { user_id = userId } } });
        }

        /// <summary>Test hook: the bind page fails or is closed.</summary>
        public static void FailBind(string message)
        {
            Take()(new BindResult { Exception = new Exception(message) });
        }

        static Action<BindResult> Take()
        {
            if (pendingBind == null) throw new InvalidOperationException("no open bind page");
            Action<BindResult> callback = pendingBind;
            pendingBind = null;
            PendingBindEmail = null;
            return callback;
        }

        /// <summary>Test hook: signed out, no page open.</summary>
        public static void Reset() { Token = null; pendingBind = null; PendingBindEmail = null; }
    }
}
