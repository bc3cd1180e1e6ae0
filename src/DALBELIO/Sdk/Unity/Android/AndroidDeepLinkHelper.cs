/*
 * Wraps a Java SDK class for a Unity game on Android. Most public methods store the caller's
 * handler in a static field, wrap it in an AndroidDeepLinkCallback proxy and invoke a static Java
 * method, usually with the current activity as the first argument. The Java side answers through
 * the proxy's onSuccess or onFailure, and both reach the handler given to that call. The static
 * field holds only the latest caller's delegate, but each proxy captures its delegate when it is
 * built and is unaffected by later calls. Any exception from a Java call is caught and logged to
 * the Unity console and never rethrown.
 */
using System;
using UnityEngine;
using DALBELIO.Sdk.Unity.Mobile;

namespace DALBELIO.Sdk.Unity.Android
{
  /// <summary>
  /// Implements IDeepLinkHelper for Android; each instance holds its own Java references, but all
  /// instances share the static handler field.
  /// </summary>
  public class AndroidDeepLinkHelper : IDeepLinkHelper
  {
    /// <summary>
    /// Activity captured once in the constructor and passed as the first Java argument by the
    /// methods that take one.
    /// </summary>
    private AndroidJavaObject unityActivity = null;
    /// <summary>
    /// Instance of the Java SDK class, used only as a handle for CallStatic, which calls static
    /// Java methods on that class.
    /// </summary>
    private AndroidJavaObject native = null;

    /// <summary>
    /// The handler of the call being made. The proxy built for that call keeps it (see
    /// OnDeepLinkActivated), so each result reaches its own caller's callback.
    /// </summary>
    private static Action<string> m_onDeepLinkActivated = null;

    public AndroidDeepLinkHelper()
    {
      // The using block releases the Java class reference, while the activity object read from it
      // stays in unityActivity.
      using (AndroidJavaClass playerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
      {
        // currentActivity is read only once, so if the activity is later recreated this field
        // still refers to the one seen at construction.
        unityActivity = playerClass.GetStatic<AndroidJavaObject>("currentActivity");
      }
      // Unlike the bridge methods, the constructor has no try/catch, so a failure here propagates
      // to whoever creates the helper.
      native = new AndroidJavaObject("games.dalbelio.sdk.H365UnitySDK");
    }

    /// <summary>
    /// Reads the static handler when a proxy is built; when the field is null it returns a
    /// do-nothing delegate, so a proxy never holds null.
    /// </summary>
    private static Action<string> OnDeepLinkActivated
    {
      get { return m_onDeepLinkActivated ?? (url => { }); }
    }
    /// <summary>
    /// Each bridge method below follows this shape: store the handler, build a fresh proxy, call
    /// the Java method. The reply may come later from the Java side, so callers must not assume it
    /// has arrived when the method returns.
    /// </summary>
    public void InitDeviceInfo(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // AndroidJavaObject chooses the Java method from the C# argument types in order, so the
        // activity, values and proxy must match the Java parameter list exactly.
        native.CallStatic("initDeviceInfo", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        // Only the message is logged; the exception type and stack trace are dropped.
        Debug.LogError("Exception in InitDeviceInfo : " + e.Message);
      }
    }

    public void GetSSAID(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getSSAID", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetSSAID : " + e.Message);
      }
    }

    public void GetGAID(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // Unlike most methods here, no activity is passed; the Java method receives only the
        // proxy.
        native.CallStatic("getGAID", new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetGAID : " + e.Message);
      }
    }

