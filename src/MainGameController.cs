/// <summary>
/// The running game and the player it plays for.
/// </summary>
public class MainGameController
{
	private static MainGameController runningGame;
	public static MainGameController RunningGame
	{
		get
		{
			if (runningGame == null)
				runningGame = new MainGameController();
			return runningGame;
		}
	}

	public PlayerInfo playerInfo = new PlayerInfo();
}

public class PlayerInfo
{
	public string UserID = string.Empty;
	public int progressionLevel;

	/// <summary>
	/// Shows the player's data again (after a purchase, for one); this part of the game has no view
	/// of it.
	/// </summary>
	public void OnUpdateInfo()
	{
	}
}
