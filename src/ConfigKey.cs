/// <summary>
/// Keys of the saved user data (Config.CurrentUserData) and PlayerPrefs.
/// </summary>
public static class ConfigKey
{
	public const string kEcchiGuestAccount = "EcchiGuestAccount";
	public const string kAccountType = "AccountType";
	public const string kUsername = "Username";
	public const string kPassword = "Password";
}
