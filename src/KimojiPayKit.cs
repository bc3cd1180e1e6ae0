using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using Newtonsoft.Json;
using SDKKimoji;
using SimpleJSON;
using UniRx;
using UnityEngine;

public class KimojiPayKit : PayKit
{
	public class PurchaseExtraParam
	{
		public string transactionId;

		public string gameAPIKey;

		public string platformCode;
	}

	private static KimojiPayKit _instance;

	private Action failCB;

	private Action<JSONNode> successCB;

	private Payable paidedItem;

	private string currentTransactionId;

	public static KimojiPayKit Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new GameObject("KimojiPayKit")
				{
					transform = 
					{
						parent = null
					}
				}.AddComponent<KimojiPayKit>();
			}
			return _instance;
		}
		set
		{
		}
	}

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

	public override IEnumerator CollectTransaction(string transactionId, Action restoreFinish = null, bool showSuccessAlert = true)
	{
		Utility.showLoadingIndicator(false);
		Hashtable paras = new Hashtable();
		paras.Add("transaction_id", transactionId);
		paras.Add("purchase_type", "kimoji");
		bool wait = true;
		bool needRetry = true;
		int maxRetry = 3;
		WaitForSeconds delayRetry = new WaitForSeconds(2f);
		JSONNode node = null;
		while (needRetry && maxRetry > 0)
		{
			maxRetry--;
			wait = true;
			APIRequest request = new APIRequest(APIPath.CollectTransaction, NetworkHandler.HTTP_METHOD_POST, paras);
			request.dontShowDataOutOfSync = true;
			APIRequester.Instance.SendAPIRequestWithResponse(request, delegate(JSONNode response)
			{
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
							if (response["rewards"].AsArray != null)
							{
								Utility.ShowRewardListPopup(response["rewards"].AsArray.Childs.Select((JSONNode x) => new RewardData(x)).ToArray());
							}
							else
							{
								Utility.ShowRewardListPopup(new RewardData(response["rewards"]));
							}
						}
						else
						{
							Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "", null, NGUIText.Alignment.Center);
						}
					}
				}
			}, delegate(WWW www, APIError apiError)
			{
				node = null;
				wait = false;
				maxRetry = 0;
			}, delegate(JSONNode modifyResponse)
			{
				wait = false;
			});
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

	private IEnumerator DelayHideLoadingIndicator(float sec)
	{
		yield return new WaitForSeconds(sec);
		Utility.hideHalfLoadingIndicator();
		DisableBlock();
	}

	private void DoClaimTransaction(JSONNode trascationResponse)
	{
		Utility.showLoadingIndicator(false);
		APIRequest request = new APIRequest(APIPath.GetUncollectedRecord, NetworkHandler.HTTP_METHOD_GET);
		APIRequester.Instance.SendAPIRequestWithResponse(request, delegate(JSONNode responce)
		{
			Utility.hideHalfLoadingIndicator();
			DisableBlock();
			if (responce["transactionIdList"] != null && responce["transactionIdList"].Count > 0)
			{
				for (int i = 0; i < responce["transactionIdList"].Count; i++)
				{
					StartCoroutine(CollectTransaction(responce["transactionIdList"][i].Value, delegate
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

	protected override IEnumerator LetsGo<T>(T item, Action<JSONNode> success, Action fail = null)
	{
		failCB = fail;
		successCB = success;
		paidedItem = item;
		currentTransactionId = null;
		EnableBlock();
		Utility.showLoadingIndicator(false);
		yield return StartCoroutine(base.LetsGo(item, delegate(JSONNode createResponse)
		{
			if (item.isPayCash)
			{
				string transactionId = createResponse["transaction_id"].Value;
				currentTransactionId = transactionId;
				PlayerPrefs.SetString("transaction_id", transactionId);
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
				string callbackUrl = string.IsNullOrEmpty(ServerSettingManager.Instance.paymentDomain) ? APIPath.API_MAIN_DOMAIN : ServerSettingManager.Instance.paymentDomain;
				callbackUrl = callbackUrl + "api/" + APIPath.KimojiPurchase;
				Utility.showLoadingIndicator(false);
				CallBackErr onFailed = delegate(string ex)
				{
					Debug.Log("purchase failed: " + ex);
					if (failCB != null)
					{
						failCB();
					}
					DisableBlock();
					MainGameController.RunningGame.playerInfo.OnUpdateInfo();
					Utility.hideHalfLoadingIndicator();
				};
				try
				{
					string gameApiKey = KimojiSdk.instance.getGameApiKey();
					string platformCode = KimojiSdk.instance.getPlatformCode();
					PurchaseExtraParam purchaseExtraParam = new PurchaseExtraParam
					{
						transactionId = currentTransactionId,
						gameAPIKey = gameApiKey,
						platformCode = platformCode
					};
					string extraParameters = JsonConvert.SerializeObject(purchaseExtraParam);
					Debug.Log("purchase extra param transaction: " + purchaseExtraParam.transactionId);
					PurchaseCallBack purchaseCallBack = KimojiSdk.instance.Purchase(item.name, (int)item.price, callbackUrl, extraParameters);
					CallBack onSuccess = delegate(JsonData result)
					{
						Debug.Log("success call back: " + result);
					};
					purchaseCallBack.Subscribe(onSuccess, onFailed);
				}
				catch (Exception ex)
				{
					Debug.LogFormat("exception: {0}, {1}", ex.Message, ex.StackTrace);
					onFailed(ex.Message);
				}
				CompositeDisposable disposeGroup = new CompositeDisposable();
				Observable.EveryApplicationFocus().Subscribe(delegate(bool focus)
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
				if (success != null)
				{
					success(createResponse);
				}
				if (showPopup)
				{
					Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"), "", null, NGUIText.Alignment.Center);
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
		if (!item.isPayCash)
		{
			DisableBlock();
		}
	}

	public override void Restore(Action restoreCallBack, Action restoreFinish)
	{
		base.Restore(restoreCallBack, restoreFinish);
		Action action = delegate
		{
			RemovePlayPreTransactionKey();
			restoreCallBack();
		};
		if (restoreItem == null)
		{
			action();
		}
		else
		{
			StartCoroutine(CollectTransaction(PlayerPrefs.GetString("transaction_id"), restoreFinish));
		}
	}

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

	private void OnTransactionSucceeded(JSONNode jsonResult)
	{
		string transactionId = (string)jsonResult["COID"];
		Debug.Log("Payment success");
		List<RewardData> rewards = new List<RewardData>();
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
		CollectTransaction(transactionId, RemovePlayPreTransactionKey).ToObservable().DoOnCompleted(delegate
		{
			try
			{
				if (successCB != null)
				{
					successCB(jsonResult);
				}
			}
			catch (Exception exception)
			{
				Debug.LogError(exception);
			}
		}).Subscribe();
		DisableBlock();
		Utility.hideHalfLoadingIndicator();
	}

	private void getSdkMessage(string str)
	{
		JSONNode node = JSON.Parse(str);
		string rcode = node["RCODE"].Value;
		if (!string.IsNullOrEmpty(rcode) && rcode.Equals("0000"))
		{
			if (paidedItem != null)
			{
				OnTransactionSucceeded(node);
			}
		}
		else if (paidedItem != null)
		{
			OnTransactionFailed(node);
		}
	}
}
