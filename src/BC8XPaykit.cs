/*
 * Runs a purchase that is paid through an external web payment page and then collects the
 * resulting server transaction. For a cash item, LetsGo first shows a gateway picker. It then lets
 * the base PayKit flow create the transaction and saves its id and product info in PlayerPrefs.
 * Next it asks the server for a result URL, opens it, and waits for the app to regain focus.
 * DoClaimTransaction then fetches uncollected records and starts a CollectTransaction coroutine
 * for each; these post the id with retries and show rewards. The per-purchase fields failCB,
 * successCB, paidedItem and currentTransactionId are set in LetsGo and read by the later
 * callbacks, and Restore collects whatever transaction id is still saved.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using SimpleJSON;

public class BC8XPaykit : PayKit
{
    /// <summary>
    /// Backing field for the lazily created singleton; the public setter can replace it.
    /// </summary>
    static BC8XPaykit _instance;
    /// <summary>
    /// Fail callback of the purchase in progress, stored in LetsGo and called from the claim, SDK
    /// and request-error paths.
    /// </summary>
    private Action failCB = null;
    private Action<JSONNode> successCB = null;

    //transaction info 
    private Payable paidedItem;
    /// <summary>
    /// Id returned when the current cash purchase was created; null before creation and again once
    /// CollectTransaction has passed its response to successCB.
    /// </summary>
    string currentTransactionId = null;
    public static BC8XPaykit Instance
    {
        // The first access builds a root GameObject carrying this component and keeps it across
        // scene loads, so coroutines started on it keep running.
        get
        {
            if (_instance == null)
            {
                GameObject paykitObject = new GameObject("8XPayKit");
                paykitObject.transform.parent = null;
                _instance = paykitObject.AddComponent<BC8XPaykit>();
                GameObject.DontDestroyOnLoad(paykitObject);
            }
            return _instance;
        }
        set { _instance = value; }
    }

    /// <summary>
    /// Turns on the NavBar input blocker when a NavBar exists; DisableBlock is the matching
    /// release, called at the end of every purchase path.
    /// </summary>
    public void EnableBlock()
    {
        if (NavBar.Instance != null)
        {
            NavBar.Instance.EnableBlocker();
        }
    }


    public void DisableBlock()
    {
        if (NavBar.Instance != null)
        {
            NavBar.Instance.DisableBlocker();
        }
    }

    // 嘗試請求 Server 交易訂單
    public override IEnumerator CollectTransaction(string transactionId, Action restoreFinish = null, bool showSuccessAlert = true)
    { 
        // Shown for the whole collection loop and hidden after it ends.
        Utility.showLoadingIndicator(false, 0.5f);
        Hashtable paras = new Hashtable();
        paras.Add("transaction_id", transactionId);
        paras.Add("purchase_type", "8X");
        // Starts true so the loop sends at least one request.
        bool needRetry = true;
        // Up to 3 requests: a "retry" response waits 2 seconds and sends the request again.
        int maxRetry = 3;
        // Cleared by whichever response callback fires; the coroutine polls it each frame because
        // the request answers asynchronously.
        bool wait = true;
        WaitForSeconds delayRetry = new WaitForSeconds(2);
        JSONNode node = null;
        // Example: two "retry" answers and then a normal one send three requests. If the third
        // also says retry, the loop ends with maxRetry at 0 and nothing is collected.
        while (needRetry && maxRetry > 0){
            maxRetry--;
            wait = true;
            APIRequest request = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
            request.dontShowDataOutOfSync = true;
            APIRequester.Instance.SendAPIRequestWithResponse(request, (response) =>
            {
                // Only a "retry" field whose value is exactly "1" asks for another attempt; any
                // other answer is treated as final.
                needRetry = (response["retry"] != null && response["retry"].Value.Equals("1"));
                wait = false;
                if(needRetry == false){
                    node = needRetry ? null : response;
                    // Collecting the saved pending transaction ends it, so its keys are deleted.
                    if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();
                    if (restoreFinish != null)
                    {
                        restoreFinish();
                    }      
                    // The success callback fires once, for the purchase being tracked; clearing it
                    // and the id stops a later collection of the same id from firing it again.
                    if (currentTransactionId == transactionId && successCB != null)
                    {
                        successCB(response);
                        successCB = null;
                        currentTransactionId = null;
                    }
                    if (showSuccessAlert)
                    {
                        Debug.LogFormat("Reward reponse: {0}", response.ToString());
                        // The rewards field may be an array or a single object; both become a
                        // RewardData array for the popup.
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
                        }
                        else {
                            // With no rewards field, a generic purchase-success message is shown
                            // instead.
                            Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));                            
                        }
                    }
                }
            }, (error, apiError) =>
            {
                // An error sets maxRetry to 0 so no more requests are sent. needRetry keeps its
                // earlier value, so an error on the first request still waits the 2-second delay
                // before the loop exits.
                node = null;
                wait = false;
                maxRetry = 0;
            }, (modify) => {
                // This callback only releases the wait; needRetry is unchanged, so another request
                // is sent while attempts remain.
                wait = false;
            },10,false);  

            while (wait)
            {
                yield return null;
            }
            if(needRetry == true){
                yield return delayRetry;
            }
        }

        Utility.hideHalfLoadingIndicator();     
        // The blocker is released a frame after the indicator hides.
        yield return new WaitForEndOfFrame();
        DisableBlock();
    }
    
    /// <summary>
    /// Waits the given seconds, then hides the half indicator and releases the blocker.
    /// </summary>
    private IEnumerator DelayHideLoadingIndicator(float sec)
    {
        yield return new WaitForSeconds(sec);
        Utility.hideHalfLoadingIndicator();
        DisableBlock();
    }

    /// <summary>
    /// Runs when the app regains focus after the payment page. It asks the server which
    /// transactions are still uncollected and decides from that list whether the current purchase
    /// failed.
    /// </summary>
    private void DoClaimTransaction(JSONNode trascationResponse)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        APIRequest request = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
        APIRequester.Instance.SendAPIRequestWithResponse(request, (responce) =>
        {
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            // The fail callback runs unless the current purchase is among the uncollected ids; a
            // paid one reports success through CollectTransaction, which also shows the rewards.
            if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0)
            {
                for (int i = 0; i < responce["transactionIdList"].Count; i++)
                {
                    // Each uncollected id gets its own concurrent coroutine, which refreshes
                    // player info when that id is finished.
                    StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value, () =>
                    {
                        MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                    }));
                }
                if (failCB != null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId))
                {
                    failCB();
                }
            }
            else
            {
                // An empty or absent list means nothing was paid, so the purchase is reported as
                // failed.
                if (failCB != null)
                {
                    failCB();
                }
                MainGameController.RunningGame.playerInfo.OnUpdateInfo();
            }
        }, (www, error) =>
        {
            if (failCB != null)
            {
                failCB();
            }
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            MainGameController.RunningGame.playerInfo.OnUpdateInfo();
        },null,10,false);
    }

    /// <summary>
    /// Gates the purchase on a gateway choice for cash items, then runs the base purchase flow with
    /// callbacks that start the web payment.
    /// </summary>
    protected override IEnumerator LetsGo<T>(T item, Action<JSONNode> success, Action fail = null)
    {
        // 0 means still waiting, 1 means the picker was closed, and 2 means a gateway was chosen
        // or none is needed.
        int isPaymentGatewaySelect = 0;

        if (item.isPayCash)
        {
            var request = CommonMethod.ShowPopUpPage(Resources.Load("PaymentGatewaySelection") as GameObject,false);
            PaymentGatewaySelection gatewayRequest = request.GetComponent<PaymentGatewaySelection>();

            if(gatewayRequest != null){
                
                // Closing the picker sets 1, which the wait loop below treats as a cancel and
                // reports through fail.
                gatewayRequest.onCloseDelegate = () => {
                    isPaymentGatewaySelect = 1;
                };
                gatewayRequest.onClickPaymentGateway = (ShopItemCell c, PaymentGatewaySelection.paymentGateway gateway) =>{
                    PaymentGatewayHelper.SetPaymentGateway(gateway);
                    isPaymentGatewaySelect = 2;
                };
            }else{
                if(fail != null)
                    fail();
                co = null;
                yield break;
            }
            
        }else{
            isPaymentGatewaySelect = 2;
        }
        // Polls once per frame until the state leaves 0.
        while (true)
        {
            if(isPaymentGatewaySelect == 1)
            {
                Debug.Log("break the purchase Coroutine");
                if(fail != null)
                    fail();
                co = null;
                yield break;
            }
            if (isPaymentGatewaySelect == 2) break;
            yield return null;
        }

        yield return new WaitUntil(() => {return isPaymentGatewaySelect == 2;});
        
        // Stored before the base flow starts so the claim, collection and SDK callbacks, which run
        // later, act on this purchase.
        failCB = fail;
        successCB = success;
        paidedItem = item;
        currentTransactionId = null;
        EnableBlock();
        Utility.showLoadingIndicator(false, 0.5f);
        int purchaseType = (int)PaymentGatewayHelper.GetPaymentGateway();
        Debug.Log(PaymentGatewayHelper.GetPaymentGateway());

        // The base flow creates the transaction; the first lambda receives its response and the
        // second handles failure.
        yield return this.StartCoroutine(base.LetsGo(item, (createResponse) =>
        {
            if (item.isPayCash)
            {
                string transcationId = createResponse["transaction_id"].Value;

                currentTransactionId = transcationId;
                // The id, product type and item id are saved so Restore can still collect the
                // transaction after a restart.
                PlayerPrefs.SetString("transaction_id", transcationId);
                // Type codes: 2 for a pack, 5 for a subscription, 6 for a period pack, and 1 for
                // any other item.
                int type = 1;
                if (item is PayPack)
                {
                    type = 2;
                }
                else if (item is PaySubscribe)
                {
                    type = 5;
                }
                else if (item is PayPeriodPack)
                {
                    type = 6;
                }

                PlayerPrefs.SetInt("product_type", type);
                PlayerPrefs.SetInt("product_setting_id", item.id);
                PlayerPrefs.Save();
                
                purchaseType = (int)PaymentGatewayHelper.GetPaymentGateway();

                Hashtable paras = new Hashtable();
                paras.Add("transaction_id", transcationId);
                // purchase_type is the gateway enum as an int, 10 for WeChat or 20 for AliPay.
                paras.Add("purchase_type", purchaseType);
                APIRequest request = new APIRequest(APIPath.BC8XPurchase, NetworkHandler.HTTP_METHOD_POST, paras);
                APIRequester.Instance.SendAPIRequestWithResponse(request, (responce) =>
                {
                    // A non-empty resultUrl is opened with Application.OpenURL. Success only hides
                    // the indicator; the blocker stays on until the claim finishes.
                    if (responce["resultUrl"] != null && !string.IsNullOrEmpty((string)responce["resultUrl"]))
                    {
                        Application.OpenURL((string)responce["resultUrl"]);
                    }
                        
                    Utility.hideHalfLoadingIndicator();

                }, (www, error) =>
                {
                    if (this.failCB != null)
                    {
                        this.failCB();
                    }
                    DisableBlock();
                    MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                    Utility.hideHalfLoadingIndicator();
                },null,10,false);
                

                // Shown again so the UI stays covered while the player is on the payment page.
                Utility.showLoadingIndicator(false, 0.5f);

                var disposeGroup = new CompositeDisposable();

                // Focus-lost events are ignored. The first regained focus runs the claim and
                // disposes the subscription, so each purchase is claimed once this way.
                Observable.EveryApplicationFocus().Subscribe((focus) =>
                {
                    if (focus)
                    {
                        DoClaimTransaction(createResponse);
                        disposeGroup.Dispose();
                    }

                }).AddTo(disposeGroup);
            }
            else
            {
                // A non-cash item has no payment page, so it succeeds as soon as the transaction
                // is created.
                if (success != null)
                {
                    success(createResponse);
                }
                if (showPopup)
                {
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "", null);
                }
                Utility.hideHalfLoadingIndicator();
            }
        }, () =>
        {
            if (fail != null)
            {
                fail();
            }
            DisableBlock();
            Utility.hideHalfLoadingIndicator();
        }));

        // A cash purchase keeps the blocker until the claim or collection finishes; any other
        // purchase releases it here.
        if(!item.isPayCash)
            DisableBlock();
    }

    /// <summary>
    /// Runs the base restore first. With no restoreItem it clears the saved keys and calls back at
    /// once; otherwise it collects the saved transaction id.
    /// </summary>
    public override void Restore(Action restoreCallBack, Action restoreFinish)
    {
        base.Restore(restoreCallBack, restoreFinish);
        // Clears the saved transaction keys before passing control to the caller's callback.
        Action _restoreCallBack = () =>
        {        
            RemovePlayPreTransactionKey();
            restoreCallBack();
        };

        if (restoreItem == null)
        {
            _restoreCallBack();
            return;
        }

        // Collects the saved transaction; the keys are removed once it is collected, so a failed
        // collection can be restored later.
        StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish));
    }

    /// <summary>
    /// Deletes the three keys written in LetsGo and saves PlayerPrefs.
    /// </summary>
    void RemovePlayPreTransactionKey()
    {
        PlayerPrefs.DeleteKey("transaction_id");
        PlayerPrefs.DeleteKey("product_type");
        PlayerPrefs.DeleteKey("product_setting_id");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Reports failure, drops the saved pending transaction and releases the blocker.
    /// </summary>
    private void OnTransactionFailed(JSONNode jsonResult)
    {
        if (failCB != null)
        {
            failCB();
        }
        RemovePlayPreTransactionKey();
        DisableBlock();
    }

    /// <summary>
    /// Builds the expected reward list from server settings by item type, for the purchase-finished
    /// event, then collects the transaction.
    /// </summary>
    private void OnTransactionSucceeded(JSONNode jsonResult)
    {
        // The COID field of the SDK result is used as the transaction id to collect.
        string transactionId = (string)jsonResult["COID"];
        Debug.Log("Payment success");
        List<RewardData> rewards = new List<RewardData>();
        if (paidedItem is PayGems)
        {
            RewardData gemsReward = new RewardData();
            gemsReward.RewardType = RewardType.Gem;
            // If the mall setting is missing, the gem reward keeps its default Value.
            if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id))
            {
                gemsReward.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
            }
            rewards.Add(gemsReward);
        }
        else if (paidedItem is PayPack)
        {
            if (ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey(paidedItem.id))
            {
                rewards = ServerSettingManager.Instance.dict_MallPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PayPeriodPack)
        {
            if (ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey(paidedItem.id))
            {
                rewards = ServerSettingManager.Instance.dict_MallPeriodPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PaySubscribe)
        {
            if (ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(paidedItem.id))
            {
                rewards = ServerSettingManager.Instance.dict_MallSubscribeSetting[paidedItem.id].bonusReward;
            }
        }


        UserActivityStream.Instance.PurchaseFinish(MainGameController.RunningGame.playerInfo.progressionLevel, paidedItem.name, paidedItem.productId, paidedItem.price, "completed", rewards);

        // The coroutine runs as an observable rather than through StartCoroutine. If the id equals
        // currentTransactionId, CollectTransaction already calls and clears successCB, so this
        // block then finds it null.
        CollectTransaction(transactionId, RemovePlayPreTransactionKey)
            .ToObservable()
            .DoOnCompleted(() =>
            {
                try
                {
                    // Any exception from the callback is logged and does not break the observable.
                    if (successCB != null)
                    {
                        successCB(jsonResult);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            })
            .Subscribe();

        // Released right away while collection continues; CollectTransaction calls DisableBlock
        // again when it ends.
        DisableBlock();
        Utility.hideHalfLoadingIndicator();
    }

    /// <summary>
    /// Parses an SDK result string. RCODE "0000" counts as success; anything else, empty included,
    /// counts as failure. Both cases are ignored when no item has been paid for.
    /// </summary>
    private void getSdkMessage(string str)
    {
        JSONNode transactionResult = JSON.Parse(str);
        string rcode = transactionResult["RCODE"].Value;
        if (!string.IsNullOrEmpty(rcode) && rcode.Equals("0000"))
        {
            if (paidedItem != null)
            {
                OnTransactionSucceeded(transactionResult);
            }
        }
        else
        {
            if (paidedItem != null)
            {
                OnTransactionFailed(transactionResult);
            }
        }

    }
}
