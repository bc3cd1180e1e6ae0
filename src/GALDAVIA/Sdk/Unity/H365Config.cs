using UnityEngine;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// H365設定檔
    /// </summary>
    public class H365Config
    {
        /// <summary>
        /// 商戶 Id
        /// </summary>
        private string merchantId;

        /// <summary>
        /// 服務 Id
        /// </summary>
        private string serviceId;

        /// <summary>
        /// 建構 DALBELIO 設定
        /// </summary>
        /// <param name="merchantId">商戶 Id</param>
        /// <param name="serviceId">服務 Id</param>
        public H365Config(string merchantId,string serviceId)
        {
            // The values are stored exactly as given, with no check for null or empty.
            this.merchantId = merchantId;
            this.serviceId = serviceId;
        }

        /// <summary>
        /// 取得商戶Id
        /// </summary>
        public string getMerchantId()
        {
            // Returns the merchant Id unchanged from the constructor.
            return merchantId;
        }

        /// <summary>
        /// 取得服務Id
        /// </summary>
        public string getServiceId()
        {
            return serviceId;
        }

    }
}
