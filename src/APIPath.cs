using System;

/// <summary>
/// Server paths of the game API, joined to API_MAIN_DOMAIN (which ends with "/").
/// </summary>
public class APIPath
{
	/// <summary>
	/// The game server; a setting (env API_MAIN_DOMAIN), the loopback server by default.
	/// </summary>
	public static string API_MAIN_DOMAIN = Environment.GetEnvironmentVariable("API_MAIN_DOMAIN") ?? "http://127.0.0.1:18080/";

	public const string PurchaseGem = "mall/purchase_gem";
	public const string PurchasePackage = "mall/purchase_package";
	public const string PurchasePeriodPackage = "mall/purchase_period_package";
	public const string PurchaseSubscribe = "mall/subscribe";
	public const string CollectTransaction = "mall/collect_transaction";
	public const string GetUncollectedRecord = "mall/uncollected_record";
	public const string BC8XPurchase = "mall/bc8x_purchase";
	public const string PayCenterPurchase = "mall/paycenter_purchase";
	public const string AccountBinding = "user/account_binding";
	public const string KimojiPurchase = "iap_kimoji/kimoji_purchase";
	public const string NutakuPurchase = "iap_nutaku/nutaku_purchase";
	public const string TORVATRAPurchase = "iap_torvatra/torvatra_purchase";
}
