/*
 * Runs cash and non-cash purchases on top of PayKit and then collects the bought transactions from
 * the game server. LetsGo stores the caller's callbacks and item in fields and lets the base
 * create the order. For cash items it saves the transaction to PlayerPrefs, posts a payment to the
 * TORVATRA REST API and opens its payment web view. A succeeded web view leads to
 * DoClaimTransaction, which runs CollectTransaction for each uncollected record; failures run
 * failCB and release the NavBar blocker. Restore and getSdkMessage share these fields and keys,
 * and a new LetsGo overwrites those of any purchase still in flight.
 */
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TORVATRA.Unity;
using UniRx;
using UnityEngine;


public class TORVATRAPaykit : PayKit
{
	#region Fields

	/// <summary>
	/// Created on first use by the Instance getter, or assigned through its setter.
	/// </summary>
	private static TORVATRAPaykit _instance;

	/// <summary>
	/// Set by LetsGo and run on every failure path; it is never cleared here.
	/// </summary>
	private Action failCB;

	/// <summary>
	/// Set by LetsGo; CollectTransaction calls it once for the matching transaction and then nulls
	/// it.
	/// </summary>
	private Action<JSONNode> successCB;

	/// <summary>
	/// Read by OnTransactionSucceeded to pick rewards; getSdkMessage ignores messages while it is
	/// null.
	/// </summary>
	private Payable paidedItem;

	/// <summary>
	/// Holds the cash transaction id of the current purchase; CollectTransaction calls successCB
	/// only when its id equals this one.
	/// </summary>
	private string currentTransactionId;

	#endregion

	#region Properties

	/// <summary>
	/// When no instance exists, creates a new root GameObject carrying this component and marks it
	/// DontDestroyOnLoad so it survives scene loads.
	/// </summary>
	public static TORVATRAPaykit Instance
	{
		get
		{
			if (_instance == null)
			{
				var go = new GameObject("Main Camera");
				go.transform.parent = null;
				_instance = go.AddComponent<TORVATRAPaykit>();
				DontDestroyOnLoad(go);
			}
			return _instance;
		}

		set
		{
			_instance = value;
		}
	}

	#endregion

	#region Methods

	public void EnableBlock()
	{
		if(NavBar.Instance != null)
			NavBar.Instance.EnableBlocker();
	}

	public void DisableBlock()
	{
		if(NavBar.Instance != null)
			NavBar.Instance.DisableBlocker();
	}

