using System.Globalization;

public static class Converter
{
	/// <summary>
	/// A price in hundredths ("499") as an amount in the currency's units (4.99); text that is no
	/// number gives 0.
	/// </summary>
	public static decimal TransCurrency(string price)
	{
		decimal hundredths;
		if (!decimal.TryParse(price, NumberStyles.Float, CultureInfo.InvariantCulture, out hundredths))
			return 0m;
		return hundredths / 100m;
	}
}
