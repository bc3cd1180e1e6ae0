/*
 * Unity-serialized SDK settings holding a merchant id, a service id and an environment name,
 * exposed through read-only properties.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace DALBELIO.Sdk.Unity
{
    [Serializable()]
    public class Config
    {
        [SerializeField]
        string merchantId;
        [SerializeField]
        string serviceId;
        [SerializeField]
        string environment;

        public string MerchantId {
            get {
                return merchantId;
            }
        }

        public string ServiceId
        {
            get
            {
                return serviceId;
            }
        }

        public string Environment {
            get
            {
                return environment;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on "sandbox"; any other value, including null or "Sandbox",
        /// counts as not sandbox.
        /// </summary>
        public bool IsSandbox() {
            return environment == "sandbox";
        }
    }
}