	/// <summary>
	/// Posts the transaction id as a paycenter collect. A normal answer clears the saved keys when
	/// the id matches, runs restoreFinish, hands the response to successCB and shows the rewards or
	/// a success alert. Example: two answers with retry "1" and then a normal one give maxRetry
	/// 3→2, a 2 second wait, 2→1, a wait, then 1→0 and success.
	/// </summary>
	public override IEnumerator CollectTransaction(string transactionId, Action restoreFinish = null, bool showSuccessAlert = true)
	{
		Utility.showLoadingIndicator(false, 0.5f);

		var paras = new Hashtable();
		paras.Add("transaction_id", transactionId);
		paras.Add("purchase_type", "paycenter");

		bool wait = true;
		bool needRetry = true;
		int maxRetry = 3;
		WaitForSeconds delayRetry = new WaitForSeconds(2f);

		JSONNode node = null;
		// maxRetry counts requests. Each pass spends one before sending, so a "retry" answer sends
		// the request again, up to 3 times in all.
		while (needRetry && maxRetry > 0)
		{
			maxRetry--;
			// Reset each pass so the polling below waits for this request's own callback.
			wait = true;

			var apiRequest = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
			apiRequest.dontShowDataOutOfSync = true;

			APIRequester.Instance.SendAPIRequestWithResponse(apiRequest, response =>
			{
				// Only a "retry" field equal to "1" asks for a resend; a missing field counts as
				// done.
				needRetry = (response["retry"]!= null) && response["retry"].Value.Equals("1");
				wait = false;
				if(!needRetry)
				{
					node = needRetry ? null : response;
					// Collecting the saved pending transaction ends it, so its keys are deleted.
					if (transactionId == PlayerPrefs.GetString("transaction_id")) RemovePlayPreTransactionKey();

					if (restoreFinish != null)
					{
						restoreFinish.Invoke();
					}

					if (currentTransactionId == transactionId && successCB != null)
					{
						successCB(response);
						successCB = null;
						currentTransactionId = null;
					}

					if (showSuccessAlert)
					{
						Debug.LogFormat("Reward reponse: {0}", response.ToString());

						if (response["rewards"] != null)
						{
							// The rewards field may be an array or a single object; both become a
							// RewardData array for the popup.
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
							Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
						}
					}
				}
			}, (www, apiError) =>
			{
				node = null;
				wait = false;
				// Setting maxRetry to 0 ends the loop after this pass, so an API error is never
				// resent.
				maxRetry = 0; // fail
			}, modifyResponse =>
			{
				// data out of sync
				wait = false;
			});

			// Polls once per frame until one of the three callbacks clears wait.
			while(wait)
			{
				yield return null;
			}

			// action failed, retry won't be resend to API, so try it manually
			if (needRetry)
			{
				// The data-out-of-sync callback never changes needRetry, which is still true then,
				// so that case also waits 2 seconds and resends while requests remain.
				yield return delayRetry;
			}
		}

		// Runs on every exit: success, error or all requests spent.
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
	/// Fetches the list of uncollected transactions and starts a collect for each; the indicator
	/// and blocker are released as soon as the list arrives.
	/// </summary>
	void DoClaimTransaction(JSONNode trascationResponse)
	{
		Utility.showLoadingIndicator(false, 0.5f);
		APIRequest apiReq = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
		APIRequester.Instance.SendAPIRequestWithResponse(apiReq, (responce) =>
		{
			Utility.hideHalfLoadingIndicator();
			DisableBlock();
			// Each uncollected transaction is collected in its own coroutine. failCB runs only when
			// this purchase's transaction is not among them; a paid one reports success there.
			if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0 )
			{
				for (int i = 0; i < responce["transactionIdList"].Count; i++)
				{
					StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value,
						() =>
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
				if(failCB != null)
				{
					failCB();
				}

				MainGameController.RunningGame.playerInfo.OnUpdateInfo();
			}
		}, (www, error) =>
		{
			if (failCB != null) failCB();
			Utility.hideHalfLoadingIndicator();
			DisableBlock();
			MainGameController.RunningGame.playerInfo.OnUpdateInfo();
		});
	}

	/// <summary>
	/// Wraps the base purchase. Cash items are paid through the TORVATRA web view and finish later
	/// in callbacks; non-cash items succeed as soon as the base order succeeds.
	/// </summary>
	protected override IEnumerator LetsGo<T>(T item, Action<JSONNode> success, Action fail = null)
	{
		failCB = fail;
		successCB = success;
		paidedItem = item;
		// Cleared so a collect still running for an earlier purchase cannot match and consume this
		// purchase's successCB.
		currentTransactionId = null;
		EnableBlock();
		Utility.showLoadingIndicator(false, 0.5f);
		Debug.Log(PayCenterHelper.GetPaymentPurchasePayCode());

		yield return StartCoroutine(base.LetsGo(item, (createResponse) =>
		{
			if (item.isPayCash)
			{
				string transactionId = createResponse["transaction_id"].Value;
				currentTransactionId = transactionId;

				// Saved before paying so Restore can still collect this transaction if collection
				// does not complete.
				PlayerPrefs.SetString("transaction_id", transactionId);
				// Type code saved with the item id: 1 by default, 2 for PayPack, 5 for
				// PaySubscribe, 6 for PayPeriodPack.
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

				string imagePath = item.iconPath;
				// A leading slash is stripped before joining dlUrl, so "/icons/a.png" becomes
				// dlUrl + "icons/a.png"; an empty or "null" path is passed on as it is.
				if (!string.IsNullOrEmpty(item.iconPath) && item.iconPath != "null")
				{
					if (item.iconPath.StartsWith("/"))
					{
						imagePath = AssetsDownloader.dlUrl + item.iconPath.Remove(0, 1);
					}
					else
					{
						imagePath = AssetsDownloader.dlUrl + item.iconPath;
					}
				}

				Debug.LogFormat("Item: {0}, {1}, {2}", item.name, item.price, item.id);
				// Gem and subscribe purchases always use the image "common/<productId>.png"
				// instead of the item icon.
				if (item.API.Equals("mall/purchase_gem") || item.API.Equals("mall/subscribe"))
				{
					string DownloadUrl = "common/" + item.productId + ".png";
					imagePath = AssetsDownloader.dlUrl + DownloadUrl;
					Debug.LogError(imagePath);
				}
				// An empty paymentDomain falls back to API_MAIN_DOMAIN. The callback URL is that
				// domain plus "api/" plus the TORVATRAPurchase path.
				string callBackDomain = (string.IsNullOrEmpty(ServerSettingManager.Instance.paymentDomain) == true) ? APIPath.API_MAIN_DOMAIN : ServerSettingManager.Instance.paymentDomain;
				callBackDomain = callBackDomain + "api/" + APIPath.TORVATRAPurchase;
				try
				{
					TORVATRA.Unity.Payment payment = new TORVATRA.Unity.Payment();
					payment.callbackUrl = callBackDomain;
					payment.finishPageUrl = string.Empty;
					Debug.Log("call back url: " + payment.callbackUrl);
					PaymentItem paymentItem = new PaymentItem();
					paymentItem.itemId = transactionId;
					paymentItem.itemName = item.name;
					// The cast drops any fraction, so a price of 4.99 is sent as 4.
					paymentItem.unitPrice = (int)item.price;
					paymentItem.quantity = 1;
					paymentItem.imageUrl = imagePath;
					paymentItem.description = item.desc;
					payment.paymentItems.Add(paymentItem);

					// ObserveOnMainThread keeps the callbacks on Unity's main thread, where the UI
					// and PlayerPrefs calls must run.
					RestApiHelper.Request.PostPayment(payment).ObserveOnMainThread().Subscribe(
					(RestApiResult<TORVATRA.Unity.Payment> result) =>
					{
						try
						{
							TORVATRA.Unity.Payment OrderResult = result.GetFirstEntry();
							Debug.Log("Status Code: " + result.statusCode);
							Debug.Log("Payment ID: " + OrderResult.paymentId);
							Debug.Log("Status: " + OrderResult.status);
							Debug.Log("Ordered Date and time: " + OrderResult.orderedTime);
							Debug.Log("Transaction url: " + OrderResult.transactionUrl);

							//OpenPaymentViewAsObservable has method to command Payment Process, The webview will open and  SDK provides the result in webviewAsobservable object.
							SdkPlugin.OpenPaymentViewAsObservable(OrderResult).ObserveOnMainThread().Subscribe(
								(WebViewEvent paymentresult) =>
								{
									Debug.Log("Event: " + paymentresult.kind);
									Debug.Log("Result: " + paymentresult.value);
									Debug.Log("Message: " + paymentresult.message);
                                                                    
									// Succeeded moves on to collecting; Failed and Cancelled clean
									// up the same way and show the cancel notice; any other kind
									// is ignored and leaves the blocker on.
									switch (paymentresult.kind)
									{
										case WebViewEventKind.Succeeded:
											Debug.Log("Payment Succeeded");
											DoClaimTransaction(createResponse);
											break;
										case WebViewEventKind.Failed:
											Debug.Log("Error during purchase");
											if (failCB != null) failCB();
											DisableBlock();
											MainGameController.RunningGame.playerInfo.OnUpdateInfo();
											Utility.hideHalfLoadingIndicator();
											Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("payment_cancel_context"));
											break;
										case WebViewEventKind.Cancelled:
											Debug.Log("User cancelled the purhcase");
											if (failCB != null) failCB();
											DisableBlock();
											MainGameController.RunningGame.playerInfo.OnUpdateInfo();
											Utility.hideHalfLoadingIndicator();
											Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("payment_cancel_context"));
											break;
										default:
											break;
									}
								},
								(Exception e2) =>
								{
									Debug.Log("Error during purchase");
									if (failCB != null) failCB();
									DisableBlock();
									MainGameController.RunningGame.playerInfo.OnUpdateInfo();
									Utility.hideHalfLoadingIndicator();
								});

						}
						catch (Exception ex)
						{
							if (failCB != null) failCB();
							DisableBlock();
							MainGameController.RunningGame.playerInfo.OnUpdateInfo();
							Utility.hideHalfLoadingIndicator();
						}
					},
					(Exception ex) =>
					{
						if (failCB != null) failCB();
						DisableBlock();
						MainGameController.RunningGame.playerInfo.OnUpdateInfo();
						Utility.hideHalfLoadingIndicator();
					});



				}
				catch(Exception e)
				{
					if (failCB != null) failCB();
					DisableBlock();
					MainGameController.RunningGame.playerInfo.OnUpdateInfo();
					Utility.hideHalfLoadingIndicator();
				}

				// Shown again right after the asynchronous request starts; the payment callbacks
				// hide it.
				Utility.showLoadingIndicator(false, 0.5f);
			}
			else
			{
				// Non-cash purchases are complete once the base order succeeds.
				if (success != null)
				{
					success(createResponse);
				}

				if (showPopup)
				{
					Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));
				}

				Utility.hideHalfLoadingIndicator();
			}
		}, () =>
		{
			if (fail != null)
				fail();
			DisableBlock();
			Utility.hideHalfLoadingIndicator();
		}));

		// Cash purchases release the blocker in their callbacks, so only non-cash ones release it
		// here.
		if (!item.isPayCash)
		{
			DisableBlock();
		}
	}

	/// <summary>
	/// With no restoreItem, clears the saved keys and runs restoreCallBack at once. Otherwise it
	/// collects the saved transaction and runs restoreFinish when that succeeds; restoreCallBack is
	/// not run on that path.
	/// </summary>
	public override void Restore(Action restoreCallBack, Action restoreFinish)
	{
		base.Restore(restoreCallBack, restoreFinish);
		Action restoreCB = () => 
		{
			RemovePlayPreTransactionKey();

			restoreCallBack();
		};

		if (restoreItem == null)
		{
			restoreCB();
			return;
		}

		// The keys are deleted once this collect succeeds, so a failed one can be restored later.
		StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish, true));
	}

	/// <summary>
	/// Deletes the three keys written by LetsGo and saves PlayerPrefs.
	/// </summary>
	private void RemovePlayPreTransactionKey()
	{
		PlayerPrefs.DeleteKey("transaction_id");
		PlayerPrefs.DeleteKey("product_type");
		PlayerPrefs.DeleteKey("product_setting_id");
		PlayerPrefs.Save();
	}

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
	/// Builds the reward list from the server settings for the item's type, used only for the
	/// activity report. An id missing from the settings leaves the list empty, or a gem reward with
	/// its default value.
	/// </summary>
	private void OnTransactionSucceeded(JSONNode jsonResult)
	{
		string transactionId = (string)jsonResult["COID"];
		Debug.Log("Payment success");

		List<RewardData> rewards = new List<RewardData>();
		if(paidedItem is PayGems)
		{
			RewardData rewardData = new RewardData();
			rewardData.RewardType = RewardType.Gem;
			if(ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(paidedItem.id))
			{
				rewardData.Value = ServerSettingManager.Instance.dict_MallItemSetting[paidedItem.id].gems;
			}
			rewards.Add(rewardData);
		}
		else if (paidedItem is PayPack)
		{
			if (ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey(paidedItem.id))
			{
				rewards = ServerSettingManager.Instance.dict_MallPackageSetting[paidedItem.id].rewards;
			}
		}
		else if(paidedItem is PayPeriodPack)
		{
			if (ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey(paidedItem.id))
			{
				rewards = ServerSettingManager.Instance.dict_MallPeriodPackageSetting[paidedItem.id].rewards;
            }
        }
		else if(paidedItem is PaySubscribe)
		{
			if (ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(paidedItem.id))
			{
				rewards = ServerSettingManager.Instance.dict_MallSubscribeSetting[paidedItem.id].bonusReward;
			}
		}

		// purchaseFinish
		UserActivityStream.Instance.PurchaseFinish(MainGameController.RunningGame.playerInfo.progressionLevel, paidedItem.name, paidedItem.productId, paidedItem.price, "completed", rewards);

		// Call api: collect transaction
		CollectTransaction(transactionId, RemovePlayPreTransactionKey).ToObservable()
			.DoOnCompleted(() =>
			{
				try
				{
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

		// The blocker is released without waiting for the collect to finish; the keys are cleared
		// when it succeeds.
		DisableBlock();
		Utility.hideHalfLoadingIndicator();
	}

	/// <summary>
	/// Parses an SDK message. RCODE "0000" leads to the success path; any other or missing code
	/// leads to the failure path. Messages are ignored while paidedItem is null.
	/// </summary>
	private void getSdkMessage(string str)
	{
		var jsonResult = JSON.Parse(str);
		var rcode = jsonResult["RCODE"].Value;

		if (!string.IsNullOrEmpty(rcode) && rcode.Equals("0000"))
		{
			// Payment successful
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
}
