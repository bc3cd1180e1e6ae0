/*
 * Holds a login URL, an API domain and a site domain as a mutable set; setApiDomain changes the
 * last two together.
 */
using System;

namespace DALBELIO.Sdk.Unity.Domain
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

    public void setApiDomain(string apiDomain, string domain)
    {
      this.apiDomain = apiDomain;
      this.domain = domain;
    }

    /// <summary>
    /// True only when all three values are non-null and non-empty, so a default-constructed
    /// instance is invalid.
    /// </summary>
    public bool isValid()
    {
      return !String.IsNullOrEmpty(loginUrl) && !String.IsNullOrEmpty(apiDomain) && !String.IsNullOrEmpty(domain);
    }
  }
}
