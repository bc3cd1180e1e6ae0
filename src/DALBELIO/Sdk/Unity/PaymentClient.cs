/*
 * Runs one purchase at a time. Purchase first makes sure the saved domains are current, then asks
 * the bridge to pay with the auth token. The bridge's reply is moved onto the main thread and
 * turned into a PurchaseResult. On success, a checkout event is recorded, the payment page is
 * opened, and the result is handed over only when the app resumes. On failure, the result is
 * handed over at once. The data, result and callback of the latest purchase are stored in fields,
 * so a new Purchase replaces whatever an earlier one left pending.
 */
using DALBELIO.Sdk.Unity.Payment;
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity {
    public class PaymentClient {

        //
        // Service
        //
        private DataAnalyst.DataAnalystManager m_dataAnalystManager;
        private Domain.DomainService m_domainService;
        private Bridge m_bridge;
        private AuthClient m_authClient;
        private ResumeQueue m_resumeQueue;
        private MainThreadDispatcher m_mainThreadDispatcher;

        //
        // Data
        //
        private PaymentData m_paymentData;
        /// <summary>
        /// Shared between the bridge reply and the later resume callback, which reads it when it
        /// finally reports.
        /// </summary>
        private PurchaseResult m_result;
        private Action<PurchaseResult> m_paymentResultCallback;


        public PaymentClient(DataAnalyst.DataAnalystManager dataAnalystManager, Domain.DomainService domainService, Bridge bridge, AuthClient authClient, ResumeQueue resumeQueue, MainThreadDispatcher mainThreadDispatcher) {
            m_dataAnalystManager = dataAnalystManager;
            m_domainService = domainService;
            m_bridge = bridge;
            m_authClient = authClient;
            m_resumeQueue = resumeQueue;
            m_mainThreadDispatcher = mainThreadDispatcher;
        }

        /// <summary>
        /// The token is read inside the domain-check callback, so it is the token current at the
        /// time of payment, not at the time of this call.
        /// </summary>
        public void Purchase(PaymentData data, Action<PurchaseResult> paymentResultCallback) {
            m_paymentData = data;
            m_paymentResultCallback = paymentResultCallback;
            CheckCurrentEnvironmentDomain(() => {
                 m_bridge.Pay(data, m_authClient.Info.Token, OnFinishPaymentCallback);
            });           
        }

        /// <summary>
        /// The bridge may reply off the main thread, so the reply is queued on the dispatcher
        /// before any Unity or analytics call runs.
        /// </summary>
        private void OnFinishPaymentCallback(RawResponse rawResponse)
        {
            m_mainThreadDispatcher.Add(()=> OnFinishPaymentCallbackImpl(rawResponse));
        }

        private void OnFinishPaymentCallbackImpl(RawResponse rawResponse)
        {
            m_result = new PurchaseResult(m_paymentData, rawResponse);
            if (m_result.Exception == null)
            {
                // A checkout is recorded only when the response parsed without an exception. The
                // values come from the result's Data, not from the stored request.
                m_dataAnalystManager.InitiatedCheckout(
                    m_result.Data.Item.ItemId,
                    m_result.Data.Item.ItemName,
                    m_result.Data.Item.UnitPrice,
                    m_result.Data.Currency,
                    m_result.Data.Item.Quantity
                );


                string url = m_result.Info.TransactionUrl;
                string paymentId = m_result.Info.PaymentId;
                m_bridge.OpenPaymentURL(url, paymentId, () =>
                {
                    //
                    // Invoke when pay finish.
                    //
                    m_resumeQueue.Add(OnFinishOpenUrlCallback);
                });
            }
            else
            {
                // Failures skip the payment page and report immediately with the result whose
                // Exception is set.
                OnFinishOpenUrlCallback();
            }
        }

        private void OnFinishOpenUrlCallback()
        {
            if (m_paymentResultCallback != null)
            {
                Action<PurchaseResult> paymentResultCallback = m_paymentResultCallback;
                // Cleared before the call so a result is delivered at most once per purchase, and
                // a purchase started from the callback keeps its own.
                m_paymentResultCallback = null;
                paymentResultCallback(m_result);
            }
        }

        private void CheckCurrentEnvironmentDomain(Action callback)
        {
            // When the domain service says the saved domains changed, the bridge and the analytics
            // endpoint are updated before the callback continues, so the payment uses the new
            // domains.
            m_domainService.CheckSavedDomainAvailable((needUpdate) =>
            {
                if(needUpdate)
                {
                    m_bridge.UpdateEnvironmentDomain(m_domainService.CurrentLoginUrl, m_domainService.CurrentH365ApiDomain, m_domainService.CurrentF2EDomain);
                    m_dataAnalystManager.SetEventRecordDomainURL(m_domainService.CurrentH365ApiDomain);
                }
                callback();
            });
        }
    }
}
