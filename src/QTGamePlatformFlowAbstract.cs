/// <summary>
/// What differs between the platform builds of the game.
/// </summary>
public abstract class QTGamePlatformFlowAbstract
{
	/// <summary>
	/// The currency icon's file, under "/currency/" of the assets.
	/// </summary>
	public abstract string GetCurrencyIconFileName();
}

/// <summary>
/// The DrariVo platform build.
/// </summary>
public class DrariVoGPF : QTGamePlatformFlowAbstract
{
	public override string GetCurrencyIconFileName()
	{
		return "drarivo_coin.png";
	}
}
