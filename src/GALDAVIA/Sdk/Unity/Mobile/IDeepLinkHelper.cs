/*
 * Lists the calls into the native SDK: device ids, language, portal pages, environment domains,
 * user profile, token storage, floating ball, URLs, ads, version, channel, tracking and the
 * manifest's config URLs. Replies arrive later as single strings through the callback, so callers
 * must wait for it instead of reading a result on return.
 */
using System;

namespace GALDAVIA.Sdk.Unity.Mobile
{
    /// <summary>
    /// The native SDK's calls (Android.AndroidDeepLinkHelper on Android). Each call answers its
    /// Action with one string; CleanToken and CleanUserProfile are called without one.
    /// </summary>
    public interface IDeepLinkHelper
    {
        void InitDeviceInfo(Action<string> onDeepLinkActivated);
        void GetSSAID(Action<string> onDeepLinkActivated);
        void GetAppSetId(Action<string> onDeepLinkActivated);
        void SetLanguage(string languageCode, Action<string> onDeepLinkActivated);
        void SetPortalConfig(bool hideLogo, string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail, Action<string> onDeepLinkActivated);
        /// <summary>
        /// Takes the domains in the order domain, apiDomain, loginDomain, the reverse of
        /// Bridge.UpdateEnvironmentDomain, so a caller passing them on must swap the first and
        /// last.
        /// </summary>
        void SetEnvironment(string domain, string apiDomain, string loginDomain, Action<string> onDeepLinkActivated);
        void SetUserProfile(string userId, string userSn, Action<string> onDeepLinkActivated);
        void InitFloatBall(Action<string> onDeepLinkActivated);
        void ShowFloatingBall(Action<string> onDeepLinkActivated);
        void OpenURL(string url, Action<string> onDeepLinkActivated);
        /// <summary>
        /// Carries the service token with the payment id and takes no callback, so nothing here
        /// reports when the payment page is done.
        /// </summary>
        void OpenURLForPayment(string url, string paymentId, string serviceToken);
        void SetToken(string serviceToken, Action<string> onDeepLinkActivated);
        void GetToken(Action<string> onDeepLinkActivated);
        /// <summary>
        /// The callback is optional here and in CleanUserProfile, so both can be fired without
        /// waiting for an answer.
        /// </summary>
        void CleanToken(Action<string> onDeepLinkActivated = null);
        void GetUserSn(Action<string> onDeepLinkActivated);
        void CleanUserProfile(Action<string> onDeepLinkActivated = null);
        void ShowAdsOverlay(string serviceId, Action<string> onDeepLinkActivated);
        void SetVersion(string version, Action<string> onDeepLinkActivated);
        void GetChannel(Action<string> onDeepLinkActivated);
        void GameTracking(string eventName, string data);
        void CheckFirstTimeStart(Action<string> onDeepLinkActivated);
        void GetSDKConfigURLFromManifest(Action<string> onDeepLinkActivated);
        void GetDomainConfigURLFromManifest(Action<string> onDeepLinkActivated);
        void GetCustomEventRecordDomainURLFromManifest(Action<string> onDeepLinkActivated);
        void UpdateUserNotification(string serviceToken, bool autoShowNotification, Action<string> onDeepLinkActivated);
    }
}
