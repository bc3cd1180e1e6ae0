/*
 * Top-level payment response read by PurchaseResult: code, data and message.
 */
using System;

namespace DALBELIO.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentRawInfo
    {
        public int code;
        public PaymentRawData data;
        public string message;
        public PaymentRawInfo()
        {
        }
    }
}
