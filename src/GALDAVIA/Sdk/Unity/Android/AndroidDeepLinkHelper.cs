/*
 * Forwards Unity-side SDK requests to static methods of a Java SDK class through Unity's JNI
 * bridge, with one C# method per Java method. Each method that takes a handler first stores it in
 * the static m_onDeepLinkActivated. It then reads OnDeepLinkActivated while building the
 * AndroidDeepLinkCallback proxy that goes last in the Java arguments, so the proxy holds whatever
 * is stored at that moment. Most calls also pass the activity captured in the constructor.
 * OpenURLForPayment and GameTracking take no handler, and GameTracking sends no proxy at all. A
 * failing call is caught and logged, never rethrown, and this code then does not invoke the
 * caller's handler.
 */
using UnityEngine;
using System;
using GALDAVIA.Sdk.Unity.Mobile;

namespace GALDAVIA.Sdk.Unity.Android
{
	/// <summary>
	/// Wraps the native Android SDK class behind IDeepLinkHelper. Every call passes a fresh
	/// AndroidDeepLinkCallback holding that call's Action, so each reply reaches its own caller.
	/// </summary>
	public class AndroidDeepLinkHelper : IDeepLinkHelper
	{
        /// <summary>
        /// The current Android Activity, read once in the constructor and reused by every later
        /// call. Native methods that need a Context receive it as their first argument, so it must
        /// not be null when those calls run.
        /// </summary>
        private AndroidJavaObject unityActivity = null;
        /// <summary>
        /// An instance of the Java SDK class. It serves only as the target of CallStatic, which
        /// invokes static methods on the object's class, so the instance's own state is never used.
        /// </summary>
        private AndroidJavaObject native = null;
        /// <summary>
        /// The handler of the call being made; the proxy built for that call keeps it (see
        /// OnDeepLinkActivated), so a newer call does not take an earlier call's reply.
        /// </summary>
        private static Action<string> m_onDeepLinkActivated = null;
        /// <summary>
        /// Unlike the other methods, this constructor has no try/catch. If the Unity player class
        /// or the SDK class cannot be found, for example when not running on an Android device, the
        /// JNI exception reaches whoever creates the helper.
        /// </summary>
        public AndroidDeepLinkHelper()
        {
            // The using block releases the JNI reference to the UnityPlayer class once the static
            // field is read. The Activity object it returned stays held in unityActivity.
            using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            {
                unityActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            }
            native = new AndroidJavaObject("games.dalbelio.sdk.TORVORIOUnitySDK");
        }

        /// <summary>
        /// The handler a new proxy keeps; its reply may run on a Java thread rather than Unity's
        /// main thread. When no handler is set, for example after OpenURLForPayment, the reply is
        /// dropped.
        /// </summary>
        private static Action<string> OnDeepLinkActivated
        {
            get
            {
                // The ?? is evaluated on every read, so it reflects the latest assignment. After a
                // caller passes null, or after OpenURLForPayment clears the field, the read yields
                // a new do-nothing lambda rather than null.
                return m_onDeepLinkActivated ?? (url => { });
            }
        }

        public void InitDeviceInfo(Action<string> onDeepLinkActivated)
        {
            // This assignment must come before the proxy is built on the next statement, because
            // the proxy takes the handler through OnDeepLinkActivated at construction. The two
            // steps must run back to back so that no other call changes the field in between.
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // Unity picks the Java overload from the runtime types and order of the arguments,
                // here (Activity, callback). Adding, dropping or reordering an argument makes the
                // lookup fail at run time rather than at compile time.
                native.CallStatic("initDeviceInfo", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                // Only the exception message is logged and the handler is never called, so a
                // caller waiting on the reply gets nothing when the call fails.
                Debug.LogError("Exception in InitDeviceInfo : " + exception.Message);
            }
        }

