/*
 * Carries a logout outcome. Exception stays null when the parameterless constructor reports
 * success.
 */
using System;

namespace DALBELIO.Sdk.Unity.Auth
{
    public class LogoutResult
    {
        public Exception Exception { get; private set; }

        public LogoutResult()
        {
        }

        public LogoutResult(Exception exception)
        {
            Exception = exception;
        }
    }
}
