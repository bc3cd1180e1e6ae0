/*
 * Holds one payment request: an order id, a callback URL, a message, a currency and a single
 * PaymentItem. The private fields carry [SerializeField], so Unity's serializer records them under
 * their field names, while callers read and write them through the matching properties.
 */
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.Payment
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
            get => orderId;
            set => orderId = value;
        }
        public string CallbackUrl
        {
            get => callbackUrl;
            set => callbackUrl = value;
        }
        public string Message
        {
            get => message;
            set => message = value;
        }
        public PaymentItem Item
        {
            get => item;
            set => item = value;
        }

        public string Currency
        {
            get => currency;
            set => currency = value;
        }

        /// <summary>
        /// Gives each new instance a fresh GUID string as its order id, so an order id is set even
        /// before any other property is.
        /// </summary>
        public PaymentData()
        {
            OrderId = Guid.NewGuid().ToString();
        }

        public PaymentData(string callbackUrl, string message, PaymentItem item, string currency="USD")
        {
            OrderId = Guid.NewGuid().ToString();
            CallbackUrl = callbackUrl;
            Message = message;
            Item = item;
            Currency = currency;
        }

        /// <summary>
        /// Unlike the overload above, keeps the caller's order id exactly as given, including null
        /// or a reused value; currency again defaults to "USD".
        /// </summary>
        public PaymentData(string orderId, string callbackUrl, string message, PaymentItem item, string currency="USD")
        {
            OrderId = orderId;
            CallbackUrl = callbackUrl;
            Message = message;
            Item = item;
            Currency = currency;
        }
    }
}
