/*
 * Performs the one-time portal setup and later language switches through the bridge and the SDK
 * config service. InitPortal sets the global flag and logo visibility on the bridge and fetches
 * the SDK config. It then pushes the language, page URLs and analytics switches, and optionally
 * shows the floating ball and ads. Finally it marks itself initialised and calls back. Later calls
 * only run the callback.
 */
using System;

using GALDAVIA.Sdk.Unity.DataAnalyst;
using GALDAVIA.Sdk.Unity.SDKConfig;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 入口 API
    /// </summary>
    public class PortalClient
    {
        /// <summary>
        /// 資料分析管理員
        /// </summary>
        private DataAnalystManager m_dataAnalystManager;
        /// <summary>
        /// 介面設定服務
        /// </summary>
        private SDKConfigService m_sdkConfigService;
        /// <summary>
        /// 網域服務
        /// </summary>
        private Domain.DomainService m_domainService;
        /// <summary>
        /// 橋接器
        /// </summary>
        private Bridge m_bridge;
        /// <summary>
        /// 主執行緒調度器
        /// </summary>
        private MainThreadDispatcher m_mainThreadDispatcher;

        /// <summary>
        /// 是否已初始化
        /// </summary>
        private bool m_inited;

        public PortalClient(DataAnalystManager dataAnalystManager, SDKConfigService sdkConfigService,Domain.DomainService domainService, Bridge bridge, MainThreadDispatcher mainThreadDispatcher)
        {
            m_dataAnalystManager = dataAnalystManager;
            m_sdkConfigService = sdkConfigService;
            m_domainService = domainService;
            m_bridge = bridge;
            m_mainThreadDispatcher = mainThreadDispatcher;
        }

        /// <summary>
        /// 入口介面初始化
        /// </summary>
        /// <param name="languageCode">語系代碼</param>
        /// <param name="isGlobalVersion">是否為國際版</param>
        /// <param name="hideLogo">是否要隱藏浮動按鈕</param>
        /// <param name="callbackAction">入口介面初始化完成後回呼</param>
        public void InitPortal(string languageCode, bool isGlobalVersion, bool hideLogo, Action callbackAction)
        {
            // m_inited is set only inside the config callback, so calls made while the first
            // config fetch is still running go through the whole setup again.
            if (m_inited)
            {
                if (callbackAction != null)
                {
                    callbackAction();
                }
                return;
            }

            if (isGlobalVersion)
            {
                m_bridge.SetGlobalVersion();
            }
            m_bridge.SetHideLogo(hideLogo);

            m_sdkConfigService.UpdateSDKConfig(isGlobalVersion, () =>
            {
                m_sdkConfigService.SetCurrentLanguageCode(languageCode);
                m_bridge.UpdateLangauge(m_sdkConfigService.GetCurrentLanguageCode());
                // The FAQ and notice URLs use the requested language code, while the bridge was
                // just given the code the config service settled on.
                m_bridge.UpdatePortalConfig( m_sdkConfigService.RedeemCodePageUrl(),
                                            m_sdkConfigService.TopUpPageUrl(),
                                            m_sdkConfigService.TransactionRecordPageUrl(),
                                            m_sdkConfigService.NotificationPageUrl(),
                                            m_sdkConfigService.WebSiteUrl(),
                                            m_sdkConfigService.FaqPageUrl(languageCode),
                                            m_sdkConfigService.NoticePageUrl(languageCode),
                                            m_sdkConfigService.AdsPageUrl(),
                                            m_sdkConfigService.ContactUsEmail());

                m_dataAnalystManager.SetSingularOn(m_sdkConfigService.IsSingularOn());
                m_dataAnalystManager.SetMatomoOn(m_sdkConfigService.IsMatomoOn());
                m_dataAnalystManager.SetCustomEventRecordOn(m_sdkConfigService.IsCustomEventRecordOn());

                if (!hideLogo) {
                    m_bridge.InitFloatBall();
                    m_bridge.ShowFloatingBall();
                    // Because of the &&, ShowAdsOverlay is called only when the config turns ads
                    // on, and the ads event is recorded only when the bridge reports the overlay
                    // shown; with the logo hidden, neither happens.
                    if (m_sdkConfigService.IsAdsOn() && m_bridge.ShowAdsOverlay())
                    {
                        m_dataAnalystManager.ShowAds();
                    }
                }

                // Initialised is marked before the callback, so a callback that calls InitPortal
                // again returns at once.
                m_inited = true;

                m_dataAnalystManager.StepCompletion("dalbelio_sdk_portal_inited", "dalbelio_sdk_portal_inited", true);

                if (callbackAction != null)
                {
                    callbackAction();
                }
            });
        }

        /// <summary>
        /// Returns the code the config service keeps after applying the request, which the SDK then
        /// stores as its LanguageCode.
        /// </summary>
        public string SetLanguage(string languageCode)
        {
            m_sdkConfigService.SetCurrentLanguageCode(languageCode);
            m_bridge.UpdateLangauge(m_sdkConfigService.GetCurrentLanguageCode());
            return m_sdkConfigService.GetCurrentLanguageCode();
        }
    }
}
