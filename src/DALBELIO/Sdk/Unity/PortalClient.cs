/*
 * Performs the one-time portal setup. It sets the bridge's global and logo flags, fetches the SDK
 * config, then applies language, portal page URLs, analytics switches and optional floating-ball
 * UI and ads, and finally marks itself initialized and reports completion. m_inited is set only
 * inside the config callback. A call that arrives after that only invokes its callback, while
 * calls made before the fetch completes take the full path. SetLanguage shares the config
 * service's language state with InitPortal.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity {
    public class PortalClient {

        //
        // Service
        //
        private DataAnalyst.DataAnalystManager m_dataAnalystManager;
        private SDKConfig.SDKConfigService m_sdkConfigService;
        private Domain.DomainService m_domainService;
        private Bridge m_bridge;
        private MainThreadDispatcher m_mainThreadDispatcher;

        //
        // Flag
        //
        private bool m_inited = false;

        public PortalClient(DataAnalyst.DataAnalystManager dataAnalystManager, SDKConfig.SDKConfigService sdkConfigService, Domain.DomainService domainService, Bridge bridge, MainThreadDispatcher mainThreadDispatcher)
        {
            m_dataAnalystManager = dataAnalystManager;
            m_sdkConfigService = sdkConfigService;
            m_domainService = domainService;
            m_bridge = bridge;
            m_mainThreadDispatcher = mainThreadDispatcher;
        }

        public void InitPortal(string languageCode, bool isGlobalVersion, bool hideLogo, Action callbackAction)
        {
            if (m_inited)
            {
                if (callbackAction != null) callbackAction();
                return;
            }

            // The global flag on the bridge is only ever turned on here and never turned off.
            if (isGlobalVersion)
            {
                m_bridge.SetGlobalVersion();
            }

            m_bridge.SetHideLogo(hideLogo);

            // Everything below waits for the config fetch because URLs, analytics switches and the
            // ads flag all come from the fetched config.
            m_sdkConfigService.UpdateSDKConfig(isGlobalVersion, () =>
            {
                m_sdkConfigService.SetCurrentLanguageCode(languageCode);
                // The bridge gets the service's current code, which may differ from the requested
                // one, while the FAQ and notice URLs below are looked up with the requested code
                // as passed.
                m_bridge.UpdateLangauge(m_sdkConfigService.GetCurrentLanguageCode());
                m_bridge.UpdatePortalConfig(
                    redeemCodePageUrl: m_sdkConfigService.RedeemCodePageUrl(),
                    topUpPageUrl: m_sdkConfigService.TopUpPageUrl(),
                    transactionRecordPageUrl: m_sdkConfigService.TransactionRecordPageUrl(),
                    notificationPageUrl: m_sdkConfigService.NotificationPageUrl(),
                    webSiteUrl: m_sdkConfigService.WebSiteUrl(),
                    faqPageUrl: m_sdkConfigService.FaqPageUrl(languageCode),
                    noticePageUrl: m_sdkConfigService.NoticePageUrl(languageCode),
                    adsPageUrl: m_sdkConfigService.AdsPageUrl(),
                    contactUsEmail: m_sdkConfigService.ContactUsEmail()
                );

                // Each analytics channel is switched on or off from the fetched config before any
                // UI is shown.
                m_dataAnalystManager.SetSingularOn(m_sdkConfigService.IsSingularOn());
                m_dataAnalystManager.SetMatomoOn(m_sdkConfigService.IsMatomoOn());
                m_dataAnalystManager.SetCustomEventRecordOn(m_sdkConfigService.IsCustomEventRecordOn());

                // Hiding the logo also skips the floating ball, notification registration and ads.
                if (!hideLogo)
                {
                    m_bridge.InitFloatBall();
                    m_bridge.ShowFloatingBall();
                    //注册通知，強制取消UI弹出，避免展示了原生对话框
                    m_bridge.UpdateUserNotification(true, null);
                    if (m_sdkConfigService.IsAdsOn())
                    {
                        // The ads event is recorded only when the config enables ads and the
                        // bridge reports that the overlay was actually shown.
                        if (m_bridge.ShowAdsOverlay())
                        {
                            m_dataAnalystManager.ShowAds();
                        }
                    }
                }
                m_inited = true;
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_portal_inited", "dalbelio_sdk_portal_inited", true);
                if (callbackAction != null) callbackAction();
            });
        }

        /// <summary>
        /// The same two steps as in InitPortal, without waiting for a config fetch. The returned
        /// code is the service's result, which H365SDK stores as LanguageCode.
        /// </summary>
        public string SetLanguage(string languageCode)
        {
            m_sdkConfigService.SetCurrentLanguageCode(languageCode);
            m_bridge.UpdateLangauge(m_sdkConfigService.GetCurrentLanguageCode());
            return m_sdkConfigService.GetCurrentLanguageCode();
        }
    }
}
