/*
 * Holds a purchase request as the caller builds it: order id, callback URL, message, currency and
 * one PaymentItem. The fields are [SerializeField] private, so Unity's JsonUtility reads them by
 * field name, and the properties only pass values through. PaymentRequestBody copies all five
 * values from here.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentData
    {
        [SerializeField]
        private string orderId;
        [SerializeField]
        private string callbackUrl;
        [SerializeField]
        private string message;
        [SerializeField]
        private string currency;
        [SerializeField]
        private PaymentItem item;
        public string OrderId
        {
            get { return orderId; }
            set { orderId = value; }
        }
        public string CallbackUrl
        {
            get { return callbackUrl; }
            set { callbackUrl = value; }
        }
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        public PaymentItem Item
        {
            get { return item; }
            set { item = value; }
        }
        public string Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        /// <summary>
        /// Even the empty constructor assigns a fresh GUID string as the order id, so every
        /// instance has one unless it is overwritten; the other fields stay null.
        /// </summary>
        public PaymentData()
        {
            OrderId = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Each call generates a new GUID order id, so two objects built from identical arguments
        /// still differ; currency falls back to "USD" when omitted.
        /// </summary>
        public PaymentData(string callbackUrl, string message, PaymentItem item, string currency = "USD")
        {
            this.OrderId = System.Guid.NewGuid().ToString();
            this.CallbackUrl = callbackUrl;
            this.Message = message;
            this.Item = item;
            this.Currency = currency;
        }

        /// <summary>
        /// Uses the caller's order id exactly as given, with no check for empty or repeated ids.
        /// </summary>
        public PaymentData(string orderId, string callbackUrl, string message, PaymentItem item, string currency = "USD")
        {
            this.OrderId = orderId;
            this.CallbackUrl = callbackUrl;
            this.Message = message;
            this.Item = item;
            this.Currency = currency;
        }
    }
}