        public void GetSSAID(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getSSAID", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetSSAID : " + exception.Message);
            }
        }

        public void GetGAID(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // Unlike most calls, the Java method receives only the callback, with no Activity
                // argument.
                native.CallStatic("getGAID", new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetGAID : " + exception.Message);
            }
        }

        public void GetAppSetId(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The Java method receives only the callback, with no Activity argument.
                native.CallStatic("getAppSetId", new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetAppSetId : " + exception.Message);
            }
        }

        public void SetLanguage(string languageCode, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("setLanguage", unityActivity, languageCode, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in SetLanguage : " + exception.Message);
            }
        }

        public void SetPortalConfig(bool hideLogo, string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The ten values are forwarded positionally: a bool followed by nine strings.
                // Swapping two string arguments still matches the Java signature, so the wrong
                // value would reach the wrong parameter with no error.
                native.CallStatic("setPortalConfig", hideLogo, redeemCodePageUrl, topUpPageUrl, transactionRecordPageUrl, notificationPageUrl, webSiteUrl, faqPageUrl, noticePageUrl, adsPageUrl, contactUsEmail, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in SetPortalConfig : " + exception.Message);
            }
        }

        public void SetEnvironment(string domain, string apiDomain, string loginDomain, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The three strings are positional and share one type, so their order here must
                // match the Java parameter order exactly.
                native.CallStatic("setEnvironment", domain, apiDomain, loginDomain, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in SetEnvironment : " + exception.Message);
            }
        }

        public void SetUserProfile(string userId, string userSn, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("setUserProfile", unityActivity, userId, userSn, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in SetUserProfile : " + exception.Message);
            }
        }

        public void InitFloatBall(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The second Java argument is always false here; callers have no way to change it.
                native.CallStatic("initFloatBall", unityActivity, false, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in InitFloatBall : " + exception.Message);
            }
        }

        public void ShowFloatingBall(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("showFloatingBall", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in ShowFloatingBall : " + exception.Message);
            }
        }

        public void HideFloatingBall(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // Hiding passes no Activity, unlike ShowFloatingBall.
                native.CallStatic("hideFloatingBall", new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in HideFloatingBall : " + exception.Message);
            }
        }

        public void OpenURL(string url, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("openURL", unityActivity, url, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in OpenURL : " + exception.Message);
            }
        }

        public void OpenURLForPayment(string url, string paymentId, string serviceToken)
        {
            // Clearing the field makes the proxy built below hold the do-nothing handler. Proxies
            // built by earlier calls already hold their own handlers, so they are unaffected.
            m_onDeepLinkActivated = null;
            try
            {
                native.CallStatic("openURLForPayment", unityActivity, url, paymentId, serviceToken, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in OpenURLForPayment : " + exception.Message);
            }
        }

        public void SetToken(string serviceToken, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The C# name differs from the Java method it reaches, which stores the token in
                // preferences. Renaming either side must keep this string in step.
                native.CallStatic("setTokenToPreference", unityActivity, serviceToken, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in SetToken : " + exception.Message);
            }
        }

        public void GetToken(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The stored token comes back through the proxy's handler, not as a return value.
                // This method itself returns immediately.
                native.CallStatic("getTokenFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetToken : " + exception.Message);
            }
        }

        public void CleanToken(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("cleanTokenFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in CleanToken : " + exception.Message);
            }
        }

        public void GetUserSn(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getUserSnFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetUserSn : " + exception.Message);
            }
        }

        public void GetUserId(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getUserIdFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetUserID : " + exception.Message);
            }
        }

        public void CleanUserProfile(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("cleanUserProfileFromPreference", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in CleanUserProfile : " + exception.Message);
            }
        }

        public void ShowAdsOverlay(string serviceId, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("showAdsOverlay", unityActivity, serviceId, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in ShowAdsOverlay : " + exception.Message);
            }
        }

        public void SetVersion(string version, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("setVersion", unityActivity, version, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in SetVersion : " + exception.Message);
            }
        }

        public void GetChannel(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getChannel", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetChannel : " + exception.Message);
            }
        }

        /// <summary>
        /// No callback is sent, so any outcome from Java never reaches C#. The stored handler is
        /// also left as the previous call set it.
        /// </summary>
        public void GameTracking(string eventName, string data)
        {
            try
            {
                native.CallStatic("gameTracking", unityActivity, eventName, data);
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GameTracking : " + exception.Message);
            }
        }

        public void CheckFirstTimeStart(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("checkFirstTimeStart", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in CheckFirstTimeStart : " + exception.Message);
            }
        }

        public void GetSDKConfigURLFromManifest(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getSDKConfigURLFromManifest", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetSDKConfigURLFromManifest : " + exception.Message);
            }
        }

        public void GetDomainConfigURLFromManifest(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getDomainConfigURLFromManifest", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetDomainConfigURLFromManifest : " + exception.Message);
            }
        }

        public void GetCustomEventRecordDomainURLFromManifest(Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                native.CallStatic("getCustomEventRecordDomainURLFromManifest", unityActivity, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in GetCustomEventRecordDomainURLFromManifest : " + exception.Message);
            }
        }

        public void UpdateUserNotification(string serviceToken,bool autoShowNotification, Action<string> onDeepLinkActivated)
        {
            m_onDeepLinkActivated = onDeepLinkActivated;
            try
            {
                // The bool crosses JNI as a Java boolean and must stay between the token and the
                // callback to match the Java signature.
                native.CallStatic("updateUserNotification", unityActivity, serviceToken, autoShowNotification, new AndroidDeepLinkCallback(OnDeepLinkActivated));
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in UpdateUserNotification : " + exception.Message);
            }
        }
    }
}
