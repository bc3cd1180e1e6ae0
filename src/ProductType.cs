/// <summary>
/// Saved as "product_type" before a cash payment; the values are the codes PayKit.SetRestoreItem reads.
/// </summary>
public enum ProductType
{
	NONE = 1,
	PackSale = 2,
	MonthCard = 5,
	Package = 6
}
