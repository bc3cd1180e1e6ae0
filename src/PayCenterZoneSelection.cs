/// <summary>
/// The pay center's purchase zones (how the player pays).
/// </summary>
public class PayCenterZoneSelection
{
	public enum purchaseZone
	{
		AliPayCard,
		AliPayAliQR,
		AliPayExtendAliQR,
		UnionPay,
		WeChat,
		CreditCard,
		AboardCreditCard,
		AliPayGateURL
	}
}
