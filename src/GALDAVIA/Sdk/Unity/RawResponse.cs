/*
 * Holds a bridge response's status code, body and error.
 */
using System;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// HTTP Response
    /// </summary>
    public class RawResponse
    {
        /// <summary>
        /// State Code
        /// </summary>
        public int StatusCode { get; private set; }
        /// <summary>
        /// Response Body
        /// </summary>
        public string Data { get; private set; }
        /// <summary>
        /// 例外
        /// </summary>
        public Exception Exception { get; private set; }

        public RawResponse(int statusCode, string data, string exception)
        {
            StatusCode = statusCode;
            Data = data;

            // A null or empty error string means no exception; any other text becomes the message
            // of a plain Exception.
            if (string.IsNullOrEmpty(exception))
            {
                Exception = null;
            }
            else
            {
                Exception = new Exception(exception);
            }
        }
    }
}
