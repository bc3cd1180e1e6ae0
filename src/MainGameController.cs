using System;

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
	/// Raised when the player's data must be shown again (after a purchase, for one).
	/// </summary>
	public event Action InfoUpdated;
	public int updateCount;

	public void OnUpdateInfo()
	{
		updateCount++;
		if (InfoUpdated != null)
			InfoUpdated();
	}
}
