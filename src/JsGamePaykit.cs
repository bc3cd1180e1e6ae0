/*
 * Runs cash and non-cash purchases for the PayKit base and grants paid items by having the server
 * collect the transaction. LetsGo stores the callbacks and item in shared fields and lets the base
 * create the order. For cash items it then saves the transaction id and product type to
 * PlayerPrefs, opens the SDK pay screen, and on the next app focus calls DoClaimTransaction, which
 * starts a CollectTransaction coroutine for each uncollected id. CollectTransaction posts the id,
 * retries on a server "retry" reply, shows rewards and clears the saved keys. Restore replays a
 * saved id, and getSdkMessage routes an SDK result string to success or failure handling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JsGame.Sdk.Unity;
using Selvotro;
using UniRx;
using UnityEngine;

public class JsGamePaykit : PayKit
{
    /// <summary>
    /// failCB, successCB and paidedItem hold the purchase in progress; LetsGo sets them and later
    /// callbacks read them, so a second purchase started before the first ends replaces them.
    /// </summary>
    private System.Action failCB;
    private System.Action<SimpleJSON.JSONNode> successCB;
    private Payable paidedItem;
    /// <summary>
    /// Set from the create response of the current cash purchase and null before that;
    /// DoClaimTransaction compares the uncollected ids against it.
    /// </summary>
    private string currentTransactionId;
    private static JsGamePaykit _instance = null;
    private static StreamingLoaderAbstract streamLoader = new RENVIBEXStreamingLoader();
    private static RENVIBEXStreamingSettingProviderAbstract settingProvider = new RENVIBEXStreamingSettingProvider(streamLoader);

    /// <summary>
    /// On first read, creates a root GameObject named PayKit carrying this component; `new` hides
    /// the base class's Instance, and the setter lets another instance replace it.
    /// </summary>
    public new static JsGamePaykit Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new GameObject("PayKit") { transform = { parent = null } }.AddComponent<JsGamePaykit>();
            }
            return _instance;
        }
        set
        {
            _instance = value;
        }
    }

    /// <summary>
    /// Blocks input through the nav bar while a purchase is in flight; when no NavBar exists it
    /// does nothing, and so does DisableBlock.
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

    /// <summary>
    /// Coroutine that asks the server to grant a transaction; whatever the result, it ends by
    /// hiding the loading indicator and lifting the block. restoreFinish runs only on a final
    /// (non-retry) reply, and a false showSuccessAlert skips the reward popup.
    /// </summary>
    public override IEnumerator CollectTransaction(string transactionId, Action restoreFinish = null, bool showSuccessAlert = true)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        Hashtable paras = new Hashtable();
        paras.Add("transaction_id", transactionId);
        paras.Add("purchase_type", "jsgame");
        bool wait = true;
        // needRetry starts true so the loop always sends at least once; wait is polled below until
        // a callback clears it.
        bool needRetry = true;
        // Example: three "retry" replies in a row give three sends, with a two-second wait after
        // each, including the last, before giving up.
        int maxRetry = 3;
        // One WaitForSeconds instance is reused for every retry delay.
        WaitForSeconds delayRetry = new WaitForSeconds(2f);
        SimpleJSON.JSONNode node = null;
        // The request is sent at most 3 times: a "retry" reply from the server waits two seconds and
        // sends it again.
        while (needRetry && maxRetry > 0)
        {
            maxRetry--;
            wait = true;
            APIRequest request = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
            request.dontShowDataOutOfSync = true;
            APIRequester.Instance.SendAPIRequestWithResponse(request, delegate (SimpleJSON.JSONNode response)
            {
                // Only the string "1" counts as a retry; a missing key or any other value makes
                // this reply final.
                needRetry = (response["retry"] != null && response["retry"].Value.Equals("1"));
                wait = false;
                if (!needRetry)
                {
                    node = ((!needRetry) ? response : null);
                    // Collecting the saved pending transaction ends it, so its keys are deleted.
                    if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();
                    if (restoreFinish != null)
                    {
                        restoreFinish();
                    }
                    if (showSuccessAlert)
                    {
                        Debug.LogFormat("Reward reponse: {0}", response.ToString());
                        if (response["rewards"] != null)
                        {
                            // "rewards" may be an array, giving one RewardData per child, or a
                            // single node, wrapped as a one-item array.
                            if (response["rewards"].AsArray != null)
                            {
                                Utility.ShowRewardListPopup(response["rewards"].AsArray.Childs.Select((SimpleJSON.JSONNode x) => new RewardData(x)).ToArray());
                            }
                            else
                            {
                                Utility.ShowRewardListPopup(new RewardData[] { new RewardData(response["rewards"]) });
                            }
                        }
                        else
                        {
                            // A final reply without "rewards" still shows a generic
                            // purchase-success alert.
                            Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "");
                        }
                    }
                }
            }, delegate
            {
                // Error callback: maxRetry 0 ends the loop after this pass, but needRetry keeps
                // its value, so an error on the first pass still waits two seconds before
                // finishing.
                node = null;
                wait = false;
                maxRetry = 0;
            }, delegate
            {
                // This callback only releases the wait and leaves needRetry and maxRetry as they
                // were, so the loop sends again if attempts remain and needRetry is still true.
                wait = false;
            });
            // Polls once per frame until one of the three callbacks clears wait.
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
        yield return new WaitForEndOfFrame();
        DisableBlock();
    }

    /// <summary>
    /// Hides the indicator and lifts the block after sec seconds.
    /// </summary>
    private IEnumerator DelayHideLoadingIndicator(float sec)
    {
        yield return new WaitForSeconds(sec);
        Utility.hideHalfLoadingIndicator();
        DisableBlock();
    }

    /// <summary>
    /// Runs on app refocus after the pay screen. It fetches the uncollected transaction ids and
    /// collects each one; failCB runs when the list is empty, when the request fails, or when the
    /// current id is absent from the list.
    /// </summary>
    private void DoClaimTransaction(SimpleJSON.JSONNode trascationResponse)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        APIRequest req = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
        APIRequester.Instance.SendAPIRequestWithResponse(req, delegate (SimpleJSON.JSONNode responce)
        {
            // The indicator is hidden here because each CollectTransaction shows and hides its
            // own.
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0)
            {
                // Each uncollected id starts its own collection coroutine; they run at the same
                // time, and successCB fires once, when the first of them is collected.
                for (int i = 0; i < responce["transactionIdList"].Count; i++)
                {
                    StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value, delegate
                    {
                        MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                        if (successCB != null)
                        {
                            // successCB receives the uncollected-list response, not the collection
                            // reply, and is nulled so later collections don't call it again.
                            successCB(responce);
                            successCB = null;
                        }
                    }));
                }
                // failCB runs only when this purchase's transaction is not among them.
                if (failCB != null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId))
                {
                    failCB();
                }
            }
            else
            {
                if (failCB != null)
                {
                    failCB();
                }
                MainGameController.RunningGame.playerInfo.OnUpdateInfo();
            }
        }, delegate
        {
            if (failCB != null)
            {
                failCB();
            }
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            MainGameController.RunningGame.playerInfo.OnUpdateInfo();
        });
    }

    /// <summary>
    /// Starts a purchase: resets currentTransactionId, blocks input and waits for the base LetsGo
    /// to create the order. For cash items the block stays on after this returns; the collection or
    /// failure paths lift it later.
    /// </summary>
    protected override IEnumerator LetsGo<T>(T item, Action<SimpleJSON.JSONNode> success, Action fail = null)
    {
        failCB = fail;
        successCB = success;
        paidedItem = item;
        currentTransactionId = null;
        EnableBlock();
        Utility.showLoadingIndicator(false, 0.5f);
        yield return StartCoroutine(base.LetsGo(item, delegate (SimpleJSON.JSONNode createResponse)
        {
            if (item.isPayCash)
            {
                string transactionId = createResponse["transaction_id"].Value;
                currentTransactionId = transactionId;
                // The id is saved before the pay screen opens so that Restore can later collect it
                // from PlayerPrefs.
                PlayerPrefs.SetString("transaction_id", transactionId);
                // Checked in order, so the first matching type wins; any other item keeps 1.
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
                Debug.LogFormat("Item: {0}, {1}, {2}", item.name, item.price, item.id);
                Debug.Log(item.price);
                Debug.Log("pay: " + item.name + ", price: " + item.price);
                // The price goes through its string form into Converter.TransCurrency, and the
                // result is passed to the SDK as a string; a missing ServerId gives "-1".
                string amount = Converter.TransCurrency(item.price + "").ToString();
                string servername = PlayerPrefs.GetInt("ServerId", -1).ToString();
                // The first callback only shows a toast with the message and money. The second is
                // the failure path: it shows a toast, calls failCB, unblocks, refreshes player
                // info and hides the indicator.
                JsGameUnitySDK.Instance.ShowPay(MainGameController.RunningGame.playerInfo.UserID, amount, servername, item.name, item.desc, transactionId, delegate (string msg, string money)
                {
                    JsGameUnitySDK.Instance.ToastMesssage("充值金额数" + money + " 消息提示：" + msg);
                }, delegate (string msg, int code, string money)
                {
                    JsGameUnitySDK.Instance.ToastMesssage("充值失败：code:" + code + "  ErrorMsg:" + msg + "  预充值的金额：" + money);
                    if (failCB != null)
                    {
                        failCB();
                    }
                    DisableBlock();
                    MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                    Utility.hideHalfLoadingIndicator();
                });
                // Claims once, on the first focus-true event after the pay screen: disposing the
                // group ends the subscription, and focus-false events are ignored.
                CompositeDisposable disposeGroup = new CompositeDisposable();
                Observable.EveryApplicationFocus().Subscribe(delegate (bool focus)
                {
                    if (focus)
                    {
                        Debug.Log("Do claim transction");
                        DoClaimTransaction(createResponse);
                        disposeGroup.Dispose();
                    }
                }).AddTo(disposeGroup);
            }
            else
            {
                // Non-cash items complete at once with the create response; showPopup comes from
                // the base class.
                if (success != null)
                {
                    success(createResponse);
                }
                if (showPopup)
                {
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "");
                }
                Utility.hideHalfLoadingIndicator();
            }
        }, delegate
        {
            if (fail != null)
            {
                fail();
            }
            DisableBlock();
            Utility.hideHalfLoadingIndicator();
        }));
        // Only non-cash purchases are unblocked here; cash purchases keep the block until
        // collection or failure.
        if (!item.isPayCash)
        {
            DisableBlock();
        }
    }

    /// <summary>
    /// After base Restore, a null restoreItem means there is nothing to collect: the saved keys are
    /// cleared and restoreCallBack runs. Otherwise the saved id is collected on MainThreadExecutor
    /// with restoreFinish, and restoreCallBack is not called.
    /// </summary>
    public override void Restore(Action restoreCallBack, Action restoreFinish)
    {
        base.Restore(restoreCallBack, restoreFinish);
        Action callback = delegate
        {
            RemovePlayPreTransactionKey();
            restoreCallBack();
        };
        if (restoreItem == null)
        {
            callback();
        }
        else
        {
            // The keys are removed once the transaction is collected, so a failed collection can be
            // restored later.
            MainThreadExecutor.instance.StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish));
        }
    }

    /// <summary>
    /// Clears the three keys that LetsGo writes, then saves.
    /// </summary>
    private void RemovePlayPreTransactionKey()
    {
        PlayerPrefs.DeleteKey("transaction_id");
        PlayerPrefs.DeleteKey("product_type");
        PlayerPrefs.DeleteKey("product_setting_id");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Calls failCB and clears the saved keys, so Restore will not collect this transaction later.
    /// </summary>
    private void OnTransactionFailed(SimpleJSON.JSONNode jsonResult)
    {
        if (failCB != null)
        {
            failCB();
        }
        RemovePlayPreTransactionKey();
        DisableBlock();
    }

    /// <summary>
    /// Builds the analytics reward list from server settings according to the item's type, then
    /// collects the transaction named by the COID field.
    /// </summary>
    private void OnTransactionSucceeded(SimpleJSON.JSONNode jsonResult)
    {
        string transactionId = (string)jsonResult["COID"];
        Debug.Log("Payment success");
        List<RewardData> rewards = new List<RewardData>();
        // Gems give a single Gem reward; its Value is set only when the id is in the mall item
        // settings.
        if (paidedItem is PayGems)
        {
            RewardData rewardData = new RewardData();
            rewardData.RewardType = RewardType.Gem;
            if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id))
            {
                rewardData.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
            }
            rewards.Add(rewardData);
        }
        else if (paidedItem is PayPack)
        {
            // Packs and period packs take the setting's reward list; an unknown id leaves the list
            // empty.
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
        else if (paidedItem is PaySubscribe && ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(paidedItem.id))
        {
            rewards = ServerSettingManager.Instance.dict_MallSubscribeSetting[paidedItem.id].bonusReward;
        }
        UserActivityStream.Instance.PurchaseFinish(MainGameController.RunningGame.playerInfo.progressionLevel, paidedItem.name, paidedItem.productId, paidedItem.price, "completed", rewards);
        // RemovePlayPreTransactionKey is passed as restoreFinish, so the keys are cleared on the
        // final reply. successCB runs when the coroutine completes, and any exception it throws is
        // only logged.
        CollectTransaction(transactionId, RemovePlayPreTransactionKey).ToObservable().DoOnCompleted(delegate
        {
            try
            {
                if (successCB != null)
                {
                    successCB(jsonResult);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
        }).Subscribe();
        // These run at once, before the collection that was just started has finished; the keys
        // are removed when it succeeds.
        DisableBlock();
        Utility.hideHalfLoadingIndicator();
    }

    /// <summary>
    /// Parses an SDK result string: RCODE "0000" means success, and anything else, including a
    /// missing code, means failure. Both are ignored while paidedItem is null.
    /// </summary>
    private void getSdkMessage(string str)
    {
        SimpleJSON.JSONNode jsonResult = SimpleJSON.JSON.Parse(str);
        string rcode = jsonResult["RCODE"].Value;
        if (!string.IsNullOrEmpty(rcode) && rcode.Equals("0000"))
        {
            if (paidedItem != null)
            {
                OnTransactionSucceeded(jsonResult);
            }
        }
        else if (paidedItem != null)
        {
            OnTransactionFailed(jsonResult);
        }
    }
}
