using System;

namespace GALDAVIA.Sdk.Unity.Auth
{
    /// <summary>
    /// DALBELIO's LoginResult, joined under GALDAVIA's name: Token on success, Exception on failure.
    /// </summary>
    public class LoginResult : DALBELIO.Sdk.Unity.Auth.LoginResult
    {
        public LoginResult(string token) : base(token)
        {
        }

        public LoginResult(Exception exception) : base(exception)
        {
        }
    }
}
