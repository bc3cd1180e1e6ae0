/*
 * Shapes a payment result: an envelope of code and message wrapping a PaymentRawData body with
 * payment id, status, order time and transaction URL.
 */
using System;

namespace GALDAVIA.Sdk.Unity.Payment
{
    [Serializable]
    public class PaymentRawData
    {
        public string paymentId;
        public int paymentStatus;
        public long orderTime;
        public string transactionUrl;
    }
    
    [Serializable]
    public class PaymentRawInfo
    {
        public int code;
        public PaymentRawData data;
        public string message;
    }
}
