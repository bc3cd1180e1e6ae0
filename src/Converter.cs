using System.Globalization;

public static class Converter
{
	/// <summary>
	/// A price in hundredths ("499") as an amount in the currency's units (4.99).
	/// </summary>
	public static decimal TransCurrency(string price)
	{
		return decimal.Parse(price, NumberStyles.Float, CultureInfo.InvariantCulture) / 100m;
	}
}
