/*
 * Holds a status code, a body and an optional error built from a message string. Both a null
 * message and an empty message mean there is no error, so callers test Exception for null.
 */
using System;
namespace DALBELIO.Sdk.Unity {
    public class RawResponse {
        public int StatusCode { get; private set; }
        public string Data { get;  private set; }
        public Exception Exception { get;  private set; }

        public RawResponse(int statusCode, string data,  string exception) {
            StatusCode = statusCode;
            Data = data;
            if(string.IsNullOrEmpty(exception))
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
