namespace GALDAVIA.Sdk.Unity.Auth
{
    /// <summary>
    /// DALBELIO's AuthInfo (user id, serial and token), joined under GALDAVIA's name.
    /// </summary>
    public class AuthInfo : DALBELIO.Sdk.Unity.Auth.AuthInfo
    {
    }
}
