/*
 * Runs in-game purchases through a server API and a native Android payment hook. PayCenterHelper
 * keeps a static payment zone that picks the pay code and currency strings, plus an optional
 * callback that Pay fires before it calls the current Android activity. PayCenterPatKit is a
 * lazily created singleton component whose LetsGo sends each item one of three ways. Cash items
 * from guest accounts go to account binding. Other cash items have their coin balance checked, are
 * confirmed, get a server transaction, and then have uncollected records claimed. Non-cash items
 * go straight to the base purchase. A cash purchase saves its transaction id in PlayerPrefs until
 * collection deletes it, and Restore collects that saved id. A confirmed cash purchase sets the
 * shared success and fail callbacks, the paid item and the current transaction id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;

public class PayCenterHelper
{
	/// <summary>
	/// Null by default; Pay invokes it only when it is set, and right before the native call.
	/// </summary>
	static System.Action startPaymentActionCB = null;

	public static void SetStartPaymentCallback( System.Action startPaymentAction )
	{
		startPaymentActionCB = startPaymentAction;
	}

	/// <summary>
	/// Static, so one zone is shared by every caller; both getters read it, and it defaults to
	/// AliPayAliQR until SetPaymentPurchaseZone changes it.
	/// </summary>
	private static PayCenterZoneSelection.purchaseZone purchaseZone = PayCenterZoneSelection.purchaseZone.AliPayAliQR;

	public static void SetPaymentPurchaseZone(PayCenterZoneSelection.purchaseZone zone)
	{
		purchaseZone = zone;
	}

	/// <summary>
	/// Zones with no value in their case (AliPayAliQR, AliPayExtendAliQR, AliPayGateURL, and any
	/// unlisted value) return the empty string; WeChat, for example, returns "12_13".
	/// </summary>
	public static string GetPaymentPurchasePayCode()
	{
		string purchaseCode = string.Empty;

		switch (purchaseZone)
		{
			case PayCenterZoneSelection.purchaseZone.AliPayCard:
				purchaseCode = "10_918";
				break;
			case PayCenterZoneSelection.purchaseZone.AliPayAliQR:
				break;
			case PayCenterZoneSelection.purchaseZone.AliPayExtendAliQR:
				break;
			case PayCenterZoneSelection.purchaseZone.UnionPay:
				purchaseCode = "1_7";
				break;
			case PayCenterZoneSelection.purchaseZone.WeChat:
				purchaseCode = "12_13";
				break;
			case PayCenterZoneSelection.purchaseZone.CreditCard:
				purchaseCode = "1_1";
				break;
			case PayCenterZoneSelection.purchaseZone.AboardCreditCard:
				purchaseCode = "1_9";
				break;
			case PayCenterZoneSelection.purchaseZone.AliPayGateURL:
				break;
			default:
				break;
		}

		return purchaseCode;
	}

	/// <summary>
	/// Gives "USD" for AliPayAliQR, AliPayExtendAliQR, WeChat and AliPayGateURL, and an empty
	/// string for every other zone.
	/// </summary>
	public static string GetPaymentCurrencyType()
	{
		string purchaseCurrencyType = string.Empty;

		switch (purchaseZone)
		{
			case PayCenterZoneSelection.purchaseZone.AliPayCard:
				break;
			case PayCenterZoneSelection.purchaseZone.AliPayAliQR:
				purchaseCurrencyType = "USD";
				break;
			case PayCenterZoneSelection.purchaseZone.AliPayExtendAliQR:
				purchaseCurrencyType = "USD";
				break;
			case PayCenterZoneSelection.purchaseZone.UnionPay:
				break;
			case PayCenterZoneSelection.purchaseZone.WeChat:
				purchaseCurrencyType = "USD";
				break;
			case PayCenterZoneSelection.purchaseZone.CreditCard:
				break;
			case PayCenterZoneSelection.purchaseZone.AboardCreditCard:
				break;
			case PayCenterZoneSelection.purchaseZone.AliPayGateURL:
				purchaseCurrencyType = "USD";
				break;
			default:
				break;
		}
		return purchaseCurrencyType;
	}


	/// <summary>
	/// Gets UnityPlayer.currentActivity through Unity's Java bridge and calls its onInvokeSDK with
	/// token and coid; the using blocks dispose both Java references. Only AndroidJavaException is
	/// caught and logged, so other exceptions reach the caller.
	/// </summary>
	public static void Pay(string token, string coid)
	{
		try
		{
			using (AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			{
				using (AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity"))
				{
					// Runs before the native call, so it has already fired even when that call
					// throws.
					if( startPaymentActionCB != null )
						startPaymentActionCB();
					
					jo.Call("onInvokeSDK", token , coid);
				}
			}
		}
		catch (AndroidJavaException e)
		{
			Debug.LogException(e);
		}
	}
}

public class PayCenterPatKit : PayKit {

	private static PayCenterPatKit _instance;
	/// <summary>
	/// 'new' hides PayKit.Instance, so code that reaches the property through the base type gets
	/// the base one. The first get builds a parentless GameObject named "Main Camera", adds this
	/// component and marks it DontDestroyOnLoad so it outlives scene loads.
	/// </summary>
	public static new PayCenterPatKit Instance
	{

		get
		{ 
			if (_instance == null)
			{  
				GameObject mainCamera    = new GameObject("Main Camera"); 
				mainCamera.transform.parent = null;  
				_instance                = mainCamera.AddComponent<PayCenterPatKit>();  
				DontDestroyOnLoad(mainCamera); 
			}
			return _instance;

		}
		set
		{  
			_instance = value;  
		}
	}

	/// <summary>
	/// Both blocker methods do nothing when NavBar.Instance is null.
	/// </summary>
	public void EnableBlock()
	{
		if (NavBar.Instance != null)
		{
			NavBar.Instance.EnableBlocker ();
		}
	}
	public void DisableBlock()
	{ 
		if (NavBar.Instance != null)
		{
			NavBar.Instance.DisableBlocker ();
		}
	}

	/// <summary>
	/// Posts the id with purchase_type "paycenter". Each pass yields one frame at a time until a
	/// response callback clears wait. A final answer deletes the saved keys if they hold this id,
	/// runs restoreFinish, may run successCB, and shows rewards. Afterwards it hides the loading
	/// indicator, waits for end of frame and releases the blocker.
	/// </summary>
	public override IEnumerator CollectTransaction(string transactionId, System.Action restoreFinish = null, bool showSuccessAlert = true)
	{
		Utility.showLoadingIndicator(false, 0.5f);

		Hashtable paras = new Hashtable();
		paras.Add("transaction_id", transactionId);
        paras.Add("purchase_type", "paycenter");

		bool wait = true;
		bool needRetry = true;
		// With maxRetry at 3 the request is sent up to three times; a "retry" answer waits 2
		// seconds and sends it again.
		int maxRetry = 3;

		WaitForSeconds delayRetry = new WaitForSeconds(2f);
		SimpleJSON.JSONNode node = null;
		while (needRetry && maxRetry > 0) 
		{
			maxRetry--;
			wait = true;
			// A new request is built for every pass, using the same parameters.
			APIRequest request = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
			request.dontShowDataOutOfSync = true;
			APIRequester.Instance.SendAPIRequestWithResponse(request, (response) => {
				// Only a "retry" field equal to "1" asks for another pass; any other value, or no
				// field, is treated as final.
				needRetry = response["retry"] != null && response["retry"].Value.Equals("1");
				wait = false;
				if (!needRetry) {
					node = needRetry ? null : response;
					// Collecting the saved pending transaction ends it, so its keys are deleted.
					if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();

					if (restoreFinish != null)
						restoreFinish();

					// successCB runs only for the transaction this kit started, and it is cleared
					// so that collecting the same id again does not fire it twice.
					if (currentTransactionId == transactionId && successCB != null)
					{
						successCB(response);
						successCB = null;
						currentTransactionId = null;
					}

                    if (showSuccessAlert){
                        Debug.LogFormat("Reward reponse: {0}", response.ToString());
                        // A rewards array becomes one RewardData per child, a single rewards node
                        // becomes a one-item array, and no rewards shows the generic success
                        // message.
                        if (response["rewards"] != null){
                            if (response["rewards"].AsArray != null){
                                Utility.ShowRewardListPopup(response["rewards"].AsArray.Childs.Select(x => new RewardData(x)).ToArray(), false);
                            } else {
                                Utility.ShowRewardListPopup(new RewardData[] { new RewardData(response["rewards"]) }, false);    
                            }
                        } else {
                            Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
                        }
                    }
				}
			}, (www, apiError) => {
				// An API error stops the loop by zeroing maxRetry; no callbacks run.
				node = null;
				wait = false;
				maxRetry = 0;
			}, (modifyResponse) => {
				// Releases the wait but leaves needRetry as it was; it starts as true, so on a
				// first pass this leads to a delay and another send while tries remain.
				wait = false;
			});

			while (wait) 
			{
				yield return null;
			}
			// The delay also runs after the last try: three "retry" answers give three sends and 6
			// seconds of waiting before the loop exits.
			if (needRetry)
				yield return delayRetry;
		}
        Utility.hideHalfLoadingIndicator();
        yield return new WaitForEndOfFrame();
        DisableBlock();
	}

	/// <summary>
	/// Waits sec seconds, then hides the indicator and releases the blocker.
	/// </summary>
	private IEnumerator DelayHideLoadingIndicator(float sec)
	{
		yield return new WaitForSeconds(sec);
		Utility.hideHalfLoadingIndicator();
        DisableBlock();
	}

    /// <summary>
    /// Collects every uncollected record the server lists, not only the one just paid. failCB runs
    /// on an empty list, on error, and after the collections start when the one just paid is not
    /// among them.
    /// </summary>
    private void DoClaimTransaction(SimpleJSON.JSONNode trascationResponse)
    {
        Utility.showLoadingIndicator(false, 0.5f);
        APIRequest request = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
        APIRequester.Instance.SendAPIRequestWithResponse(request, (responce) => {
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0)
            {
                for (int i = 0; i < responce["transactionIdList"].Count; i++)
                {
                    // Each id gets its own coroutine; they run side by side, each shows its own
                    // reward popup, and each refreshes player info when its collection finishes.
                    StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value, () =>
                    {
                        MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                    }, true));

                }
                if (failCB!=null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId))
                    this.failCB();
            }
            else
            {
                // A missing or empty list counts as failure for the pending purchase.
                if (failCB != null)
                    this.failCB();
                MainGameController.RunningGame.playerInfo.OnUpdateInfo();
            }

        }, (www, error) => {
            if (failCB != null)
                failCB();
            Utility.hideHalfLoadingIndicator();
            DisableBlock();
            MainGameController.RunningGame.playerInfo.OnUpdateInfo();
        });
    }


	/// <summary>
	/// The purchase flow comes from CheckHonyPointRemain, which may start base.LetsGo itself; this
	/// coroutine only yields one frame.
	/// </summary>
	protected override IEnumerator LetsGo<T>(T item, System.Action<SimpleJSON.JSONNode> success, System.Action fail = null){
		CheckHonyPointRemain(item, success, fail);
        yield return null;
	}

	/// <summary>
	/// restoreCallBack runs only when there is no restoreItem, and it is invoked without a null
	/// check. Otherwise the saved transaction is collected and reports through restoreFinish.
	/// </summary>
	public override void Restore(System.Action restoreCallBack, System.Action restoreFinish)
	{
        base.Restore(restoreCallBack, restoreFinish);
		System.Action CollectTransactionCB = () => {
            RemovePlayPreTransactionKey();
            restoreCallBack();
		};

		if (restoreItem == null)
		{
			CollectTransactionCB();
			return;
		}

		// The keys are deleted once the transaction is collected, so a failed collection can be
		// restored later.
		StartCoroutine( CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish, true) );
	}

	/// <summary>
	/// Removes the three keys written when a cash transaction is created and saves PlayerPrefs to
	/// disk.
	/// </summary>
	private void RemovePlayPreTransactionKey()
	{
		PlayerPrefs.DeleteKey("transaction_id");
		PlayerPrefs.DeleteKey("product_type");
		PlayerPrefs.DeleteKey("product_setting_id");
		PlayerPrefs.Save();
	}
		
	/// <summary>
	/// Set when a cash purchase is confirmed; CollectTransaction clears successCB after calling it
	/// once, and failCB stays until the next confirmation.
	/// </summary>
	private System.Action<SimpleJSON.JSONNode> successCB = null;
	private System.Action failCB = null;

	/// <summary>
	/// getSdkMessage ignores SDK results while this is null.
	/// </summary>
	private Payable paidedItem;
	/// <summary>
	/// Cleared on confirmation and set from the server's create response; CollectTransaction
	/// compares against it and clears it after success.
	/// </summary>
	private string currentTransactionId;

	/// <summary>
	/// Runs failCB, deletes the saved keys and releases the blocker; the callback fields are not
	/// cleared.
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

	private void OnTransactionSucceeded(SimpleJSON.JSONNode jsonResult)
	{
        // The SDK result's COID field is the transaction id that gets collected.
        string transactionId = (string)jsonResult["COID"];
        Debug.Log("Payment success");
        List<RewardData> rewardList = new List<RewardData>();
        // The rewards only feed the PurchaseFinish report. A gem item missing from the settings
        // gets a reward with a default Value, and the other types keep an empty list.
        if (paidedItem is PayGems)
        {
            RewardData reward = new RewardData();
            reward.RewardType = RewardType.Gem;
            if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id))
            {
                reward.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
            }

            rewardList.Add(reward);
        }
        else if (paidedItem is PayPack)
        {
            if (ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey(paidedItem.id))
            {
                rewardList = ServerSettingManager.Instance.dict_MallPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PayPeriodPack)
        {
            if (ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey(paidedItem.id))
            {
                rewardList = ServerSettingManager.Instance.dict_MallPeriodPackageSetting[paidedItem.id].rewards;
            }
        }
        else if (paidedItem is PaySubscribe)
        {
            if (ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(paidedItem.id))
            {
                rewardList = ServerSettingManager.Instance.dict_MallSubscribeSetting[paidedItem.id].bonusReward;
            }
        }
        UserActivityStream.Instance.PurchaseFinish(MainGameController.RunningGame.playerInfo.progressionLevel, paidedItem.name, paidedItem.productId, paidedItem.price, "completed", rewardList);
        // ToObservable drives the collection coroutine and Subscribe starts it. If
        // CollectTransaction already called successCB for the current transaction, the field is
        // null by completion and the later call is skipped.
        CollectTransaction(transactionId, RemovePlayPreTransactionKey).ToObservable()
            .DoOnCompleted(() => {
                try
                {
                    if (successCB != null)
                        successCB(jsonResult);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }).Subscribe();

		// These run at once, not after the collection finishes; the keys are deleted when it
		// succeeds.
        DisableBlock();
        Utility.hideHalfLoadingIndicator();
    }

    /// <summary>
    /// RCODE "0000" means success; any other code, including an empty or missing one, goes to the
    /// failure path.
    /// </summary>
    private void getSdkMessage(string str)
    {
        var purchaseJsonResult = SimpleJSON.JSON.Parse(str);
        string purchaseResult = purchaseJsonResult["RCODE"].Value;
        if (!string.IsNullOrEmpty(purchaseResult) && purchaseResult.Equals("0000"))
        {

            if (paidedItem != null)
                OnTransactionSucceeded(purchaseJsonResult);
        }
        else
        {
            if (paidedItem != null)
                OnTransactionFailed(purchaseJsonResult);
        }
    }

    /// <summary>
    /// Cash items from guest accounts go to account binding, other cash items get a balance check
    /// and a transaction, and non-cash items go straight to the base purchase.
    /// </summary>
    private void CheckHonyPointRemain(Payable item, System.Action<SimpleJSON.JSONNode> success, System.Action fail = null)
    {
        if(item.isPayCash && LoginManager.instance.IsGuest)
        {
            string email = PlayerPrefs.GetString(ConfigKey.kEcchiGuestAccount, string.Empty);
            // On successful binding, the account data is stored and the guest flag is cleared.
            // fail still runs because no purchase was made in this path.
            EcchiGamer.Sdk.Unity.EcchiGamerSDK.OpenAccountBindGame("YOUR_GAME_ID", email, (rb) => {
                if (rb.IsSuccess)
                {
                    if (!string.IsNullOrEmpty(rb.Data.user_info.user_id))
                    {
                        Hashtable paras = new Hashtable();
                        paras.Add("login_type", 5);
                        paras.Add("uid", rb.Data.user_info.user_id);
                        paras.Add("access_token", EcchiGamer.Sdk.Unity.EcchiGamerSDK.Token);
                        APIRequest request = new APIRequest(APIPath.AccountBinding, NetworkHandler.HTTP_METHOD_POST, paras);
                        APIRequester.Instance.SendAPIRequestWithResponse(request, (responseJSONNode) => {
                            
                            Config.CurrentUserData[ConfigKey.kAccountType] = "5";
                            Config.CurrentUserData[ConfigKey.kUsername] = responseJSONNode["username"];
                            Config.CurrentUserData[ConfigKey.kPassword] = responseJSONNode["login_id"];
                            LoginManager.instance.IsGuest = false;
                            Config.UpdateCurrentUserData();
                             Utility.hideHalfLoadingIndicator();
                            Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("4008_ACCOUNT_BINDED_SUCCESS"));
                            if (fail != null)
                                fail();
                        }, (www, apiError) => {
                            Utility.hideHalfLoadingIndicator();
                            Utility.ShowAlertMessageBox("ERROR", "Ecchi Login Fail");
                              if (fail != null)
                                fail();
                        }, null, 10.0f, false);
                    }
                }
                else
                {
                    Utility.hideHalfLoadingIndicator();
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("4009_ACCOUNT_BINDED_FAILED") + " : " + rb.Exception.Message);
                    if (fail != null)
                        fail();
                }
            });
        }
        else if(item.isPayCash)
        {
            // Fetches the player's coin balance with the SDK token and deserializes the reply into
            // GetUserCoinDto with Newtonsoft.Json.
            Games.Coresdk.Unity.APIUtil.Post(
                     "https://coins.example",
                     "/api/getUserCoins",
                     new Dictionary<string, string>(),
                     EcchiGamer.Sdk.Unity.EcchiGamerSDK.Token,
                     (rs) =>
                     {
                         if (rs.Exception == null)
                         {
                             GetUserCoinDto dto = Newtonsoft.Json.JsonConvert.DeserializeObject<GetUserCoinDto>(rs.Data);
                             if (dto != null)
                             {
                                 // With 50 coins and a price of 100, the player is offered the
                                 // payment page; both buttons report fail because this purchase
                                 // does not go ahead.
                                 if (dto.coins < item.price && item.isPayCash)
                                 {
                                     Utility.ShowAlertWithCancel(Localization.Get("notice"), Localization.Get("PurchaseHoneyP"), () =>
                                     {
                                         EcchiGamer.Sdk.Unity.EcchiGamerSDK.OpenPayment();
                                         if (fail != null)
                                             fail();
                                     }, () => { if (fail != null) fail(); });
                                 }
                                 else
                                 {
                                     // Stores the callbacks and item in the shared fields, then
                                     // clears the current id before the new transaction sets it.
                                     // It then blocks input and starts the base purchase, which
                                     // creates the server transaction.
                                     System.Action showConfirm = () => {
                                         failCB = fail;
                                         successCB = success;
                                         paidedItem = item;
                                         currentTransactionId = null;
                                         EnableBlock();
                                         Utility.showLoadingIndicator(false, 0.5f);
                                         StartCoroutine(base.LetsGo(item, (createResponse) =>
                                         {
                                             if (item.isPayCash)
                                             {
                                                 string transactionId = (string)createResponse["transaction_id"];
                                                 currentTransactionId = transactionId;

                                                 // The saved keys let Restore collect this
                                                 // transaction later; collection deletes them.
                                                 PlayerPrefs.SetString("transaction_id", transactionId);
                                                 // Product type is 1 by default, 2 for PayPack, 5 for
                                                 // PaySubscribe and 6 for PayPeriodPack, tested in
                                                 // that order.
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

                                                 Hashtable paras = new Hashtable();
                                                 paras.Add("token", EcchiGamer.Sdk.Unity.EcchiGamerSDK.Token);
                                                 paras.Add("transaction_id", transactionId);
                                                 APIRequest request = new APIRequest(APIPath.PayCenterPurchase, NetworkHandler.HTTP_METHOD_POST, paras);
                                                 // Once the purchase post succeeds,
                                                 // DoClaimTransaction collects every uncollected
                                                 // record, including this one.
                                                 APIRequester.Instance.SendAPIRequestWithResponse(request, (responce) => {
                                                     DoClaimTransaction(createResponse);
                                                 }, (www, error) => {
                                                     if (failCB != null)
                                                         failCB();
                                                     DisableBlock();
                                                     MainGameController.RunningGame.playerInfo.OnUpdateInfo();
                                                     Utility.hideHalfLoadingIndicator();
                                                 }, null, 10.0f, false);
                                             }
                                         }, () => {
                                             if (fail != null)
                                                 fail();
                                             DisableBlock();
                                             Utility.hideHalfLoadingIndicator();
                                         }));
                                     };
                                     // A free item skips the confirmation dialog; any other price
                                     // shows the balance and item name before continuing.
                                     if (item.price == 0)
                                     {
                                         showConfirm();
                                     }
                                     else
                                     {
                                         Utility.ShowConfirmDialog(Localization.Get("notice"), string.Format(Localization.Get("Purchase_confirm_parameter"), dto.coins, item.name),
                                                           showConfirm
                                        , () => { if (fail != null) fail(); }, true);
                                     }
                                 }
                             }
                         }
                         else
                         {
                             // A failed coin request shows an empty message box, and its button
                             // reports fail.
                             Utility.ShowAlertMessageBox("","", "", () =>
                             {
                                 if (fail != null) fail();
                             },NGUIText.Alignment.Center,0);
                         }

                     }, this);

        }
        else
        {
            StartCoroutine(base.LetsGo(item, (createResponse) =>
            {
                // Success runs before the optional popup; both paths release the blocker and hide
                // the indicator.
                success?.Invoke(createResponse);
                if (showPopup)
                {
                    Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
                }
                DisableBlock();
                Utility.hideHalfLoadingIndicator();
            }, () => {
                fail?.Invoke();
                DisableBlock();
                Utility.hideHalfLoadingIndicator();
            }));
        }
    }

    /// <summary>
    /// Only coins is read here; the other fields are filled by deserialization.
    /// </summary>
    private class GetUserCoinDto
    {
        public string result;
        public string resason;
        public string account;
        public int coins;
    }


}
