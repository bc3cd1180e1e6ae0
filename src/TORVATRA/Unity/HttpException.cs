/*
 * Turns a WebException that carries an HTTP response into an exception that exposes the status
 * code and the full body bytes as a RawResult. InitializationException is a plain exception type
 * with the three usual constructors.
 */
using System;
using System.IO;
using System.Net;

namespace TORVATRA.Unity
{
    /// <summary>
    /// Rawレスポンスから生成できる例外
    /// </summary>
    public class HttpException : WebException
    {
        public RawResult result { get; private set; }

        /// <summary>
        /// The base gets the inner message, the exception itself and its status, but no response.
        /// </summary>
        public HttpException(WebException innerException) : base(innerException.Message, innerException,
            innerException.Status, null)
        {
            // Disposes the response after reading, so the body is read once here and the inner
            // exception's response is disposed afterwards.
            using (var response = innerException.Response as HttpWebResponse)
            {
                if (response == null)
                {
                    // A WebException without an HTTP response, such as a failed connection, makes
                    // this constructor itself throw.
                    throw new ArgumentException("innerException must have HttpWebResponse");
                }

                // For a 404 reply, result.statusCode is 404 and body holds the bytes the server
                // returned.
                var raw = new RawResult {statusCode = (int) response.StatusCode};

                using (Stream stream = response.GetResponseStream())
                {
                    raw.body = CoreApi.ToBytesFromStream(stream);
                }

                result = raw;
            }
        }
    }

    public class InitializationException : Exception
    {
        public InitializationException()
        {
        }

        public InitializationException(string message) : base(message)
        {
        }

        public InitializationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
