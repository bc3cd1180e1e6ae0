/*
 * A gem purchase item whose request goes to APIPath.PurchaseGem.
 */
using UnityEngine;

[System.Serializable]
public class PayGems : Payable
{
	public int gems = 1;
    public int bonus;

    public override string API
	{
		get
		{
			return APIPath.PurchaseGem;
		}
	}
}
