/*
 * Drives login, logout and login-state validation through the bridge, and records an analytics
 * step for each call and each outcome. Every operation first runs CheckCurrentEnvironmentDomain so
 * the bridge and analytics use current domains, then calls the bridge. The bridge's callbacks are
 * pushed onto the main-thread dispatcher before the Impl methods touch shared state. Public and
 * Navigator entry points store their callbacks in separate fields, and each completion invokes
 * whichever are set and then clears them, so each stored callback fires at most once. The token,
 * user id and user serial live in AuthInfo, and a successful validation stays cached until a
 * successful logout.
 */
using System;
using GALDAVIA.Sdk.Unity.Auth;
using GALDAVIA.Sdk.Unity.DataAnalyst;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 授權相關 API
    /// </summary>
    public class AuthClient
    {
        /// <summary>
        /// 資料分析管理員
        /// </summary>
        private DataAnalystManager m_dataAnalystManager;
        /// <summary>
        /// 網域服務
        /// </summary>
        private Domain.DomainService m_domainService;
        /// <summary>
        /// 橋接器
        /// </summary>
        private Bridge m_bridge;
        /// <summary>
        /// 授權資訊
        /// </summary>
        private AuthInfo m_info;
        /// <summary>
        /// 取得授權資訊
        /// </summary>
        public AuthInfo Info
        {
            get
            {
                return m_info;
            }
        }
        /// <summary>
        /// 主執行緒調度器
        /// </summary>
        private MainThreadDispatcher m_mainThreadDispatcher;
        /// <summary>
        /// 登入結果回呼
        /// </summary>
        private Action<LoginResult> m_loginResultCallback;
        /// <summary>
        /// 登入結果導航回呼
        /// </summary>
        public Action<LoginResult> m_navigationLoginResultCallback;
        /// <summary>
        /// 登出結果回呼
        /// </summary>
        private Action<LogoutResult> m_logoutResultCallback;
        /// <summary>
        /// 登出結果導航回呼
        /// </summary>
        public Action<LogoutResult> m_navigationLogoutResultCallback;
        /// <summary>
        /// 驗證結果回呼
        /// </summary>
        private Action<ValidateResult> m_validateResultCallback;
        /// <summary>
        /// 驗證結果
        /// </summary>
        private ValidateResult m_validateResult;
        /// <summary>
        /// Only AuthInfo is created here; the other collaborators are the same instances the SDK
        /// hands to the portal and payment clients.
        /// </summary>
        public AuthClient(DataAnalystManager dataAnalystManager, Domain.DomainService domainService, Bridge bridge, MainThreadDispatcher mainThreadDispatcher)
        {
            m_dataAnalystManager = dataAnalystManager;
            m_domainService = domainService;
            m_bridge = bridge;
            m_mainThreadDispatcher = mainThreadDispatcher;
            m_info = new AuthInfo();
        }
        /// <summary>
        /// 開啟登入介面
        /// </summary>
        /// <param name="callback">登入介面關閉回呼(成功登入或取消登入)</param>
        public void Login(Action<LoginResult> callback)
        {
            // The call step is logged as true before the domain check or any bridge work, so it
            // records the request, not its outcome.
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_login", "dalbelio_sdk_call_login", true);

            // Only one public login callback is held: a second Login before the first finishes
            // replaces it, and only the newer caller is told.
            m_loginResultCallback = callback;
            CheckCurrentEnvironmentDomain(() =>
            {
                m_bridge.Login(OnLoginCallback);
            });
        }
        /// <summary>
        /// 開啟登入介面，提供 Navigator 使用。
        /// </summary>
        /// <param name="callback">登入介面關閉回呼(成功登入或取消登入)</param>
        internal void NavigationLogin(Action<LoginResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_login", "dalbelio_sdk_call_login", true);

            m_navigationLoginResultCallback = callback;
            CheckCurrentEnvironmentDomain(() =>
            {
                m_bridge.Login(OnLoginCallback);
            });
        }
        private void OnLoginCallback(LoginResult result)
        {
            // Queuing onto the dispatcher makes result handling, AuthInfo writes and user
            // callbacks all run in its Update on Unity's main thread.
            m_mainThreadDispatcher.Add(() =>
            {
                OnLoginCallbackImpl(result);
            });
        }
        private void OnLoginCallbackImpl(LoginResult result)
        {
            // A result without an exception goes on to Validate even when the token is empty; that
            // case only logs a failed login step.
            if (result.Exception == null)
            {
                m_info.Token = result.Token;
                if (!string.IsNullOrEmpty(m_info.Token))
                {
                    m_dataAnalystManager.StepCompletion("dalbelio_sdk_login", "dalbelio_sdk_login", true);
                    m_dataAnalystManager.SetServiceToken(m_info.Token);
                }
                else
                {
                    m_dataAnalystManager.StepCompletion("dalbelio_sdk_login", "dalbelio_sdk_login", false);
                }

                // Login callbacks wait for validation so AuthInfo.UserId and UserSn are filled
                // when they run, but they receive the login result and fire whatever validation
                // returned. If an earlier validation is still cached, Validate answers from the
                // cache without sending the new token to the bridge.
                Validate((ValidateResult validateResult) =>
                {
                    if (m_loginResultCallback != null)
                    {
                        m_loginResultCallback.Invoke(result);
                        m_loginResultCallback = null;
                    }
                    if (m_navigationLoginResultCallback != null)
                    {
                        m_navigationLoginResultCallback.Invoke(result);
                        m_navigationLoginResultCallback = null;
                    }
                });
            }
            else
            {
                // With an exception, validation is skipped, AuthInfo keeps its previous token, and
                // the callbacks get the failed result straight away.
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_login", "dalbelio_sdk_login", false);

                if (m_loginResultCallback != null)
                {
                    m_loginResultCallback.Invoke(result);
                    m_loginResultCallback = null;
                }
                if (m_navigationLoginResultCallback != null)
                {
                    m_navigationLoginResultCallback.Invoke(result);
                    m_navigationLoginResultCallback = null;
                }
            }
        }
        /// <summary>
        /// 登出
        /// </summary>
        /// <param name="callback">登出回呼(成功登出或登出失敗)</param>
        public void Logout(Action<LogoutResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_logout", "dalbelio_sdk_call_logout", true);
            m_logoutResultCallback = callback;
            CheckCurrentEnvironmentDomain(() =>
            {
                m_bridge.Logout(OnLogoutCallback);
            });
        }
        /// <summary>
        /// 登出，提供 Navigator 使用。
        /// </summary>
        /// <param name="callback">登出回呼(成功登出或登出失敗)</param>
        internal void NavigationLogout(Action<LogoutResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_logout", "dalbelio_sdk_call_logout", true);
            m_navigationLogoutResultCallback = callback;
            CheckCurrentEnvironmentDomain(() =>
            {
                m_bridge.Logout(OnLogoutCallback);
            });
        }
        private void OnLogoutCallback(LogoutResult result)
        {
            m_mainThreadDispatcher.Add(() =>
            {
                OnLogoutCallbackImpl(result);
            });
        }
        private void OnLogoutCallbackImpl(LogoutResult result)
        {
            // Only a successful logout clears the identity and the cached validation, so the next
            // Validate asks the bridge again; a failed logout leaves everything as it was.
            if (result.Exception == null)
            {
                m_info.Token = null;
                m_info.UserId = null;
                m_info.UserSn = null;
                m_validateResult = null;

                m_dataAnalystManager.StepCompletion("dalbelio_sdk_logout", "dalbelio_sdk_logout", true);
            }
            else
            {
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_logout", "dalbelio_sdk_logout", false);
            }

            // Both logout callbacks are told the result whether or not logout succeeded.
            if (m_logoutResultCallback != null)
            {
                m_logoutResultCallback.Invoke(result);
                m_logoutResultCallback = null;
            }
            if (m_navigationLogoutResultCallback != null)
            {
                m_navigationLogoutResultCallback.Invoke(result);
                m_navigationLogoutResultCallback = null;
            }
        }
        /// <summary>
        /// 驗證登入狀態
        /// </summary>
        /// <param name="callback">驗證登入狀態回呼</param>
        public void Validate(Action<ValidateResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_validate", "dalbelio_sdk_call_validate", true);
            // The callback is stored rather than passed along, so a second Validate made while the
            // bridge is still working replaces the first caller's callback, including the one set
            // during login handling.
            m_validateResultCallback = callback;

            // Once a validation with a non-empty UserSn has been cached, later calls answer at
            // once on the calling thread with that same result, skipping the domain check and the
            // bridge.
            if (m_validateResult == null)
            {
                CheckCurrentEnvironmentDomain(() =>
                {
                    // The token is read when the domain check completes, not when Validate was
                    // called; before any login it is whatever AuthInfo starts with.
                    m_bridge.Validate(m_info.Token, OnValidateRawCallback);
                });
            }
            else
            {
                if (m_validateResultCallback != null)
                {
                    m_validateResultCallback.Invoke(m_validateResult);
                    m_validateResultCallback = null;
                }
            }
        }
        private void OnValidateRawCallback(RawResponse rawResponse)
        {
            m_mainThreadDispatcher.Add(() =>
            {
                OnValidateRawCallbackImpl(rawResponse);
            });
        }
        private void OnValidateRawCallbackImpl(RawResponse rawResponse)
        {
            // UserId and UserSn are copied into AuthInfo and sent to the bridge even when
            // validation failed, so a failed result overwrites earlier values with whatever it
            // holds.
            var result = new ValidateResult(rawResponse);
            m_info.UserId = result.UserId;
            m_info.UserSn = result.UserSn;

            m_bridge.UpdateUserProfile(result.UserId, result.UserSn);

            // A non-empty UserSn is the success test: analytics gets the serial and a game start
            // event, and only then is the result cached for later Validate calls.
            if (!string.IsNullOrEmpty(result.UserSn))
            {
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_validate", "dalbelio_sdk_validate", true);
                m_dataAnalystManager.SetUserSn(result.UserSn);
                m_dataAnalystManager.GameStart();
                m_validateResult = result;
            }
            else
            {
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_validate", "dalbelio_sdk_validate", false);
            }

            if (m_validateResultCallback != null)
            {
                m_validateResultCallback.Invoke(result);
                m_validateResultCallback = null;
            }
        }

        private void CheckCurrentEnvironmentDomain(Action callback)
        {
            // Each operation passes its bridge call as the continuation. When the domain service
            // reports that an update is needed, the bridge and the event recorder get the current
            // login, API and front-end domains first, so the call that follows uses them. The
            // continuation runs in both cases.
            m_domainService.CheckSavedDomainAvailable(needUpdate =>
            {
                if (needUpdate)
                {
                    m_bridge.UpdateEnvironmentDomain(m_domainService.CurrentLoginUrl, m_domainService.CurrentH365ApiDomain, m_domainService.CurrentF2EDomain);
                    m_dataAnalystManager.SetEventRecordDomainURL(m_domainService.CurrentH365ApiDomain);
                }
                callback();
            });
        }
    }
}
