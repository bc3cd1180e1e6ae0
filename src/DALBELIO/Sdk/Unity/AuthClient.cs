/*
 * Wraps login, logout and validation calls to a bridge and keeps the signed-in token and user ids
 * in an AuthInfo. Each public call records an analytics step and then runs
 * CheckCurrentEnvironmentDomain, which may push refreshed domains to the bridge and the analytics
 * manager before the bridge call is made. Bridge results are queued on the main-thread dispatcher
 * and handled there: m_info is updated, and the stored callbacks fire and are cleared. A
 * successful login chains into Validate, whose result is cached until a successful logout clears
 * it.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity
{
    public class AuthClient
    {
        private DataAnalyst.DataAnalystManager     m_dataAnalystManager;
        private Domain.DomainService               m_domainService;
        private Bridge                             m_bridge;
        private Auth.AuthInfo                      m_info;
        private MainThreadDispatcher               m_mainThreadDispatcher;
        /// <summary>
        /// Each callback slot holds one pending caller. A second Login before the bridge answers
        /// replaces the first caller's callback, and a slot is set back to null right after it
        /// fires.
        /// </summary>
        private Action<Auth.LoginResult>           m_loginResultCallback;
        /// <summary>
        /// Filled by NavigationLogin. When both this and the Login slot are set, one bridge result
        /// reaches both, the Login slot first.
        /// </summary>
        public  Action<Auth.LoginResult>           m_navigationLoginResultCallback;
        private Action<Auth.LogoutResult>          m_logoutResultCallback;
        public  Action<Auth.LogoutResult>          m_navigationLogoutResultCallback;
        private Action<Auth.ValidateResult>        m_validateResultCallback;
        /// <summary>
        /// Cached validation, set only when a validation returns a non-empty UserSn and cleared by
        /// a successful logout. While it is set, Validate answers from it without asking the
        /// bridge.
        /// </summary>
        private Auth.ValidateResult                m_validateResult;

        public Auth.AuthInfo Info
        {
            get
            {
                return m_info;
            }
        }

        public AuthClient(DataAnalyst.DataAnalystManager dataAnalystManager, Domain.DomainService domainService, Bridge bridge, MainThreadDispatcher mainThreadDispatcher)
        {
            m_dataAnalystManager = dataAnalystManager;
            m_domainService = domainService;
            m_bridge = bridge;
            m_mainThreadDispatcher = mainThreadDispatcher;
            m_info = new Auth.AuthInfo();
        }

        public void Login(Action<Auth.LoginResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_login", "dalbelio_sdk_call_login");

            m_loginResultCallback = callback;
            // The bridge login waits for the domain check, so any refreshed domains reach the
            // bridge before it is used.
            CheckCurrentEnvironmentDomain(() => {
                m_bridge.Login(OnLoginCallback);
            });
        }

        internal void NavigationLogin(Action<Auth.LoginResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_login", "dalbelio_sdk_call_login");

            m_navigationLoginResultCallback = callback;
            CheckCurrentEnvironmentDomain(() => {
                m_bridge.Login(OnLoginCallback);
            });
        }

        private void OnLoginCallback(Auth.LoginResult result)
        {
            // Bridge results are not handled where they arrive but queued on the dispatcher, so
            // m_info and the callbacks are touched only from the dispatcher's side.
            m_mainThreadDispatcher.Add(() => {
                OnLoginCallbackImpl(result);
            });
        }

        private void OnLoginCallbackImpl(Auth.LoginResult result)
        {
            if (result.Exception == null)
            {
                // The token is stored even when empty, and validation still runs afterwards; only
                // the analytics step records the empty case as a failure.
                m_info.Token = result.Token;
                if (!string.IsNullOrEmpty(m_info.Token))
                {
                    m_dataAnalystManager.StepCompletion("dalbelio_sdk_login", "dalbelio_sdk_login");
                    m_dataAnalystManager.SetServiceToken(m_info.Token);
                }
                else
                {
                    m_dataAnalystManager.StepCompletion("dalbelio_sdk_login", "dalbelio_sdk_login", false);
                }

                // Callers hear about the login only after validation finishes. Validate reuses its
                // single callback slot, so a caller's pending Validate callback is replaced by
                // this one, and with a cached result it replies at once without sending the new
                // token.
                Validate((validateResult) => {
                    if (m_loginResultCallback != null)
                    {
                        // Only the public Login path updates the user notification; navigation
                        // logins skip it.
                        m_bridge.UpdateUserNotification(true, null);
                        m_loginResultCallback(result);
                        m_loginResultCallback = null;
                    }
                    if (m_navigationLoginResultCallback != null)
                    {
                        m_navigationLoginResultCallback(result);
                        m_navigationLoginResultCallback = null;
                    }
                });
            } 
            else
            {
                // A failed login skips validation and hands the error result straight to whichever
                // callbacks are waiting.
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_login", "dalbelio_sdk_login", false);

                if (m_loginResultCallback != null)
                {
                    m_loginResultCallback(result);
                    m_loginResultCallback = null;
                }
                if (m_navigationLoginResultCallback != null)
                {
                    m_navigationLoginResultCallback(result);
                    m_navigationLoginResultCallback = null;
                }
            }
        }

        public void Logout(Action<Auth.LogoutResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_logout", "dalbelio_sdk_call_logout");

            m_logoutResultCallback = callback;
            CheckCurrentEnvironmentDomain(() => {
                m_bridge.Logout(OnLogoutCallback);
            });
        }

        internal void NavigationLogout(Action<Auth.LogoutResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_logout", "dalbelio_sdk_call_logout");

            m_navigationLogoutResultCallback = callback;
            CheckCurrentEnvironmentDomain(() => {
                m_bridge.Logout(OnLogoutCallback);
            });
        }

        private void OnLogoutCallback(Auth.LogoutResult result)
        {
            m_mainThreadDispatcher.Add(() => {
                OnLogoutCallbackImpl(result);
            });
        }

        private void OnLogoutCallbackImpl(Auth.LogoutResult result)
        {
            if (result.Exception == null)
            {
                // Clearing m_validateResult makes the next Validate query the bridge again instead
                // of returning the previous user.
                m_info.Token = null;
                m_info.UserId = null;
                m_info.UserSn = null;
                m_validateResult = null;

                m_dataAnalystManager.StepCompletion("dalbelio_sdk_logout", "dalbelio_sdk_logout");
            } 
            else
            {
                // On a failed logout the token, ids and cached validation are kept, yet the
                // callbacks below still receive the error result.
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_logout", "dalbelio_sdk_logout", false);
            }

            if (m_logoutResultCallback != null)
            {
                m_logoutResultCallback(result);
                m_logoutResultCallback = null;
            }
            if (m_navigationLogoutResultCallback != null)
            {
                m_navigationLogoutResultCallback(result);
                m_navigationLogoutResultCallback = null;
            }
        }

        public void Validate(Action<Auth.ValidateResult> callback)
        {
            m_dataAnalystManager.StepCompletion("dalbelio_sdk_call_validate", "dalbelio_sdk_call_validate");

            m_validateResultCallback = callback;

            // Example: right after a successful validation, a second Validate fires its callback
            // synchronously with the cached result; after a logout it goes through the domain
            // check and the bridge again.
            if (m_validateResult == null)
            {
                CheckCurrentEnvironmentDomain(() => {
                    // Sends the current token, which is null before any login and may be empty
                    // after a login that returned none.
                    m_bridge.Validate(m_info.Token, OnValidateRawCallback);
                });
            }
            else
            {
                if (m_validateResultCallback != null)
                {
                    m_validateResultCallback(m_validateResult);
                    m_validateResultCallback = null;
                }
            }
            
        }

        private void OnValidateRawCallback(RawResponse rawResponse)
        {
            m_mainThreadDispatcher.Add(() => {
                OnValidateRawCallbackImpl(rawResponse);
            });
        }

        private void OnValidateRawCallbackImpl(RawResponse rawResponse)
        {
            Auth.ValidateResult result = new Auth.ValidateResult(rawResponse);
            // User ids and the bridge profile are updated from every response, including one
            // without a UserSn.
            m_info.UserId = result.UserId;
            m_info.UserSn = result.UserSn;
            m_bridge.UpdateUserProfile(result.UserId, result.UserSn);

            if (!string.IsNullOrEmpty(result.UserSn))
            {
                // Only a response with a non-empty UserSn starts the analytics game session and
                // becomes the cached result, so a failed validation is retried on the next call.
                m_dataAnalystManager.StepCompletion("dalbelio_sdk_validate", "dalbelio_sdk_validate");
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
                m_validateResultCallback(result);
                m_validateResultCallback = null;
            }
        }

        private void CheckCurrentEnvironmentDomain(Action callback)
        {
            // The continuation runs whether or not an update was needed. When one was, the bridge
            // and the analytics event domain are switched first, so the following bridge call uses
            // the new domains.
            m_domainService.CheckSavedDomainAvailable((needUpdate) => {
                if (needUpdate)
                {
                    m_bridge.UpdateEnvironmentDomain(
                        m_domainService.CurrentLoginUrl,
                        m_domainService.CurrentH365ApiDomain,
                        m_domainService.CurrentF2EDomain
                    );
                    m_dataAnalystManager.SetEventRecordDomainURL(m_domainService.CurrentH365ApiDomain);
                }

                callback();
            });
        }
    }
}
