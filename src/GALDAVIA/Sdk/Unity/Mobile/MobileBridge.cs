/*
 * Drives login, logout, user validation and payment on Android by combining HTTP calls made
 * through APIUtil with an IDeepLinkHelper that does the native work. The constructor starts
 * several helper calls whose callbacks write into fields: device identifiers, channel and stored
 * token. Until those callbacks run, the fields hold whatever the helper has reported so far. The
 * cached token is the main shared state: Login reads and sets it, Logout clears it, and
 * ShowAdsOverlay, OpenPaymentURL and UpdateUserNotification send its current value. UpdateVersion,
 * UpdateLangauge, UpdateEnvironmentDomain and SetGlobalVersion change local state and also push it
 * to the helper. SetHideLogo only changes the local flag, which later URLs, payloads and portal
 * config read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GALDAVIA.Sdk.Unity.Auth;
using GALDAVIA.Sdk.Unity.Payment;
using GALDAVIA.Sdk.Unity.Util;
using PlayerPrefs = UnityEngine.PlayerPrefs;
using GALDAVIA.Sdk.Unity.DataAnalyst;
using UnityEngine.Networking;
using GALDAVIA.Sdk.Unity.Android;
using Newtonsoft.Json;

namespace GALDAVIA.Sdk.Unity.Mobile
{
    public class MobileBridge : Bridge
    {       
        /// <summary>
        /// Cached answer from the helper's first-start check; it changes only inside the getter's
        /// callback.
        /// </summary>
        private bool m_isFirstTimeStart;
        public bool IsFirstTimeStart
        {
            get
            {
                // The getter returns the field as it stands once this call returns. It shows the
                // new answer only if the helper invokes the callback before returning; otherwise
                // it shows the previous check's result, or false before any check.
                m_deepLink.CheckFirstTimeStart(
                    (checkResult) =>
                    {
                        m_isFirstTimeStart = System.Convert.ToBoolean(checkResult);
                    }
                );
                return m_isFirstTimeStart;
            }
        }

        /// <summary>
        /// Session token shared by Login, Logout, payment and overlay calls; first loaded from the
        /// helper in the constructor.
        /// </summary>
        private string m_prefToken;
        public string Token
        {
            get
            {
                return m_prefToken;
            }
            private set
            {
                // Null or empty clears the cached token at once and tells the helper to drop its
                // stored copy.
                if (string.IsNullOrEmpty(value))
                {
                    m_prefToken = value;
                    m_deepLink.CleanToken();
                } else
                {
                    // An unchanged value is ignored. A new one is handed to the helper and reaches
                    // m_prefToken only when the helper calls back with the token it saved, so a
                    // read right after may still see the old value.
                    if (m_prefToken != value)
                    {
                        m_deepLink.SetToken(value, (token) =>
                        {
                            m_prefToken = token;
                        });
                    }
                }
            }
        }


        private string m_version;
        private string m_channel;
        private string m_languageCode;
        private bool m_hideLogo;
        private string m_ssaid;
        private string m_gaid;
        private string m_appSetId;
        private string m_os;
        private IDeepLinkHelper m_deepLink;
        private H365Config m_config;
        private H365Environment m_environment;
        private AppsFlyerConfig m_appsFlyerConfig;
        private MonoBehaviour m_monoBehaviour;

        public MobileBridge(Config config, AppsFlyerConfig appsFlyerConfig, string languageCode, string version, MonoBehaviour monoBehaviour)
        {           
            // Must be created before InitDeviceInfo, UpdateVersion and UpdateLangauge below, since
            // each of them calls the helper.
            m_deepLink = new AndroidDeepLinkHelper();

            m_os = "Android";
            InitDeviceInfo();
            UpdateVersion(version);
            UpdateLangauge(languageCode);

            // m_environment has to exist before the SetEnvironment call below, which reads its
            // three domains.
            m_config = new H365Config(config.MerchantId, config.ServiceId);
            m_environment = new H365Environment(config.Environment);
            m_appsFlyerConfig = appsFlyerConfig;
            m_monoBehaviour = monoBehaviour;

            // Channel and stored token arrive through callbacks; until these run, m_channel and
            // m_prefToken keep their prior values, so early URLs and requests send the channel as
            // null.
            m_deepLink.GetChannel(
                (getChannelResultString) =>
                {
                    m_channel = getChannelResultString;
                }
            );

            m_deepLink.GetToken(
                (token) =>
                {
                    m_prefToken = token;
                }
            );

            m_deepLink.SetEnvironment(m_environment.getF2EDomain(), m_environment.getApiDomain(), m_environment.getLoginDomain(),
                (setEnvironmentResultString) =>
                {
                    Debug.Log(setEnvironmentResultString);
                }
            );

        }

        /// <summary>
        /// Builds a front-end URL carrying the merchant, device, language and SDK parameters.
        /// Entries in queries are written with the indexer, so they override same-named defaults
        /// instead of throwing.
        /// </summary>
        private string GetDeepLinkURL(string endpoint, Dictionary<string, string> queries)
        {
            // The callback entry is a deep link from the app identifier and the literal "Login"
            // from nameof. hideLogo is lowered because bool.ToString gives "True"/"False".
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "merchantId" , m_config.getMerchantId() },
                { "serviceId" , m_config.getServiceId() },
                { "utm_source", m_channel },
                { "utm_medium", "sdk" },
                { "callback",  URLUtility.GetDeepLinkURL(Application.identifier, nameof(Login)) },
                { "model", SystemInfo.deviceModel },
                { "os", m_os },
                { "language", m_languageCode },
                { "hideLogo", m_hideLogo.ToString().ToLower() },
                { "sdkVersion", m_version }
            };

            foreach(var kv in queries)
            {
                parameters[kv.Key] = kv.Value;
            }

            var query = APIUtil.GetQueryString(parameters);
            // The login endpoint uses the login domain as the whole path, with no slash or
            // endpoint name; any other endpoint becomes a path under the F2E domain. Example:
            // "login" gives loginDomain + "?" + query, while "topup" gives f2eDomain + "/topup?" +
            // query.
            var isLogin = endpoint.Equals("login");
            return string.Format((isLogin ? "{0}{1}?{2}" : "{0}/{1}?{2}"), (isLogin ? m_environment.getLoginDomain() : m_environment.getF2EDomain()), (isLogin ? "" : endpoint), query);
        }

        /// <summary>
        /// With a cached token the callback runs at once with it and no page opens. Otherwise the
        /// login page opens with login=true, and the callback runs when the helper returns the
        /// page's result string.
        /// </summary>
        public void Login(Action<LoginResult> callback)
        {
            LoginResult result;
            if (string.IsNullOrEmpty(this.Token))
            {               
                string url = GetDeepLinkURL("login", new Dictionary<string, string>{ 
                    { "login", "true" },
                });

                m_deepLink.OpenURL(url,
                    (resultString) =>
                    {
                        // An empty result and a result without an authorization token both fail.
                        // Both clear the token through the setter, which also tells the helper to
                        // clean its copy.
                        if (string.IsNullOrEmpty(resultString))
                        {
                            result = new LoginResult(new Exception("The authentication is empty."));
                            this.Token = "";
                        }
                        else
                        {
                            var loginToken = URLUtility.GetAuthorizationToken(resultString);
                            result = string.IsNullOrEmpty(loginToken) ? new LoginResult(new Exception("The authentication is invalid.")) : new LoginResult(loginToken);
                            // A valid token goes through the setter, so the helper saves it and it
                            // is cached once the helper confirms.
                            this.Token = string.IsNullOrEmpty(loginToken) ? "" : loginToken;
                        }

                        callback.Invoke(result);
                    }
                );
            }
            else
            {
                result = new LoginResult(this.Token);
                callback.Invoke(result);
            }

        }

        /// <summary>
        /// Posts a logout with the current token as Bearer credentials. The local token and the
        /// helper's user profile are cleared in the response callback whether or not the request
        /// failed; the result carries the request's exception if there was one.
        /// </summary>
        public void Logout(Action<LogoutResult> callback)
        {
            var content = new Dictionary<string, string>
            {
                { "deviceBrand", SystemInfo.deviceName },
                { "deviceModel", SystemInfo.deviceModel },
                { "utm_source", m_channel },
                { "utm_medium", "sdk" },
                { "os", m_os },
            };
            // Built before the callback clears the token, so the request sends the token in effect
            // at call time; a null token formats as "Bearer " with nothing after it.
            var authentication = string.Format("Bearer {0}", this.Token);
            var json = JsonConvert.SerializeObject(content);
            APIUtil.Post(this.m_environment.getApiDomain(), "/user/logout", null, authentication, json,
                (rawResponse) => {
                    this.Token = "";
                    m_deepLink.CleanUserProfile();

                    LogoutResult result = (rawResponse.Exception != null) ? new LogoutResult(rawResponse.Exception) : new LogoutResult();
                    callback.Invoke(result);
                },
                this.m_monoBehaviour);
        }

        /// <summary>
        /// Fetches user info with the token passed in rather than the cached one, and hands the raw
        /// response straight to the caller without changing any state.
        /// </summary>
        public void Validate(string token, Action<RawResponse> callback)
        {
            var queries = new Dictionary<string, string>
            {
                { "merchantId" , m_config.getMerchantId() },
                { "serviceId" , m_config.getServiceId() },
                { "utm_source", m_channel },
                { "utm_medium", "sdk" },
                { "os", m_os },
                { "sdkVersion", this.m_version},
            };

            string authentication = string.Format("Bearer {0}", token);
            APIUtil.Get(this.m_environment.getApiDomain(), "/user/get-user-info", queries, authentication, callback, this.m_monoBehaviour);
        }

        public void UpdateUserProfile(string userId, string userSn)
        {
            m_deepLink.SetUserProfile(userId, userSn,
                (updateResultString) =>
                {
                    Debug.Log(updateResultString);
                }
            );
        }

        /// <summary>
        /// SSAID and app set ID are requested again only if still empty. The config below is built
        /// right after, so it holds only the values those callbacks have set by then.
        /// </summary>
        public void Pay(PaymentData data, string token, Action<RawResponse> callback)
        {
            if (string.IsNullOrEmpty(m_ssaid))
            {
                m_deepLink.GetSSAID(
                    (resultString) =>
                    {
                        m_ssaid = resultString;
                    }
                );
            }

            if (string.IsNullOrEmpty(m_appSetId))
            {
                m_deepLink.GetAppSetId(
                    (resultString) =>
                    {
                        m_appSetId = resultString;
                    }
                );
            }

            var advertisingIdConfig = new SingularCustomConfig(m_os, m_ssaid, m_gaid, m_appSetId);
            // Overwrites AdvertisingId on the shared AppsFlyer config on each call, as a JSON
            // string of the OS and the three identifiers, so the payload below carries the latest
            // values.
            m_appsFlyerConfig.AdvertisingId = JsonUtility.ToJson(advertisingIdConfig);

            // utm_medium is fixed to "sdk" here and the payment app returns through a deep link
            // named "openPaymentApp".
            var paymentPayload = new PaymentRequestBody(data, m_appsFlyerConfig, m_config.getMerchantId(), this.m_config.getServiceId(), m_channel, "sdk", URLUtility.GetDeepLinkURL(Application.identifier, "openPaymentApp"), m_hideLogo, this.m_version);
            string authentication = string.Format("Bearer {0}", token);
            var content = JsonUtility.ToJson(paymentPayload);

            APIUtil.Post(this.m_environment.getApiDomain(), "/payment", null, authentication, content, callback, this.m_monoBehaviour);
        }

        /// <summary>
        /// Runs the caller's callback first, before the payment page is opened; a null callback is
        /// allowed.
        /// </summary>
        public void OpenPaymentURL(string url, string paymentId, Action callback)
        {
            if (callback != null)
            {
                callback.Invoke();
            }
            var query = APIUtil.GetQueryString(new Dictionary<string, string>
            {
                { "utm_source", m_channel },
                { "utm_medium", "iap" },
                { "os", m_os },
                { "language", m_languageCode },
                { "sdkVersion", this.m_version },
            });
            // Joins with "&", so the incoming URL must already have a query string; e.g.
            // "…/pay?id=7" becomes "…/pay?id=7&utm_source=…".
            url = url + "&" + query;
            
            UnityWebRequest request = UnityWebRequest.Get(url);
            request.SetRequestHeader("paymentId", paymentId);
            request.SetRequestHeader("serviceToken", this.Token);
            m_deepLink.OpenURLForPayment(
                request.url, 
                paymentId, 
                this.Token);
            request.Dispose();
        }

        /// <summary>
        /// Updates the local environment first, then pushes the same three domains to the helper.
        /// The helper takes them as front-end, API, login, so domain fills the first slot.
        /// </summary>
        public void UpdateEnvironmentDomain(string loginDomain, string apiDomain, string domain)
        {
            m_environment.UpdateDomain(loginDomain, apiDomain, domain);
            m_deepLink.SetEnvironment(domain, apiDomain, loginDomain,
                (setEnvironmentResultString) =>
                {
                    Debug.Log(setEnvironmentResultString);
                }
            );
        }

        /// <summary>
        /// Also called from the constructor, so the helper gets the SDK version at startup; the
        /// helper's reply is only logged.
        /// </summary>
        public void UpdateVersion(string version)
        {
            m_version = version;
            m_deepLink.SetVersion(m_version,
                (setVersionResultString) =>
                {
                    Debug.Log(setVersionResultString);
                }
            );
        }

        public void UpdateLangauge(string languageCode)
        {
            m_languageCode = languageCode;
            m_deepLink.SetLanguage(m_languageCode,
                (setLanguageResultString) =>
                {
                    Debug.Log(setLanguageResultString);
                }
            );
        }

        /// <summary>
        /// Sends the hide-logo flag as it stands now, so SetHideLogo must be called first for the
        /// portal to see a change.
        /// </summary>
        public void UpdatePortalConfig(string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail)
        {
            m_deepLink.SetPortalConfig(m_hideLogo, redeemCodePageUrl, topUpPageUrl, transactionRecordPageUrl, notificationPageUrl, webSiteUrl, faqPageUrl, noticePageUrl, adsPageUrl, contactUsEmail,
                (setPortalConfigResultString) =>
                {
                    Debug.Log(setPortalConfigResultString);
                }
            );
        }

        public void InitFloatBall()
        {
            m_deepLink.InitFloatBall(
                (initFloatingBallResultString) =>
                {
                    Debug.Log(initFloatingBallResultString);
                }
            );
        }

        public void ShowFloatingBall()
        {
            m_deepLink.ShowFloatingBall(
                (showFloatingBallResultString) =>
                {
                    Debug.Log(showFloatingBallResultString);
                }
            );
        }

        /// <summary>
        /// Returns false without calling the helper when no token is cached. True means the request
        /// went to the helper, not that the overlay appeared.
        /// </summary>
        public bool ShowAdsOverlay()
        {
            if (string.IsNullOrEmpty(this.Token))
            {
                return false;
            }
            m_deepLink.ShowAdsOverlay(m_config.getServiceId(),
             (showAdsOverlayResultString) =>
             {
                   Debug.Log(showAdsOverlayResultString);
             }
            );
            return true;
        }

        /// <summary>
        /// Only stores the flag. The login URL, payment body, portal config and notification choice
        /// each pick it up the next time they read it.
        /// </summary>
        public void SetHideLogo(bool hideLogo)
        {
            m_hideLogo = hideLogo;
        }

        /// <summary>
        /// Starts three identifier lookups: the advertising ID through Unity, and SSAID and app set
        /// ID through the helper. The helper is asked for the last two only after it reports device
        /// info as initialized. Results land in fields asynchronously, and Pay requests the last
        /// two again if they are still empty.
        /// </summary>
        public void InitDeviceInfo()
        {
            Application.RequestAdvertisingIdentifierAsync(
                (advertisingId, trackingEnabled, error) =>
                {
                    m_gaid = advertisingId;
                    Debug.Log("Advertising ID " + advertisingId + " " + trackingEnabled + " " + error);
                }
            );

            m_deepLink.InitDeviceInfo(
                (initDeviceInfoResultString) =>
                {
                    m_deepLink.GetSSAID(
                    (resultString) =>
                    {
                        m_ssaid = resultString;
                        Debug.Log("SSAID : " + m_ssaid);
                    }
                    );

                    m_deepLink.GetAppSetId(
                        (resultString) =>
                        {
                            m_appSetId = resultString;
                            Debug.Log("App Set ID : " + m_appSetId);
                        }
                    );

                    Debug.Log(initDeviceInfoResultString);
                }
            );
        }

        /// <summary>
        /// Switches the environment to its global domains and pushes them to the helper in the same
        /// argument order as the constructor.
        /// </summary>
        public void SetGlobalVersion()
        {
            m_environment.SetGlobalDomain();

            m_deepLink.SetEnvironment(m_environment.getF2EDomain(), m_environment.getApiDomain(), m_environment.getLoginDomain(),
                (setEnvironmentResultString) =>
                {
                    Debug.Log(setEnvironmentResultString);
                }
            );
        }

        /// <summary>
        /// With the logo hidden, the helper is skipped and the callback runs at once. Otherwise the
        /// callback runs after the helper reports back for the current token. A null callback is
        /// allowed either way.
        /// </summary>
        public void UpdateUserNotification(bool autoShowNotification, Action callback)
        {
            if (!m_hideLogo)
            {
                m_deepLink.UpdateUserNotification(this.Token, autoShowNotification,
                (updateUserNotificationResultString) =>
                {
                    Debug.Log(updateUserNotificationResultString);
                    if (callback != null)
                    {
                        callback.Invoke();
                    }
                }
            );
            } else
            {
                if (callback != null)
                {
                    callback.Invoke();
                }
            }
        }
    }
}
