/*
 * Maps an environment name to a set of front-end, API and login domains and lets the production
 * set be replaced later. The constructor accepts only the exact strings in SANDBOX_ENVIRONMENT and
 * PRODUCTION_ENVIRONMENT and picks the matching domains. UpdateDomain and SetGlobalDomain
 * overwrite them only in production, so sandbox domains never change. Each getter logs the value
 * it returns.
 */
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity { 
	/// <summary>
	/// H365環境資訊
	/// </summary>
	public class H365Environment
	{
		public static string SANDBOX_ENVIRONMENT = "sandbox";
		public static string PRODUCTION_ENVIRONMENT = "production";

		private Environment env;

		/// <summary>
		/// F2E Domain
		/// </summary>
		private string SANDBOX_DOMAIN = "https://swww.platform.example";
		private string domain;
		private string PROD_DOMAIN = "https://www.platform.example";

		/// <summary>
		/// api domain
		/// </summary>
		private string SANDBOX_API_DOMAIN = "https://sapi.platform.example/api/v1";
		private string apiDomain;
		private string PROD_API_DOMAIN = "https://api.platform.example/api/v1";

		/// <summary>
		/// login domain
		/// </summary>
		private string SANDBOX_LOGIN_DOMAIN = "https://login.platform.example/login-sandbox.html";
		private string loginDomain;
		private string PROD_LOGIN_DOMAIN = "https://login.platform.example/login.html";

		/// <summary>
        /// F2E Domain
        /// </summary>
        private string GLOBAL_PROD_DOMAIN = "https://www.platform.example";

		/// <summary>
		/// api domain
		/// </summary>
		private string GLOBAL_PROD_API_DOMAIN = "https://api.platform.example/api/v1";

		/// <summary>
		/// login domain
		/// </summary>
		private string GLOBAL_PROD_LOGIN_DOMAIN = "https://login.platform.example/login.html";

		/// <summary>
		/// 初始化環境
		/// </summary>
		/// <param name="environment">環境</param>
		public H365Environment(string environment)
		{
			parseEnvironment (environment);
		}

		/// <summary>
		/// 解析環境
		/// </summary>
		/// <param name="environment">環境</param>
		private void parseEnvironment(string environment) {
			// Equals is case-sensitive and is called on the argument, so "Production" throws
			// ArgumentException and a null environment throws NullReferenceException.
			if (environment.Equals (PRODUCTION_ENVIRONMENT)) {
				env = Environment.PRODUCTION;
				domain = PROD_DOMAIN;
				apiDomain = PROD_API_DOMAIN;
				loginDomain = PROD_LOGIN_DOMAIN;
			} else if (environment.Equals (SANDBOX_ENVIRONMENT)) {
				env = Environment.SANDBOX;
				domain = SANDBOX_DOMAIN;
				apiDomain = SANDBOX_API_DOMAIN;
				loginDomain = SANDBOX_LOGIN_DOMAIN;
			} else {
				throw new ArgumentException(string.Format("Illegal environment parameter: {0}", environment));
			}
		}

		/// <summary>
		/// 更新domain
		/// </summary>
		/// <param name="loginDomain">login domain</param>
		/// <param name="apiDomain">api domain</param>
		/// <param name="domain">f2e domain</param>
		public void UpdateDomain(string loginDomain, string apiDomain, string domain)
		{
			// A sandbox instance ignores the update without logging. The arguments arrive login
			// first and front-end last, the reverse of the field order above.
			if (env.Equals (Environment.PRODUCTION))
            {
                this.domain = domain;
                this.apiDomain = apiDomain;
                this.loginDomain = loginDomain;

                Debug.LogFormat("[DRARIVO Unity SDK] Update PRODUCTION Domain\n{0}\n{1}\n{2}", this.domain, this.apiDomain, this.loginDomain);
			}
		}

		/// <summary>
		/// 是否為測試機
		/// </summary>
		/// <returns>是否為測試機</returns>
		public bool isSandbox()
		{
			// The constructor either sets env to one of the two values or throws, so every
			// instance is in exactly one of the two states.
			return env == Environment.SANDBOX;
		}

        /// <summary>
        /// 取得FE domain
        /// </summary>
        /// <returns>FE domain</returns>
        public string getF2EDomain()
		{
            Debug.LogFormat("[DRARIVO Unity SDK] getF2EDomain : {0}", domain);
			return domain;
		}

        /// <summary>
        /// 取得 api domain
        /// </summary>
        /// <returns>Api domain</returns>
        public string getApiDomain()
		{
            Debug.LogFormat("[DRARIVO Unity SDK] getApiDomain : {0}", apiDomain);
            return apiDomain;
		}

        /// <summary>
        /// 取得login domain
        /// </summary>
        /// <returns>login domain</returns>
        public string getLoginDomain()
		{
            Debug.LogFormat("[DRARIVO Unity SDK] getLoginDomain : {0}", loginDomain);
            return loginDomain;
		}

        /// <summary>
        /// 設置為國際版網域
        /// </summary>
        public void SetGlobalDomain()
        {
            // Like UpdateDomain, this applies only in production. Calling it after UpdateDomain
            // replaces the updated domains with the global constants, while the opposite order
            // leaves the updated ones in place.
            if (env.Equals(Environment.PRODUCTION))
            {
                domain = GLOBAL_PROD_DOMAIN;
                apiDomain = GLOBAL_PROD_API_DOMAIN;
                loginDomain = GLOBAL_PROD_LOGIN_DOMAIN;

                Debug.LogFormat("[DRARIVO Unity SDK] Update Global PRODUCTION Domain\n{0}\n{1}\n{2}", domain, apiDomain, loginDomain);
            }
        }

    }
}
