/*
 * A package purchase item posted to APIPath.PurchasePackage by PayKit.
 */
using UnityEngine;

[System.Serializable]
public class PayPack : Payable
{
	public override string API
	{
		get
		{
			return APIPath.PurchasePackage;
		}
	}
}
