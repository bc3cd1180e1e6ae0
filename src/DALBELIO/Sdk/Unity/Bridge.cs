using System;

using DALBELIO.Sdk.Unity.Auth;
using DALBELIO.Sdk.Unity.Payment;

namespace DALBELIO.Sdk.Unity
{
    /// <summary>
    /// The platform side the clients talk to (Mobile.MobileBridge on Android). GALDAVIA's Bridge
    /// has the same calls on GALDAVIA's types; this one takes DALBELIO's and adds the user
    /// notification.
    /// </summary>
    public interface Bridge
    {
        bool IsFirstTimeStart { get; }

        void Login(Action<LoginResult> callback);

        void Logout(Action<LogoutResult> callback);

        void Validate(string token, Action<RawResponse> callback);

        void UpdateUserNotification(bool autoShowNotification, Action callback);

        void UpdateUserProfile(string userId, string userSn);

        void UpdateEnvironmentDomain(string loginDomain, string apiDomain, string domain);

        void Pay(PaymentData data, string token, Action<RawResponse> callback);

        void OpenPaymentURL(string url, string paymentId, Action callback);

        void SetGlobalVersion();

        void SetHideLogo(bool hideLogo);

        void UpdateLangauge(string languageCode);

        void UpdatePortalConfig(string redeemCodePageUrl, string topUpPageUrl, string transactionRecordPageUrl, string notificationPageUrl, string webSiteUrl, string faqPageUrl, string noticePageUrl, string adsPageUrl, string contactUsEmail);

        void InitFloatBall();

        void ShowFloatingBall();

        bool ShowAdsOverlay();
    }
}
