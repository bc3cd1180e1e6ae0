/*
 * Builds and holds a single lazily created SDK object that wires configuration, analytics, domain
 * lookup, a native bridge and the portal, auth and payment clients together, and exposes them
 * through static properties. The first read of any static property goes through Instance, which
 * creates a persistent GameObject and runs Init. Init reads the bundled config, detects the
 * language, builds the services, then builds the bridge, and only then the clients that depend on
 * them. The Initialize and InitializeGlobalVersion overloads all go through
 * PortalClient.InitPortal. The overloads that take a language code afterwards copy back the code
 * the config service settled on.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity
{
    public class H365SDK : MonoBehaviour
    {
        /// <summary>
        /// Name given to the GameObject that hosts this component and the two queue components
        /// added to it in Init.
        /// </summary>
        private static readonly string GO_NAME = "H365SDK";
        private static readonly string SDK_VERSION = "1.4.0.2";
        /// <summary>
        /// Set only by the Instance getter. Unity's overloaded null check also treats a destroyed
        /// component as null, so a destroyed instance is recreated on the next access.
        /// </summary>
        private static H365SDK m_instance;

        /// <summary>
        /// Placeholder value only: Init overwrites it with the code DetectLangaugeCode picks before
        /// any client is built.
        /// </summary>
        private string m_languageCode = "zh-CN";
        private ResumeQueue m_resumeQueue;
        private MainThreadDispatcher m_mainThreadDispatcher;
        private Config m_config;
        private SDKConfig.SDKConfigService m_sdkConfigService;
        private DataAnalyst.DataAnalystManager m_dataAnalystManager;
        private Bridge m_bridge;

        //
        // Client
        //
        private PortalClient m_portalClient;
        private AuthClient m_authClient;
        private PaymentClient m_paymentClient;

        //
        // Service
        //
        private Domain.DomainService m_domainService;

        /// <summary>
        /// Init runs before DontDestroyOnLoad, so if Init throws, the GameObject is left in the
        /// scene and the next Instance access builds another one.
        /// </summary>
        private static H365SDK InitializeInstance()
        {
            GameObject go = new GameObject(GO_NAME);
            H365SDK sdk = go.AddComponent<H365SDK>();
            sdk.Init(go);
            GameObject.DontDestroyOnLoad(go);
            return sdk;
        }

        public static H365SDK Instance
        {
            get
            {
                // This check-then-create is not guarded by a lock, so the first access is expected
                // to come from Unity's main thread, since it creates a GameObject.
                if (m_instance == null)
                {
                    m_instance = InitializeInstance();
                }
                return m_instance;
            }
        }

        public static Config Config
        {
            get
            {
                return Instance.m_config;
            }
        }

        public static SDKConfig.SDKConfigService SDKConfigService
        {
            get
            {
                return Instance.m_sdkConfigService;
            }
        }

        public static DataAnalyst.DataAnalystManager DataAnalystManager
        {
            get
            {
                return Instance.m_dataAnalystManager;
            }
        }

        public static PortalClient PortalClient
        {
            get
            {
                return Instance.m_portalClient;
            }
        }
        public static AuthClient AuthClient
        {
            get
            {
                return Instance.m_authClient;
            }
        }

        public static PaymentClient PaymentClient
        {
            get
            {
                return Instance.m_paymentClient;
            }
        }

        public static Domain.DomainService DomainService
        {
            get
            {
                return Instance.m_domainService;
            }
        }

        /// <summary>
        /// The setter only records and logs the value. It does not tell the bridge; SetLanguage and
        /// InitPortal do that.
        /// </summary>
        public static string LanguageCode
        {
            get
            {
                return Instance.m_languageCode;
            }
            set
            {
                Instance.m_languageCode = value;
                Debug.LogFormat("[DALBELIO Unity SDK] Language code updated : {0}", Instance.m_languageCode);
            }
        }

        /// <summary>
        /// 初始化接口
        /// </summary>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void Initialize(Action callback = null)
        {
            // The overloads without a language code pass the code currently held here, which is
            // the detected system language unless it was changed earlier.
            PortalClient.InitPortal(LanguageCode, false, false, callback);
        }

        /// <summary>
        /// 初始化接口
        /// </summary>
        /// <param name="hideLogo">可选参数，true : 表示SDK不显示logo</param>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void Initialize(bool hideLogo, Action callback = null)
        {
            PortalClient.InitPortal(LanguageCode, false, hideLogo, callback);
        }

        /// <summary>
        /// 提供切換語言參數的 "Initial" 方法
        /// </summary>
        /// <param name="languageCode">多語言code</param>
        /// <param name="callback">初始化完成后回调</param>
        public static void Initialize(string languageCode, Action callback = null)
        {
            PortalClient.InitPortal(languageCode, false, false, () =>
            {
                // The stored code is replaced by the config service's answer rather than the
                // argument, because that service decides the final code. If the portal was already
                // initialized, InitPortal skips the work and runs this callback straight away.
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();
                if(callback != null) callback();
            });
        }

        /// <summary>
        /// 提供切換語言參數的 "Initial" 方法
        /// </summary>
        /// <param name="languageCode">多語言code</param>
        /// <param name="hideLogo">可选参数，true : 表示SDK不显示logo</param>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void Initialize(string languageCode, bool hideLogo, Action callback = null)
        {
            PortalClient.InitPortal(languageCode, false, hideLogo, () =>
            {
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();
                if(callback != null) callback();
            });
        }

        /// <summary>
        /// 国际版初始化接口。
        /// </summary>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void InitializeGlobalVersion(Action callback = null)
        {
            // The domain service is switched to the global variant before InitPortal so that the
            // config fetch inside InitPortal already sees it. This runs even when the portal was
            // initialized earlier.
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(LanguageCode, true, false, callback);
        }

        /// <summary>
        /// 国际版初始化接口。
        /// </summary>
        /// <param name="hideLogo">可选参数，true : 表示SDK不显示logo</param>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void InitializeGlobalVersion(bool hideLogo, Action callback = null)
        {
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(LanguageCode, true, hideLogo, callback);
        }

        /// <summary>
        /// 国际版初始化接口。
        /// </summary>
        /// <param name="languageCode">多語言code</param>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void InitializeGlobalVersion(string languageCode, Action callback = null)
        {
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(languageCode, true, false, () =>
            {
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();
                if(callback != null) callback();
            });
        }

        /// <summary>
        /// 国际版初始化接口。
        /// </summary>
        /// <param name="languageCode">多語言code</param>
        /// <param name="hideLogo">可选参数，true : 表示SDK不显示logo</param>
        /// <param name="callback">可选参数，初始化完成后回调</param>
        public static void InitializeGlobalVersion(string languageCode, bool hideLogo, Action callback = null)
        {
            DomainService.SetGlobalVersion(true);
            PortalClient.InitPortal(languageCode, true, hideLogo, () =>
            {
                LanguageCode = SDKConfigService.GetCurrentLanguageCode();
                if(callback != null) callback();
            });
        }



        /// <summary>
        /// 更新当前语言
        /// </summary>
        /// <param name="languageCode">多語言code</param>
        public static void SetLanguage(string languageCode)
        {
            // PortalClient.SetLanguage returns the code the config service actually kept, so
            // LanguageCode reflects that result and not necessarily the argument.
            LanguageCode = PortalClient.SetLanguage(languageCode);
        }

        /// <summary>
        /// The order matters. The queue components must exist before the clients receive them, the
        /// config must be loaded before the services that read it, and the bridge needs the
        /// analytics manager's Config and the detected language.
        /// </summary>
        private void Init(GameObject go)
        {
            //
            // Step0: 初始化Unity依赖的工具或者环境
            //
            m_resumeQueue = go.AddComponent<ResumeQueue>();
            // Both queues live on the same persistent GameObject as the SDK, so they survive scene
            // loads and receive Update and OnApplicationPause from Unity.
            m_mainThreadDispatcher = go.AddComponent<MainThreadDispatcher>();

            //
            // Step1 : 初始化配置和Service
            //
            m_config = ReadConfig();
            // The language is detected before the bridge is built because it is passed to the
            // bridge's constructor.
            m_languageCode = DetectLangaugeCode();
            m_sdkConfigService = new SDKConfig.SDKConfigService(m_config, this);
            // The analytics manager is given the GameObject, so it is tied to the same persistent
            // object.
            m_dataAnalystManager = new DataAnalyst.DataAnalystManager(m_config.ServiceId, go);
            m_domainService = new Domain.DomainService(m_config, this);

            //
            // Step2 : 初始化Bridge
            //
            m_bridge = new Mobile.MobileBridge(m_config, m_dataAnalystManager.Config, m_languageCode, SDK_VERSION, this);
            // The bridge reports whether this is the first launch. That flag picks between the
            // install event and the regular start event, so exactly one of the two is sent for
            // each Init.
            if (m_bridge.IsFirstTimeStart)
            {
                m_dataAnalystManager.GameInstall();
            }
            else
            {
                m_dataAnalystManager.GameStart();
            }

            //
            // Step3 : 初始化各个client
            //

            m_portalClient = new PortalClient(
                dataAnalystManager: m_dataAnalystManager,
                sdkConfigService: m_sdkConfigService,
                domainService: m_domainService,
                bridge: m_bridge,
                mainThreadDispatcher: m_mainThreadDispatcher
                );

            // The auth client is built before the payment client because PaymentClient reads its
            // Info.Token when a purchase is sent.
            m_authClient = new AuthClient(
                dataAnalystManager: m_dataAnalystManager,
                domainService: m_domainService,
                bridge: m_bridge,
                mainThreadDispatcher: m_mainThreadDispatcher
                );

            m_paymentClient = new PaymentClient(
                dataAnalystManager: m_dataAnalystManager,
                domainService: m_domainService,
                bridge: m_bridge,
                authClient: m_authClient,
                resumeQueue: m_resumeQueue,
                mainThreadDispatcher: m_mainThreadDispatcher
                );

            // This is recorded last, so it is reported only when every step above completed
            // without throwing.
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_init", "dalbelio_sdk_init", true);
        }

        private Config ReadConfig()
        {
            // The resource "dalbelio_conf" must exist as a TextAsset. Otherwise the cast yields
            // null and reading .text throws, Instance stays null, and the next access tries again
            // with a new GameObject.
            return JsonUtility.FromJson<Config>((Resources.Load("dalbelio_conf") as TextAsset).text);
        }

        /// <summary>
        /// The system language is only logged and mapped here. Any value not listed, for example
        /// SystemLanguage.Japanese, falls through to the default branch and yields en-US.
        /// </summary>
        private string DetectLangaugeCode()
        {
            Debug.LogFormat("[DALBELIO Unity SDK] Current system langauge : {0}", Application.systemLanguage);
            switch (Application.systemLanguage)
            {
                // Generic Chinese is treated the same as Simplified Chinese.
                case SystemLanguage.Chinese:
                case SystemLanguage.ChineseSimplified:
                    return "zh-CN";
                case SystemLanguage.ChineseTraditional:
                    return "zh-TW";
                case SystemLanguage.English:
                default:
                    return "en-US";
            }

        }
    }
}
