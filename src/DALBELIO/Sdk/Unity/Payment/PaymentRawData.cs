/*
 * Payment details nested in a response, filled by JsonUtility by public field name.
 */
using System;

namespace DALBELIO.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentRawData
    {
        public string paymentId;
        public int paymentStatus;
        public long orderTime;
        public string transactionUrl;

        public PaymentRawData()
        {
        }
    }
}
