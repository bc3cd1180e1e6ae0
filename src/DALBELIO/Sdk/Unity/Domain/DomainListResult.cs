/*
 * Serializable shapes for a domain-list reply: a code, a message and arrays of config URLs, API
 * domains and login URLs.
 */
using System;

namespace DALBELIO.Sdk.Unity.Domain
{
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
