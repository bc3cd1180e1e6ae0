/*
 * Runs in-app cash purchases through the GALDAVIA payment SDK and then claims the bought goods
 * from the game server. LetsGo stores the caller's callbacks and item and lets the base PayKit
 * create the order. For cash items it saves the pending transaction to PlayerPrefs and hands a
 * PaymentData to the SDK. SDK success leads to DoClaimTransaction, which lists uncollected
 * transactions and runs CollectTransaction for each; that coroutine posts the claim, shows rewards
 * and clears the saved keys. Restore reuses those keys to finish a pending purchase, and the UI
 * blocker raised in LetsGo stays up until one of these paths disables it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Selvotro;
using SimpleJSON;
using UnityEngine;
using System.Linq;
using DragonNewGlobal;
using GALDAVIA.Sdk.Unity;
using GALDAVIA.Sdk.Unity.Payment;
using UniRx;


/// <summary>
/// 購買流
/// </summary>
 public class DrariVoPaykit:PayKit
 {

     private static DrariVoPaykit _instance = null;
     public static DrariVoPaykit Instance
     {
         get
         {
             // When no instance exists, a new root GameObject is created and the component added
             // to it; the setter can replace the instance, and setting null makes the next read
             // build a new one.
             if (_instance == null)
             {
                 GameObject go = new GameObject("PayKit");
                 go.transform.parent = null;
                 _instance = go.AddComponent<DrariVoPaykit>();
             }

             return _instance;
         }
         set { _instance = value; }
     }

     /// <summary>
     /// These hold the callbacks of the latest LetsGo call; a new purchase overwrites them, and
     /// DoClaimTransaction sets successCB to null after its first use.
     /// </summary>
     private Action failCB;
     private Action<JSONNode> successCB;

     /// <summary>
     /// paidedItem is the item of the latest LetsGo call, read by the SDK message handlers;
     /// currentTransactionId is the server's order id for a cash purchase and stays null until the
     /// create request answers.
     /// </summary>
     private Payable paidedItem;
     private string currentTransactionId;

     #region pre_process && post_process

     /// <summary>
     /// Both blocker methods do nothing when NavBar.Instance is missing.
     /// </summary>
     public void EnableBlock()
     {

		if(NavBar.Instance ) {
           NavBar.Instance.EnableBlocker();
        }

     }

     public void DisableBlock()
     {
		if(NavBar.Instance) {
         NavBar.Instance.DisableBlocker();
     }
     }

     /// <summary>
     /// 領取儲值的商品(piad logic)
     /// </summary>
     /// <param name="transactionId">The transaction identifier.</param>
     /// <param name="restoreFinish">取</param>
     /// <returns>The transaction.</returns>
     public override IEnumerator CollectTransaction(string transactionId, System.Action restoreFinish = null, bool showSuccessAlert = true)
     {

         Utility.showLoadingIndicator(false, 0.5f);

         // The server identifies the claim by transaction_id; purchase_type is fixed for this SDK.
         Hashtable paras = new Hashtable();
         paras.Add("transaction_id", transactionId);
         paras.Add("purchase_type", "dalbelio");
        
         bool wait = true;
         bool needRetry = true;
         int maxRetry = 3;
         var delayRetry = new WaitForSeconds(2);
         JSONNode node = null;
         // The request is sent at most 3 times: a "retry" answer waits 2 seconds and sends it
         // again.
         while (needRetry && (maxRetry--) > 0)
         {
             wait = true;
             var req = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
             req.dontShowDataOutOfSync = true;
             APIRequester.Instance.SendAPIRequestWithResponse(
                req,
                response =>
                {
                    // A missing retry field counts as no retry, so a normal answer ends the loop
                    // after the first try.
                    needRetry = response["retry"] != null && response["retry"].Value.Equals("1");
                    wait = false;

                    if (!needRetry)
                    {
                        node = (needRetry ? null : response);
                        // Collecting the saved pending transaction ends it, so its keys are deleted.
                        if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();

                        if (restoreFinish != null)
                            restoreFinish();

                        if (showSuccessAlert)
                        {
                            Debug.LogFormat("Reward reponse: {0}", response.ToString());
                            // An array of rewards is shown as one popup listing each entry, a
                            // single node is wrapped into a one-element array, and with no rewards
                            // only a generic success alert appears.
                            if (response["rewards"] != null)
                            {
                                if (response["rewards"].AsArray != null)
                                {
                                    Utility.ShowRewardListPopup(response["rewards"].AsArray.Childs.Select(x => new RewardData(x)).ToArray(), false);
                                }
                                else
                                {
                                    Utility.ShowRewardListPopup(new[] {new RewardData(response["rewards"])}, false);
                                }
                            }
                            else
                            {
                                Utility.ShowAlertMessageBox(Localization.Get("notice"),
                                    Localization.Get("purchaseSuccess"));
                            }
                        }
                    }
                },
                (www, error) =>
                {
                    // An error stops further tries by zeroing the counter, but needRetry keeps its
                    // value, so on the first try it is still true and the loop waits 2 seconds
                    // before its condition ends it.
                    node = null;
                    wait = false;
                    maxRetry = 0;
                }, (modifyResponse) =>
                {
                    // This path only releases the wait; needRetry keeps its value, which decides
                    // whether the 2-second wait and another request follow.
                    wait = false;
                });

             // Polls once per frame until one of the three callbacks releases it.
             while (wait)
                 yield return null;

             if (needRetry)
                 yield return delayRetry;
         }
         // Runs whichever way the loop ends, so the loader and blocker are cleared after success,
         // retries or error alike.
         Utility.hideHalfLoadingIndicator();
         yield return new WaitForEndOfFrame();

         DisableBlock();
     }

     /// <summary>
     /// Waits the given seconds, then clears the loader and the blocker together.
     /// </summary>
     IEnumerator DelayHideLoadingIndicator(float sec) {
         yield return new WaitForSeconds (sec);
         Utility.hideHalfLoadingIndicator ();
         DisableBlock ();
     }

     /// <summary>
     /// 輪詢性質的結果回饋
     /// </summary>
     private void DoClaimTransaction(JSONNode trascationResponse)
     {
        
         Utility.showLoadingIndicator(false, 0.5f);
         // Asks the server which transactions are paid but not yet collected, instead of claiming
         // the create response's id directly.
         var req = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
         APIRequester.Instance.SendAPIRequestWithResponse(
                req,
                (responce) =>
                {
                    // Loader and blocker are cleared before the collections start; each
                    // CollectTransaction raises its own loader and clears the blocker when it
                    // ends.
                    Utility.hideHalfLoadingIndicator();
                    DisableBlock();

                    if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0)
                    {
                        for (int i = 0; i < responce["transactionIdList"].Count; i++)
                        {
                            // Each id gets its own coroutine, so the collections run side by side
                            // and may finish in any order.
                            StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value, () => {
                                MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                                if(successCB != null) { successCB(responce); successCB = null; }
                            }));
                        }
                        // failCB runs only when this purchase's transaction is not among them;
                        // successCB runs once, when the first collection finishes.
                        if(failCB != null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId)) { failCB(); }
                    }
                    else
                    {
                        // An empty or missing list means there is nothing to collect, so the
                        // purchase is reported as failed; player info is still refreshed.
                        if (failCB != null) { failCB(); }
                        MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                    }
                },
                (www, error) =>
                {
                    if (failCB != null) { failCB(); }
                    Utility.hideHalfLoadingIndicator();
                    DisableBlock();
                    MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                });

     }
     #endregion

     #region 購買流程
     /// <summary>
     /// 購買流程
     /// </summary>
     /// <param name="item">要購買的物品</param>
     /// <param name="success">成功的Callback</param>
     /// <param name="fail">失敗的Callback</param>
     protected override IEnumerator LetsGo<T>(T item, System.Action<JSONNode> success, System.Action fail = null)
     {
         // Callbacks and item are kept in fields because the SDK result arrives later, outside
         // this coroutine.
         failCB = fail;
         successCB = success;

         paidedItem = item;
         // Cleared so an id from an earlier purchase is not matched in DoClaimTransaction.
         currentTransactionId = null;

         EnableBlock();
         Utility.showLoadingIndicator(false, 0.5f);
        
         // base.LetsGo sends the create request; the first lambda gets the server's answer, the
         // second runs on failure.
         yield return StartCoroutine(base.LetsGo(item, (createResponse) =>
         {


             if (item.isPayCash)
             {
				 var id = createResponse ["transaction_id"].Value;
                 currentTransactionId = id;
                 // The pending transaction is saved before the SDK is called, so Restore can
                 // collect it later if the claim does not complete; RemovePlayPreTransactionKey
                 // deletes these same three keys.
                 PlayerPrefs.SetString ("transaction_id", id);
                 // Product type code: 1 for plain items, 2 for PayPack, 5 for PaySubscribe, 6 for
                 // PayPeriodPack; the first matching check wins.
                 int type = 1;
                 if (item is PayPack) { type = 2; }
                 else if(item is PaySubscribe) { type = 5; }
                 else if(item is PayPeriodPack) { type = 6; }

                 PlayerPrefs.SetInt ("product_type", type);
                 PlayerPrefs.SetInt ("product_setting_id", item.id);
                 PlayerPrefs.Save ();

                 // The callback URL is the configured payment domain when set, else the main API
                 // domain, with the purchase path appended.
                 string callbackUrl = string.IsNullOrEmpty(ServerSettingManager.Instance.paymentDomain) ? APIPath.API_MAIN_DOMAIN: ServerSettingManager.Instance.paymentDomain;
                 callbackUrl = callbackUrl + "api/iap_drarivo/dalbelio_purchase";
                 Debug.Log(callbackUrl);
                 string img = item.iconPath;

                 // A usable icon path is put on the download host with one leading slash removed,
                 // e.g. "/icons/a.png" becomes dlUrl + "icons/a.png"; an empty path or the text
                 // "null" is passed unchanged.
                 if (!string.IsNullOrEmpty(item.iconPath) && item.iconPath != "null")
                 {
                     if (item.iconPath.StartsWith("/"))
                     {
                         img = AssetsDownloader.dlUrl + item.iconPath.Remove(0, 1);
                     }
                     else
                     {
                         img = AssetsDownloader.dlUrl + item.iconPath;
                     }
                 }

                 Debug.LogFormat("Item: {0}, {1}, {2}", item.name, item.price, item.id);

                 // Gem and subscription purchases replace the icon with the image path the setting
                 // provider gives for the item id.
                 if (item.API.Equals("mall/purchase_gem"))
                 {
                     if (settingProvider != null)
                     {
                         img = AssetsDownloader.dlUrl + settingProvider.GetGemImgPath(item.id.ToString());
                     }

                 }
                 else if (item.API.Equals("mall/subscribe"))
                 {
                     if (settingProvider != null)
                     {
                         img = AssetsDownloader.dlUrl + settingProvider.GetMonthCardImgPath(item.id.ToString());
                     }
                 }

                 // Prices are held in hundredths, e.g. 499 becomes 4.99 USD.
                 float H365price = item.price / 100.0f;
                 var purItem = new PaymentItem(id, item.name, H365price, 1, img, item.desc);
                 // The transaction id serves as both the order id and the third argument, and the
                 // item quantity is 1.
                 PaymentData data = new PaymentData(id, callbackUrl, id, purItem, "USD");

                 // On channels containing "51jtw" the order id gets a "51-" prefix unless it
                 // already contains "ikc".
                 if (settingProvider.GetChannel().Contains("51jtw"))
                 {
                     if (!data.OrderId.Contains("ikc"))
                     {
                         data.OrderId = "51-" + data.OrderId;
                     }
                 }

                 Debug.Log("send paydata id: " + data.OrderId);
                 Debug.Log(item.price + ", use: " + H365price);
                 Debug.Log("pay: " + data.Item.ItemName + ", price: " + data.Item.UnitPrice);
                 Debug.Log("sent paydata call back url: " + data.CallbackUrl);

                 // The handlers are set before Purchase so OnH365PurchaseBack finds them; success
                 // claims through the uncollected list, failure shows the SDK's message and clears
                 // the loader and blocker.
                 OnH365PurchaseSuccess = () =>
                 {
                     DoClaimTransaction(createResponse);
                 };

                 OnH365PurchaseFail = rs =>
                 {
                     Utility.ShowAlertMessageBox(Localization.Get("notice"),
                           rs);
                     Utility.hideHalfLoadingIndicator();
                     DisableBlock();
                 };
                 GALDAVIASDK.PaymentClient.Purchase(data, OnH365PurchaseBack);

             }

             else
             {
                 // Non-cash purchases finish with the create response alone, with no SDK step.
                 if (success != null) { success(createResponse); }

                 if (this.showPopup)
                 {
                     Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
                 }
                 Utility.hideHalfLoadingIndicator();
             }
         },
         () =>
         {
             // On a create failure the caller is told and the UI released; no PlayerPrefs keys
             // were written yet.
             if (fail != null)
             {
                 fail();
             }
             DisableBlock();
             Utility.hideHalfLoadingIndicator();

         }));

         // For cash purchases the blocker stays up after the coroutine ends, since the SDK result
         // has yet to arrive.
         if (!item.isPayCash)
         {

             DisableBlock();
         }

        
     }
    
     /// <summary>
     /// Static initializers run in textual order, so streamLoader exists before settingProvider is
     /// built from it.
     /// </summary>
     private static StreamingLoaderAbstract streamLoader = new RENVIBEXStreamingLoader();
     private static RENVIBEXStreamingSettingProviderAbstract settingProvider =
         new RENVIBEXStreamingSettingProvider(streamLoader);


     /// <summary>
     /// One subject serves every Begin365Payment call, so a subscriber also sees later results;
     /// after OnError it emits nothing more.
     /// </summary>
     Subject<string> paymentResult = new Subject<string>();

     private Action OnH365PurchaseSuccess;
     private Action<string> OnH365PurchaseFail;

     /// <summary>
     /// A null Exception means success; otherwise only the message text reaches the failure
     /// handler.
     /// </summary>
     private void OnH365PurchaseBack(GALDAVIA.Sdk.Unity.Payment.PurchaseResult _result) {

         System.Exception rs = _result.Exception;
         if (rs == null)
         {
             if (OnH365PurchaseSuccess != null) { OnH365PurchaseSuccess(); }
         }

         else
         {
             if (OnH365PurchaseFail != null) { OnH365PurchaseFail(rs.Message); }

         }
     }


     /// <summary>
     /// The subject is returned after Purchase is called, so a result the SDK delivers before
     /// anyone subscribes is not seen.
     /// </summary>
     private UniRx.IObservable<string> Begin365Payment(PaymentData data) {
         GALDAVIASDK.PaymentClient.Purchase(data, OnSDKPurchaseCallback);
         
         return paymentResult;
     }
     private void OnSDKPurchaseCallback(GALDAVIA.Sdk.Unity.Payment.PurchaseResult result) {
         System.Exception rs = result.Exception;
         if (rs == null)
         {
             // Success emits the SDK payment id.
             paymentResult.OnNext(result.Info.PaymentId);
         }
         else
         {
             paymentResult.OnError(rs);
         }
     }




     #region 還原流程

     /// <summary>
     /// 還原流程
     /// </summary>
     /// <param name="restoreCallBack">Restore call back.</param>
     public override void Restore(System.Action restoreCallBack, System.Action restoreFinish)
     {
         // base.Restore runs first, and restoreItem is read only after it.
         base.Restore(restoreCallBack, restoreFinish);

         // die clears the saved keys, then calls restoreCallBack, which must not be null.
         System.Action die = () =>
         {
             RemovePlayPreTransactionKey();
             restoreCallBack();
         };

         if (restoreItem == null)
         {
             // 恢復 google沒有資料可以還原，直接秀成功
             die();
         }
         else
         {
             // restoreCallBack is not called on this path; only restoreFinish, through
             // CollectTransaction.
             // The keys are deleted once the transaction is collected, so a failed collection can
             // be restored later.
             MainThreadExecutor.instance.StartCoroutine(
                 CollectTransaction(PlayerPrefs.GetString("transaction_id"),restoreFinish));
         }
     }

     /// <summary>
     /// Deletes the three keys LetsGo writes for a pending cash purchase and saves at once so the
     /// deletion persists.
     /// </summary>
     private void RemovePlayPreTransactionKey()
     {
         // clean!
         PlayerPrefs.DeleteKey("transaction_id");
         PlayerPrefs.DeleteKey("product_type");
         PlayerPrefs.DeleteKey("product_setting_id");
         PlayerPrefs.Save();
     }

     #endregion

     #region PaySDK 返回
     /// <summary>
     /// An SDK failure reports to the caller and drops the pending transaction, so Restore will not
     /// try to collect it.
     /// </summary>
     private void OnTransactionFailed(JSONNode jsonResult)
     {
         if (failCB != null) { failCB(); }
         RemovePlayPreTransactionKey();
         DisableBlock();
     }

     private void OnTransactionSucceeded(JSONNode jsonResult)
     {
         // COID is the transaction id collected below.
         var COID = (string) jsonResult ["COID"];
         Debug.Log ("Payment success");

         List<RewardData> rewards = new List<RewardData>();

         // Rewards for the activity log come from the cached server settings by item type; an id
         // missing from its table leaves an empty list, or for gems one gem reward with the
         // default Value.
         if (paidedItem is PayGems)
         {
             RewardData reward = new RewardData();
             reward.RewardType = Miscs.RewardType.Gem;

             if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id))
             {
                 reward.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
             }

             rewards.Add(reward);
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

         // The coroutine runs as a subscribed observable; successCB gets the SDK message once
         // collection completes, and an exception it throws is logged instead of propagating.
         CollectTransaction(COID, RemovePlayPreTransactionKey).ToObservable ().DoOnCompleted (() => {
             try{
                 if(successCB != null) {
                     successCB(jsonResult);
                 }



             } catch(System.Exception e)  {
                 Debug.LogError(e);
             }
            
         }).Subscribe();
         // The blocker is cleared at once, before the collection above completes; the keys once it
         // succeeds.
         DisableBlock();
         Utility.hideHalfLoadingIndicator();
     }

     // sdk的返回信息
     private void getSdkMessage(string str)
     {
         // RCODE "0000" means success, any other or missing code failure; both paths are skipped
         // while no purchase item is set.
         JSONNode jsonResult = JSON.Parse(str);
         string returnCode = jsonResult["RCODE"].Value;
         if (!string.IsNullOrEmpty(returnCode) && returnCode.Equals("0000"))
         {
             if (paidedItem != null)
             {
                 OnTransactionSucceeded(jsonResult);
             }
        
         }
         else
         {
             if (paidedItem != null)
             {
                 OnTransactionFailed(jsonResult);
             }
         }
     }
#endregion
     #endregion
 }
