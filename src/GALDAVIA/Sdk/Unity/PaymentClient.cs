/*
 * Starts a purchase through the bridge and reports the result once the app is resumed. Purchase
 * stores the data and callback, checks domains, then asks the bridge to pay with the current login
 * token. The bridge's response is moved onto the main thread and turned into a PurchaseResult. On
 * success the payment URL is opened and the final callback is queued on the ResumeQueue, which
 * runs it on the next unpause. Failures call back immediately.
 */
using System;

using GALDAVIA.Sdk.Unity.DataAnalyst;
using GALDAVIA.Sdk.Unity.Payment;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 支付相關 API
    /// </summary>
    public class PaymentClient
    {
        /// <summary>
        /// 資料分析管理員
        /// </summary>
        private DataAnalystManager m_dataAnalystManager;
        /// <summary>
        /// 網域服務
        /// </summary>
        private Domain.DomainService m_domainService;
        /// <summary>
        /// 橋接器
        /// </summary>
        private Bridge m_bridge;
        /// <summary>
        /// 授權相關 API
        /// </summary>
        private AuthClient m_authClient;
        /// <summary>
        /// 等候佇列
        /// </summary>
        private ResumeQueue m_resumeQueue;
        /// <summary>
        /// 主執行緒調度器
        /// </summary>
        private MainThreadDispatcher m_mainThreadDispatcher;
        /// <summary>
        /// 付款資訊
        /// </summary>
        private PaymentData m_paymentData;
        /// <summary>
        /// 付款結果
        /// </summary>
        private PurchaseResult m_result;
        /// <summary>
        /// 付款結果回呼
        /// </summary>
        private Action<PurchaseResult> m_paymentResultCallback;

        public PaymentClient(DataAnalystManager dataAnalystManager, Domain.DomainService domainService,Bridge bridge, AuthClient authClient,ResumeQueue resumeQueue, MainThreadDispatcher mainThreadDispatcher)
        {
            m_dataAnalystManager = dataAnalystManager;
            m_domainService = domainService;
            m_bridge = bridge;
            m_authClient = authClient;
            m_resumeQueue = resumeQueue;
            m_mainThreadDispatcher = mainThreadDispatcher;
        }

        /// <summary>
        /// 購買
        /// </summary>
        /// <param name="data">交易資料</param>
        /// <param name="paymentResultCallback">付款結果回呼</param>
        public void Purchase(PaymentData data, Action<PurchaseResult> paymentResultCallback)
        {
            // Only one purchase is tracked: a second Purchase before the first reports back
            // replaces the stored data and callback, so the first caller's callback is dropped.
            m_paymentData = data;
            m_paymentResultCallback = paymentResultCallback;
            CheckCurrentEnvironmentDomain(() =>
            {
                // The token is whatever AuthClient holds when the domain check finishes, even if
                // nobody has logged in.
                m_bridge.Pay(data, m_authClient.Info.Token, OnFinishPaymentCallback);
            });
        }

        private void OnFinishPaymentCallback(RawResponse rawResponse)
        {
            m_mainThreadDispatcher.Add(() =>
            {
                OnFinishPaymentCallbackImpl(rawResponse);
            });
        }

        private void OnFinishPaymentCallbackImpl(RawResponse rawResponse)
        {
            m_result = new PurchaseResult(m_paymentData, rawResponse);
            if (m_result.Exception == null)
            {
                // The checkout analytics event is recorded before the page opens, so it counts
                // started checkouts, not completed payments.
                m_dataAnalystManager.InitiatedCheckout(
                    m_result.Data.Item.ItemId, m_result.Data.Item.ItemName,
                    m_result.Data.Item.UnitPrice,
                    m_result.Data.Currency,
                    m_result.Data.Item.Quantity);
                var transactionUrl = m_result.Info.TransactionUrl;
                var paymentId = m_result.Info.PaymentId;
                m_bridge.OpenPaymentURL(transactionUrl, paymentId, () =>
                {
                    // The result is reported on the next unpause after the URL is opened, not when
                    // the open call finishes.
                    m_resumeQueue.Add(OnFinishOpenUrlCallback);
                });
            }
            else
            {
                OnFinishOpenUrlCallback();
            }
        }

        private void OnFinishOpenUrlCallback()
        {
            if (m_paymentResultCallback != null)
            {
                // The field is cleared before invoking, so a Purchase started inside the callback
                // keeps its own callback.
                var paymentResultCallback = m_paymentResultCallback;
                m_paymentResultCallback = null;
                paymentResultCallback.Invoke(m_result);
            }
        }

        private void CheckCurrentEnvironmentDomain(Action callback)
        {
            m_domainService.CheckSavedDomainAvailable(needUpdate =>
            {
                if (needUpdate)
                {
                    m_bridge.UpdateEnvironmentDomain(m_domainService.CurrentLoginUrl, m_domainService.CurrentH365ApiDomain, m_domainService.CurrentF2EDomain);
                    m_dataAnalystManager.SetEventRecordDomainURL(m_domainService.CurrentH365ApiDomain);
                }
                callback();
            });
        }
    }
}
