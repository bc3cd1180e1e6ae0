/*
 * Turns the raw response from the payment request into either a PaymentInfo or an Exception, and
 * keeps the original order data and response. An exception from the request takes precedence.
 * Otherwise the body is parsed as JSON: code 1 means success, and any other code becomes an
 * Exception carrying the server's message. After construction exactly one of Info and Exception is
 * set.
 */
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.Payment
{
    public class PurchaseResult
    {
        public PaymentData Data { get; private set; }
        public PaymentInfo Info { get; private set; }
        public Exception Exception { get; private set; }
        public RawResponse Response { get; private set; } 

        public PurchaseResult(PaymentData data, RawResponse response)
        {            
            this.Data = data;
            this.Response = response;
            parseResponse(this.Response);
        }

        private void parseResponse(RawResponse response)
        {
            var exception = response.Exception;
            if(exception != null)
            {
                this.Exception = exception;
            }
            else
            {
                // Reads Response.Data, which is the same object passed in as response.
                var info = JsonUtility.FromJson<PaymentRawInfo>(Response.Data);
                if(info.code == 1)
                {
                    var rawData = info.data;
                    this.Info = new PaymentInfo(rawData.paymentId, rawData.orderTime, rawData.transactionUrl);
                }
                else
                {
                    this.Exception = new Exception(info.message);
                }
            }
        }

    }

}
