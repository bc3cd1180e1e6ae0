/*
 * Receives string callbacks on a Unity component and forwards them to Action handlers registered
 * beforehand. Each handler is one-shot: it is cleared after it runs, so a second callback without
 * a new Set call reaches no handler.
 */
using DALBELIO.Sdk.Unity.Auth;
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.WebGL {
    public class JsLibCommunicate : MonoBehaviour {
        private Action<LoginResult> getUserTokenCallback;
        private Action<RawResponse> rawResponseCallback;
        private Action paymentFinishCallback;
        public void SetUserTokenCallback(Action<LoginResult> getUserTokenCallback)
        {
            this.getUserTokenCallback = getUserTokenCallback;
        }
        public void GetUserTokenCallback(string token)
        {
            // An empty or null token becomes a failed LoginResult instead of a successful one.
            var result = string.IsNullOrEmpty(token) ? new LoginResult(new Exception("The authentication is invalid.")) : new LoginResult(token);
            if(getUserTokenCallback != null)getUserTokenCallback(result);
            getUserTokenCallback = null;
        }

        public void SetRawResponseCallback(Action<RawResponse> rawResponseCallback)
        {
            this.rawResponseCallback = rawResponseCallback;
        }

        public void RawResponseCallback(string result)
        {
            // An empty result is passed on as null, and any other text is wrapped as status 200
            // with no error.
            RawResponse rawResponse = string.IsNullOrEmpty(result) ? null : new RawResponse(200, result, null);
            if(rawResponseCallback != null)rawResponseCallback(rawResponse);
            rawResponseCallback =null;
        }

        public void SetPaymentFinishCallback(Action paymentFinishCallback)
        {
            this.paymentFinishCallback = paymentFinishCallback;
        }

        public void PaymentFinishCallback(string result)
        {
            Debug.Log("PaymentFinishCallback : "+ result);


            // The result text is only logged; the handler gets no arguments.
            if(paymentFinishCallback != null)paymentFinishCallback();

            paymentFinishCallback = null;
        }
    }
}
