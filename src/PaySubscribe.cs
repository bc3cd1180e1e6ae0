/*
 * A subscription purchase item posted to APIPath.PurchaseSubscribe by PayKit.
 */
using UnityEngine;

[System.Serializable]
public class PaySubscribe : Payable
{
	public override string API
	{
		get
		{
			return APIPath.PurchaseSubscribe;
		}
	}
}
