/*
 * Sells in-game items for cash through an external payment SDK, layered on PayKit. LetsGo runs the
 * base purchase flow. For cash items it saves the server's transaction id and product type in
 * PlayerPrefs, builds a PaymentData order and hands it to PaymentClient.Purchase. On SDK success,
 * DoClaimTransaction fetches the server's uncollected transactions and starts CollectTransaction
 * for each; that coroutine posts to the server, retries on a "retry" answer, shows rewards and
 * clears the saved keys. Restore collects a transaction left in PlayerPrefs by an earlier run. The
 * fields failCB, successCB, paidedItem and currentTransactionId are set by each LetsGo call and
 * read by later callbacks, so a new purchase replaces those of one still pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DALBELIO.Sdk.Unity;
using DALBELIO.Sdk.Unity.Payment;
using SimpleJSON;
using UnityEngine;
using UniRx;

/// <summary>
/// A component (it uses AddComponent and StartCoroutine) that drives one purchase at a time while
/// NavBar's blocker keeps the player from starting another.
/// </summary>
public class H365Paykit : PayKit
{
    #region Members

    /// <summary>
    /// Created lazily by the Instance getter; the setter can replace or clear it.
    /// </summary>
    private static H365Paykit _instance = null;
    private Action failCB;
    private Action<JSONNode> successCB;
    private Payable paidedItem;
    private string currentTransactionId;
    /// <summary>
    /// Static and built when the type initializes, so every instance shares one loader and one
    /// settingProvider; the provider supplies icon paths and the channel string.
    /// </summary>
    private static Selvotro.StreamingLoaderAbstract streamLoader = new Selvotro.RENVIBEXStreamingLoader();
    private static Selvotro.RENVIBEXStreamingSettingProviderAbstract settingProvider = new Selvotro.RENVIBEXStreamingSettingProvider(streamLoader);

    /// <summary>
    /// Handlers that OnH365PurchaseBack dispatches to; each cash purchase in LetsGo reassigns both.
    /// </summary>
    private Action OnH365PurchaseSuccess;
    private Action<string> OnH365PurchaseFail;

    #endregion

    #region instance

    public static H365Paykit Instance
    {
        get
        {
            if (_instance == null)
            {
                // Without an existing instance, a new root GameObject named "PayKit" is created to
                // carry the component.
                GameObject akit = new GameObject("PayKit");
                akit.transform.parent = null;
                _instance = akit.AddComponent<H365Paykit>();
            }

            return _instance;
        }

        set
        {
            _instance = value;
        }
    }

    #endregion

    /// <summary>
    /// When NavBar has no instance, blocking and unblocking are silently skipped.
    /// </summary>
    public void EnableBlock()
    {
        if (NavBar.Instance != null)
            NavBar.Instance.EnableBlocker();
    }

    public void DisableBlock()
    {
        if (NavBar.Instance != null)
            NavBar.Instance.DisableBlocker();
    }

    /// <summary>
    /// Posts one transaction id to the server, shows the granted rewards, and finally hides the
    /// loader and unblocks input. restoreFinish runs only when the server gives a non-retry answer;
    /// showSuccessAlert only controls the popups.
    /// </summary>
    public override IEnumerator CollectTransaction(string transactionId, System.Action restoreFinish = null, bool showSuccessAlert = true)
    {
        Utility.showLoadingIndicator(false, 0.5f);

        Hashtable paras = new Hashtable();
        paras.Add("transaction_id", transactionId);
        // for divide logging
        paras.Add("purchase_type", "dalbelio");

        bool wait = true;
        // needRetry starts true so the loop body runs at least once.
        bool needRetry = true;
        // Up to 3 attempts: a server "retry" answer waits two seconds and sends the request again.
        int maxRetry = 3;

        WaitForSeconds delayRetry = new WaitForSeconds(2f);

        JSONNode node = null;

        // If every answer asks to retry, attempts run with maxRetry at 2, 1 and 0, then the loop
        // exits with needRetry still true; restoreFinish never runs and the saved keys stay.
        while (needRetry && maxRetry > 0)
        {
            --maxRetry;

            // Reset on every attempt because each callback clears it to release the wait loop
            // below.
            wait = true;

            APIRequest requestCollectTransaction = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
            requestCollectTransaction.dontShowDataOutOfSync = true;
            APIRequester.Instance.SendAPIRequestWithResponse(requestCollectTransaction,
                delegate (JSONNode response)
                {
                    // Only a "retry" field whose value is exactly "1" retries; a missing field or
                    // any other value ends the loop.
                    needRetry = response["retry"] != null && response["retry"].Value.Equals("1");
                    wait = false;
                    if (!needRetry)
                    {
                        node = needRetry ? null : response;
                        // Collecting the saved pending transaction ends it, so its keys are deleted.
                        if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();

                        if (restoreFinish != null)
                            restoreFinish();

                        if (showSuccessAlert)
                        {
                            Debug.LogFormat("Reward reponse: {0}", response.ToString());

                            if (response["rewards"] != null)
                            {
                                // The rewards field may be an array or a single object; both
                                // become a RewardData array for one popup.
                                if (response["rewards"].AsArray != null)
                                {
                                    Utility.ShowRewardListPopup(response["rewards"].AsArray.Childs.Select(x => new RewardData(x)).ToArray());
                                }
                                else
                                {
                                    Utility.ShowRewardListPopup(new RewardData[] { new RewardData(response["rewards"]) });
                                }
                            }
                            else
                            {
                                // Without a rewards field, a generic purchase-success alert is
                                // shown instead.
                                Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "");
                            }
                        }
                    }// if (!needRetry)
                },
                delegate (WWW www, APIError apiError)
                {
                    node = null;
                    wait = false;
                    // A request error ends the loop after this attempt; restoreFinish is not
                    // called, so a saved pending transaction keeps its keys.
                    maxRetry = 0;
                },
                delegate (JSONNode modifyResponse)
                {
                    // This callback only releases the wait, so needRetry keeps its previous value;
                    // on the first attempt that is true, and another request follows after the
                    // delay.
                    wait = false;
                });

            // Polls once per frame until one of the three callbacks has run.
            while (wait)
                yield return null;

            // The two-second pause also runs after a last retry answer, just before the loop
            // exits.
            if (needRetry)
                yield return delayRetry;
        }// while (needRetry && maxRetry > 0)

        Utility.hideHalfLoadingIndicator();
        // Waits a frame after hiding the loader before DisableBlock releases the input blocker.
        yield return new WaitForEndOfFrame();

        DisableBlock();
    }

    /// <summary>
    /// Hides the loader and unblocks input after the given number of seconds.
    /// </summary>
    IEnumerator DelayHideLoadingIndicator(float sec)
    {
        yield return new WaitForSeconds(sec);
        Utility.hideHalfLoadingIndicator();
        DisableBlock();
    }

    /// <summary>
    /// Asks the server for all uncollected transactions, then hides the loader and unblocks input
    /// before any collection starts; CollectTransaction shows and hides its own loader.
    /// </summary>
    void DoClaimTransaction(JSONNode trascationResponse)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        APIRequest request = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
        APIRequester.Instance.SendAPIRequestWithResponse(request,
        delegate (JSONNode responce)
        {
            Utility.hideHalfLoadingIndicator();
            DisableBlock();

            if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0)
            {
                for (int i = 0; i < responce["transactionIdList"].Count; i++)
                {
                    // One coroutine starts per uncollected transaction and they run in parallel;
                    // successCB runs once, when the first of them is collected, with the whole
                    // list response.
                    StartCoroutine(
                        CollectTransaction(responce["transactionIdList"][i].Value, () =>
                        {
                            // Player info is refreshed after each collected transaction, not only
                            // the first.
                            MainGameController.RunningGame.playerInfo.OnUpdateInfo();

                            if (successCB != null)
                            {
                                successCB(responce);
                                // Cleared so the other parallel collections don't call it again.
                                successCB = null;
                            }
                        }
                        )
                    );
                }

                // failCB runs only when this purchase's transaction is not in the list.
                if (failCB != null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId))
                {
                    failCB();
                }
            }
            else {
                // A missing or empty list is treated as a failed purchase, and player info is
                // still refreshed.
                if (failCB != null)
                {
                    failCB();
                }

                MainGameController.RunningGame.playerInfo.OnUpdateInfo();
            }
        },
        delegate (WWW www, APIError error)
        {
            // On a request error the purchase counts as failed; the blocker is released and player
            // info refreshed as on the other paths.
            if (failCB != null)
                failCB();
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            MainGameController.RunningGame.playerInfo.OnUpdateInfo();
        }
        );
    }

    /// <summary>
    /// Stores this purchase's callbacks and item, blocks input, and waits for the base purchase
    /// flow. Cash items continue into the SDK payment; other items report success at once.
    /// </summary>
    protected override IEnumerator LetsGo<T>(T item, Action<JSONNode> success, Action fail = null)
    {
        failCB = fail;
        successCB = success;
        paidedItem = item;
        // Cleared so the check in DoClaimTransaction never matches an id left from an earlier
        // purchase.
        currentTransactionId = null;

        EnableBlock();
        Utility.showLoadingIndicator(false, 0.5f);

        yield return StartCoroutine(
            base.LetsGo<T>(item,
        (result) =>
        {
            if (item.isPayCash)
            {
                string transactionId = result["transaction_id"].Value;
                string paymentDomain = ServerSettingManager.Instance.paymentDomain;
                string apiPath = "api/iap_dalbelio/dalbelio_purchase";

                currentTransactionId = transactionId;
                // Saved and flushed before the SDK is called, so Restore can still collect the
                // transaction on a later launch if this session ends mid-payment.
                PlayerPrefs.SetString("transaction_id", transactionId);
                // Items that are not packs, subscriptions or period packs are stored as
                // ProductType.NONE.
                int productType = (int)ProductType.NONE;

                if (item is PayPack)
                {
                    productType = (int)ProductType.PackSale;
                }
                else if (item is PaySubscribe)
                {
                    productType = (int)ProductType.MonthCard;
                }
                else if (item is PayPeriodPack)
                {
                    productType = (int)ProductType.Package;
                }

                PlayerPrefs.SetInt("product_type", productType);
                PlayerPrefs.SetInt("product_setting_id", item.id);
                PlayerPrefs.Save();

                // 取得目前付款 domain
                string paymentCallbackDomain = string.IsNullOrEmpty(paymentDomain) ? APIPath.API_MAIN_DOMAIN : paymentDomain;

                // 將 domain 和 API 路徑組合好
                paymentCallbackDomain += apiPath;

                Debug.Log(paymentCallbackDomain);

                // item icon url
                string itemIconUrl = item.iconPath;

                // An empty icon path or the literal "null" leaves itemIconUrl as the raw iconPath.
                // Otherwise one leading slash is dropped before prefixing dlUrl, so "/icons/a.png"
                // becomes dlUrl + "icons/a.png".
                if (!string.IsNullOrEmpty(item.iconPath) && item.iconPath != "null")
                {
                    if (item.iconPath.StartsWith("/"))
                    {
                        itemIconUrl = AssetsDownloader.dlUrl + item.iconPath.Remove(0, 1);
                    }
                    else
                    {
                        itemIconUrl = AssetsDownloader.dlUrl + item.iconPath;
                    }
                }

                Debug.LogFormat("Item: {0}, {1}, {2}", item.name, item.price, item.id);

                // Gem and subscription items replace that icon with the provider's image path
                // looked up by the item id as a string.
                if (item.API.Equals("mall/purchase_gem"))
                {
                    if (settingProvider != null)
                    {
                        itemIconUrl = AssetsDownloader.dlUrl + settingProvider.GetGemImgPath(item.id.ToString());
                    }
                }
                else if (item.API.Equals("mall/subscribe"))
                {
                    if (settingProvider != null)
                    {
                        itemIconUrl = AssetsDownloader.dlUrl + settingProvider.GetMonthCardImgPath(item.id.ToString());
                    }
                }

                // One unit at item.price; the transaction id also serves as the SDK item id.
                var paymentItem = new PaymentItem(transactionId,
                    item.name,
                    item.price,
                    1,
                    itemIconUrl,
                    item.desc);

                var data = new PaymentData(callbackUrl: paymentCallbackDomain, 
                    orderId: transactionId,// transactionId
                    message: transactionId,
                    item: paymentItem,
                    currency: "USD");

                // Example: with a channel containing "51jtw", order id "abc" is sent as "51-abc";
                // ids already containing "ikc" are left unchanged. Only the SDK order id changes;
                // the callback message and saved key keep the raw id.
                if (settingProvider.GetChannel().Contains("51jtw") && !data.OrderId.Contains("ikc"))
                {
                    data.OrderId = "51-" + data.OrderId;
                }

                Debug.Log("send paydata id: " + data.OrderId);
                Debug.Log(item.price);
                Debug.Log("pay: " + data.Item.ItemName + ", price: " + data.Item.UnitPrice);
                Debug.Log("sent paydata call back url: " + data.CallbackUrl);

                var composite = new CompositeDisposable();
                // Captures the base flow's result, which is passed on to DoClaimTransaction when
                // the SDK reports success.
                OnH365PurchaseSuccess = () => {
                    DoClaimTransaction(result);
                };

                OnH365PurchaseFail = (rs) =>
                {
                    // Shows the SDK exception message as is; failCB is not called on this path.
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), rs, "");
                    Utility.hideHalfLoadingIndicator();
                    DisableBlock();
                };

                H365SDK.PaymentClient.Purchase(data, OnH365PurchaseBack);
            }
            else
            {
                // Non-cash purchases finish here: success gets the base result, and showPopup (a
                // PayKit member) decides whether to alert.
                if (success != null)
                    success(result);

                if (showPopup)
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "");

                Utility.hideHalfLoadingIndicator();
            }
        },
        () =>
        {
            // Failure of the base purchase flow itself, before any SDK payment starts.
            if (fail != null)
                fail();

            DisableBlock();
            Utility.hideHalfLoadingIndicator();
        }
            )
        );

        // Cash purchases keep the blocker up; the SDK callback paths release it later.
        if (!item.isPayCash)
            DisableBlock();
    }

    /// <summary>
    /// A result without an exception counts as success; either handler may be null if no cash
    /// purchase has set it.
    /// </summary>
    private void OnH365PurchaseBack(PurchaseResult _result)
    {
        var e = _result.Exception;
        if (e == null)
        {
            if (OnH365PurchaseSuccess != null)
            {
                OnH365PurchaseSuccess();
            }
        }
        else {
            if (OnH365PurchaseFail != null)
            {
                OnH365PurchaseFail(e.Message);
            }
        }
    }

    /// <summary>
    /// Emits the SDK's PaymentId or its exception. Begin365Payment returns this same subject each
    /// call, and under Rx rules an OnError leaves it terminated for every later subscriber.
    /// </summary>
    private Subject<string> paymentResult = new Subject<string>();

    private UniRx.IObservable<string> Begin365Payment(PaymentData data)
    {
        H365SDK.PaymentClient.Purchase(data, OnSDKPurchaseCallback);

        return paymentResult;
    }

    private void OnSDKPurchaseCallback(PurchaseResult result)
    {
        Exception e = result.Exception;

        if (e == null)
            paymentResult.OnNext(result.Info.PaymentId);
        else
            paymentResult.OnError(e);
    }

    /// <summary>
    /// Runs the base restore first, then collects the transaction id saved in PlayerPrefs. A null
    /// restoreItem means there is nothing to collect, so the keys are cleared and restoreCallBack
    /// runs at once.
    /// </summary>
    public override void Restore(Action restoreCallBack, Action restoreFinish)
    {
        base.Restore(restoreCallBack, restoreFinish);

        Action restore = () =>
        {
            RemovePlayPreTransactionKey();
            restoreCallBack();
        };

        if (restoreItem == null)
        {
            restore();
            return;
        }

        // Runs on MainThreadExecutor rather than this component, so the collection continues even
        // if this object goes away.
        // Keys are cleared when the collection succeeds, so a failed collection is retried on the
        // next launch.
        MainThreadExecutor.instance.StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish));
    }

    /// <summary>
    /// Removes the three keys LetsGo writes for a pending cash purchase and flushes the change.
    /// </summary>
    private void RemovePlayPreTransactionKey()
    {
        PlayerPrefs.DeleteKey("transaction_id");
        PlayerPrefs.DeleteKey("product_type");
        PlayerPrefs.DeleteKey("product_setting_id");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Failure path for an SDK message: notifies the purchase's fail callback, drops the saved
    /// pending transaction and unblocks input.
    /// </summary>
    void OnTransactionFailed(JSONNode jsonResult)
    {
        if (failCB != null)
            failCB();

        RemovePlayPreTransactionKey();

        DisableBlock();
    }

    /// <summary>
    /// Success path for an SDK message: builds the reward list for analytics from the server
    /// settings for the paid item's type, then collects the transaction named by COID. A gem id
    /// missing from the settings still records a gem reward with the default value; for the other
    /// types the list stays empty.
    /// </summary>
    void OnTransactionSucceeded(JSONNode jsonResult)
    {
        string COID = (string)jsonResult["COID"];

        Debug.Log("Payment success");

        List<RewardData> data = new List<RewardData>();
        if (paidedItem is PayGems)
        {
            RewardData reward = new RewardData();
            reward.RewardType = RewardType.Gem;
            if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id))
            {
                reward.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
            }
            data.Add(reward);
        }
        else if (paidedItem is PayPack)
        {
            if (ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey(paidedItem.id))
            {
                data = ServerSettingManager.Instance.dict_MallPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PayPeriodPack)
        {
            if (ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey(paidedItem.id))
            {
                data = ServerSettingManager.Instance.dict_MallPeriodPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PaySubscribe)
        {
            if (ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(paidedItem.id))
            {
                data = ServerSettingManager.Instance.dict_MallSubscribeSetting[paidedItem.id].bonusReward;
            }
        }

        UserActivityStream.Instance.PurchaseFinish(
            MainGameController.RunningGame.playerInfo.progressionLevel,
            paidedItem.name,
            paidedItem.productId,
            paidedItem.price,
            "completed",
            data);

        // ToObservable runs the coroutine through UniRx; successCB is called after it completes,
        // and any exception it throws is logged instead of escaping into the stream.
        CollectTransaction(COID, RemovePlayPreTransactionKey).ToObservable().DoOnCompleted(() =>
        {
            try
            {
                if (successCB != null)
                    successCB(jsonResult);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
        }).Subscribe();

        // These run immediately, before the collection above finishes; the keys are cleared when
        // it succeeds.
        DisableBlock();
        Utility.hideHalfLoadingIndicator();
    }

    /// <summary>
    /// Parses a JSON message from the SDK. Only an RCODE of exactly "0000" counts as success;
    /// either branch is ignored while no item has been paid for.
    /// </summary>
    void getSdkMessage(string str)
    {
        JSONNode json = SimpleJSON.JSON.Parse(str);
        string rcode = json["RCODE"].Value;

        if (!string.IsNullOrEmpty(rcode) && rcode.Equals("0000"))
        {
            if (paidedItem != null)
                OnTransactionSucceeded(json);
        }
        else
        {
            if (paidedItem != null)
                OnTransactionFailed(json);
        }
    }
}
