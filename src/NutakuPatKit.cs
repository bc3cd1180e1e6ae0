/*
 * Runs cash purchases through an external payment web view and then claims the paid transactions
 * from the game server. LetsGo lets the base class create the purchase, saves the returned
 * transaction id and item type in PlayerPrefs, posts a payment through RestApiHelper and opens the
 * payment view. When the view reports success, DoClaimTransaction lists the uncollected
 * transactions and starts CollectTransaction for each one. The callbacks, item and transaction id
 * from the latest LetsGo are held in fields, so a new purchase replaces them. The saved keys let
 * Restore collect a transaction left pending, and failure branches and the end of a collect clear
 * the NavBar blocker that LetsGo raises.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using UniRx;
using System;
using System.Linq;
using System.Text;
using Nutaku.Unity;

public class NutakuPatKit : PayKit 
{
    private static NutakuPatKit _instance;
    /// <summary>
    /// Hides PayKit.Instance, so only code that names NutakuPatKit reaches this getter. On first
    /// use it creates a root GameObject named "Main Camera", adds this component to it and keeps it
    /// across scene loads.
    /// </summary>
    public new static NutakuPatKit Instance
    {
        get
        {
            if (_instance == null)
            {
                var MyCamera = new GameObject("Main Camera");
                MyCamera.transform.parent = null;
                _instance = MyCamera.AddComponent<NutakuPatKit>();                
                DontDestroyOnLoad(MyCamera);
            }
            return _instance;
        }
        // Replaces the cached instance without creating or destroying any GameObject.
        set { _instance = value; }
    }

    /// <summary>
    /// Callbacks of the purchase that LetsGo last started; a later LetsGo overwrites them, and
    /// CollectTransaction clears successCB after calling it.
    /// </summary>
    private Action failCB;
    private Action<JSONNode> successCB;
    /// <summary>
    /// Item of the latest LetsGo; getSdkMessage acts only while it is set, and
    /// OnTransactionSucceeded picks rewards by its type.
    /// </summary>
    private Payable paidedItem;
    /// <summary>
    /// Transaction id created for the current cash purchase; CollectTransaction calls successCB
    /// only when collecting this id, then resets it to null.
    /// </summary>
    private string currentTransactionId;

    /// <summary>
    /// Raises the NavBar input blocker, and DisableBlock clears it; both do nothing when no NavBar
    /// instance exists.
    /// </summary>
    public void EnableBlock()
    {
        if(NavBar.Instance != null)
        {
            NavBar.Instance.EnableBlocker();
        }
    }

    public void DisableBlock()
    {
        if(NavBar.Instance != null)
        {
            NavBar.Instance.DisableBlocker();
        }
    }

    /// <summary>
    /// Posts the transaction id to the collect endpoint, retrying on a "retry" reply, and on a
    /// final reply runs cleanup, restoreFinish and successCB in that order before showing rewards.
    /// It yields until each request answers, so it can run as a coroutine or, as in
    /// OnTransactionSucceeded, as an observable.
    /// </summary>
    public override IEnumerator CollectTransaction(string transactionId, Action restoreFinish = null, bool showSuccessAlert = true)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        Hashtable paras = new Hashtable();
        paras.Add("transaction_id", transactionId);
        paras.Add("purchase_type", "paycenter");

        bool wait = true;
        bool needRetry = true;
        // A maxRetry of 3 allows up to three requests. A "retry" reply waits 2 seconds and then sends
        // the request again.
        int maxRetry = 3;
        WaitForSeconds delayRetry = new WaitForSeconds(2);

        JSONNode node = null;
        while (needRetry && maxRetry > 0)
        {
            --maxRetry;

            wait = true;
            var req = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
            req.dontShowDataOutOfSync = true;

            // needRetry comes only from the reply; any reply without retry "1" is final and
            // handled below.
            APIRequester.Instance.SendAPIRequestWithResponse(req, (response) => {
                needRetry = response["retry"] != null && response["retry"].Value.Equals("1");
                wait = false;
                if (!needRetry)
                {
                    node = needRetry ? null : response;
                    // Collecting the saved pending transaction ends it, so its keys are deleted.
                    if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();
                    if (restoreFinish != null)
                    {
                        restoreFinish();
                    }
                    //process success
                    if (currentTransactionId == transactionId && successCB != null) {
                        successCB(response);
                        successCB = null;
                        currentTransactionId = null;
                    }

                    if (showSuccessAlert)
                    {
                        Debug.LogFormat("Reward reponse: {0}", response.ToString());
                        // An array of rewards gives one popup entry per element, a single object
                        // gives a one-entry list, and no rewards key falls back to the generic
                        // purchase success alert.
                        if (response["rewards"] != null)
                        {
                            if (response["rewards"].AsArray != null)
                            {
                                Utility.ShowRewardListPopup(response["rewards"].AsArray.Childs.Select(x => new RewardData(x)).ToArray());
                            }
                            else
                            {
                                Utility.ShowRewardListPopup(new RewardData[] { new RewardData(response["rewards"]) });
                            }

                        } else
                        {
                            Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
                        }

                    }
                }
            }, (www, apiError) => {
                // A request error ends the loop after this attempt; needRetry keeps its earlier
                // value, which on the first attempt is still true, so the 2-second delay runs
                // before the loop ends.
                node = null;
                wait = false;
                maxRetry = 0;
            }, (modifyResponse) => { wait = false; }, timeout: 10, forceSSL: true);

            // Polls once per frame until a callback clears wait; the third callback changes only
            // wait, so needRetry keeps its value and the loop sends again if it is still true and
            // attempts remain.
            while (wait)
            {
                yield return null;
            }

            if (needRetry)
            {
                yield return delayRetry;
            }
        }

        Utility.hideHalfLoadingIndicator();

        // The blocker is cleared at the end of the frame after the indicator hides, whether the
        // collect succeeded, failed or ran out of attempts.
        yield return new WaitForEndOfFrame();
        DisableBlock();
    }

    /// <summary>
    /// Hides the indicator and clears the blocker after sec seconds.
    /// </summary>
    private IEnumerator DelayHideLoadingIndicator(float sec) {
        yield return new WaitForSeconds(sec);
        Utility.hideHalfLoadingIndicator();
        DisableBlock();
    } 

    /// <summary>
    /// Asks the server for every uncollected transaction and collects each one in its own
    /// coroutine, refreshing player info as each finishes. The blocker and indicator are cleared as
    /// soon as the list arrives; each CollectTransaction shows the indicator again while it runs.
    /// </summary>
    void DoClaimTransaction(JSONNode trascationResponse)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        APIRequest req = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
        APIRequester.Instance.SendAPIRequestWithResponse(req, (responce) =>
        {
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            if (responce["transactionIdList"] != null  && responce["transactionIdList"].Count > 0)
            {
                for (int i = 0; i < responce["transactionIdList"].Count; i++) {
                    // These collects run at the same time, and each may show its own reward popup.
                    StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value, () => MainGameController.RunningGame.playerInfo.OnUpdateInfo(), true));
                }
                // failCB runs unless this purchase's transaction is among them; its success is
                // reported only through successCB from CollectTransaction.
                if (failCB != null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId)) failCB();
            }
            else
            {
                // An empty or missing list means nothing is left to collect for this purchase, so
                // it counts as failed and player info is reloaded.
                if (failCB != null) failCB();
                MainGameController.RunningGame.playerInfo.OnUpdateInfo();
            }
        }, (www, error) =>
        {
            // A failed list request also ends the purchase as failed.
            if (failCB != null) failCB();
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            MainGameController.RunningGame.playerInfo.OnUpdateInfo();
        });
    }

    /// <summary>
    /// Stores this purchase's callbacks and item, raises the blocker, then runs the base create
    /// request. For cash items the success handler starts the external payment and leaves successCB
    /// to CollectTransaction, so the purchase finishes only after the payment view and the claim.
    /// </summary>
    protected override IEnumerator LetsGo<T>(T item, Action<JSONNode> success, Action fail = null)
    {
        failCB = fail;
        successCB = success;
        paidedItem = item;
        currentTransactionId = null;
        EnableBlock();
        Utility.showLoadingIndicator(false, 0.5f);
        Debug.Log(PayCenterHelper.GetPaymentPurchasePayCode());
        // base.LetsGo resets co when the create request settles, so co no longer marks the
        // purchase while the payment view is open.
        yield return StartCoroutine(base.LetsGo(item, (createResponse) =>
        {
            if (item.isPayCash)
            {
                string transactionId = createResponse["transaction_id"].Value;

                // Saved and persisted before the payment starts, so Restore can still find and
                // collect the transaction in a later session.
                currentTransactionId = transactionId;

                PlayerPrefs.SetString("transaction_id", transactionId);
                // The codes 1, 2, 5 and 6 match the cases in PayKit.SetRestoreItem; an item of
                // none of the three checked types, such as PayGems, keeps 1.
                int productType = 1;
                  
                if (item is PayPack)
                {
                    productType = 2;
                }
                else if (item is PaySubscribe)
                {
                    productType = 5;
                }
                else if (item is PayPeriodPack)
                {
                    productType = 6;
                }
                PlayerPrefs.SetInt("product_type", productType);
                PlayerPrefs.SetInt("product_setting_id", item.id);
                PlayerPrefs.Save();

                string iconUrl = item.iconPath;
                // An empty path or the literal text "null" leaves iconUrl as the raw path;
                // otherwise a leading "/" is dropped before joining, so dlUrl "D/" with
                // "/img/a.png" gives "D/img/a.png".
                if (!string.IsNullOrEmpty(item.iconPath) && item.iconPath != "null") {
                    if (item.iconPath.StartsWith("/"))
                    {
                        iconUrl = AssetsDownloader.dlUrl + item.iconPath.Remove(0, 1);
                    }
                    else
                    {
                        iconUrl = AssetsDownloader.dlUrl + item.iconPath;
                    }
                }

                // Falls back to APIPath.API_MAIN_DOMAIN when no payment domain is configured;
                // "api/" is appended directly, so the domain must supply any trailing slash.
                var domain = string.IsNullOrEmpty(ServerSettingManager.Instance.paymentDomain) ? APIPath.API_MAIN_DOMAIN : ServerSettingManager.Instance.paymentDomain;
                var callBackUrl = domain + "api/" + APIPath.NutakuPurchase;


                try
                {
                    Nutaku.Unity.Payment payment = new Nutaku.Unity.Payment();
                    payment.callbackUrl = callBackUrl;
                    payment.finishPageUrl = string.Empty;

                    PaymentItem paymentItem = new PaymentItem();
                    paymentItem.itemId = transactionId;
                    paymentItem.itemName = item.name;
                    paymentItem.unitPrice = (int)item.usd;
                    paymentItem.quantity = 1;
                    paymentItem.imageUrl = iconUrl;
                    paymentItem.description = item.desc;
                    payment.paymentItems.Add(paymentItem);


                    RestApiHelper.PostPayment(payment, this, (rawResult) =>
                    {
                        try
                        {
                            // Only 2xx statuses go on to open the payment view; any other status
                            // is logged and the purchase fails.
                            if (rawResult.statusCode > 199 && rawResult.statusCode < 300)
                            {
                                //Payment Server Response was successfully transmitted to the Partner Server.
                                //Handle the Response conformed to JSON Structure from the Partner Server
                                Nutaku.Unity.Payment returnedPayment = RestApi.HandleRequestCallback<Nutaku.Unity.Payment>(rawResult).GetFirstEntry();
                                Debug.Log("Payment ID: " + returnedPayment.paymentId);
                                Debug.Log("Status: " + returnedPayment.status);
                                Debug.Log("Ordered Date and time: " + returnedPayment.orderedTime);


                                // The view's result decides the outcome: Succeeded starts the
                                // claim, while Failed and Cancelled fail the purchase, reload
                                // player info and clear the blocker and indicator.
                                SdkPlugin.OpenPaymentView(returnedPayment, (paymentresult) =>
                                {
                                    Debug.Log("Event: " + paymentresult.kind);
                                    Debug.Log("Result: " + paymentresult.value);
                                    Debug.Log("Message: " + paymentresult.message);

                                    switch (paymentresult.kind)
                                    {
                                        case WebViewEventKind.Succeeded:
                                            Debug.Log("Do claim transaction");
                                            DoClaimTransaction(createResponse);
                                            break;
                                        case WebViewEventKind.Failed:
                                            Debug.Log("Error during purchase");
                                            if (failCB != null) failCB();
                                            DisableBlock();
                                            MainGameController.RunningGame.playerInfo.OnUpdateInfo();

                                            Utility.hideHalfLoadingIndicator();

                                            break;
                                        case WebViewEventKind.Cancelled:
                                            Debug.Log("User cancelled the purhcase");
                                            if (failCB != null) failCB();
                                            DisableBlock();
                                            MainGameController.RunningGame.playerInfo.OnUpdateInfo();

                                            Utility.hideHalfLoadingIndicator();
                                            break;

                                    }
                                });

                            }
                            else
                            {
                                Debug.LogError("Http Status Code: " + rawResult.statusCode);
                                Debug.LogError("Http Status Message: " + Encoding.UTF8.GetString(rawResult.body));
                                if (failCB != null) failCB();
                                DisableBlock();
                                MainGameController.RunningGame.playerInfo.OnUpdateInfo();

                                Utility.hideHalfLoadingIndicator();

                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception while reading the response or opening the view ends the
                            // purchase as failed.
                            if (failCB != null) failCB();
                            DisableBlock();
                            MainGameController.RunningGame.playerInfo.OnUpdateInfo();

                            Utility.hideHalfLoadingIndicator();

                        }
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions while building or posting the payment take the same failure path.
                    if (failCB != null) failCB();
                    DisableBlock();
                    MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                    Utility.hideHalfLoadingIndicator();
                }

                // Shown again after PostPayment is called; the failure branches and
                // DoClaimTransaction hide it.
                Utility.showLoadingIndicator(false, 0.5f);


                //successCB is called after claim transaction success!
            }
            else
            {
                // Non-cash items finish here, since the create response is the result.
                if (success != null)
                {
                    success(createResponse);
                }

                if(showPopup)
                {
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
                }

                Utility.hideHalfLoadingIndicator();
            }
        }, () => {
            // The base create request failed or ran out of attempts, so no transaction id was
            // saved.
            if (fail != null)
            {
                fail();
            }

            DisableBlock();
            Utility.hideHalfLoadingIndicator();
        }));

        // Cash items keep the blocker up for the payment view; their own branches clear it later.
        if (!item.isPayCash)
        {
            DisableBlock();
        }
    }

    /// <summary>
    /// base.Restore turns the saved product_type and product_setting_id into restoreItem; when an
    /// item exists the saved transaction is collected, otherwise the saved keys are dropped and
    /// restoreCallBack runs.
    /// </summary>
    public override void Restore(Action restoreCallBack, Action restoreFinish)
    {
        base.Restore(restoreCallBack, restoreFinish);

        Action failedCallBack = () => {
            RemovePlayPreTransactionKey();
            restoreCallBack();
        };

        if (restoreItem != null)
        {
            // The keys are deleted once this collect succeeds, so a failed one can be restored later.
            StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish, true));
        }
        else
        {
            failedCallBack();
        }
    }

    /// <summary>
    /// Deletes the three pending-purchase keys together and saves, so PayKit.Restore no longer
    /// finds a pending purchase.
    /// </summary>
    private void RemovePlayPreTransactionKey() {
        PlayerPrefs.DeleteKey("transaction_id");
        PlayerPrefs.DeleteKey("product_type");
        PlayerPrefs.DeleteKey("product_setting_id");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Fails the purchase, drops its saved keys and clears the blocker.
    /// </summary>
    private void OnTransactionFailed(JSONNode jsonResult)
    {
        if (failCB != null) {
            failCB();
        }
        RemovePlayPreTransactionKey();
        DisableBlock();
    }

    /// <summary>
    /// Builds the reward list from server settings by item type, reports the finished purchase to
    /// UserActivityStream, then collects the transaction named by COID.
    /// </summary>
    private void OnTransactionSucceeded(JSONNode jsonResult)
    {
        var transactionId = (string)jsonResult["COID"];

        Debug.Log("Payment success");

        var rewards = new List<RewardData>();
        if (paidedItem is PayGems)
        {
            var rd = new RewardData();
            rd.RewardType = RewardType.Gem;
            // A missing setting still reports one gem reward with RewardData's default Value.
            if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id)) {
                rd.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
            }
            rewards.Add(rd);
        }
        else if(paidedItem is PayPack)
        {
            // For the other types a missing setting leaves the reward list empty.
            if (ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey(paidedItem.id)) {
                rewards = ServerSettingManager.Instance.dict_MallPackageSetting[paidedItem.id].rewards;
            }
        }
        else if(paidedItem is PayPeriodPack)
        {
            if (ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey(paidedItem.id)) {
                rewards = ServerSettingManager.Instance.dict_MallPeriodPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PaySubscribe)
        {
            if (ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(paidedItem.id)) {
                rewards = ServerSettingManager.Instance.dict_MallSubscribeSetting[paidedItem.id].bonusReward;
            }
        }

        UserActivityStream.Instance.PurchaseFinish(
            MainGameController.RunningGame.playerInfo.progressionLevel,
            paidedItem.name,
            paidedItem.productId,
            paidedItem.price,
            "completed",
            rewards);

        // ToObservable runs the collect coroutine, and successCB runs after it completes.
        // CollectTransaction already calls and nulls successCB when COID equals
        // currentTransactionId, so this null check keeps it from running twice.
        CollectTransaction(transactionId, RemovePlayPreTransactionKey).ToObservable().DoOnCompleted(() =>
        {
            try
            {
                if (successCB != null) {
                    successCB(jsonResult);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }).Subscribe();

        // The blocker is cleared at once, without waiting for the collect to finish; the keys once
        // it succeeds.
        DisableBlock();

        Utility.hideHalfLoadingIndicator();
    }

    /// <summary>
    /// RCODE "0000" means success and any other or missing code means failure; both are ignored
    /// while paidedItem is null.
    /// </summary>
    private void getSdkMessage(string str)
    {
        JSONNode node = JSON.Parse(str);
        string rcode = node["RCODE"].Value;
        if (!string.IsNullOrEmpty(rcode) && rcode.Equals("0000"))
        {
            if (paidedItem != null)
                OnTransactionSucceeded(node);
        }
        else
        {
            if (paidedItem != null)
                OnTransactionFailed(node);
        }
    }

    /// <summary>
    /// Logs a payment view event; on Succeeded it asks RestApiHelper.GetPayment for the payment
    /// using the event's first value and its value, and any exception here is caught and dropped.
    /// </summary>
    void MyPaymentDelegate(WebViewEvent result)
    {
        try
        {
            Debug.Log("Event: " + result.kind);
            Debug.Log("Result: " + result.value);
            Debug.Log("Message: " + result.message);

            switch (result.kind)
            {
                case WebViewEventKind.Succeeded:
                    //Send /Payment request to the Partner Server to get the Payment Result from the Partner Server. 

                    RestApiHelper.GetPayment(result.values[0], result.value, this, (rawResult) =>
                    {
                        if (rawResult.statusCode > 199)
                        {
                            //response from payment server
                        }
                        else
                        {
                            //response from GetPayment from partner server failed. 
                        }

                    });

                    break;
                case WebViewEventKind.Failed:
                    Debug.Log("Error during purchase");
                    break;
                case WebViewEventKind.Cancelled:
                    Debug.Log("User cancelled the purhcase");
                    break;
            }
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Runs the same cleanup the failure branches end with: clears the blocker, reloads player info
    /// and hides the indicator.
    /// </summary>
    public void JsCallback()
    {
        DisableBlock();
        MainGameController.RunningGame.playerInfo.OnUpdateInfo();
        Utility.hideHalfLoadingIndicator();
    }

    private class GetUserCoinDto
    {
        public string result;
        public string resason;
        public string account;
        public int coins;
    }
}
