using System;

using UnityEngine;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 設定
    /// </summary>
    public class Config
    {
        /// <summary>
        /// 商戶 Id
        /// </summary>
        [SerializeField]
        private string merchantId;
        /// <summary>
        /// 服務 Id
        /// </summary>
        [SerializeField]
        private string serviceId;
        /// <summary>
        /// 執行環境
        /// </summary>
        [SerializeField]
        private string environment;

        /// <summary>
        /// 商戶 Id
        /// </summary>
        public string MerchantId
        {
            get
            {
                // The private fields carry [SerializeField] so JsonUtility can fill them from the
                // config asset. They have no setters, so they are read-only after loading.
                return merchantId;
            }
        }

        /// <summary>
        /// 服務 Id
        /// </summary>
        public string ServiceId
        {
            get
            {
                return serviceId;
            }
        }

        /// <summary>
        /// 執行環境
        /// </summary>
        public string Environment
        {
            get
            {
                return environment;
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison with "sandbox". Any other value, including null, counts
        /// as not sandbox.
        /// </summary>
        public bool IsSandbox()
        {
            return environment == "sandbox";
        }
    }
}
