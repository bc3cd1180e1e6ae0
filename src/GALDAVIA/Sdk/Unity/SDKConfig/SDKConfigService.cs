/*
 * Decides which remote SDK configuration to load and answers page-URL, language and tracker-switch
 * queries from it. UpdateSDKConfig gathers candidate config URLs: a URL the Android deep-link
 * helper reads from the manifest, when it reports one, plus the built-in defaults. In production
 * only, it then downloads, starting from the URL cached in PlayerPrefs and falling back through
 * the candidates until one answers. A parsed response overwrites the latest* fields and the
 * switches, and each getter prefers that value, otherwise returning a built-in default chosen by
 * the global flag, or a sandbox URL outside production. Before any download, tracker switches are
 * off except custom event recording.
 */
using System;
using System.Collections.Generic;
using GALDAVIA.Sdk.Unity.Mobile;
using GALDAVIA.Sdk.Unity.Util;
using Newtonsoft.Json;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.SDKConfig
{
    using Android;

    public class SDKConfigService
    {
        /// <summary>
        /// Config.Environment is checked against these with Equals; only a match with the
        /// production value triggers a download and makes the page getters leave their sandbox
        /// URLs.
        /// </summary>
        public static string SANDBOX_ENVIRONMENT = "sandbox";
        public static string PRODUCTION_ENVIRONMENT = "production";

        /// <summary>
        /// PlayerPrefs key under which the config URL named by the last parsed response is kept, so
        /// the next run tries that URL first.
        /// </summary>
        private static string SAVED_CONFIG_URL = "H365SDKSettings_config_url";

        private Config m_config;
        private MonoBehaviour m_monoBehaviour;

        /// <summary>
        /// The latest* values and maps are filled only by a parsed download; while a value is
        /// empty, its getter falls back to a built-in default.
        /// </summary>
        private string latestConfigUrl;
        private string latestRedeemCodePageUrl;
        private string latestTopUpPageUrl;
        private string latestTransactionRecordPageUrl;
        private string latestNotificationPageUrl;
        private string latestWebSiteUrl;
        private IDictionary<string, string> latestFaqPageUrlMap = new Dictionary<string, string>();
        private IDictionary<string, string> latestNoticePageUrlMap = new Dictionary<string, string>();
        private string latestAdsPageUrl;
        private string latestContactUsEmail;
        private IDictionary<string, string> languageMap = new Dictionary<string, string>();

        private bool appsflyerOn;
        private bool singularOn;
        private bool matomoOn;
        private bool adsOn;
        /// <summary>
        /// Starts true, unlike the other switches, so custom event recording is on before any
        /// config arrives; a parsed config without the flag turns it off.
        /// </summary>
        private bool customEventRecordOn = true;

        private string[] defaultConfigUrls = new[]
        {
            "https://sdk-api.gameportal.example/prod-sdk-conf.json",
        };

        private string[] defaultGlobalConfigUrls = new[]
        {
            "https://sdk-api.gameportal.example/prod-sdk-conf.json",
        };

        /// <summary>
        /// Candidate config URLs in trial order; DownloadLatestSDKConfig removes each candidate
        /// that fails, so the list shrinks during a run.
        /// </summary>
        List<string> defaultConfigUrlList = new List<string>();

        private string defaultRedeemCodePageUrl = "https://player-portal.gameportal.example/store/redeem-serial-numbers";
        private string defaultGlobalRedeemCodePageUrl = "https://player-portal.gameportal.example/store/redeem-serial-numbers";
        private string sandboxRedeemCodePageUrl = "https://pp-sandbox.gameportal.example/store/redeem-serial-numbers";
        
        private string defaultTopUpPageUrl = "https://payment.gameportal.example/";
        private string defaultGlobalTopUpPageUrl = "https://payment.gameportal.example/";
        private string sandboxTopUpPageUrl = "https://payment-sandbox-beta.gameportal.example/";
        
        private string defaultTransactionRecordPageUrl = "https://www.gameportal.example/purchase/history";
        private string defaultGlobalTransactionRecordPageUrl = "https://www.gameportal.example/purchase/history";
        private string sandboxTransactionRecordPageUrl = "https://ssaccount.gameportal.example/transaction-list";
        
        private string defaultNotificationPageUrl = "https://notification.gameportal.example";
        private string defaultGlobalNotificationPageUrl = "https://notification.gameportal.example";
        private string sandboxNotificationPageUrl = "https://notification-sandbox.gameportal.example";
        
        private string defaultWebSiteUrl = "https://www.gameportal.example/";
        private string defaultGlobalWebSiteUrl = "https://www.gameportal.example/";
        
        private string defaultFaqPageUrl = "https://www.gameportal.example/fqa";
        private string defaultGlobalFaqPageUrl = "https://www.gameportal.example/fqa";
        
        private string defaultNoticePageUrl = "https://www.gameportal.example/billboard";
        private string defaultGlobalNoticePageUrl = "https://www.gameportal.example/billboard";
        
        private string defaultAdsPageUrl = "https://sdk-f2e-ads.gameportal.example/";
        private string defaultGlobalAdsPageUrl = "https://sdk-f2e-ads.gameportal.example/";
        
        private string defaultContactUsEmail = "service@gameportal.example";
        
        /// <summary>
        /// Service ids excluded from each tracker; an Is*On check turns its tracker off when
        /// Config.ServiceId appears in the matching list.
        /// </summary>
        List<string> appsflyerExcludeList = new List<string>();
        private List<string> singularExcludeList = new List<string>();
        private List<string> matomoExcludeList = new List<string>();
        private List<string> customEventRecordExcludeList = new List<string>();

        //Common
        private string currentLanguageCode = "vi-VN";
        /// <summary>
        /// False until UpdateSDKConfig sets it; it picks the global defaults over the regional ones
        /// wherever a value falls back.
        /// </summary>
        bool isGlobalVersion;

        public SDKConfigService(Config config, MonoBehaviour monoBehaviour)
        {
            m_config = config;
            m_monoBehaviour = monoBehaviour;
        }

        /// <summary>
        /// Records the global flag and gathers candidate URLs. In production it downloads, applies
        /// any parsed result and then invokes downloadConfigCallback, which runs even when every
        /// URL failed; in sandbox nothing is downloaded and the callback runs at once.
        /// </summary>
        public void UpdateSDKConfig(bool isGlobalVersion, Action downloadConfigCallback)
        {
            Debug.Log("[DRARIVO Unity SDK] In Game Portal's Environment " + m_config.Environment);
            this.isGlobalVersion = isGlobalVersion;

            // The helper's URL is kept only when non-empty, so a missing manifest entry leaves
            // just the built-in defaults as candidates.
            IDeepLinkHelper deepLinkHelper = new AndroidDeepLinkHelper();
            deepLinkHelper.GetSDKConfigURLFromManifest(configUrl =>
            {
                if (!string.IsNullOrEmpty(configUrl)) defaultConfigUrlList.Add(configUrl);
            });
            defaultConfigUrlList.AddRange(this.isGlobalVersion ? defaultGlobalConfigUrls : defaultConfigUrls);

            if (m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
            {
                // A null rawResponse means every candidate failed; settings then keep their
                // current values, yet the caller is still notified.
                DownloadLatestSDKConfig(ReadSavedConfigUrl(), (rawResponse) =>
                {
                    if (rawResponse != null) OnDownloadLatestSDKConfigRawCallback(rawResponse);
                    if (downloadConfigCallback != null) downloadConfigCallback();
                });
            }
            else if (m_config.Environment.Equals(SANDBOX_ENVIRONMENT))
            {
                if (downloadConfigCallback != null) downloadConfigCallback();
            }
        }

        /// <summary>
        /// Tries configUrl, or the head of the candidate list when configUrl is empty, and calls
        /// back with the first live response. A failed explicit URL restarts from the candidate
        /// list; a failed candidate is removed and the next one tried, and once the list is empty
        /// the callback gets null. Example: cached URL A, candidates [M, D]: A fails, M fails and
        /// is removed, D answers, so the callback gets D's response and the list is left as [D].
        /// </summary>
        private void DownloadLatestSDKConfig(string configUrl, Action<RawResponse> callback)
        {
            var useDefaultUrls = string.IsNullOrEmpty(configUrl);
            var targetConfigUrl = useDefaultUrls && defaultConfigUrlList.Count > 0
                ? defaultConfigUrlList[0]
                : configUrl;
            Debug.Log("[DRARIVO Unity SDK] " + (useDefaultUrls ? "Check Default Config Url " : "Check Config Url ") +
                      targetConfigUrl);
            APIUtil.Get(targetConfigUrl, "",
                null, null, rawResponse =>
                {
                    // A URL counts as alive only when the response is non-null, has data and
                    // carries no exception; any other outcome counts as dead.
                    if (rawResponse != null && rawResponse.Data != null && rawResponse.Exception == null)
                    {
                        Debug.LogFormat("[DRARIVO Unity SDK] Config Url {0} 's Status : Alive", targetConfigUrl);
                        callback(rawResponse);
                    }
                    else
                    {
                        Debug.LogErrorFormat("[DRARIVO Unity SDK] Config Url {0} 's Status : Dead", targetConfigUrl);
                        if (useDefaultUrls)
                        {
                            if (defaultConfigUrlList != null && defaultConfigUrlList.Contains(targetConfigUrl))
                                defaultConfigUrlList.Remove(targetConfigUrl);
                            if (defaultConfigUrlList.Count > 0)
                            {
                                // The next candidate is passed as an explicit URL. If it fails, it
                                // is first retried through the candidate-list path and is removed
                                // only when that second try fails too.
                                DownloadLatestSDKConfig(defaultConfigUrlList[0], callback);
                            }
                            else
                            {
                                Debug.LogError("[DRARIVO Unity SDK] All Default Config Urls Dead");
                                callback(null);
                            }
                        }
                        else DownloadLatestSDKConfig("", callback);
                    }
                }, m_monoBehaviour);
        }

        /// <summary>
        /// Applies a downloaded config. Each URL field takes the response's non-empty value or else
        /// the global or regional default, the three maps are replaced wholesale, the exclude lists
        /// are appended to, and each nullable switch becomes false when absent.
        /// </summary>
        private void OnDownloadLatestSDKConfigRawCallback(RawResponse rawResponse)
        {
            Debug.LogFormat("[DRARIVO Unity SDK] Latest SDK Config:\n{0}", rawResponse.Data);
            // A body of JSON null, or one that does not parse, yields null and leaves every setting
            // as it was.
            SDKConfigResult result = null;
            try
            {
                result = JsonConvert.DeserializeObject<SDKConfigResult>(rawResponse.Data);
            }
            catch (JsonException)
            {
            }
            if (result != null)
            {
                // adsOn is a plain bool, so a response that omits it turns ads off.
                adsOn = result.adsOn;

                // Only a config URL named in the response is cached in PlayerPrefs; the fallback
                // to the first candidate stays in memory, so the next run still starts from the
                // last URL a response named.
                latestConfigUrl = !string.IsNullOrEmpty(result.configUrl)
                    ? result.configUrl
                    : defaultConfigUrlList.Count > 0
                        ? defaultConfigUrlList[0]
                        : "";
                if (!string.IsNullOrEmpty(result.configUrl)) SetConfigUrlToPreference(latestConfigUrl);

                latestRedeemCodePageUrl = !string.IsNullOrEmpty(result.redeemCodePageUrl)
                    ? result.redeemCodePageUrl
                    : (isGlobalVersion ? defaultGlobalRedeemCodePageUrl : defaultRedeemCodePageUrl);
                latestTopUpPageUrl = !string.IsNullOrEmpty(result.topUpPageUrl) ? result.topUpPageUrl : (isGlobalVersion ? defaultGlobalTopUpPageUrl : defaultTopUpPageUrl);
                latestTransactionRecordPageUrl = !string.IsNullOrEmpty(result.transactionRecordPageUrl)
                    ? result.transactionRecordPageUrl
                    : (isGlobalVersion ? defaultGlobalTransactionRecordPageUrl : defaultTransactionRecordPageUrl);
                latestNotificationPageUrl = !string.IsNullOrEmpty(result.notificationPageUrl)
                    ? result.notificationPageUrl
                    : (isGlobalVersion ? defaultGlobalNotificationPageUrl : defaultNotificationPageUrl);
                latestWebSiteUrl = !string.IsNullOrEmpty(result.webSiteUrl) ? result.webSiteUrl : (isGlobalVersion ? defaultGlobalWebSiteUrl : defaultWebSiteUrl);

                // The maps replace the previous ones rather than merging, so a language dropped
                // from the response loses its page and falls back to the default.
                latestFaqPageUrlMap = result.faqPageUrls;
                foreach (string k in latestFaqPageUrlMap.Keys)
                {
                    Debug.Log(k + " : " + latestFaqPageUrlMap[k]);
                }

                latestNoticePageUrlMap = result.noticePageUrls;
                foreach (string k in latestNoticePageUrlMap.Keys)
                {
                    Debug.Log(k + " : " + latestNoticePageUrlMap[k]);
                }

                latestAdsPageUrl = !string.IsNullOrEmpty(result.adsPageUrl) ? result.adsPageUrl : (isGlobalVersion ? defaultGlobalAdsPageUrl : defaultAdsPageUrl);

                latestContactUsEmail = !string.IsNullOrEmpty(result.contactUsEmail) ? result.contactUsEmail : defaultContactUsEmail;

                // Replaces the lookup that GetSupportLanguageCode and SetCurrentLanguageCode rely
                // on.
                languageMap = result.languages;
                foreach (string k in languageMap.Keys)
                {
                    Debug.Log(k + " : " + languageMap[k]);
                }

                // Because these lists are appended to, a service id excluded by any earlier parsed
                // config in this instance stays excluded.
                if (result.appsflyerExcludeList != null)
                    appsflyerExcludeList.AddRange(result.appsflyerExcludeList);
                if (result.singularExcludeList != null)
                    singularExcludeList.AddRange(result.singularExcludeList);
                if (result.matomoExcludeList != null)
                    matomoExcludeList.AddRange(result.matomoExcludeList);
                if (result.customEventRecordExcludeList != null)
                    customEventRecordExcludeList.AddRange(result.customEventRecordExcludeList);

                // A missing switch reads as off; for example, a response without
                // customEventRecordOn flips its initial true to false.
                appsflyerOn = result.appsflyerOn.HasValue ? result.appsflyerOn.Value == true : false;
                singularOn = result.singularOn.HasValue ? result.singularOn.Value == true : false;
                matomoOn = result.matomoOn.HasValue ? result.matomoOn.Value == true : false;
                customEventRecordOn = result.customEventRecordOn.HasValue ? result.customEventRecordOn.Value == true : false;
            }
        }

        /// <summary>
        /// Returns the cached URL or an empty string, which DownloadLatestSDKConfig reads as "start
        /// from the candidate list".
        /// </summary>
        private string ReadSavedConfigUrl()
        {
            var savedConfigUrl = GetConfigUrlFromPreference();
            if (!string.IsNullOrEmpty(savedConfigUrl))
                return savedConfigUrl;
            Debug.LogError("[DRARIVO Unity SDK] Cached config url is empty");
            return "";
        }

        /// <summary>
        /// Save writes the preference to disk at once instead of waiting for Unity to save
        /// preferences on its own.
        /// </summary>
        private void SetConfigUrlToPreference(string configUrl)
        {
            PlayerPrefs.SetString(SAVED_CONFIG_URL, configUrl);
            PlayerPrefs.Save();
            Debug.LogFormat("[DRARIVO Unity SDK] {0} Cached", configUrl);
        }

        private string GetConfigUrlFromPreference()
        {
            var savedConfigUrl = PlayerPrefs.GetString(SAVED_CONFIG_URL, "");
            Debug.LogFormat("[DRARIVO Unity SDK] Saved Config Url\n{0}",
                !string.IsNullOrEmpty(savedConfigUrl) ? savedConfigUrl : "Empty");
            return savedConfigUrl;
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

        /// <summary>
        /// Outside production, returns the sandbox page; in production, prefers the downloaded URL
        /// and otherwise the global or regional default. TopUpPageUrl, TransactionRecordPageUrl and
        /// NotificationPageUrl follow the same rule.
        /// </summary>
        public string RedeemCodePageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
                return sandboxRedeemCodePageUrl;

            if (string.IsNullOrEmpty(latestRedeemCodePageUrl))
                return isGlobalVersion ? defaultGlobalRedeemCodePageUrl : defaultRedeemCodePageUrl;
            return latestRedeemCodePageUrl;
        }

        public string TopUpPageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
                return sandboxTopUpPageUrl;

            if (string.IsNullOrEmpty(latestTopUpPageUrl))
                return isGlobalVersion ? defaultGlobalTopUpPageUrl : defaultTopUpPageUrl;
            return latestTopUpPageUrl;
        }

        public string TransactionRecordPageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
                return sandboxTransactionRecordPageUrl;

            if (string.IsNullOrEmpty(latestTransactionRecordPageUrl))
                return isGlobalVersion ? defaultGlobalTransactionRecordPageUrl : defaultTransactionRecordPageUrl;
            return latestTransactionRecordPageUrl;
        }

        public string NotificationPageUrl()
        {
            if (!m_config.Environment.Equals(PRODUCTION_ENVIRONMENT))
                return sandboxNotificationPageUrl;

            if (string.IsNullOrEmpty(latestNotificationPageUrl))
                return isGlobalVersion ? defaultGlobalNotificationPageUrl : defaultNotificationPageUrl;
            return latestNotificationPageUrl;
        }

        /// <summary>
        /// Unlike the four pages above, this ignores the environment; in sandbox nothing is
        /// downloaded, so it returns the built-in default. AdsPageUrl and ContactUsEmail behave the
        /// same way.
        /// </summary>
        public string WebSiteUrl()
        {
            if (string.IsNullOrEmpty(latestWebSiteUrl))
                return isGlobalVersion ? defaultGlobalWebSiteUrl : defaultWebSiteUrl;
            return latestWebSiteUrl;
        }
        
        /// <summary>
        /// An empty map, or a language missing from it, yields the single default FAQ page.
        /// Example: with a map holding only "en", a request for "fr" returns the default.
        /// </summary>
        public string FaqPageUrl(string languageCode)
        {
            if (latestFaqPageUrlMap.Count <= 0 || !latestFaqPageUrlMap.ContainsKey(languageCode))
                return isGlobalVersion ? defaultGlobalFaqPageUrl : defaultFaqPageUrl;

            return latestFaqPageUrlMap[languageCode];
        }

        /// <summary>
        /// Same lookup as FaqPageUrl, over the notice-page map.
        /// </summary>
        public string NoticePageUrl(string languageCode)
        {
            if (latestNoticePageUrlMap.Count <= 0 || !latestNoticePageUrlMap.ContainsKey(languageCode))
                return isGlobalVersion ? defaultGlobalNoticePageUrl : defaultNoticePageUrl;

            return latestNoticePageUrlMap[languageCode];
        }

        public string AdsPageUrl()
        {
            if (string.IsNullOrEmpty(latestAdsPageUrl))
                return isGlobalVersion ? defaultGlobalAdsPageUrl : defaultAdsPageUrl;
            return latestAdsPageUrl;
        }

        public string ContactUsEmail()
        {
            if (string.IsNullOrEmpty(latestContactUsEmail))
                return defaultContactUsEmail;
            return latestContactUsEmail;
        }

        /// <summary>
        /// Maps a requested code through the downloaded language map. Example: with {"en":
        /// "en-US"}, "en" returns "en-US", while "fr" logs an error and returns "vi-VN". An empty
        /// map also gives "vi-VN", so before a download every code maps to it.
        /// </summary>
        public string GetSupportLanguageCode(string languageCode)
        {
            if (languageMap != null && languageMap.Count > 0)
            {
                if (languageMap.ContainsKey(languageCode))
                    return languageMap[languageCode];
                Debug.LogErrorFormat("[DRARIVO Unity SDK] Language code not found, Use default : {0}", "vi-VN");
                return "vi-VN";
            }

            Debug.LogErrorFormat("[DRARIVO Unity SDK] Language's list is null, Use default : {0}", "vi-VN");
            return "vi-VN";
        }

        /// <summary>
        /// Only production translates the code. In sandbox the map is never downloaded, so
        /// translating there would always give "vi-VN"; the code is stored as given instead.
        /// </summary>
        public void SetCurrentLanguageCode(string languageCode)
        {
            currentLanguageCode = m_config.Environment.Equals(PRODUCTION_ENVIRONMENT)
                ? GetSupportLanguageCode(languageCode)
                : languageCode;
        }

        /// <summary>
        /// Returns "vi-VN" until SetCurrentLanguageCode is called.
        /// </summary>
        public string GetCurrentLanguageCode()
        {
            return currentLanguageCode;
        }

        /// <summary>
        /// A tracker is on only when the config switched it on and the current Config.ServiceId is
        /// not in its exclude list; the other three checks work the same way.
        /// </summary>
        public bool IsAppsflyerOn()
        {
            return appsflyerOn && !appsflyerExcludeList.Contains(m_config.ServiceId);
        }

        public bool IsSingularOn()
        {
            return singularOn && !singularExcludeList.Contains(m_config.ServiceId);
        }

        public bool IsMatomoOn()
        {
            return matomoOn && !matomoExcludeList.Contains(m_config.ServiceId);
        }

        public bool IsCustomEventRecordOn()
        {
            return customEventRecordOn && !customEventRecordExcludeList.Contains(m_config.ServiceId);
        }
    }
}
