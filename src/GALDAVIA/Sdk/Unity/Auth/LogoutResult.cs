using System;

namespace GALDAVIA.Sdk.Unity.Auth
{
    /// <summary>
    /// DALBELIO's LogoutResult, joined under GALDAVIA's name: a null Exception means success.
    /// </summary>
    public class LogoutResult : DALBELIO.Sdk.Unity.Auth.LogoutResult
    {
        public LogoutResult()
        {
        }

        public LogoutResult(Exception exception) : base(exception)
        {
        }
    }
}
