/*
 * Runs the SDK as a lazily created singleton component on its own GameObject, which is kept across
 * scene loads. It hands out the portal, auth and payment clients and the shared services through
 * static properties. Every static property goes through Instance, so the first access anywhere
 * builds everything in Init. Init adds the dispatcher and resume-queue components, reads the
 * config from Resources, detects the language, then builds the services, the mobile bridge and
 * finally the three clients that share them. The Initialize and InitializeGlobalVersion overloads
 * all funnel into PortalClient.InitPortal, differing only in language source, the global flag and
 * whether the floating button is hidden.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using GALDAVIA.Sdk.Unity.Auth;
using GALDAVIA.Sdk.Unity.Domain;
using GALDAVIA.Sdk.Unity.DataAnalyst;
using GALDAVIA.Sdk.Unity.Payment;
using GALDAVIA.Sdk.Unity.SDKConfig;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// DALBELIO SDK
    /// </summary>
    public class GALDAVIASDK : MonoBehaviour
    {
        /// <summary>
        /// GameObject Name
        /// </summary>
        private static readonly string GO_NAME = "DRARIVOSDK";
        /// <summary>
        /// SDK 版本號
        /// </summary>
        private static readonly string SDK_VERSION = "1.4.0.2";

        /// <summary>
        /// SDK instance
        /// </summary>
        private static GALDAVIASDK m_instance;

        /// <summary>
        /// 等候佇列
        /// </summary>
        private ResumeQueue m_resumeQueue;
        /// <summary>
        /// 主序列調度器
        /// </summary>
        private MainThreadDispatcher m_mainThreadDispatcher;
        /// <summary>
        /// 設定
        /// </summary>
        private Config m_config;
        /// <summary>
        /// 介面設定服務
        /// </summary>
        private SDKConfigService m_sdkConfigService;
        /// <summary>
        /// 資料分析管理
        /// </summary>
        private DataAnalystManager m_dataAnalystManager;
        /// <summary>
        /// 橋接器
        /// </summary>
        private Bridge m_bridge;
        /// <summary>
        /// 入口 API
        /// </summary>
        private PortalClient m_portalClient;
        /// <summary>
        /// 授權相關 API
        /// </summary>
        private AuthClient m_authClient;
        /// <summary>
        /// 支付相關 API
        /// </summary>
        private PaymentClient m_paymentClient;
        /// <summary>
        /// 網域服務
        /// </summary>
        private Domain.DomainService m_domainService;
        /// <summary>
        /// 語系代碼
        /// </summary>
        private string m_languageCode = "vi-VN";

        /// <summary>
        /// SDK 初始化
        /// </summary>
        /// <returns>SDK instance</returns>
        private static GALDAVIASDK InitializeInstance()
        {
            // 建立遊戲物件
            GameObject go = new GameObject(GO_NAME);

            // 加上遊戲物件組件
            var instance = go.AddComponent<GALDAVIASDK>();
            // Init runs before DontDestroyOnLoad, so if it throws, m_instance stays null and the
            // next Instance access builds a fresh GameObject.
            instance.Init(go);

            // 設置為跨場景不毀滅物件
            UnityEngine.Object.DontDestroyOnLoad(go);

            return instance;
        }
        /// <summary>
        /// 取得唯一實體
        /// </summary>
        public static GALDAVIASDK Instance
        {
            get
            {
                // Unity's overloaded == also reports a destroyed component as null, so a destroyed
                // instance is rebuilt here rather than returned.
                if (m_instance == null)
                {
                    m_instance = InitializeInstance();
                }

                return m_instance;
            }
        }

        /// <summary>
        /// 取得設定
        /// </summary>
        public static Config Config
        {
            get
            {
                return Instance.m_config;
            }
        }

        /// <summary>
        /// 取得介面設定服務
        /// </summary>
        public static SDKConfigService SDKConfigService
        {
            get
            {
                return Instance.m_sdkConfigService;
            }
        }

        /// <summary>
        /// 取得資料分析管理
        /// </summary>
        public static DataAnalystManager DataAnalystManager
        {
            get
            {
                return Instance.m_dataAnalystManager;
            }
        }

        /// <summary>
        /// 取得入口 API
        /// </summary>
        public static PortalClient PortalClient
        {
            get
            {
                return Instance.m_portalClient;
            }
        }

        /// <summary>
        /// 取得授權相關 API
        /// </summary>
        public static AuthClient AuthClient
        {
            get
            {
                return Instance.m_authClient;
            }
        }

        /// <summary>
        /// 取得支付相關 API
        /// </summary>
        public static PaymentClient PaymentClient
        {
            get
            {
                return Instance.m_paymentClient;
            }
        }

        /// <summary>
        /// 網域服務
        /// </summary>
        public static Domain.DomainService DomainService
        {
            get
            {
                return Instance.m_domainService;
            }
        }

        /// <summary>
        /// 語系代碼
        /// </summary>
        public static string LanguageCode
        {
            get
            {
                return Instance.m_languageCode;
            }

            // The setter only stores and logs the code; it does not tell the bridge or the config
            // service, unlike SetLanguage.
            set
            {
                Instance.m_languageCode = value;
                Debug.LogFormat("[DRARIVO Unity SDK] Language code updated : {0}", Instance.m_languageCode);
            }
        }

        /// <summary>
        /// 入口介面初始化 (語系代碼補數系統語系)
        /// </summary>
        /// <param name="callback">初始化完成後回呼</param>
        public static void Initialize(Action callback = null)
        {
            // Overloads without a language code pass the current LanguageCode, which is the
            // detected system language unless it was changed, and leave it unchanged afterwards.
            PortalClient.InitPortal(LanguageCode, false, false, callback);
        }

        /// <summary>
        /// 入口介面初始化 (語系代碼補數系統語系)
        /// </summary>
        /// <param name="hideLogo">是否要隱藏浮動按鈕</param>
        /// <param name="callback">初始化完成後回呼</param>
        public static void Initialize(bool hideLogo, Action callback = null)
        {
            PortalClient.InitPortal(LanguageCode, false, hideLogo, callback);
        }

        /// <summary>
        /// 入口介面初始化
        /// </summary>
        /// <param name="languageCode">自定義語系代碼</param>
        /// <param name="callback">初始化完成後回呼</param>
        public static void Initialize(string languageCode, Action callback = null)
        {
            // After init, LanguageCode is replaced by the code the config service settled on,
            // which can differ from the argument; the user callback runs after that, so it sees
            // the updated value.
            PortalClient.InitPortal(languageCode, false, false, () =>
            {
                LanguageCode= SDKConfigService.GetCurrentLanguageCode();

                if (callback != null)
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// 入口介面初始化
        /// </summary>
        /// <param name="languageCode">自定義語系代碼</param>
        /// <param name="hideLogo">是否要隱藏浮動按鈕</param>
        /// <param name="callback">初始化完成後回呼</param>
        public static void Initialize(string languageCode,bool hideLogo, Action callback = null)
        {
            PortalClient.InitPortal(languageCode, false, hideLogo, () =>
            {
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();

                if (callback != null)
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// 入口介面初始化，初始化為國際版
        /// </summary>
        /// <param name="callback">初始化完成後回呼</param>
        public static void InitializeGlobalVersion(Action callback = null)
        {
            // The domain service is switched to global before InitPortal, and this happens even
            // when the portal is already initialised and InitPortal returns at once.
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(LanguageCode, true, false, callback);
        }

        /// <summary>
        /// 入口介面初始化，初始化為國際版
        /// </summary>
        /// <param name="hideLogo">是否要隱藏浮動按鈕</param>
        /// <param name="callback">初始化完成後回呼</param>
        public static void InitializeGlobalVersion(bool hideLogo, Action callback = null)
        {
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(LanguageCode, true, hideLogo, callback);
        }

        /// <summary>
        /// 入口介面初始化，初始化為國際版
        /// </summary>
        /// <param name="languageCode">自定義語系代碼</param>
        /// <param name="callback">初始化完成後回呼</param>
        public static void InitializeGlobalVersion(string languageCode, Action callback = null)
        {
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(languageCode, true, false, () =>
            {
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();

                if (callback != null)
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// 入口介面初始化，初始化為國際版
        /// </summary>
        /// <param name="languageCode">自定義語系代碼</param>
        /// <param name="hideLogo">是否要隱藏浮動按鈕</param>
        /// <param name="callback">初始化完成後回呼</param>
        public static void InitializeGlobalVersion(string languageCode, bool hideLogo, Action callback = null)
        {
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(languageCode, true, hideLogo, () =>
            {
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();

                if (callback != null)
                {
                    callback();
                }
            });
        }

        /// <summary>
        /// 切換語系
        /// </summary>
        /// <param name="languageCode">自定義語系代碼</param>
        public static void SetLanguage(string languageCode)
        {
            // The stored value is what the portal returns after the config service applies the
            // request, not necessarily the argument.
            LanguageCode = PortalClient.SetLanguage(languageCode);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init(GameObject go)
        {
            // Both queues are components on the SDK GameObject and share its lifetime;
            // AddComponent on an active object runs their Awake immediately, so their internal
            // queues exist before any client uses them.
            m_resumeQueue = go.AddComponent<ResumeQueue>();
            m_mainThreadDispatcher = go.AddComponent<MainThreadDispatcher>();

            // Config is read first because every service built below takes it or its ServiceId.
            m_config = ReadConfig();

            // The language is detected before the bridge is built because the bridge takes it as a
            // constructor argument; this replaces the field's initial value.
            m_languageCode = DetectLangaugeCode();

            m_sdkConfigService = new SDKConfigService(m_config, this);
            m_dataAnalystManager = new DataAnalystManager(m_config.ServiceId,go);
            m_domainService = new Domain.DomainService(m_config, this);
            m_bridge = new Mobile.MobileBridge(m_config, m_dataAnalystManager.Config,m_languageCode, SDK_VERSION, this);

            // The bridge is the mobile bridge built just above, so the cast holds; its first-start
            // flag chooses between an install event and a game start event.
            if (((Mobile.MobileBridge)m_bridge).IsFirstTimeStart)
            {
                m_dataAnalystManager.GameInstall();
            }
            else
            {
                m_dataAnalystManager.GameStart();
            }

            m_portalClient = new PortalClient(m_dataAnalystManager,m_sdkConfigService, m_domainService, m_bridge, m_mainThreadDispatcher);
            m_authClient = new AuthClient(m_dataAnalystManager,m_domainService, m_bridge, m_mainThreadDispatcher);
            // PaymentClient receives the AuthClient built on the line above and reads the login
            // token from it on each purchase.
            m_paymentClient = new PaymentClient(m_dataAnalystManager,m_domainService, m_bridge, m_authClient,m_resumeQueue, m_mainThreadDispatcher);

            // The init step is logged only after every client exists, so it is never recorded if
            // anything above throws.
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_init", "dalbelio_sdk_init", true);
        }

        /// <summary>
        /// 讀取 Ap DALBELIO 設定檔
        /// </summary>
        /// <returns>Config</returns>
        private Config ReadConfig()
        {
            // If no drarivo_conf asset exists in a Resources folder, json is null, reading .text
            // throws, and the SDK instance is not set up.
            var json = Resources.Load("drarivo_conf") as TextAsset;
            return JsonUtility.FromJson<Config>(json.text);
        }

        /// <summary>
        /// 取得系統中語言
        /// </summary>
        private string DetectLangaugeCode()
        {
            Debug.LogFormat("[DRARIVO Unity SDK] Current system langauge : {0}", Application.systemLanguage);

            // Example: ChineseTraditional gives zh-TW, ChineseSimplified or plain Chinese gives
            // zh-CN, and every other language, Vietnamese included, gives vi-VN.
            switch(Application.systemLanguage)
            {
                case SystemLanguage.Chinese:
                    return "zh-CN";
                case SystemLanguage.ChineseSimplified:
                    return "zh-CN";
                case SystemLanguage.ChineseTraditional:
                    return "zh-TW";
                case SystemLanguage.Vietnamese:
                    return "vi-VN";
                default:
                    return "vi-VN";
            }
        }
    }
}
