/*
 * Declares the SDK's platform calls on GALDAVIA's own types: sign-in, sign-out, token checks, user
 * profile and domains, payment, portal settings and the floating ball. Most replies come back
 * through callbacks.
 */
using System;

using GALDAVIA.Sdk.Unity.Auth;
using GALDAVIA.Sdk.Unity.Payment;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 橋接器: the platform side the clients talk to (Mobile.MobileBridge on Android).
    /// </summary>
    public interface Bridge
    {
        void Login(Action<LoginResult> callback);

        void Logout(Action<LogoutResult> callback);

        void Validate(string token, Action<RawResponse> callback);

        void UpdateUserProfile(string userId, string userSn);

        /// <summary>
        /// The order is loginDomain, apiDomain, domain, which is the reverse of
        /// IDeepLinkHelper.SetEnvironment.
        /// </summary>
        void UpdateEnvironmentDomain(string loginDomain, string apiDomain, string domain);

        void Pay(PaymentData data, string token, Action<RawResponse> callback);

        void OpenPaymentURL(string url, string paymentId, Action callback);

        void SetGlobalVersion();

        void SetHideLogo(bool hideLogo);

        void UpdateLangauge(string languageCode);

        void UpdatePortalConfig(string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail);

        void InitFloatBall();

        void ShowFloatingBall();

        /// <summary>
        /// Returns its answer at once as a bool rather than through a callback.
        /// </summary>
        bool ShowAdsOverlay();
    }
}
