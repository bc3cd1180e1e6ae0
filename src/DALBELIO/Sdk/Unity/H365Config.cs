/*
 * Holds a merchant id and a service id, set once by the constructor and read back through the two
 * getters with no checks.
 */
using UnityEngine;

namespace DALBELIO.Sdk.Unity
{
    public class H365Config
    {
        private string merchantId;
        private string serviceId;

        public H365Config(string merchantId, string serviceId)
        {
            this.merchantId = merchantId;
            this.serviceId = serviceId;
        }

        public string getMerchantId() {
            return merchantId;
        }

        public string getServiceId() {
            return serviceId;
        }
    }
}
