/*
 * Maps an environment name to a set of three URLs: a front-end domain, an API domain and a login
 * page. The constructor picks the sandbox or production set from the name. Afterwards only a
 * production environment can have its set replaced, either with explicit values through
 * UpdateDomain or with the built-in global set through SetGlobalDomain. Each getter logs the value
 * it returns.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity
{
    public class H365Environment
    {
        public static string SANDBOX_ENVIRONMENT = "sandbox";
        public static string PRODUCTION_ENVIRONMENT = "production";

        /// <summary>
        /// Fixed by the constructor; it decides whether the two update methods have any effect.
        /// </summary>
        private Environment env;

        private string domain;

        private string apiDomain;

        private string loginDomain;

        private string SANDBOX_DOMAIN = "https://sandbox.gameportal.example";
        private string SANDBOX_API_DOMAIN = "https://sandbox-api.gameportal.example/api/v1";
        private string SANDBOX_LOGIN_DOMAIN = "https://sdk-api.gameportal.example/login-sandbox.html";

        private string PROD_DOMAIN = "https://www.gameportal-cn.example";
        private string PROD_API_DOMAIN = "https://api.gameportal-cn.example/api/v1";
        private string PROD_LOGIN_DOMAIN = "https://sdk-api.gameportal-cn.example/login.html";

        private string GLOBAL_PROD_DOMAIN = "https://www.gameportal.example";
        private string GLOBAL_PROD_API_DOMAIN = "https://api.gameportal.example/api/v1";
        private string GLOBAL_PROD_LOGIN_DOMAIN = "https://sdk-api.gameportal.example/login.html";

        public H365Environment(string environment) {
            parseEnvironment(environment);
        }

        private void parseEnvironment(string environment) {

            // Names must match "production" or "sandbox" exactly and case-sensitively. Anything
            // else throws ArgumentException, and a null name throws NullReferenceException from
            // the Equals call.
            if (environment.Equals(PRODUCTION_ENVIRONMENT)) {
                env = Environment.PRODUCTION;
                domain = PROD_DOMAIN;
                apiDomain = PROD_API_DOMAIN;
                loginDomain = PROD_LOGIN_DOMAIN;
            } else if (environment.Equals(SANDBOX_ENVIRONMENT)) {
                env = Environment.SANDBOX;
                domain = SANDBOX_DOMAIN;
                apiDomain = SANDBOX_API_DOMAIN;
                loginDomain = SANDBOX_LOGIN_DOMAIN;
            } else {
                throw new ArgumentException(
                        string.Format(
                                "Illegal environment parameter: {0}",
                                environment));
            }
        }

        /// <summary>
        /// The parameter order is login, then API, then front-end domain, unlike the field order.
        /// In a sandbox environment the call is ignored and nothing is logged.
        /// </summary>
        public void UpdateDomain(string loginDomain, string apiDomain, string domain) {
            if (env.Equals(Environment.PRODUCTION)) {
                this.domain = domain;
                this.apiDomain = apiDomain;
                this.loginDomain = loginDomain;
                Debug.LogFormat(
                        "[DALBELIO Unity SDK] Update PRODUCTION Domain\n{0}\n{1}\n{2}",
                        this.domain,
                        this.apiDomain,
                        this.loginDomain
                    );
            }
        }

        public bool isSandbox() {
            return env == Environment.SANDBOX;
        }

        /// <summary>
        /// Every read writes a debug log line, so calling these getters often fills the log.
        /// </summary>
        public string getF2EDomain() {
            Debug.LogFormat("[DALBELIO Unity SDK] getF2EDomain : {0}", domain);
            return domain;
        }

        public string getApiDomain() {
            Debug.LogFormat("[DALBELIO Unity SDK] getApiDomain : {0}", apiDomain);
            return apiDomain;
        }

        public string getLoginDomain() {
            Debug.LogFormat("[DALBELIO Unity SDK] getLoginDomain : {0}", loginDomain);
            return loginDomain;
        }

        /// <summary>
        /// Replaces the production set with the built-in global set. Like UpdateDomain, it does
        /// nothing in sandbox, and a later UpdateDomain call overrides it.
        /// </summary>
        public void SetGlobalDomain() {
            if (env.Equals(Environment.PRODUCTION)) {
                domain = GLOBAL_PROD_DOMAIN;
                apiDomain = GLOBAL_PROD_API_DOMAIN;
                loginDomain = GLOBAL_PROD_LOGIN_DOMAIN;
                Debug.LogFormat(
                        "[DALBELIO Unity SDK] Update Global PRODUCTION Domain\n{0}\n{1}\n{2}",
                        domain,
                        apiDomain,
                        loginDomain
                );
            }
        }
    }
}
