/*
 * A period-package purchase item posted to APIPath.PurchasePeriodPackage by PayKit.
 */
using UnityEngine;

[System.Serializable]
public class PayPeriodPack : Payable
{
	public override string API
	{
		get
		{
			return APIPath.PurchasePeriodPackage;
		}
	}
}