    public void GetAppSetId(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getAppSetId", new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetAppSetId : " + e.Message);
      }
    }

    public void SetLanguage(string languageCode, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // The language code is forwarded as given; this layer does no validation, so a null or
        // empty code reaches Java as is.
        native.CallStatic("setLanguage", unityActivity, languageCode, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in SetLanguage : " + e.Message);
      }
    }

    public void SetPortalConfig(bool hideLogo, string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // Ten values come before the proxy in a fixed order; swapping two of the URL strings would
        // still compile and match the Java signature, so the order must be kept by hand.
        native.CallStatic("setPortalConfig", hideLogo, redeemCodePageUrl, topUpPageUrl, transactionRecordPageUrl, notificationPageUrl, webSiteUrl, faqPageUrl, noticePageUrl, adsPageUrl, contactUsEmail, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in SetPortalConfig : " + e.Message);
      }
    }

    public void SetEnvironment(string domain, string apiDomain, string loginDomain, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // The order is domain, apiDomain, loginDomain with no activity; MobileBridge rearranges
        // its own arguments to fit it.
        native.CallStatic("setEnvironment", domain, apiDomain, loginDomain, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in SetEnvironment : " + e.Message);
      }
    }

    public void SetUserProfile(string userId, string userSn, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("setUserProfile", unityActivity, userId, userSn, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in SetUserProfile : " + e.Message);
      }
    }

    public void InitFloatBall(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // The boolean argument is fixed at false here, so callers of InitFloatBall cannot choose
        // it.
        native.CallStatic("initFloatBall", unityActivity, false, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in InitFloatBall : " + e.Message);
      }
    }

    public void ShowFloatingBall(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("showFloatingBall", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in ShowFloatingBall : " + e.Message);
      }
    }

    public void HideFloatingBall(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // Hiding passes no activity, unlike showing, which does.
        native.CallStatic("hideFloatingBall", new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in HideFloatingBall : " + e.Message);
      }
    }

    public void OpenURL(string url, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("openURL", unityActivity, url, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in OpenURL : " + e.Message);
      }
    }

    public void OpenURLForPayment(string url, string paymentId, string serviceToken)
    {
      // Clearing the handler means any result from the payment page is dropped.
      m_onDeepLinkActivated = null;
      // No result callback
      try
      {
        native.CallStatic("openURLForPayment", unityActivity, url, paymentId, serviceToken, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in OpenURLForPayment : " + e.Message);
      }
    }

    public void SetToken(string serviceToken, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // Here and in the token and profile methods below, the C# and Java names differ, so a
        // search for the Java method must use the string literal.
        native.CallStatic("setTokenToPreference", unityActivity, serviceToken, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in SetToken : " + e.Message);
      }
    }

    public void GetToken(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getTokenFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetToken : " + e.Message);
      }
    }

    public void CleanToken(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("cleanTokenFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in CleanToken : " + e.Message);
      }
    }

    public void GetUserSn(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getUserSnFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetUserSn : " + e.Message);
      }
    }

    public void GetUserId(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getUserIdFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetUserID : " + e.Message);
      }
    }

    public void CleanUserProfile(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("cleanUserProfileFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in CleanUserProfile : " + e.Message);
      }
    }

    public void ShowAdsOverlay(string serviceId, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // The service id is the only value besides the activity; whether the overlay appeared is
        // reported only through the proxy.
        native.CallStatic("showAdsOverlay", unityActivity, serviceId, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in ShowAdsOverlay : " + e.Message);
      }
    }

    public void SetVersion(string version, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("setVersion", unityActivity, version, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in SetVersion : " + e.Message);
      }
    }

    public void GetChannel(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getChannel", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetChannel : " + e.Message);
      }
    }

    /// <summary>
    /// The one call without a proxy: it leaves the static handler as it was and gives the caller no
    /// reply.
    /// </summary>
    public void GameTracking(string eventName, string data)
    {
      try
      {
        native.CallStatic("gameTracking", unityActivity, eventName, data);
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GameTracking : " + e.Message);
      }
    }

    public void CheckFirstTimeStart(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("checkFirstTimeStart", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in CheckFirstTimeStart : " + e.Message);
      }
    }

    public void GetSDKConfigURLFromManifest(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // The three manifest getters differ only in the Java method they call; each result comes
        // back as a string through the proxy.
        native.CallStatic("getSDKConfigURLFromManifest", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetSDKConfigURLFromManifest : " + e.Message);
      }
    }

    public void GetDomainConfigURLFromManifest(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getDomainConfigURLFromManifest", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetDomainConfigURLFromManifest : " + e.Message);
      }
    }

    public void GetCustomEventRecordDomainURLFromManifest(Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        native.CallStatic("getCustomEventRecordDomainURLFromManifest", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in GetCustomEventRecordDomainURLFromManifest : " + e.Message);
      }
    }

    public void UpdateUserNotification(string serviceToken, bool autoShowNotification, Action<string> onDeepLinkActivated)
    {
      m_onDeepLinkActivated = onDeepLinkActivated;
      try
      {
        // The token comes before the boolean; both are taken from the caller as is, so an empty
        // token is passed on unchanged.
        native.CallStatic("updateUserNotification", unityActivity, serviceToken, autoShowNotification, new AndroidDeepLinkCallback(OnDeepLinkActivated));
      }
      catch (Exception e)
      {
        Debug.LogError("Exception in UpdateUserNotification : " + e.Message);
      }
    }
  }
}
