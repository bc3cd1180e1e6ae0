/*
 * Turns string results delivered to this MonoBehaviour's public methods into typed callbacks,
 * holding one pending callback each for a user token, a raw response and a payment finish. A
 * caller registers a callback with a Set* method, and registering again replaces the pending one.
 * The matching result method wraps its string, invokes the callback once and clears it, so a
 * repeated result does nothing until a new callback is set.
 */
using UnityEngine;
using System;
using GALDAVIA.Sdk.Unity.Auth;

namespace GALDAVIA.Sdk.Unity.WebGL
{
    public class JsLibCommunicate : MonoBehaviour
    {
        private Action<LoginResult> getUserTokenCallback;
        private Action<RawResponse> rawResponseCallback;
        private Action paymentFinishCallback;

        public void SetUserTokenCallback(Action<LoginResult> getUserTokenCallback)
        {
            this.getUserTokenCallback = getUserTokenCallback;
        }

        /// <summary>
        /// An empty or null token becomes a failed LoginResult carrying an exception instead of a
        /// token.
        /// </summary>
        public void GetUserTokenCallback(String token)
        {
            LoginResult loginResult = string.IsNullOrEmpty(token)
                ? new LoginResult(new Exception("The authentication is invalid."))
                : new LoginResult(token);
            if (getUserTokenCallback != null)
            {
                getUserTokenCallback(loginResult);
            }
            getUserTokenCallback = null;
        }

        public void SetRawResponseCallback(Action<RawResponse> rawResponseCallback)
        {
            this.rawResponseCallback = rawResponseCallback;
        }

        public void RawResponseCallback(string result)
        {
            // Non-empty text is wrapped with status 200 and no exception; empty or null text gives
            // the callback null.
            var rawResponse = !string.IsNullOrEmpty(result) ? new RawResponse(200, result, null) : null;
            if (rawResponseCallback != null)
            {
                rawResponseCallback(rawResponse);
            }

            rawResponseCallback = null;
        }

        public void SetPaymentFinishCallback(Action paymentFinishCallback)
        {
            this.paymentFinishCallback = paymentFinishCallback;
        }

        /// <summary>
        /// The result string is only logged; the callback receives no data.
        /// </summary>
        public void PaymentFinishCallback(string result)
        {
            Debug.Log("PaymentFinishCallback : " + result);
            
            if (paymentFinishCallback != null)
            {
                paymentFinishCallback();
            }
            paymentFinishCallback = null;
        }
    }
}
