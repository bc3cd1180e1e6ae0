/*
 * Builds the payload for a payment request by merging a caller's PaymentData with merchant,
 * service, tracking, AppsFlyer and SDK settings. Each value is kept in a [SerializeField] private
 * field, so Unity's JsonUtility names the JSON keys after the fields, such as utm_source,
 * utm_medium and appsflyerConfig, not after the properties. The only value converted on the way in
 * is the hide-logo flag, which is stored as text.
 */
using DALBELIO.Sdk.Unity.DataAnalyst;
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentRequestBody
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
        private string merchantId;
        [SerializeField]
        private string serviceId;
        /// <summary>
        /// These field names are the serialized keys; renaming them to match UtmSource and
        /// UtmMedium would change the JSON the request carries.
        /// </summary>
        [SerializeField]
        private string utm_source;
        [SerializeField]
        private string utm_medium;
        [SerializeField]
        private string applicationUrl;
        /// <summary>
        /// Kept as a string, because the constructor stores the flag as "true" or "false".
        /// </summary>
        [SerializeField]
        private string hideLogo;
        [SerializeField]
        private string sdkVersion;
        /// <summary>
        /// Receives the same PaymentItem reference as the source PaymentData, so later changes to
        /// that item also show up here.
        /// </summary>
        [SerializeField]
        private PaymentItem item;
        [SerializeField]
        private AppsFlyerConfig appsflyerConfig;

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
        public string MerchantId
        {
            get { return merchantId; }
            set { merchantId = value; }
        }
        public string ServiceId
        {
            get { return serviceId; }
            set { serviceId = value; }
        }
        public string UtmSource
        {
            get { return utm_source; }
            set { utm_source = value; }
        }
        public string UtmMedium
        {
            get { return utm_medium; }
            set { utm_medium = value; }
        }
        public string ApplicationUrl
        {
            get { return applicationUrl; }
            set { applicationUrl = value; }
        }
        public AppsFlyerConfig AppsFlyerConfig
        {
            get { return appsflyerConfig; }
            set { appsflyerConfig = value; }
        }
        public string HideLogo
        {
            get { return hideLogo; }
            set { hideLogo = value; }
        }
        public string SDKVersion
        {
            get { return sdkVersion; }
            set { sdkVersion = value; }
        }

        /// <summary>
        /// paymentData must be non-null, because its properties are read at once; its order id is
        /// copied as is, so the request carries the id the PaymentData was built with.
        /// </summary>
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
            // bool.ToString() yields "True" or "False" and ToLower turns these into "true" or
            // "false"; for example, hideLogo = true gives "true".
            this.HideLogo = hideLogo.ToString().ToLower();
            this.SDKVersion = sdkVersion;
        }
    }
}
