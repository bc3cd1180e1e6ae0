/*
 * Turns the raw response to a payment request into a result. PurchaseResult keeps the request data
 * and the response, then parses them during construction. It stores the response's exception if
 * one is present; otherwise it reads the JSON body into PaymentRawInfo. Code 1 fills Info, and any
 * other code sets Exception to the server's message. A constructed result has exactly one of Info
 * or Exception set.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.Payment
{
    public class PaymentInfo
    {
        public string PaymentId { get; private set; }
        public long OrderTime { get; private set; }
        public string TransactionUrl { get; private set; }

        public PaymentInfo(string paymentId, long orderTime, string transactionUrl)
        {
            this.PaymentId = paymentId;
            this.OrderTime = orderTime;
            this.TransactionUrl = transactionUrl;
        }
    }

    public class PurchaseResult
    {
        public PaymentData Data { get; private set; }
        public PaymentInfo Info { get; private set; }
        public Exception Exception { get; private set; }
        public RawResponse Response { get; private set; }

        public PurchaseResult(PaymentData data, RawResponse response)
        {
            Data = data;
            Response = response;
            parseResponse(Response);
        }

        /// <summary>
        /// An exception on the response wins, and in that case the body is never parsed.
        /// </summary>
        private void parseResponse(RawResponse response)
        {
            Exception exception = response.Exception;
            if (exception != null)
            {
                Exception = exception;
            }
            else
            {
                PaymentRawInfo paymentRawInfo = JsonUtility.FromJson<PaymentRawInfo>(Response.Data);

                // Only code 1 is success; any other value, such as 0 or 2, becomes an Exception
                // carrying the message field.
                if(paymentRawInfo.code == 1)
                {
                    PaymentRawData paymentRawData = paymentRawInfo.data;
                    this.Info = new PaymentInfo(paymentRawData.paymentId, paymentRawData.orderTime, paymentRawData.transactionUrl);
                }
                else
                {
                    this.Exception = new Exception(paymentRawInfo.message);
                }
            }
        }
    }
}
