/*
 * Picks and caches a working login URL and API domain for production builds by probing candidates
 * over HTTP. Candidates come from a domain config stored in PlayerPrefs or, when none is stored, a
 * bundled resource. A fresh config is downloaded when the cached pair is invalid or the config is
 * three or more days old. CheckSavedDomainAvailable starts the work and keeps one shared callback,
 * answered once: true after both a login URL and an API domain pass, false when probing is off or
 * every config URL fails. Dead candidates are dropped from the working lists, and each pick taken
 * from a list is saved to PlayerPrefs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GALDAVIA.Sdk.Unity.Mobile;
using GALDAVIA.Sdk.Unity.Android;
using GALDAVIA.Sdk.Unity.Util;

namespace GALDAVIA.Sdk.Unity.Domain
{
    public class DomainService
    {
        /// <summary>
        /// PlayerPrefs keys for the raw config JSON, the chosen login URL, API domain and web
        /// domain, and the time of the last config save in milliseconds.
        /// </summary>
        private static string SAVED_DOMAIN_CONFIG = "H365DomainSettings_saved_domain_config";
        private static string SAVED_LOGIN_URL = "H365DomainSettings_saved_login_url";
        private static string SAVED_API_DOMAIN = "H365DomainSettings_saved_api_domain";
        private static string SAVED_DOMAIN = "H365DomainSettings_saved_domain";
        private static string UPDATED_DOMAIN_TIME_MILLIS = "UpdatedDomainTimeMillis";
        /// <summary>
        /// Age in whole days at which the stored config counts as stale; see
        /// needUpdateDomainConfig.
        /// </summary>
        private int needUpdateDays = 3;
        /// <summary>
        /// Path probed under an API domain to test whether it is alive.
        /// </summary>
        private string checkAliveEndpoint = "/readiness";
        private Config m_config;
        private MonoBehaviour m_monoBehaviour;
        /// <summary>
        /// Working candidates, rebuilt by InitAllDomainList; domainMap pairs each API domain with
        /// its web domain, and failed entries are removed from loginUrlList and domainMap in place.
        /// </summary>
        private List<string> configUrlList;
        private List<string> loginUrlList;
        private IDictionary<string, string> domainMap;
        /// <summary>
        /// The single pending answer for CheckSavedDomainAvailable; every branch that calls it
        /// clears it afterwards, so it fires at most once per request.
        /// </summary>
        private System.Action<bool> domainReadyCallback;

        /// <summary>
        /// Set once a pair has been found; later CheckSavedDomainAvailable calls then answer false
        /// without probing.
        /// </summary>
        private bool domainInitialChecked;
        /// <summary>
        /// Set by ReadSavedDomainConfig when no config is stored and the bundled one is used;
        /// InitAllDomainList reads it.
        /// </summary>
        private bool isUseDefaultConfig;

        private bool isGlobalVersion;

        public string CurrentLoginUrl { get { return m_currentDomain.loginUrl; } }
        /// <summary>
        /// e.g. an API domain "api.host" gives "api.host/api/v1".
        /// </summary>
        public string CurrentH365ApiDomain { get { return ApiDomainToH365ApiDomain(m_currentDomain.apiDomain); } }
        public string CurrentF2EDomain { get { return m_currentDomain.domain; } }

        private Domain m_currentDomain;


        public DomainService(Config config, MonoBehaviour monoBehaviour) 
        {
            m_config = config;
            m_monoBehaviour = monoBehaviour;
            // m_currentDomain is assigned here and never replaced, so the Current properties can
            // be read before any domain is chosen.
            m_currentDomain = new Domain("", "", "");
        }

        public void InitSavedDomainList()
        {
            var domainConfig = ReadSavedDomainConfig();
            // If the config does not parse to an object, the working lists are left as they are.
            if (domainConfig == null) return;

            InitAllDomainList(domainConfig.ConfigUrls.ToList(), domainConfig.LoginUrls.ToList(), domainConfig.ApiDomains.ToList());
        }

        /// <summary>
        /// Unlike the cached branch of PrepareDomain, this ignores the saved login URL and API
        /// domain and walks the lists from the start after a fresh download.
        /// </summary>
        public void UpdateSavedDomainConfig()
        {
            var domainConfig = ReadSavedDomainConfig();
            if (domainConfig == null) return;
            // The lists the probes fall back on when the downloaded config does not parse.
            InitAllDomainList(domainConfig.ConfigUrls.ToList(), domainConfig.LoginUrls.ToList(), domainConfig.ApiDomains.ToList());

            // If every config URL fails, none of the steps below run and the chain ends inside
            // DownloadLatestDomainConfig.
            DownloadLatestDomainConfig(domainConfig.ConfigUrls.ToList(),
                (RawResponse rawResponse)=> 
                {
                    OnDownloadLatestDomainListRawCallback(rawResponse);

                    // By now the field loginUrlList holds either the new config's list or, if
                    // parsing failed, the saved one.
                    CheckLoginUrlFromList(loginUrlList, 
                        (string okLoginUrl) => 
                    {
                    m_currentDomain.setLoginUrl(okLoginUrl);

                        SetLoginUrlToPreference(m_currentDomain.loginUrl);

                        CheckApiDomainFromList(
                            domainMap,
                            (string okApiDomain, string okDomain) => 
                            {
                        m_currentDomain.setApiDomain(okApiDomain, okDomain);

                                SetApiDomainToPreference(m_currentDomain.apiDomain, m_currentDomain.domain);

                                // Only a success branch sets domainInitialChecked, and only while
                                // an answer is still pending.
                                if(domainReadyCallback != null)
                                {
                                    domainInitialChecked = true;
                                    domainReadyCallback(true);
                                    domainReadyCallback = null;
                                }
                            }
                        );
                    });
                });

        }

        public void CheckSavedDomainAvailable(System.Action<bool> callback)
        {
            domainReadyCallback = callback;
            // Probing runs only for production builds that are not the global version and have not
            // yet found a pair; otherwise the callback answers false at once, e.g. a second call
            // after a successful check.
            if (m_config.Environment.Equals("production")  && !isGlobalVersion && !domainInitialChecked)
            {
                PrepareDomain(GetDomainFromPreference());
            }
            else
            {
                if (domainReadyCallback != null)
                {
                    domainReadyCallback(false);
                    domainReadyCallback = null;
                }
            }
        }

        /// <summary>
        /// All four outcomes end the same way: the cached login URL is either alive or replaced
        /// from the list, and the cached API domain is either alive or replaced from the map.
        /// Cached values that pass are used without being written again; replacements are saved to
        /// PlayerPrefs.
        /// </summary>
        public void PrepareDomain(Domain savedDomain)
        {
            // With a valid cached pair and a config under three days old, the cached values are
            // probed first; otherwise the whole config is downloaded again.
            if (savedDomain.isValid() && !needUpdateDomainConfig()) 
            {
                // Loads the working lists first, so that a failed cached probe has candidates to
                // fall back on.
                InitSavedDomainList();

                // 已存Login Url仍可使用
                CheckLoginUrlAlive(savedDomain.loginUrl,
                    (string okLoginUrl)=> 
                    {
                        Debug.Log("[DRARIVO Unity SDK] Cached Login Url's Status : Alive");

                        //設定當下Login Url
                        m_currentDomain.setLoginUrl( savedDomain.loginUrl);

                        // 已存API Domain仍可使用
                        CheckApiDomainAlive(savedDomain.apiDomain,
                            (string okApiDomain)=> 
                            {
                                Debug.Log("[DRARIVO Unity SDK] Cached API Domain's Status : Alive");

                                //設定當下API Domain
                                m_currentDomain.setApiDomain( savedDomain.apiDomain, savedDomain.domain);

                                if(domainReadyCallback != null){
                            domainInitialChecked = true;
                            domainReadyCallback(true);
                                    domainReadyCallback = null;
                                }
                            }, 
                            (string failApiDomain)=> 
                            {
                                Debug.LogError("[DRARIVO Unity SDK] Cached Domain's Status : Dead");

                                // The dead domain is removed so the list search does not probe it
                                // a second time.
                                if (domainMap.ContainsKey(failApiDomain))
                                    domainMap.Remove(failApiDomain);

                                //重新檢測List是否有可用API Domain
                                CheckApiDomainFromList(domainMap,
                                    (string okApiDomain, string okDomain)=> 
                                    {
                            m_currentDomain.setApiDomain(okApiDomain, okDomain);

                                        SetApiDomainToPreference(m_currentDomain.apiDomain, m_currentDomain.domain);

                                        if(domainReadyCallback != null){
                                domainInitialChecked = true;
                                domainReadyCallback(true);
                                            domainReadyCallback = null;
                                        }
                        });
                            }
                        );
                    },
                    (string failLoginUrl)=> 
                    {
                        Debug.LogError("[DRARIVO Unity SDK] Cached Login Url's Status : Dead");

                        // Dropping the dead URL keeps CheckLoginUrlFromList from probing it again.
                        if (loginUrlList.Contains(failLoginUrl))
                            loginUrlList.Remove(failLoginUrl);

                        //重新檢測List是否有可用Login Url
                        CheckLoginUrlFromList(loginUrlList, 
                            (string okLoginUrl) => 
                            {
                        // Only a URL picked from the list is saved; a cached URL that passes is
                        // already stored.
                        m_currentDomain.setLoginUrl(okLoginUrl);

                                SetLoginUrlToPreference(m_currentDomain.loginUrl);

                                // 重新檢測已存API Domain是否仍可使用
                                CheckApiDomainAlive(savedDomain.apiDomain, 
                                    (string okApiDomain)=> 
                                    {
                                        Debug.Log("[DRARIVO Unity SDK] Cached API Domain's Status : Alive");

                                        //設定當下API Domain
                                        m_currentDomain.setApiDomain(savedDomain.apiDomain, savedDomain.domain);

                                        if(domainReadyCallback != null){
                                domainInitialChecked = true;
                                domainReadyCallback(true);
                                            domainReadyCallback = null;
                                        }
                                    }, 
                                    (string failApiDomain)=> 
                                    {
                                        Debug.LogError("[DRARIVO Unity SDK] Cached Domain's Status : Dead");

                                        if (domainMap.ContainsKey(failApiDomain))
                                            domainMap.Remove(failApiDomain);

                                        //重新檢測List是否有可用API Domain
                                        CheckApiDomainFromList(domainMap,
                                            (string okApiDomain, string okDomain)=> 
                                            {
                                    m_currentDomain.setApiDomain(okApiDomain, okDomain);

                                                SetApiDomainToPreference(m_currentDomain.apiDomain, m_currentDomain.domain);

                                                if(domainReadyCallback != null){
                                    domainInitialChecked = true;
                                    domainReadyCallback(true);
                                                    domainReadyCallback = null;
                                                }
                                }
                                        );
                                    }
                                );

                            }
                        );
                        
                    }

                );
               
            }
            else
            {
                Debug.LogError("[DRARIVO Unity SDK] Cached Domain's Status : Invalid");
                // Reached both for a missing or invalid cached pair and for a config three or more
                // days old.
                UpdateSavedDomainConfig();
            }
        }

        /// <summary>
        /// A login URL counts as alive for any status from 1 to 399, so redirects pass: 200 or 302
        /// is alive, while 404, 500 or 0 is dead. The URL is requested as is, with an empty path.
        /// </summary>
        void CheckLoginUrlAlive(string url, System.Action<string> okCallback = null, System.Action<string> failCallback = null)
        {

            Debug.LogFormat("[DRARIVO Unity SDK] Check Login Url : {0}", url);

            APIUtil.Get(url, "", null, null,
                (RawResponse rawResponse) =>
            {

                Debug.LogFormat("[DRARIVO Unity SDK] Check Login Url's Response StatusCode : {0}", rawResponse.StatusCode);

                if (rawResponse.StatusCode > 0 && rawResponse.StatusCode < 400)
                {
                    Debug.LogFormat("[DRARIVO Unity SDK] Login Url {0} 's Status : Alive", url);
                    okCallback(url);
                }
                else
                {
                    Debug.LogErrorFormat("[DRARIVO Unity SDK] Login Url {0} 's Status : Dead", url);
                    failCallback(url);
                }
            }, m_monoBehaviour);

        }

        /// <summary>
        /// An API domain is alive only when its readiness endpoint returns a body exactly equal to
        /// "OK", case-sensitive and untrimmed; the status code is not consulted, so "ok" or "OK\n"
        /// counts as dead.
        /// </summary>
        void CheckApiDomainAlive(string domain, System.Action<string> okCallback = null, System.Action<string> failCallback = null)
        {
            Debug.LogFormat("[DRARIVO Unity SDK] Check API Domain {0}", domain);
            APIUtil.Get(domain, checkAliveEndpoint, null, null,
                (RawResponse rawResponse) =>
            {
                if (rawResponse.Data != null && rawResponse.Data.Equals("OK"))
                {
                    Debug.LogFormat("[DRARIVO Unity SDK] API Domain {0} 's Status : Alive", domain);
                    okCallback(domain);
                }
                else
                {
                    Debug.LogErrorFormat("[DRARIVO Unity SDK] API Domain {0} 's Status : Dead", domain);
                    failCallback(domain);
                }
            }, m_monoBehaviour);
        }

        /// <summary>
        /// Tries the config URLs in order and removes each one that fails from the list passed in.
        /// If every URL fails, the chain stops and the domain check answers false (no update), so
        /// the caller goes on with the domains it has; the callback is never called.
        /// </summary>
        void DownloadLatestDomainConfig(List<string> configUrlList, System.Action<RawResponse> callback)
        {
            // First() throws on an empty list, so callers must pass at least one URL. Callers pass
            // ToList() copies, so the removals below do not shrink the configUrlList field.
            string currentCheckConfigUrl = configUrlList.First();

            Debug.LogFormat("[DRARIVO Unity SDK] Check Config Url {0}", currentCheckConfigUrl);

            APIUtil.Get(
                currentCheckConfigUrl, "", null, null,
                (RawResponse rawResponse) =>
                {

                // A response counts as alive when it has data and no exception; the status code is
                // not checked here.
                if (rawResponse.Data != null && rawResponse.Exception == null)
                {
                    Debug.LogFormat("[DRARIVO Unity SDK] Config Url {0} 's Status : Alive", currentCheckConfigUrl);
                    callback(rawResponse);
                }
                else
                {
                    Debug.LogErrorFormat("[DRARIVO Unity SDK] Config Url {0} 's Status : Dead", currentCheckConfigUrl);

                    if (configUrlList.Contains(currentCheckConfigUrl))
                        configUrlList.Remove(currentCheckConfigUrl);

                    if (configUrlList.Count > 0)
                    {
                        // Recursion goes on with the next URL of the same list, e.g. with [a, b,
                        // c] and a dead, b is tried next with [b, c].
                        DownloadLatestDomainConfig(configUrlList, callback);
                    }
                    else
                    {
                        Debug.LogError("[DRARIVO Unity SDK] All Config Urls Are Dead");
                        if (domainReadyCallback != null)
                        {
                            domainReadyCallback(false);
                            domainReadyCallback = null;
                        }
                    }
                }

            }, m_monoBehaviour);
        }

        /// <summary>
        /// Replaces all three working collections with new ones built from the arguments, so
        /// earlier removals are forgotten. ReadSavedDomainConfig must run first, since
        /// isUseDefaultConfig comes from it.
        /// </summary>
        void InitAllDomainList(List<string> configUrlList, List<string> loginUrlList, List<string> apiDomainList)
        {
            this.configUrlList = new List<string>();
            if (isUseDefaultConfig)
            {
                // When the bundled config is in use, the manifest's config URL, if non-empty, is
                // also added through the helper's callback.
                IDeepLinkHelper deepLinkHelper = new AndroidDeepLinkHelper();

                deepLinkHelper.GetDomainConfigURLFromManifest(
                    (string configUrl)=> 
                {
                    if (!string.IsNullOrEmpty(configUrl))
                        this.configUrlList.Add(configUrl);
                });
            }
            this.configUrlList.AddRange(configUrlList);

            // A copy, so later removals do not touch the caller's list.
            this.loginUrlList = new List<string>();
            this.loginUrlList.AddRange(loginUrlList);

            domainMap = new Dictionary<string, string>();
            for (var i = 0; i < apiDomainList.Count; i++)
            {
                var apiDomain = apiDomainList[i];
                var domain = ApiDomainToF2eDomain(apiDomain);
                if (!domainMap.ContainsKey(apiDomain))
                    domainMap.Add(apiDomain, domain);
            }
        }

        void OnDownloadLatestDomainListRawCallback(RawResponse rawResponse)
        {
            Debug.LogFormat("[DRARIVO Unity SDK] Latest Domain Config:\n{0}", rawResponse.Data);

            DomainListResult domainListResult = null;
            try
            {
                // JsonUtility throws ArgumentException for text that is not valid JSON; that case
                // is swallowed and leaves both the stored config and the lists untouched.
                domainListResult = JsonUtility.FromJson<DomainListResult>(rawResponse.Data);
            }
            catch (System.ArgumentException)
            {
            }
            if (domainListResult != null)
            {
                // Saving also writes the time stamp, so the next staleness check counts from now.
                SaveToDomainConfig(rawResponse.Data);

                InitAllDomainList(domainListResult.configUrls.ToList(), domainListResult.loginUrls.ToList(), domainListResult.apiDomains.ToList());
            }
        }



        /// <summary>
        /// Probes the head of the list, drops it on failure and recurses, so the list passed in
        /// loses dead URLs as it goes; when the field loginUrlList is passed, the field itself
        /// shrinks. The callback fires with the first URL that passes.
        /// </summary>
        void CheckLoginUrlFromList(List<string> targetLoginUrlList, System.Action<string> loginUrlReadyCallback)
        {
            if (targetLoginUrlList != null && targetLoginUrlList.Count > 0)
            {
                CheckLoginUrlAlive(targetLoginUrlList.First(), 
                    (string okLoginUrl)=> 
                    {
                        if(loginUrlReadyCallback != null)
                loginUrlReadyCallback(okLoginUrl);
                    }, 
                    (string failLoginUrl)=>
                    {
                        if (targetLoginUrlList.Contains(failLoginUrl))
                            targetLoginUrlList.Remove(failLoginUrl);

                        CheckLoginUrlFromList(targetLoginUrlList, loginUrlReadyCallback);
                    }
                );
            }
            else
            {
                Debug.LogError("[DRARIVO Unity SDK] Login url list is empty");

                // With no candidates left, a fresh config is downloaded and the search restarts on
                // the rebuilt field loginUrlList, not on the list passed in.
                DownloadLatestDomainConfig(configUrlList.ToList(), (RawResponse rawResponse) =>
                {

                OnDownloadLatestDomainListRawCallback(rawResponse);

                CheckLoginUrlFromList(loginUrlList, loginUrlReadyCallback);
            });
            }
        }

        /// <summary>
        /// Works like CheckLoginUrlFromList over the map's keys, taking whichever entry the map
        /// enumerates first, and answers with the live API domain and its derived web domain.
        /// </summary>
        void CheckApiDomainFromList(IDictionary<string, string> targetApiDomainMap, System.Action<string,string> apiDomainReadyCallback)
        {
            if (targetApiDomainMap != null && targetApiDomainMap.Count != 0)
            {
                CheckApiDomainAlive(
                    targetApiDomainMap.First().Key,
                    (string okApiDomain) => 
                    {
                if (apiDomainReadyCallback != null)
                {
                            apiDomainReadyCallback(okApiDomain, ApiDomainToF2eDomain(okApiDomain));
                        }
                    },
                    (string failDomain) => 
                    {
                        if (targetApiDomainMap.ContainsKey(failDomain))
                            targetApiDomainMap.Remove(failDomain);

                        CheckApiDomainFromList(targetApiDomainMap, apiDomainReadyCallback);
                    }
                );
            }
            else
            {
                Debug.LogError("[DRARIVO Unity SDK] API Domain list is empty");
                DownloadLatestDomainConfig(configUrlList.ToList(), (RawResponse rawResponse) =>
                {
                    OnDownloadLatestDomainListRawCallback(rawResponse);

                    CheckApiDomainFromList(domainMap, apiDomainReadyCallback);
                });
            }
        }






        /// <summary>
        /// Missing keys read as empty strings, and PrepareDomain passes the result to isValid.
        /// </summary>
        Domain GetDomainFromPreference()
        {
            string loginUrl = PlayerPrefs.GetString(SAVED_LOGIN_URL, "");
            string apiDomain = PlayerPrefs.GetString(SAVED_API_DOMAIN, "");
            string domain = PlayerPrefs.GetString(SAVED_DOMAIN, "");

            return new Domain(loginUrl, apiDomain, domain);
        }

        /// <summary>
        /// Save writes PlayerPrefs to disk at once rather than waiting for the app to quit.
        /// </summary>
        void SetLoginUrlToPreference(string loginUrl)
        {
            PlayerPrefs.SetString(SAVED_LOGIN_URL, loginUrl);
            PlayerPrefs.Save();
            Debug.LogFormat("[DRARIVO Unity SDK] {0} Cached", loginUrl);
        }

        void SetApiDomainToPreference(string apiDomain, string domain)
        {
            // The web domain and API domain are written together so they stay a matching pair.
            PlayerPrefs.SetString(SAVED_DOMAIN, domain);
            PlayerPrefs.SetString(SAVED_API_DOMAIN, apiDomain);
            PlayerPrefs.Save();
            Debug.LogFormat("[DRARIVO Unity SDK] {0} Cached", apiDomain);
        }

        string ApiDomainToF2eDomain(string apiDomain)
        {
            return apiDomain.Replace("api", "www");
        }

        string ApiDomainToH365ApiDomain(string apiDomain)
        {
            return  apiDomain + "/api/v1";
        }

        /// <summary>
        /// Side effect: records in isUseDefaultConfig whether the bundled resource was used, which
        /// later InitAllDomainList calls rely on.
        /// </summary>
        DomainConfig ReadSavedDomainConfig()
        {
            var savedDomainConfigString = PlayerPrefs.GetString(SAVED_DOMAIN_CONFIG, "");
            Debug.LogFormat("[DRARIVO Unity SDK] Saved Domain Config\n{0}", savedDomainConfigString);

            isUseDefaultConfig = string.IsNullOrEmpty(savedDomainConfigString);
            if (isUseDefaultConfig)
            {
                Debug.LogFormat("[DRARIVO Unity SDK] Read Default Domain Config");
                // Resources.Load returns null if the bundled "drarivo_domain_conf" asset is
                // missing, and then .text throws.
                savedDomainConfigString = (Resources.Load("drarivo_domain_conf") as TextAsset).text;
            }

            return JsonUtility.FromJson<DomainConfig>(savedDomainConfigString);
        }

        void SaveToDomainConfig(string jsonString)
        {
            PlayerPrefs.SetString(SAVED_DOMAIN_CONFIG, jsonString);
            // Stores UTC milliseconds since the Unix epoch as text, which needUpdateDomainConfig
            // parses back with double.Parse.
            PlayerPrefs.SetString(UPDATED_DOMAIN_TIME_MILLIS, (System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds.ToString());
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Removes only the config JSON, not its time stamp; the next read falls back to the
        /// bundled resource.
        /// </summary>
        void RemoveSavedDomainConfig()
        {
            PlayerPrefs.DeleteKey(SAVED_DOMAIN_CONFIG);
            PlayerPrefs.Save();
        }

        bool needUpdateDomainConfig()
        {
            // A config that was never saved reads as 0, so its age counts from the Unix epoch and
            // it is always stale; the bundled config therefore always leads to a download.
            string updatedDomainTimeMillisString = PlayerPrefs.GetString(UPDATED_DOMAIN_TIME_MILLIS, "0");

            // Whole days are truncated: 2.9 days (250,560,000 ms) gives 2, below 3, while exactly
            // 3 days (259,200,000 ms) gives 3 and asks for an update.
            int passDays = (int)(((System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds - double.Parse(updatedDomainTimeMillisString))/86400000);
            Debug.Log("[DRARIVO Unity SDK] Updated Days : " + passDays + "/" + needUpdateDays );
            return passDays >= needUpdateDays;
        }

        /// <summary>
        /// Must be set before CheckSavedDomainAvailable; true makes that call answer false without
        /// probing.
        /// </summary>
        public void SetGlobalVersion(bool isGlobalVersion) 
        {
            this.isGlobalVersion = isGlobalVersion;
        }
    }
}
