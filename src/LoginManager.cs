/// <summary>
/// The sign-in state of the player.
/// </summary>
public class LoginManager
{
	private static LoginManager _instance;
	public static LoginManager instance
	{
		get
		{
			if (_instance == null)
				_instance = new LoginManager();
			return _instance;
		}
	}

	/// <summary>
	/// True while the player plays on a guest account, bound to no publisher account.
	/// </summary>
	public bool IsGuest { get; set; }
}
