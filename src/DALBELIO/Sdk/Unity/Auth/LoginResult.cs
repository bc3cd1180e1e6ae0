/*
 * Carries the outcome of a login. On success it holds the token, on failure the exception, and the
 * other property stays null.
 */
using System;

namespace DALBELIO.Sdk.Unity.Auth
{
    public class LoginResult
    {
        public string Token { get; private set; }
        public Exception Exception { get; private set; }

        public LoginResult(string token)
        {
            Token = token;
        }

        public LoginResult(Exception exception)
        {
            Exception = exception;
        }
    }
}
