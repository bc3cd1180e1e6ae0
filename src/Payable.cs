/*
 * Describes one purchasable item; each subclass names its purchase endpoint through API, and
 * PayKit posts the item's id there.
 */
using System;
using UnityEngine;
using SimpleJSON;

[Serializable]
public abstract class Payable
{
	public string name = string.Empty;
	public string desc = string.Empty;
	public string productId = "";
	public string adjustTrackToken = "";
	public string iconPath = "";
	public float price = 8;
	public string transaction 	= string.Empty;
	public int id;
	public double adjustPrice;
	public int currencyType;
	public bool isPayCash;
    public double usd;
	public abstract string API
	{
		get;
	}
}
