using DALBELIO.Sdk.Unity.DataAnalyst;
using DALBELIO.Sdk.Unity.Mobile;
using DALBELIO.Sdk.Unity.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.SDKConfig
{
    public class SDKConfigService
    {
        public static string SANDBOX_ENVIRONMENT = "sandbox";
        public static string PRODUCTION_ENVIRONMENT = "production";

        private Config m_config;
        private MonoBehaviour m_monoBehaviour;
        private string latestConfigUrl;
        private string latestRedeemCodePageUrl;
        private string latestTopUpPageUrl;
        private string latestTransactionRecordPageUrl;
        private string latestNotificationPageUrl;
        private string latestWebSiteUrl;
        private string latestAdsPageUrl;
        private string latestContactUsEmail;
        private IDictionary<string, string> languageMap = new Dictionary<string, string>();
        private IDictionary<string, string> latestFaqPageUrlMap = new Dictionary<string, string>();
        private IDictionary<string, string> latestNoticePageUrlMap = new Dictionary<string, string>();

        private string[] defaultConfigUrls = {
            "https://config-a.example/sdk-api/prod-h365sdk-conf.json",
            "https://config-b.example/sdk-api/prod-h365sdk-conf.json",
            "https://config-c.example/sdk-api/prod-h365sdk-conf.json"
        };

        private string[] defaultGlobalConfigUrls = {
            "https://list.portal.example/sdk-api/prod-global-h365sdk-conf.json"
        };

        private List<String> defaultConfigUrlList = new List<String>();
        private static string SAVED_CONFIG_URL = "H365SDKSettings_config_url";

        private string defaultRedeemCodePageUrl = "https://player-portal.portal.example/store/redeem-serial-numbers";

        private string defaultGlobalRedeemCodePageUrl = "https://player-portal.portal.example/store/redeem-serial-numbers";

        private string sandboxRedeemCodePageUrl = "https://pp-sandbox.portal.example/zh-TW/store/redeem-serial-numbers";

        private string defaultTopUpPageUrl = "https://payment.portal.example/";

        private string defaultGlobalTopUpPageUrl = "https://payment.portal.example/";

        private string sandboxTopUpPageUrl = "https://payment-sandbox.portal.example/";

        private string defaultTransactionRecordPageUrl = "https://account.portal.example/transaction-list";

        private string defaultGlobalTransactionRecordPageUrl = "https://account.portal.example/transaction-list";

        private string sandboxTransactionRecordPageUrl = "https://ssaccount.portal.example/transaction-list";

        private string defaultNotificationPageUrl = "https://notification.portal.example";

        private string defaultGlobalNotificationPageUrl = "https://notification.portal.example";

        private string sandboxNotificationPageUrl = "https://notification-sandbox.portal.example";

        private string defaultWebSiteUrl = "https://www.portal.example/";

        private string defaultGlobalWebSiteUrl = "https://www.portal.example/";

        private string defaultFaqPageUrl = "https://www.portal.example/qa?gt18=true&adult=true";

        private string defaultGlobalFaqPageUrl = "https://www.portal.example/qa?gt18=true&adult=true";

        private string defaultNoticePageUrl = "https://www.portal.example/news/list?gt18=true&adult=true";

        private string defaultGlobalNoticePageUrl = "https://www.portal.example/news/list?gt18=true&adult=true";

        private string defaultAdsPageUrl = "https://sdk-f2e-ads.portal.example/";

        private string defaultGlobalAdsPageUrl = "https://sdk-f2e-ads.portal.example/";

        private string defaultContactUsEmail = "support@portal.example";

        private List<string> appsflyerExcludeList = new List<string>();
        private List<string> singularExcludeList = new List<string>();
        private List<string> matomoExcludeList = new List<string>();
        private List<string> customEventRecordExcludeList = new List<string>();
        private bool appsflyerOn = true;
        private bool singularOn = true;
        private bool matomoOn = true;
        private bool customEventRecordOn = true;
        private bool adsOn = true;

        private bool isGlobalVersion = false;
        private string currentLanguageCode = "zh-CN";

        public SDKConfigService(Config config, MonoBehaviour monoBehaviour)
        {
            m_config = config;
            m_monoBehaviour = monoBehaviour;
        }

        public void UpdateSDKConfig(bool isGlobalVersion, Action downloadConfigCallback)
        {
            Debug.Log("[DALBELIO Unity SDK] In Game Portal's Environment " + m_config.Environment);
            this.isGlobalVersion = isGlobalVersion;

            IDeepLinkHelper deepLinkHelper;
            #if UNITY_ANDROID
            deepLinkHelper = new Android.AndroidDeepLinkHelper();
            #elif UNITY_IOS
            deepLinkHelper = new Ios.IOSDeepLinkHelper();
            #elif UNITY_EDITOR
            deepLinkHelper = new EditorDeepLinkHelper();
            #else
            deepLinkHelper = new EditorDeepLinkHelper();
            #endif
            deepLinkHelper.GetSDKConfigURLFromManifest((string configUrl) =>
            {
                if (!string.IsNullOrEmpty(configUrl))
                {
                    defaultConfigUrlList.Add(configUrl);
                }
            });

            if (this.isGlobalVersion)
            {
                defaultConfigUrlList.AddRange(defaultGlobalConfigUrls);
            }
            else
            {
                defaultConfigUrlList.AddRange(defaultConfigUrls);
            }

            if (m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
            {
                DownloadLatestSDKConfig(ReadSavedConfigUrl(), rawResponse =>
                {
                    if (rawResponse != null)
                    {
                        OnDownloadLatestSDKConfigRawCallback(rawResponse);
                    }

                    if (downloadConfigCallback != null)
                    {
                        downloadConfigCallback();
                    }
                });
            }
            else if (m_config.Environment.Equals(SANDBOX_ENVIRONMENT)){
                if (downloadConfigCallback != null)
                {
                    downloadConfigCallback();
                }
            }
        }

        private void DownloadLatestSDKConfig(string configUrl, Action<RawResponse> callback)
        {
            bool useDefaultUrls = string.IsNullOrEmpty(configUrl);
            string targetConfigUrl;
            if (useDefaultUrls && defaultConfigUrlList.Count > 0)
            {
                targetConfigUrl = defaultConfigUrlList[0];
            }
            else
            {
                targetConfigUrl = configUrl;
            }

            Debug.Log("[DALBELIO Unity SDK] " + (useDefaultUrls ? "Check Default Config Url " : "Check Config Url ") + targetConfigUrl);

            APIUtil.Get(targetConfigUrl, "", null, null,
            rawResponse =>
            {
                if (rawResponse != null && rawResponse.Data != null && rawResponse.Exception == null)
                {
                    Debug.LogFormat("[DALBELIO Unity SDK] Config Url {0} 's Status : Alive", targetConfigUrl);
                    callback(rawResponse);
                }
                else
                {
                    Debug.LogErrorFormat("[DALBELIO Unity SDK] Config Url {0} 's Status : Dead", targetConfigUrl);

                    if (useDefaultUrls)
                    {
                        if (defaultConfigUrlList != null && defaultConfigUrlList.Contains(targetConfigUrl))
                        {
                            defaultConfigUrlList.Remove(targetConfigUrl);
                        }

                        if (defaultConfigUrlList.Count > 0)
                        {
                            DownloadLatestSDKConfig(defaultConfigUrlList[0], callback);
                        }
                        else
                        {
                            Debug.LogError("[DALBELIO Unity SDK] All Default Config Urls Dead");
                            callback(null);
                        }
                    }
                    else
                    {
                        DownloadLatestSDKConfig("", callback);
                    }
                }
            },
            m_monoBehaviour);
        }

        private void OnDownloadLatestSDKConfigRawCallback(RawResponse rawResponse)
        {
            Debug.LogFormat("[DALBELIO Unity SDK] Latest SDK Config:\n{0}", rawResponse.Data);
            SDKConfigResult sdkConfig = null;
            try
            {
                sdkConfig = JsonConvert.DeserializeObject<SDKConfigResult>(rawResponse.Data);
            }
            catch (JsonException)
            {
            }

            if (sdkConfig != null)
            {
                //Ads flag
                adsOn = sdkConfig.adsOn;

                latestConfigUrl = !string.IsNullOrEmpty(sdkConfig.configUrl) ? sdkConfig.configUrl : (defaultConfigUrlList.Count > 0) ? defaultConfigUrlList[0] : "";
                if (!string.IsNullOrEmpty(sdkConfig.configUrl))
                {
                    SetConfigUrlToPreference(latestConfigUrl);
                }

                latestRedeemCodePageUrl = !string.IsNullOrEmpty(sdkConfig.redeemCodePageUrl) ? sdkConfig.redeemCodePageUrl : (isGlobalVersion ? defaultGlobalRedeemCodePageUrl : defaultRedeemCodePageUrl);
                latestTopUpPageUrl = !string.IsNullOrEmpty(sdkConfig.topUpPageUrl) ? sdkConfig.topUpPageUrl : (isGlobalVersion ? defaultGlobalTopUpPageUrl : defaultTopUpPageUrl);
                latestTransactionRecordPageUrl = !string.IsNullOrEmpty(sdkConfig.transactionRecordPageUrl) ? sdkConfig.transactionRecordPageUrl : (isGlobalVersion ? defaultGlobalTransactionRecordPageUrl : defaultTransactionRecordPageUrl);
                latestNotificationPageUrl = !string.IsNullOrEmpty(sdkConfig.notificationPageUrl) ? sdkConfig.notificationPageUrl : (isGlobalVersion ? defaultGlobalNotificationPageUrl : defaultNotificationPageUrl);
                latestWebSiteUrl = !string.IsNullOrEmpty(sdkConfig.webSiteUrl) ? sdkConfig.webSiteUrl : (isGlobalVersion ? defaultGlobalWebSiteUrl : defaultWebSiteUrl);
                latestFaqPageUrlMap = sdkConfig.faqPageUrls;
                foreach (string key in latestFaqPageUrlMap.Keys)
                {
                    Debug.Log(key + " : " + latestFaqPageUrlMap[key]);
                }
                latestNoticePageUrlMap = sdkConfig.noticePageUrls;
                foreach (string key in latestNoticePageUrlMap.Keys)
                {
                    Debug.Log(key + " : " + latestNoticePageUrlMap[key]);
                }
                latestAdsPageUrl = !string.IsNullOrEmpty(sdkConfig.adsPageUrl) ? sdkConfig.adsPageUrl : (isGlobalVersion ? defaultGlobalAdsPageUrl : defaultAdsPageUrl);
                latestContactUsEmail = !string.IsNullOrEmpty(sdkConfig.contactUsEmail) ? sdkConfig.contactUsEmail : defaultContactUsEmail;
                languageMap = sdkConfig.languages;
                foreach (string key in languageMap.Keys)
                {
                    Debug.Log(key + " : " + languageMap[key]);
                }

                if (sdkConfig.appsflyerExcludeList != null)
                {
                    appsflyerExcludeList.AddRange(sdkConfig.appsflyerExcludeList);
                }
                if (sdkConfig.singularExcludeList != null)
                {
                    singularExcludeList.AddRange(sdkConfig.singularExcludeList);
                }
                if (sdkConfig.matomoExcludeList != null) {
                    matomoExcludeList.AddRange(sdkConfig.matomoExcludeList);
                }
                if (sdkConfig.customEventRecordExcludeList != null)
                {
                    customEventRecordExcludeList.AddRange(sdkConfig.customEventRecordExcludeList);
                }
                appsflyerOn = sdkConfig.appsflyerOn == true;
                singularOn = sdkConfig.singularOn == true;
                matomoOn = sdkConfig.matomoOn == true;
                customEventRecordOn = sdkConfig.customEventRecordOn == true;
            }
        }
        private string ReadSavedConfigUrl()
        {
            string savedConfigUrl = GetConfigUrlFromPreference();
            if (!string.IsNullOrEmpty(savedConfigUrl))
            {
                return savedConfigUrl;
            }

            Debug.LogError("[DALBELIO Unity SDK] Cached config url is empty");
            return ""; 
        }
        private void SetConfigUrlToPreference(string configUrl)
        {
            PlayerPrefs.SetString(SAVED_CONFIG_URL, configUrl);
            PlayerPrefs.Save();
            Debug.LogFormat("[DALBELIO Unity SDK] {0} Cached", configUrl);
        }

        private string GetConfigUrlFromPreference()
        {
            string configUrl = PlayerPrefs.GetString(SAVED_CONFIG_URL, "");
            Debug.LogFormat("[DALBELIO Unity SDK] Saved Config Url\n{0}", !string.IsNullOrEmpty(configUrl) ? configUrl : "Empty");
            return configUrl;
        }

        private void RemoveConfigUrlFromPreference()
        {
            PlayerPrefs.DeleteKey(SAVED_CONFIG_URL);
            PlayerPrefs.Save();
        }

        public bool IsAdsOn()
        {
            return adsOn;
        }

        public string RedeemCodePageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
            {
                return sandboxRedeemCodePageUrl;
            }
            else
            {
                if (string.IsNullOrEmpty(latestRedeemCodePageUrl))
                {
                    return isGlobalVersion ? defaultGlobalRedeemCodePageUrl : defaultRedeemCodePageUrl;
                }
                else
                {
                    return latestRedeemCodePageUrl;
                }
            }
        }
        public string TopUpPageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
            {
                return sandboxTopUpPageUrl;
            }
            else
            {
                if (string.IsNullOrEmpty(latestTopUpPageUrl))
                {
                    return isGlobalVersion ? defaultGlobalTopUpPageUrl : defaultTopUpPageUrl;
                }
                else
                {
                    return latestTopUpPageUrl;
                }
            }
        }
        public string TransactionRecordPageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
            {
                return sandboxTransactionRecordPageUrl;
            }
            else
            {
                if (string.IsNullOrEmpty(latestTransactionRecordPageUrl))
                {
                    return isGlobalVersion ? defaultGlobalTransactionRecordPageUrl : defaultTransactionRecordPageUrl;
                }
                else
                {
                    return latestTransactionRecordPageUrl;
                }
            }
        }
        public string NotificationPageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
            {
                return sandboxNotificationPageUrl;
            }
            else
            {
                if (string.IsNullOrEmpty(latestNotificationPageUrl))
                {
                    return isGlobalVersion ? defaultGlobalNotificationPageUrl : defaultNotificationPageUrl;
                }
                else
                {
                    return latestNotificationPageUrl;
                }
            }
        }
        public string WebSiteUrl()
        {
            if (string.IsNullOrEmpty(latestWebSiteUrl))
            {
                return isGlobalVersion ? defaultGlobalWebSiteUrl : defaultWebSiteUrl;
            }
            else
            {
                return latestWebSiteUrl;
            }
        }

        public string FaqPageUrl(string languageCode)
        {
            if (latestFaqPageUrlMap.Count > 0 && latestFaqPageUrlMap.ContainsKey(languageCode))
            {
                return latestFaqPageUrlMap[languageCode];
            }
            else
            {
                return isGlobalVersion ? defaultGlobalFaqPageUrl : defaultFaqPageUrl;
            }
        }

        public string NoticePageUrl(string languageCode)
        {
            if (latestNoticePageUrlMap.Count > 0 && latestNoticePageUrlMap.ContainsKey(languageCode))
            {
                return latestNoticePageUrlMap[languageCode];
            }
            else
            {
                return isGlobalVersion ? defaultGlobalNoticePageUrl : defaultNoticePageUrl;
            }
        }
        public string AdsPageUrl()
        {
            if (string.IsNullOrEmpty(latestAdsPageUrl))
            {
                return isGlobalVersion ? defaultGlobalAdsPageUrl : defaultAdsPageUrl;
            }
            else
            {
                return latestAdsPageUrl;
            }
        }
        public string ContactUsEmail()
        {
            if (string.IsNullOrEmpty(latestContactUsEmail))
            {
                return defaultContactUsEmail;
            }
            else
            {
                return latestContactUsEmail;
            }
        }
        public string GetSupportLanguageCode(string languageCode)
        {
            if(languageMap != null && languageMap.Count > 0)
            {
                if (languageMap.ContainsKey(languageCode))
                {
                    return languageMap[languageCode];
                }
                else
                {
                    Debug.LogErrorFormat("[DALBELIO Unity SDK] Language code not found, Use default : {0}", "en-US");
                    return "en-US";
                }
            }
            else
            {
                Debug.LogErrorFormat("[DALBELIO Unity SDK] Language's list is null, Use default : {0}", "zh-CN");
                return "zh-CN";
            }
        }

        public void SetCurrentLanguageCode(string languageCode)
        {
            currentLanguageCode = m_config.Environment.Equals(PRODUCTION_ENVIRONMENT) ? GetSupportLanguageCode(languageCode) : languageCode;
            
        }

        public string GetCurrentLanguageCode()
        {
            return currentLanguageCode;
        }

        public bool IsAppsflyerOn()
        {
            return (appsflyerOn) && !(appsflyerExcludeList.Contains(m_config.ServiceId));
        }

        public bool IsSingularOn() { 
            return (singularOn) && !(singularExcludeList.Contains(m_config.ServiceId));
        }

        public bool IsMatomoOn() {
            return (matomoOn) && !(matomoExcludeList.Contains(m_config.ServiceId));
        }

        public bool IsCustomEventRecordOn()
        {
            return (customEventRecordOn) && !(customEventRecordExcludeList.Contains(m_config.ServiceId));
        }
    }
}
