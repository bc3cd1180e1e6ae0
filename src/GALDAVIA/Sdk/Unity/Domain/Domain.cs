/*
 * Holds the three endpoint values an environment needs, plus the shapes of a domain-list reply.
 * Domain is filled through its constructor or setters and counts as usable only when all three
 * values are set. DomainListInfo wraps a code, a message and a DomainListResult of URL arrays.
 */
using System;

namespace GALDAVIA.Sdk.Unity.Domain
{
    public class Domain
    {
        public string loginUrl { get; private set; }
        public string apiDomain { get; private set; }
        public string domain { get; private set; }

        public Domain(string loginUrl = "", string apiDomain = "", string domain = "")
        {
            this.loginUrl = loginUrl;
            this.apiDomain = apiDomain;
            this.domain = domain;
        }

        public void setLoginUrl(string loginUrl)
        {
            this.loginUrl = loginUrl;
        }

        /// <summary>
        /// apiDomain and domain can only be replaced together, whereas the login URL has its own
        /// setter.
        /// </summary>
        public void setApiDomain(string apiDomain, string domain)
        {
            this.apiDomain = apiDomain;
            this.domain = domain;
        }

        /// <summary>
        /// Null and empty both count as missing. Because the constructor defaults are empty
        /// strings, new Domain() stays invalid until both setters have supplied non-empty values.
        /// </summary>
        public Boolean isValid()
        {
            return !String.IsNullOrEmpty(loginUrl)
                 && !String.IsNullOrEmpty(apiDomain)
                 && !String.IsNullOrEmpty(domain);
        }
    }

    [Serializable]
    public class DomainListResult
    {
        public string[] configUrls;
        public string[] apiDomains;
        public string[] loginUrls;
    }

    [Serializable]
    public class DomainListInfo
    {
        public int code;
        public DomainListResult data;
        public string message;
    }
}
