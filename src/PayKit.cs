/*
 * Runs one purchase at a time on the shared instance: PayForIt starts LetsGo, which posts the item
 * to its own endpoint, retrying on a "retry" reply, and then calls success or fail. A purchase
 * left pending from an earlier session is found through three PlayerPrefs keys, which Restore
 * reads and SetRestoreItem turns back into a Payable. LetsGo, SetParams, Restore and
 * CollectTransaction are virtual for subclasses, and the base CollectTransaction does no work.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using SimpleJSON;

public abstract class PayKit : MonoBehaviour
{
    public enum Payment
    {
        Cancel,
        GooglePlay,
        AppleAppStore,
        OneStore
    }
    /// <summary>
    /// The running LetsGo coroutine, or null when idle; PayForIt refuses to start while it is set,
    /// and base LetsGo resets it at its end.
    /// </summary>
    protected Coroutine co;
    /// <summary>
    /// Item rebuilt by SetRestoreItem from the saved keys, for a subclass's Restore to collect.
    /// </summary>
    public Payable restoreItem;
    /// <summary>
    /// Resolves to DrariVoPaykit.Instance, which PayForIt and GetInstance both use.
    /// </summary>
    public static PayKit Instance
    {
        get { return DrariVoPaykit.Instance; }
    }
    public static PayKit GetInstance()
    {
        return Instance;
    }

    /// <summary>
    /// Set by PayForIt for each purchase and checked before the success alert shows.
    /// </summary>
    public bool showPopup = true;
    /// <summary>
    /// With no instance, or with a purchase already running, fail runs at once and nothing is sent.
    /// Otherwise the item's transaction is reset to empty and LetsGo's coroutine is kept in co.
    /// </summary>
    public static void PayForIt<T>(T item, Action<JSONNode> success,

        Action fail = null, bool showPopup = true)

        where T : Payable

    {
        PayKit paykit = Instance;

        if (paykit != null && paykit.co == null)
        {
            paykit.showPopup = showPopup;
            item.transaction = string.Empty;
            paykit.co = paykit.StartCoroutine

            (paykit.LetsGo(item, success, fail));
        }
        else
        {
            if (fail != null)
            {
                fail();
            }
        }
    }

    /// <summary>
    /// Waits one second, then posts the item's params to item.API up to three times; a final reply
    /// is passed to success, while a request error or a retry reply on the last attempt calls fail.
    /// </summary>
    protected virtual IEnumerator LetsGo<T>(T item,
        Action<JSONNode> success, Action fail = null)

        where T : Payable
    {
        bool wait = true;

        yield return new WaitForSeconds(1);

        bool needRetry = true;
        int maxRetry = 3;
        WaitForSeconds delayRetry = new WaitForSeconds(2);

        JSONNode node = null;

        Hashtable paras = new Hashtable();
        this.SetParams(paras, item);

        while (needRetry && maxRetry > 0)
        {
            --maxRetry;

            wait = true;

            APIRequest.APICall(item.API, NetworkHandler.HTTP_METHOD_POST, paras, (response) => {
                needRetry = response["retry"] != null && response["retry"].Value.Equals("1");
                node = needRetry ? null : response;
                wait = false;
            }, () => {
                node = null;
                wait = false;
                // A request error stops further attempts; if it was the first attempt, needRetry
                // is still true and the 2-second delay runs before the loop ends.
                maxRetry = 0;
            }, forceSSL: true);

            while (wait)
            {
                yield return null;
            }

            if (needRetry)
            {
                yield return delayRetry;
            }
        }

        // node stays null after a request error or a "retry" reply to the last attempt, and either
        // case leads to fail.
        if (node != null)
        {
            if(showPopup) Utility.ShowAlertMessageBox(Localization.Get("notice"), Localization.Get("purchaseSuccess"));

            if (success != null)
            {
                success(node);
            }
        }
        else
        {
            if (fail != null)
            {
                fail();
            }
        }

        // Reset after success or fail has run, so PayForIt can start the next purchase.
        co = null;
    }

    /// <summary>
    /// Puts the item's id under "id"; subclasses can add more fields to the same table.
    /// </summary>
    protected virtual void SetParams<T>

        (Hashtable paras, T item) where T : Payable
    {
        paras["id"] = item.id;
    }

    /// <summary>
    /// A saved transaction_id means a purchase was left unfinished, and its saved type and setting
    /// id rebuild restoreItem. Without the key failCallback runs and restoreItem is left unchanged.
    /// </summary>
    public virtual void Restore(Action failCallback, Action restoreFinish)
    {
        //recover.
        if(PlayerPrefs.HasKey("transaction_id"))
        {
            int itemType = PlayerPrefs.GetInt("product_type");
            int settingID = PlayerPrefs.GetInt("product_setting_id");
            SetRestoreItem(itemType, settingID);
        }else
        {
            failCallback();
        }
    }

   /// <summary>
   /// Maps codes 1, 2, 5 and 6 to a new PayGems, PayPack, PaySubscribe or PayPeriodPack built from
   /// the matching server setting and marked as a cash purchase. An unknown code, or a setting id
   /// missing from its dictionary, leaves restoreItem as it was.
   /// </summary>
   public void SetRestoreItem(int itemType, int settingID) {
        switch (itemType) {
           case 1:
               MallItemSetting mallItemSetting = ServerSettingManager.Instance.dict_MallItemSetting.ContainsKey(settingID) ? ServerSettingManager.Instance.dict_MallItemSetting[settingID] : null;
               if (mallItemSetting != null) {
                   restoreItem = new PayGems() {
                       id = mallItemSetting.id,
                       price = mallItemSetting.price,
                       gems = mallItemSetting.gems,
                       productId = mallItemSetting.productId,
                       adjustTrackToken = mallItemSetting.adjustToken,
                       adjustPrice = mallItemSetting.adjustPrice,
                       isPayCash = true,
                       currencyType = mallItemSetting.currencyType
                   };
               }
               break;

           case 2:
               MallPackageSetting mallPackageSetting = ServerSettingManager.Instance.dict_MallPackageSetting.ContainsKey(settingID) ? ServerSettingManager.Instance.dict_MallPackageSetting[settingID] : null;
               if (mallPackageSetting != null) {
                   restoreItem = new PayPack() {
                       id = mallPackageSetting.id,
                       name = mallPackageSetting.name,
                       price = mallPackageSetting.price,
                       productId = mallPackageSetting.productId,
                       adjustTrackToken = mallPackageSetting.adjustToken,
                       adjustPrice = mallPackageSetting.adjustPrice,
                       iconPath = mallPackageSetting.iconUrl,
                       isPayCash = true,
                       currencyType = mallPackageSetting.currencyType
                   };
               }
               break;

            case 5: //subscribe type
                var mallSubscribeSetting = ServerSettingManager.Instance.dict_MallSubscribeSetting.ContainsKey(settingID) ? ServerSettingManager.Instance.dict_MallSubscribeSetting[settingID] : null;
                if(mallSubscribeSetting != null) {
                    restoreItem = new PaySubscribe() {
						id = mallSubscribeSetting.id,
						name = mallSubscribeSetting.name,
						price = mallSubscribeSetting.price,
						productId = mallSubscribeSetting.productId,
						adjustTrackToken = mallSubscribeSetting.adjustToken,
						adjustPrice = mallSubscribeSetting.adjustPrice,
						isPayCash = true,
						currencyType = mallSubscribeSetting.currencyType
					};
                }
                break;

           case 6:
               MallPeriodPackageSetting periodPackageSetting = ServerSettingManager.Instance.dict_MallPeriodPackageSetting.ContainsKey(settingID) ? ServerSettingManager.Instance.dict_MallPeriodPackageSetting[settingID] : null;
               if (periodPackageSetting != null) {
                        restoreItem = new PayPeriodPack() {
                           id = periodPackageSetting.id,
                           name = periodPackageSetting.name,
                           price = periodPackageSetting.price,
                           productId = periodPackageSetting.productId,
                           adjustTrackToken = periodPackageSetting.adjustToken,
                           adjustPrice = periodPackageSetting.adjustPrice,
                           iconPath = periodPackageSetting.iconUrl,
                           isPayCash = true,
                           currencyType = periodPackageSetting.currencyType
                        };
               }
               break;

        }
   }

    /// <summary>
    /// Yields once and does nothing else; NutakuPatKit supplies the real collect.
    /// </summary>
    public virtual IEnumerator CollectTransaction(string transactionId, Action restoreFinish = null, bool showSuccessAlert = true) { yield return 0; }

}
