/*
 * Unity-serialized lists of config URLs, API domains and login URLs, exposed through read-only
 * properties.
 */
using System;
using System.Net.Security;
using UnityEngine;
using UnityEngine.Networking;

namespace DALBELIO.Sdk.Unity
{
    [Serializable()]
    public class DomainConfig
    {
        [SerializeField]
        string[] configUrls;
        [SerializeField]
        string[] apiDomains;
        [SerializeField]
        string[] loginUrls;

        public string[] ConfigUrls
        {
            get
            {
                // The properties return the stored arrays themselves, so a caller that writes to
                // an element changes this object's data.
                return configUrls;
            }
        }

        public string[] ApiDomains
        {
            get
            {
                return apiDomains;
            }
        }
        public string[] LoginUrls
        {
            get
            {
                return loginUrls;
            }
        }
    }
}
