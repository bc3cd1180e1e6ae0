/*
 * Forms the JSON body that MobileBridge.Pay posts to the payment endpoint, combining the game's
 * order data with merchant, channel, tracking, logo and SDK settings. Unity's JsonUtility
 * serializes the private [SerializeField] fields rather than the properties, so each field name is
 * a JSON key the server reads. The constructor copies everything once; the public setters allow
 * changes before serialization.
 */
using GALDAVIA.Sdk.Unity.DataAnalyst;
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentRequestBody
    {
        [SerializeField]
        private string orderId;

        public string OrderId
        {
            get { return orderId; }
            set { orderId = value; }
        }

        [SerializeField]
        private string callbackUrl;

        public string CallbackUrl
        {
            get { return callbackUrl; }
            set { callbackUrl = value; }
        }

        [SerializeField]
        private string message;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// Nested object; JsonUtility writes it only if PaymentItem is itself serializable.
        /// </summary>
        [SerializeField]
        private PaymentItem item;

        public PaymentItem Item
        {
            get { return item; }
            set { item = value; }
        }

        [SerializeField]
        private string currency;

        public string Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        [SerializeField]
        private string merchantId;

        public string MerchantId
        {
            get { return merchantId; }
            set { merchantId = value; }
        }

        [SerializeField]
        private string serviceId;

        public string ServiceId
        {
            get { return serviceId; }
            set { serviceId = value; }
        }

        /// <summary>
        /// The underscore form is the JSON key, unlike the UtmSource property name; renaming the
        /// field changes what the server receives.
        /// </summary>
        [SerializeField]
        private string utm_source;

        public string UtmSource
        {
            get { return utm_source; }
            set { utm_source = value; }
        }

        [SerializeField]
        private string utm_medium;

        public string UtmMedium
        {
            get { return utm_medium; }
            set { utm_medium = value; }
        }

        [SerializeField]
        private string applicationUrl;

        public string ApplicationUrl
        {
            get { return applicationUrl; }
            set { applicationUrl = value; }
        }

        /// <summary>
        /// Serialized under the key "appsflyerConfig" with a lowercase f. It is the same
        /// AppsFlyerConfig object whose AdvertisingId Pay sets just before building this body.
        /// </summary>
        [SerializeField]
        private AppsFlyerConfig appsflyerConfig;

        public AppsFlyerConfig AppsFlyerConfig
        {
            get { return appsflyerConfig; }
            set { appsflyerConfig = value; }
        }

        /// <summary>
        /// Kept as a string rather than a bool, so the JSON carries a quoted "true" or "false".
        /// </summary>
        [SerializeField]
        private string hideLogo;

        public string HideLogo
        {
            get { return hideLogo; }
            set { hideLogo = value; }
        }

        [SerializeField]
        private string sdkVersion;

        public string SDKVersion
        {
            get { return sdkVersion; }
            set { sdkVersion = value; }
        }

        public PaymentRequestBody(PaymentData paymentData, AppsFlyerConfig appsFlyerConfig, string merchantId, string serviceId, string utmSource, string utmMedium, string applicationUrl, bool hideLogo, string sdkVersion)
        {
            this.OrderId = paymentData.OrderId;
            this.CallbackUrl = paymentData.CallbackUrl;
            this.Message = paymentData.Message;
            this.Item = paymentData.Item;
            this.Currency = paymentData.Currency;
            this.MerchantId = merchantId;
            this.ServiceId = serviceId;
            this.UtmSource = utmSource;
            this.UtmMedium = utmMedium;
            this.ApplicationUrl = applicationUrl;
            this.AppsFlyerConfig = appsFlyerConfig;
            // bool.ToString yields "True" or "False", which is lowered here; e.g. a false hideLogo
            // becomes "false".
            this.HideLogo = hideLogo.ToString().ToLower();
            this.SDKVersion = sdkVersion;
        }
    }
}
