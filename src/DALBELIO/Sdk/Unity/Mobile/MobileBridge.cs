/*
 * Connects game code to the Android SDK layer and to the HTTP API. Login and payment pages open
 * through the deep link helper, while logout, user validation and payment creation are sent with
 * APIUtil using a Bearer header. The constructor starts device-info, version, language, channel,
 * token and environment requests at once. Their results land in fields through callbacks, so
 * fields such as m_channel, m_ssaid and m_prefToken may still hold earlier values when later
 * methods read them. Language, version and the hideLogo flag are cached here and copied into the
 * deep link URLs and payment requests built later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using DALBELIO.Sdk.Unity.Android;
using DALBELIO.Sdk.Unity.Auth;
using DALBELIO.Sdk.Unity.DataAnalyst;
using DALBELIO.Sdk.Unity.Payment;
using DALBELIO.Sdk.Unity.Util;
using Newtonsoft.Json;

namespace DALBELIO.Sdk.Unity.Mobile
{
  /// <summary>
  /// Bridge for mobile that always uses the Android helper and reports its os as Android.
  /// </summary>
  public class MobileBridge : Bridge
  {
    // deep link helper object, in charge of communicate with native plugin or unity APIs
    private IDeepLinkHelper m_deepLink = new AndroidDeepLinkHelper();

    // authorization settings
    private bool m_isFirstTimeStart = false;
    /// <summary>
    /// Cached token, filled by the constructor's native reply and kept in step by the Token setter;
    /// Login and ShowAdsOverlay treat null or empty as logged out.
    /// </summary>
    private string m_prefToken = null;

    // status control
    private string m_version;
    private string m_channel;
    private string m_os = "Android";
    private string m_languageCode;
    /// <summary>
    /// When true, the hideLogo query and the payment body carry true, and UpdateUserNotification
    /// skips the native call.
    /// </summary>
    private bool m_hideLogo;

    /// <summary>
    /// Device identifiers filled asynchronously by InitDeviceInfo (m_gaid from Unity's advertising
    /// id request) and read by Pay; each stays null until its reply arrives.
    /// </summary>
    private string m_ssaid;
    private string m_gaid;
    private string m_appSetId;

    private H365Config m_config;
    private H365Environment m_environment;
    private AppsFlyerConfig m_appsFlyerConfig;

    /// <summary>
    /// Every read starts a native check and returns the field as it stands at that moment; the
    /// checked value shows up in this read only if the callback ran before the getter returned.
    /// </summary>
    public bool IsFirstTimeStart
    {
      get
      {
        m_deepLink.CheckFirstTimeStart((string checkResult) =>
        {
          // Convert.ToBoolean accepts True or False in any letter case, throws FormatException for
          // other text and gives false for null.
          m_isFirstTimeStart = Convert.ToBoolean(checkResult);
        });
        return m_isFirstTimeStart;
      }
    }

    public string Token
    {
      get
      {
        return m_prefToken;
      }
      private set
      {
        // Null or empty means logging out: the field is cleared at once and the native store is
        // told to clear as well.
        if (String.IsNullOrEmpty(value))
        {
          m_prefToken = value;
          m_deepLink.CleanToken();
        }
        else if (m_prefToken != value)
        {
          // A new non-empty token goes to the native side first, and the field takes the string
          // returned in the reply rather than the assigned value; assigning the current token
          // again does nothing.
          m_deepLink.SetToken(value, (string token) =>
          {
            m_prefToken = token;
          });
        }
      }
    }

    // monobehaviour object, for managing coroutine flow
    private MonoBehaviour m_monoBehaviour;

    /**
    MobileBridge Construct Function

    @param config                           the merchantId, serviceId are specified in this Config object
    @param languageCode                     the initial language code
    @param version                          the sdk version
    @param monoBehaviour                    the monoBehaviour object for coroutine
    */
    public MobileBridge(Config config, AppsFlyerConfig appsFlyerConfig, string languageCode, string version, MonoBehaviour monoBehaviour)
    {
      InitDeviceInfo();
      // Set version
      UpdateVersion(version);
      // Set language code
      UpdateLangauge(languageCode);

      m_config = new H365Config(config.MerchantId, config.ServiceId);
      m_environment = new H365Environment(config.Environment);
      m_appsFlyerConfig = appsFlyerConfig;
      m_monoBehaviour = monoBehaviour;

      // Get channel from manifest, when native plugin init
      m_deepLink.GetChannel((string getChannelResultString) =>
      {
        // Until this reply arrives m_channel is null, so URLs, bodies and queries built before
        // then get null for utm_source.
        this.m_channel = getChannelResultString;
      });

      // Get token from preference
      m_deepLink.GetToken((string token) =>
      {
        m_prefToken = token;
      });

      // Set environment domain
      m_deepLink.SetEnvironment(m_environment.getF2EDomain(), m_environment.getApiDomain(), m_environment.getLoginDomain(), (string setEnvironmentResultString) =>
      {
        Debug.Log(setEnvironmentResultString);
      });
    }

    /// <summary>
    /// Builds a deep link from default query pairs plus the caller's, where a caller key replaces
    /// the default of the same name. The login endpoint uses the login domain with no path, giving
    /// loginDomain?query; any other endpoint gives f2eDomain/endpoint?query, so "wallet" becomes
    /// f2eDomain/wallet?merchantId=...
    /// </summary>
    private string GetDeepLinkURL(string endpoint, Dictionary<string, string> queries)
    {
      var oriQueries = new Dictionary<string, string>
      {
        { "merchantId", m_config.getMerchantId() },
        { "serviceId", m_config.getServiceId() },
        { "utm_source", m_channel },
        { "utm_medium", "sdk" },
        { "callback", URLUtility.GetDeepLinkURL(Application.identifier) },
        { "model", SystemInfo.deviceModel },
        { "os", m_os },
        { "language", m_languageCode },
        { "hideLogo", m_hideLogo.ToString().ToLower() },
        { "sdkVersion", m_version },
      };

      foreach (var pair in queries)
      {
        oriQueries[pair.Key] = pair.Value;
      }

      var queryString = APIUtil.GetQueryString(oriQueries);
      bool isLoginEndpoint = endpoint.Equals("login");
      var baseURL = isLoginEndpoint ? m_environment.getLoginDomain() : m_environment.getF2EDomain();
      var partialPath = isLoginEndpoint ? "" : endpoint;
      return String.Format(isLoginEndpoint ? "{0}{1}?{2}" : "{0}/{1}?{2}", baseURL, partialPath, queryString);
    }

    /// <summary>
    /// With a cached token it answers at once; otherwise it opens the login page and answers when
    /// the native side returns a string that URLUtility.GetAuthorizationToken can parse.
    /// </summary>
    public void Login(System.Action<LoginResult> callback)
    {
      if (String.IsNullOrEmpty(Token))
      {
        var deepLinkURL = GetDeepLinkURL("login", new Dictionary<string, string> { { "login", "true" } });
        m_deepLink.OpenURL(deepLinkURL, (string resultString) =>
        {
          LoginResult result;
          if (String.IsNullOrEmpty(resultString))
          {
            result = new LoginResult(new Exception("The authentication is empty."));
            Token = "";
          }
          else
          {
            string token = URLUtility.GetAuthorizationToken(resultString);
            result = String.IsNullOrEmpty(token) ? new LoginResult(new Exception("The authentication is invalid.")) : new LoginResult(token);
            // The callback gets the parsed token, while the field changes only when the native
            // SetToken reply arrives.
            Token = String.IsNullOrEmpty(token) ? "" : token;
          }
          callback(result);
        });
      }
      else
      {
        var result = new LoginResult(Token);
        callback(result);
      }
    }

    /// <summary>
    /// Clears the token and the native user profile whatever the server answers; the result carries
    /// an exception only when the response has one.
    /// </summary>
    public void Logout(System.Action<LogoutResult> callback)
    {
      var bodys = new Dictionary<string, string>
      {
        { "deviceBrand", SystemInfo.deviceName },
        { "deviceModel", SystemInfo.deviceModel },
        { "utm_source", m_channel },
        { "utm_medium", "sdk" },
        { "os", m_os },
      };
      var authorization = String.Format("Bearer {0}", Token);

      APIUtil.Post(m_environment.getApiDomain(), "/user/logout", null, authorization, JsonConvert.SerializeObject(bodys), (response) =>
      {
        Token = "";
        m_deepLink.CleanUserProfile();
        LogoutResult result = response.Exception != null ? new LogoutResult(response.Exception) : new LogoutResult();
        callback(result);

      }, m_monoBehaviour);
    }

    /// <summary>
    /// Uses the token passed in, not the cached one, and hands the raw response to the caller
    /// without changing any state.
    /// </summary>
    public void Validate(string token, System.Action<RawResponse> callback)
    {
      var queries = new Dictionary<string, string>
      {
        { "merchantId", m_config.getMerchantId() },
        { "serviceId", m_config.getServiceId() },
        { "utm_source", m_channel },
        { "utm_medium", "sdk" },
        { "os", m_os },
        { "sdkVersion", m_version },
      };

      var authorization = String.Format("Bearer {0}", token);

      APIUtil.Get(m_environment.getApiDomain(), "/user/get-user-info", queries, authorization, callback, m_monoBehaviour);
    }

    public void UpdateUserProfile(string userId, string userSn)
    {
      m_deepLink.SetUserProfile(userId, userSn, (string updateResultString) =>
      {
        Debug.Log(updateResultString);
      });
    }

    public void Pay(PaymentData data, string token, System.Action<RawResponse> callback)
    {

      // SSAID and App Set ID are requested only when missing, and their replies fill the fields
      // later, so the body built below uses whatever the fields hold now, possibly null.
      if (String.IsNullOrEmpty(m_ssaid))
      {
        m_deepLink.GetSSAID((string resultString) =>
        {
          m_ssaid = resultString;
        });
      }

      if (String.IsNullOrEmpty(m_appSetId))
      {
        m_deepLink.GetAppSetId((string resultString) =>
        {
          m_appSetId = resultString;
        });
      }

      var singularCustomConfig = new SingularCustomConfig(m_os, m_ssaid, m_gaid, m_appSetId);
      // The identifiers go in as a JSON string inside AdvertisingId, overwriting that field on the
      // shared AppsFlyerConfig object at each payment.
      m_appsFlyerConfig.AdvertisingId = JsonUtility.ToJson(singularCustomConfig);
      var requestBody = new PaymentRequestBody(
          data,
          m_appsFlyerConfig,
          m_config.getMerchantId(),
          m_config.getServiceId(),
          m_channel,
          "sdk",
          URLUtility.GetDeepLinkURL(Application.identifier),
          m_hideLogo,
          m_version
      );

      var authorization = String.Format("Bearer {0}", token);
      APIUtil.Post(m_environment.getApiDomain(), "/payment", null, authorization, JsonUtility.ToJson(requestBody), callback, m_monoBehaviour);
    }

    public void OpenPaymentURL(string url, string paymentId, System.Action callback)
    {
      // The callback runs before the page is opened, so callers cannot rely on the page being
      // shown when it fires.
      if (callback != null) {
        callback();
      }
      var queries = new Dictionary<string, string>
      {
        { "utm_source", m_channel },
        { "utm_medium", "iap" },
        { "os", m_os },
        { "language", m_languageCode },
        { "sdkVersion", m_version }
      };
      var queryString = APIUtil.GetQueryString(queries);
      // The query is appended after &, so url must already contain a ?; a URL ending in ?id=1 ends
      // up as ?id=1&utm_source=...&utm_medium=iap...
      url = url + "&" + queryString;

      var unityWebRequest = UnityWebRequest.Get(url);
      unityWebRequest.SetRequestHeader("paymentId", paymentId);
      unityWebRequest.SetRequestHeader("serviceToken", Token);
      m_deepLink.OpenURLForPayment(unityWebRequest.url, paymentId, Token);
      unityWebRequest.Dispose();
    }

    public void UpdateEnvironmentDomain(string loginDomain, string apiDomain, string domain)
    {
      m_environment.UpdateDomain(loginDomain, apiDomain, domain);
      // The helper expects domain, apiDomain, loginDomain, the reverse of this method's parameter
      // order, so the arguments are swapped here.
      m_deepLink.SetEnvironment(domain, apiDomain, loginDomain, (string setEnvironmentResultString) =>
      {
        Debug.Log(setEnvironmentResultString);
      });
    }

    public void UpdateVersion(string version)
    {
      m_version = version;
      m_deepLink.SetVersion(m_version, (string setVersionResultString) =>
      {
        Debug.Log(setVersionResultString);
      });
    }

    public void UpdateLangauge(string languageCode)
    {
      m_languageCode = languageCode;
      m_deepLink.SetLanguage(m_languageCode, (string setLanguageResultString) =>
      {
        Debug.Log(setLanguageResultString);
      });
    }

    public void UpdatePortalConfig(string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail)
    {
      m_deepLink.SetPortalConfig(m_hideLogo, redeemCodePageUrl, topUpPageUrl, transactionRecordPageUrl, notificationPageUrl, webSiteUrl, faqPageUrl, noticePageUrl, adsPageUrl, contactUsEmail, (string setPortalConfigResultString) =>
      {
        Debug.Log(setPortalConfigResultString);
      });
    }

    public void InitFloatBall()
    {
      m_deepLink.InitFloatBall((string initFloatingBallResultString) =>
      {
        Debug.Log(initFloatingBallResultString);
      });
    }

    public void ShowFloatingBall()
    {
      m_deepLink.ShowFloatingBall((string showFloatingBallResultString) =>
      {
        Debug.Log(showFloatingBallResultString);
      });
    }

    /// <summary>
    /// True only means a token was present and the request was passed to the native side; the
    /// overlay's own outcome is only logged.
    /// </summary>
    public bool ShowAdsOverlay()
    {
      bool isSucceed = true;
      if (String.IsNullOrEmpty(Token))
      {
        isSucceed = false;
      }
      else
      {
        m_deepLink.ShowAdsOverlay(m_config.getServiceId(), (string showAdsOverlayResultString) =>
        {
          Debug.Log(showAdsOverlayResultString);
        });
      }

      return isSucceed;
    }

    public void SetHideLogo(bool hideLogo)
    {
      m_hideLogo = hideLogo;
    }

    /// <summary>
    /// GAID comes from Unity's advertising id request, while SSAID and App Set ID are requested
    /// only inside the native init reply, so they wait for device-info setup.
    /// </summary>
    public void InitDeviceInfo()
    {
      Application.RequestAdvertisingIdentifierAsync(
      (string advertisingId, bool trackingEnabled, string error) =>
      {
        m_gaid = advertisingId;
        Debug.Log("Advertising ID " + advertisingId + " " + trackingEnabled + " " + error);
      });

      m_deepLink.InitDeviceInfo((string initDeviceInfoResultString) =>
      {
        m_deepLink.GetSSAID((string resultString) =>
        {
          m_ssaid = resultString;
          Debug.Log("SSAID : " + m_ssaid);
        });

        m_deepLink.GetAppSetId((string resultString) =>
        {
          m_appSetId = resultString;
          Debug.Log("App Set ID : " + m_appSetId);
        });

        Debug.Log(initDeviceInfoResultString);
      });
    }

    public void SetGlobalVersion()
    {
      m_environment.SetGlobalDomain();
      m_deepLink.SetEnvironment(m_environment.getF2EDomain(), m_environment.getApiDomain(), m_environment.getLoginDomain(), (string setEnvironmentResultString) =>
      {
        Debug.Log(setEnvironmentResultString);
      });
    }

    public void UpdateUserNotification(bool autoShowNotification, Action callback)
    {
      // With the logo hidden, the native call is skipped and the callback runs at once; otherwise
      // it runs only after the native reply.
      if (!m_hideLogo)
      {
        m_deepLink.UpdateUserNotification(Token, autoShowNotification, (string updateUserNotificationResultString) =>
        {
          Debug.Log(updateUserNotificationResultString);
          if (callback != null)
          {
            callback();
          }
        });
      }
      else
      {
        if (callback != null)
        {
          callback();
        }
      }
    }
  }
}
