/*
 * Declares what the game can ask of the SDK's native side: login, settings, social and community
 * info, SDK pages and dialogs to open, and observable answers for web views, recommended games and
 * toasts.
 */
using System.Collections.Generic;
using UniRx;

namespace TORVATRA.Unity
{
    /// <summary>
    /// The native side of the SDK as the game sees it (AndroidNativePlugin on Android).
    /// </summary>
    public interface INativePlugin
    {
        LoginInfo loginInfo { get; }

        SdkSettings settings { get; }

        SocialApiInfo socialApiInfo { get; }

        CommunityInfo communityInfo { get; }

        /// <summary>
        /// SdkPlugin.OpenPaymentViewAsObservable calls this with WebViewPageKind.Payment and the
        /// payment's transaction URL.
        /// </summary>
        UniRx.IObservable<WebViewEvent> OpenWebViewAsObservable(WebViewPageKind kind, string url);

        void OpenGameStore();

        void OpenMyGames();

        void OpenInformation();

        void OpenCommunity();

        void OpenTermsOfServiceView();

        UniRx.IObservable<List<RecommendedGame>> GetRecommendedGamesAsObservable();

        void OpenRecommendedGame(string appId);

        void OpenUpgradeDialogForGuest();

        void OpenOfferWallAsDialog();

        void OpenOfferWallAsFullScreen();

        void OpenBannerItem(string redirectUrl);

        UniRx.IObservable<Unit> ShowToastAsObservable(string message);
    }
}
