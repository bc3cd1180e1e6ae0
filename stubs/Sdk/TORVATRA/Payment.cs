// Stand-in for the TORVATRA.Unity SDK's payment data: a payment order and its items, as the
// payment API and TORVATRAPaykit read and write them (LitJson field names).
using System.Collections.Generic;

namespace TORVATRA.Unity
{
    public class Payment
    {
        public string paymentId;
        public string callbackUrl;
        public string finishPageUrl;
        public string message;
        public List<PaymentItem> paymentItems = new List<PaymentItem>();
        public int status;
        public string orderedTime;
        public string transactionUrl;
    }

    public class PaymentItem
    {
        public string itemId;
        public string itemName;
        public int unitPrice;
        public int quantity;
        public string imageUrl;
        public string description;
    }
}
