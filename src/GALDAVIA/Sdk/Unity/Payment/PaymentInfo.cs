/*
 * Holds a created payment's ID, order time and transaction URL, as PurchaseResult fills them from
 * a successful response; they can be set only through the constructor.
 */
using System;

namespace GALDAVIA.Sdk.Unity.Payment
{
    public class PaymentInfo
    {
        public string PaymentId { get; private set; }
        public Int64 OrderTime { get; private set; }
        public string TransactionUrl { get; private set; }

        public PaymentInfo(string paymentId, Int64 orderTime, string transactionUrl)
        {
            this.PaymentId = paymentId;
            this.OrderTime = orderTime;
            this.TransactionUrl = transactionUrl;
        }
    }
}
