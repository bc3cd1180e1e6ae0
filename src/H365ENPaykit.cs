/*
 * Runs cash purchases through an external payment SDK, then asks the game server to collect the
 * resulting transactions and show their rewards. LetsGo saves the server-created transaction id
 * and product type in PlayerPrefs, builds the payment data and starts the SDK purchase. The SDK
 * result reaches OnH365PurchaseBack, which on success calls DoClaimTransaction to list uncollected
 * transactions and run CollectTransaction on each. failCB, successCB, paidedItem and
 * currentTransactionId hold the state of the purchase in progress, and each LetsGo call overwrites
 * them. Restore collects the transaction id left in PlayerPrefs.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using System.Security.Cryptography;

using SimpleJSON;
using UniRx;

using DALBELIO.Sdk.Unity;

public class H365ENPaykit:PayKit
{
	/// <summary>
	/// Backing field for Instance; it is filled lazily on the first get, or directly through the
	/// setter.
	/// </summary>
	private static H365ENPaykit _instance = null;

	/// <summary>
	/// Static loader and setting provider shared by every instance; the provider supplies the gem
	/// and month-card image paths used for the payment item image.
	/// </summary>
	private static Selvotro.StreamingLoaderAbstract streamLoader = new Selvotro.RENVIBEXStreamingLoader();
	private static Selvotro.RENVIBEXStreamingSettingProviderAbstract settingProvider = new Selvotro.RENVIBEXStreamingSettingProvider(streamLoader);

	/// <summary>
	/// State of the purchase started by the latest LetsGo call; later SDK and server callbacks read
	/// these fields, so a second purchase started before the first finishes replaces them.
	/// </summary>
	private Action failCB = null;
	private Action<JSONNode> successCB = null;
	private Payable paidedItem = null;
	/// <summary>
	/// Transaction id from the create response; DoClaimTransaction looks for it in the uncollected
	/// list to decide whether failCB runs.
	/// </summary>
	private string currentTransactionId = null;

	/// <summary>
	/// new hides the base Instance so callers get this subclass; the first get creates a root
	/// GameObject named PayKit and attaches the component to it.
	/// </summary>
	public static new H365ENPaykit Instance {
		get {
			if( _instance == null ) {
				// Create a gameobject to host the kit
				GameObject obj = new GameObject("PayKit");
				obj.transform.parent = null;
				// Create an instance of PayKit
				_instance = obj.AddComponent<H365ENPaykit>();
			}
			return _instance;
		}
		set {
			_instance = value;
		}
	}

	/// <summary>
	/// Turns on the navigation bar's input blocker when a NavBar exists; LetsGo calls this at its
	/// start, and every exit path calls DisableBlock.
	/// </summary>
	public void EnableBlock()
	{
		if (NavBar.Instance != null)
			NavBar.Instance.EnableBlocker ();
	}

	public void DisableBlock()
	{
		if (NavBar.Instance != null)
			NavBar.Instance.DisableBlocker ();
	}
		
	/// <summary>
	/// Asks the server to collect one transaction and retries while the server answers retry=1,
	/// then hides the loading indicator and the blocker. restoreFinish runs on the first non-retry
	/// reply; showSuccessAlert decides whether a reward popup or success message appears.
	/// </summary>
	public override IEnumerator CollectTransaction(string transactionId,Action restoreFinish = null,bool showSuccessAlert = true)
	{
		Utility.showLoadingIndicator(false,0.5f);

		Hashtable paras = new Hashtable();
		paras.Add("transaction_id", transactionId);
		paras.Add("purchase_type", "dalbelio");
		bool wait = true;
		bool needRetry = true;
		int maxRetry = 3;
		WaitForSeconds delayRetry = new WaitForSeconds(2);
		JSONNode node = null;
		// The post-decrement tests the old value, so with maxRetry = 3 the request is sent at most
		// three times; a "retry" reply waits two seconds and sends it again. An API error sets
		// maxRetry to 0, which ends the loop.
		while (needRetry && (maxRetry--) > 0) 
		{
			wait = true;
			APIRequest req = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
			req.dontShowDataOutOfSync = true;
			APIRequester.Instance.SendAPIRequestWithResponse(req,
				(response) =>
				{
					// A missing retry key counts as no retry; only the exact value "1" asks for
					// another attempt.
					needRetry = response["retry"] != null && response["retry"].Value.Equals("1");
					wait = false;
					if (!needRetry) {
						node = needRetry ? null : response;
						// Collecting the saved pending transaction ends it, so its keys are deleted.
						if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();
						if (restoreFinish != null) {
							restoreFinish();
						}
						if (showSuccessAlert) {
							Debug.LogFormat("Reward reponse: {0}", response.ToString());
							// rewards may be an array or a single object; both become a RewardData
							// array for the popup. With no rewards key, a plain success alert is
							// shown instead.
							if (response["rewards"] != null) {
								if (response["rewards"].AsArray != null) {
									Utility.ShowRewardListPopup (response["rewards"].AsArray.Childs.Select ((x) => {
										return new RewardData(x);
									}).ToArray ());
								} else {
									Utility.ShowRewardListPopup (new RewardData[]{ new RewardData (response ["rewards"]) });

								}
							} else {
								Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
							}
						}

					}

				},
				(www,apiError) =>
				{
					// Setting maxRetry to 0 ends the loop, but needRetry keeps its earlier value,
					// so the two-second delay can still run once before the loop exits.
					node = null;
					wait = false;
					maxRetry = 0;
				},
				(modifyResponse) =>
				{
					// A modified or out-of-sync reply only releases the wait; needRetry keeps its
					// last value, which decides whether the delay and another request follow.
					wait = false;
				});

			// Polls once per frame until one of the three callbacks clears wait.
			while(wait)
				yield return null;

			if (needRetry)
				yield return delayRetry;
		}

		//hide wait indicator
		Utility.hideHalfLoadingIndicator();

		// The blocker is released at the end of the frame after the indicator hides.
		yield return new WaitForEndOfFrame();
		DisableBlock ();
	}

	IEnumerator DelayHideLoadingIndicator (float sec)
	{
		yield return new WaitForSeconds(sec);
		Utility.hideHalfLoadingIndicator();
		DisableBlock ();
	}

	/// <summary>
	/// Runs after the SDK reports success: fetches the server's list of uncollected transactions,
	/// which may include older ones, and collects each of them.
	/// </summary>
	private void DoClaimTransaction(JSONNode trascationResponse)
	{

		Utility.showLoadingIndicator(false, 0.5f);

		APIRequest req = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
		APIRequester.Instance.SendAPIRequestWithResponse(req,
			(responce) =>
			{
				Utility.hideHalfLoadingIndicator();
				DisableBlock ();

				// Each uncollected transaction is collected in its own coroutine; successCB fires
				// once, after the first of them is collected.
				if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0) {
					for (int i = 0; i < responce["transactionIdList"].Count; i++) {
						StartCoroutine (
							CollectTransaction (responce["transactionIdList"] [i].Value, () => {
								MainGameController.RunningGame.playerInfo.OnUpdateInfo (); 
								if (successCB != null)
									successCB (responce);
								successCB = null;
								
							})
						);
					}
					// failCB runs only when this purchase's transaction is not in the list.
					if (failCB != null && !responce["transactionIdList"].Childs.Any(x => x.Value == currentTransactionId))
						failCB ();
				} else {
					// A missing or empty list counts as failure for this purchase; player info is
					// refreshed anyway.
					if (failCB != null)
						failCB ();
					
					MainGameController.RunningGame.playerInfo.OnUpdateInfo ();
				} 
			},
			(www,error) =>
			{
				if (failCB != null)
					failCB();
				Utility.hideHalfLoadingIndicator();
				DisableBlock ();
				MainGameController.RunningGame.playerInfo.OnUpdateInfo();
			});
	}



	/// <summary>
	/// Without showing checkout.
	/// </summary>
	/// <returns>The coroutine.</returns>
	/// <param name="item">Item.</param>
	/// <typeparam name="T">The 1st type parameter.</typeparam>
	protected override IEnumerator LetsGo<T>(T item, Action<JSONNode> success, Action fail = null)
	{
		// Create request
		failCB = fail;
		// Stores the callbacks and the item so later SDK and server callbacks reach this purchase;
		// clearing currentTransactionId means no id matches until the create response arrives.
		successCB = success;
		paidedItem = item;
		currentTransactionId = null;
		EnableBlock ();
		// blocking
		Utility.showLoadingIndicator(false,0.5f);
		// Start payment flow
		yield return StartCoroutine(base.LetsGo(item,
			createResponse => {
			// Cash items go through the external SDK; for other items the create response already
			// completes the purchase.
			if(item.isPayCash){

				string transactionId = createResponse["transaction_id"].Value;
				currentTransactionId = transactionId;

				// The transaction id, product type and setting id are saved so Restore can collect
				// the transaction after a restart; RemovePlayPreTransactionKey deletes these keys.
				PlayerPrefs.SetString("transaction_id",transactionId);
				int type = 1;
				if(item is PayPack)
				{
					type = 2;
				}else if(item is PaySubscribe)
				{
					type = 5;
				}else if(item is PayPeriodPack)
				{
					type = 6;
				}
				PlayerPrefs.SetInt("product_type",type);
				PlayerPrefs.SetInt("product_setting_id",item.id);
				PlayerPrefs.Save();

				// The callback goes to the configured payment domain, or to the main API domain
				// when none is set; the path is appended directly, so the domain has to end with a
				// slash.
				string callBackUrl = string.IsNullOrEmpty(ServerSettingManager.Instance.paymentDomain) ?  APIPath.API_MAIN_DOMAIN : ServerSettingManager.Instance.paymentDomain;
				callBackUrl = callBackUrl + "api/iap_dalbelio/dalbelio_purchase";

				Debug.Log(callBackUrl);

				string imgUrl = item.iconPath;

				// A relative icon path is joined to the download URL without its leading slash,
				// e.g. "/icons/a.png" becomes dlUrl + "icons/a.png". An empty or "null" path is
				// passed on unchanged.
				if (!string.IsNullOrEmpty(item.iconPath) && item.iconPath != "null") {
					if (item.iconPath.StartsWith ("/")) {
						imgUrl = AssetsDownloader.dlUrl + item.iconPath.Remove (0, 1);
					} else {
						imgUrl = AssetsDownloader.dlUrl + item.iconPath;
					}
				}

				Debug.LogFormat("Item: {0}, {1}, {2}", item.name, item.price, item.id);

				// Gem and subscription items take their image from the streaming settings instead,
				// keyed by the item id.
				if (item.API.Equals("mall/purchase_gem"))
				{
					if (settingProvider != null)
					{
						imgUrl = AssetsDownloader.dlUrl + settingProvider.GetGemImgPath(item.id.ToString());
					}
				}
				else if (item.API.Equals("mall/subscribe"))
				{
					if (settingProvider != null)
					{
						imgUrl = AssetsDownloader.dlUrl + settingProvider.GetMonthCardImgPath(item.id.ToString());
					}
				}

				float price = item.price / 100;

				// The transaction id serves as item id, order id and message, which ties the SDK
				// order to the server transaction.
				var payItem = new DALBELIO.Sdk.Unity.Payment.PaymentItem(
					                   itemId: transactionId,
					                   itemName: item.name,
					                   unitPrice: price,
					                   quantity: 1,
					                   imageUrl: imgUrl,
					                   description: item.desc);
				
				var payData = new DALBELIO.Sdk.Unity.Payment.PaymentData(
					                  callbackUrl: callBackUrl,
					                  orderId: transactionId,
					                  message: transactionId,
					                  item: payItem,
					                  currency: "USD");

				Debug.Log("send paydata id: " + payData.OrderId);
				Debug.Log("raw price: " + item.price);
				Debug.Log("convert price: " + price);
				Debug.Log("pay data: " + payData.Item.ItemName + ", price: " + payData.Item.UnitPrice);

				Debug.Log("sent paydata call back url: " + payData.CallbackUrl);

				var bag = new UniRx.CompositeDisposable();

				// These handlers are fields, so each cash purchase replaces them;
				// OnH365PurchaseBack picks one of them from the SDK result.
				OnH365PurchaseSuccess = () => {
					DoClaimTransaction (createResponse);
				};

				OnH365PurchaseFail = (rs) => {
					Utility.ShowAlertMessageBox(Localization.Get("notice"),rs);
					Utility.hideHalfLoadingIndicator();
					DisableBlock ();
				};

				// This call returns before payment ends; base.LetsGo completes while the blocker
				// stays on until the SDK result handlers release it.
				DALBELIO.Sdk.Unity.H365SDK.PaymentClient.Purchase(payData, OnH365PurchaseBack);
			}else{

				if (success != null)
					success(createResponse);
				
				if(showPopup)
					Utility.ShowAlertMessageBox(Localization.Get("notice"),Localization.Get("purchaseSuccess"));
				
				Utility.hideHalfLoadingIndicator();
			}

		},
			() => {

			if (fail != null)
				fail ();
			
			DisableBlock ();
			Utility.hideHalfLoadingIndicator();
			
		}
		)
		);

		// Cash purchases keep the blocker on here, because their SDK and collection handlers
		// disable it later.
		if (!item.isPayCash)
			DisableBlock ();
	}

	Action<string> OnH365PurchaseFail;
	Action OnH365PurchaseSuccess;

	/// <summary>
	/// A result without an exception counts as success; otherwise the fail handler shows the
	/// exception message.
	/// </summary>
	void OnH365PurchaseBack (DALBELIO.Sdk.Unity.Payment.PurchaseResult _result)
	{
		var exception = _result.Exception;
		if (exception == null)
		{
			if (OnH365PurchaseSuccess != null)
				OnH365PurchaseSuccess ();
		}
		else
		{
			if (OnH365PurchaseFail!=null)
				OnH365PurchaseFail (exception.Message);
		}
	}

	/// <summary>
	/// Emits the SDK payment id on success or the exception on failure; Begin365Payment returns it
	/// to the caller as an observable.
	/// </summary>
	UniRx.Subject<string> paymentResult = new UniRx.Subject<string>();
	private UniRx.IObservable<string> Begin365Payment(DALBELIO.Sdk.Unity.Payment.PaymentData data)
	{
		H365SDK.PaymentClient.Purchase(data, OnSDKPurchaseCallback);
		return paymentResult;
	}

	void OnSDKPurchaseCallback (DALBELIO.Sdk.Unity.Payment.PurchaseResult result)
	{
		var exception = result.Exception;
		if (exception == null)
		{
			paymentResult.OnNext(result.Info.PaymentId);
		}
		else
		{
			paymentResult.OnError(exception);
		}
	}


	/// <summary>
	/// After the base restore, collects the transaction id stored in PlayerPrefs when restoreItem
	/// is set; otherwise clears the stored keys and calls restoreCallBack right away.
	/// </summary>
	public override void Restore(Action restoreCallBack, Action restoreFinish)
	{
		base.Restore (restoreCallBack,restoreFinish);

		Action popUpCallBack = () => {
			// Remove stored
			RemovePlayPreTransactionKey();
			restoreCallBack();
		};

		// The stored keys are cleared once the collection succeeds.
		if(restoreItem!=null){
			// Send restore; remove stored when collected
			MainThreadExecutor.instance.StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"),restoreFinish));
		}
		else{
			popUpCallBack();
		}
	}

	/// <summary>
	/// Deletes the three keys LetsGo saves for a pending cash transaction and flushes PlayerPrefs
	/// to disk.
	/// </summary>
	private void RemovePlayPreTransactionKey(){
		PlayerPrefs.DeleteKey("transaction_id");
		PlayerPrefs.DeleteKey("product_type");
		PlayerPrefs.DeleteKey("product_setting_id");
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Reports failure, drops the stored pending transaction and releases the blocker.
	/// </summary>
	private void OnTransactionFailed(JSONNode jsonResult)
	{
		if(failCB!=null)
			failCB();

		RemovePlayPreTransactionKey();
		DisableBlock ();
	}

	private void OnTransactionSucceeded(JSONNode jsonResult)
	{
		string transactionId = (string)jsonResult["COID"];
		Debug.Log("Payment success");
		List<RewardData> rewards = new List<RewardData> ();

		// A gem reward takes its amount from the mall item setting, and a missing id leaves the
		// value at its default. Other item types take the reward list from their setting, keeping
		// an empty list when the id is absent.
		if (paidedItem is PayGems) {

			RewardData reward = new RewardData ();
			reward.RewardType = RewardType.Gem;
			if (ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey (paidedItem.id)) {
				reward.Value = ServerSettingManager.Instance.dict_MallItemSetting [paidedItem.id].gems;
			}
			rewards.Add (reward);

		} else if (paidedItem is PayPack) {

			if (ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey (paidedItem.id)) {
				rewards = ServerSettingManager.Instance.dict_MallPackageSetting [paidedItem.id].rewards;
			}

		} else if (paidedItem is PayPeriodPack) {

			if (ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey (paidedItem.id)) {
				rewards = ServerSettingManager.Instance.dict_MallPeriodPackageSetting [paidedItem.id].rewards;
			}

		} else if (paidedItem is PaySubscribe) {

			if (ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey (paidedItem.id)) {
				rewards = ServerSettingManager.Instance.dict_MallSubscribeSetting [paidedItem.id].bonusReward;
			}
		}
			
		UserActivityStream.Instance.PurchaseFinish (MainGameController.RunningGame.playerInfo.progressionLevel, paidedItem.name, paidedItem.productId, paidedItem.price, "completed", rewards);

		// ToObservable runs the collection coroutine, and DoOnCompleted calls successCB once its
		// loop ends. An exception thrown by successCB is logged rather than passed on.
		CollectTransaction (transactionId, RemovePlayPreTransactionKey).ToObservable ().DoOnCompleted (() => {
			try {
				if (successCB!=null)
					successCB (jsonResult);	
			} catch (Exception e) {
				Debug.LogError (e);
			}
		}).Subscribe ();

		// These run at once, before the collection finishes; CollectTransaction hides the
		// indicator and blocker again when it ends.
		DisableBlock ();
		Utility.hideHalfLoadingIndicator ();
	}

	/// <summary>
	/// RCODE "0000" means success; any other or missing code means failure. Either way paidedItem
	/// must be set, so a message that arrives with no purchase in progress does nothing.
	/// </summary>
	private void getSdkMessage(string str)
	{
		JSONNode jsonResult = JSON.Parse(str);
		string RCODE = jsonResult["RCODE"].Value;
		if (!String.IsNullOrEmpty(RCODE) && RCODE.Equals("0000"))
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


}
