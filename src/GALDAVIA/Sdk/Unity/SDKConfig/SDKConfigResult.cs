/*
 * Shapes the downloaded SDK configuration. SDKConfigInfo is a code-and-message envelope around
 * SDKConfigResult, whose public fields hold page URLs, a language map, per-language page maps, a
 * contact email, feature switches and per-tracker exclude lists.
 */
using System;
using System.Collections.Generic;

namespace GALDAVIA.Sdk.Unity.SDKConfig
{
    [Serializable]
    public class SDKConfigResult
    {
        public bool adsOn;
        public Dictionary<string, string> languages;
        public string configUrl;
        public string redeemCodePageUrl;
        public string topUpPageUrl;
        public string transactionRecordPageUrl;
        public string notificationPageUrl;
        public string webSiteUrl;
        public Dictionary<string, string> faqPageUrls;
        public Dictionary<string, string> noticePageUrls;
        public string adsPageUrl;
        public string contactUsEmail;
        public string[] appsflyerExcludeList;
        public string[] singularExcludeList;
        public string[] matomoExcludeList;
        public string[] customEventRecordExcludeList;

        /// <summary>
        /// These switches are nullable, so a flag absent from the JSON stays null; SDKConfigService
        /// reads null as off.
        /// </summary>
        public bool? appsflyerOn;
        public bool? singularOn;
        public bool? matomoOn;
        public bool? customEventRecordOn;
    }
    
    [Serializable]
    public class SDKConfigInfo
    {
        public int code;
        public SDKConfigResult data;
        public string message;
    }
}
