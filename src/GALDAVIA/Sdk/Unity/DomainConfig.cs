using UnityEngine;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 網域設定
    /// </summary>
    public class DomainConfig
    {
        /// <summary>
        /// config url，可用來讀取更新網域資訊
        /// </summary>
        [SerializeField]
        private string[] configUrls;

        /// <summary>
        /// API domain
        /// </summary>
        [SerializeField]
        private string[] apiDomains;

        /// <summary>
        /// Login url
        /// </summary>
        [SerializeField]
        private string[] loginUrls;

        /// <summary>
        /// config url，可用來讀取更新網域資訊
        /// </summary>
        public string[] ConfigUrls
        {
            // Returns the stored array itself, not a copy, so changes made by a caller alter this
            // config.
            get { return configUrls; }
        }

        /// <summary>
        /// API domain
        /// </summary>
        public string[] ApiDomains
        {
            // Same as ConfigUrls: the stored array is returned, not a copy.
            get  { return apiDomains; }
        }

        /// <summary>
        /// Login url
        /// </summary>
        public string[] LoginUrls
        {
            // Same as ConfigUrls: the stored array is returned, not a copy.
            get { return loginUrls; }
        }
    }
}
