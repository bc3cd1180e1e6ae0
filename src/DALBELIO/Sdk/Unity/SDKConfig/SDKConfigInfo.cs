/*
 * Data shapes for the SDK config response: SDKConfigInfo is the envelope with a code, a message
 * and a data payload. SDKConfigResult carries portal page URLs, an ads flag and contact email. It
 * also has per-language maps for languages, FAQ pages and notice pages, string exclude lists and
 * nullable on/off switches for each analytics channel. For these switches, null means the response
 * did not set a value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace DALBELIO.Sdk.Unity.SDKConfig {
    [Serializable]
    public class SDKConfigResult
    {
        public bool adsOn;
        public Dictionary<string,string> languages;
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
