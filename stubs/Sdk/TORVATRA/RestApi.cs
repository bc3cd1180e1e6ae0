// Stand-in for the TORVATRA.Unity SDK's REST API: PostPayment posts the payment as JSON to the
// payment API named by the social API info (the TORVATRA server stand-in), on the engine's frame
// loop; an HTTP error answer becomes an HttpException carrying its status code and body.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using UniRx;

namespace TORVATRA.Unity
{
    public class RawResult
    {
        public int statusCode;
        public byte[] body;
    }

    /// <summary>The API's answer: {"entry":[...]}.</summary>
    public class RestApiResult<T>
    {
        public int statusCode;
        public List<T> entry;

        public T GetFirstEntry()
        {
            if (entry == null || entry.Count == 0)
            {
                throw new InvalidDataException("the answer has no entry");
            }
            return entry[0];
        }
    }

    public static class CoreApi
    {
        public static byte[] ToBytesFromStream(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    public static class RestApiHelper
    {
        public static class Request
        {
            public static UniRx.IObservable<RestApiResult<Payment>> PostPayment(Payment payment)
            {
                return RestApi.Post<Payment>("payments", Json.JsonMapper.ToJson(payment));
            }
        }
    }

    internal static class RestApi
    {
        internal static UniRx.IObservable<RestApiResult<T>> Post<T>(string path, string body)
        {
            return Observable.Defer(() =>
            {
                var subject = new Subject<RestApiResult<T>>();
                Run(path, body, subject).ToObservable().Subscribe(_ => { }, subject.OnError);
                return subject.AsObservable();
            });
        }

        // An exception thrown here reaches the subscriber as OnError.
        private static IEnumerator Run<T>(string path, string body, Subject<RestApiResult<T>> subject)
        {
            // The subject is returned before the request starts, so subscribers attach first.
            yield return null;

            var api = SdkPlugin.nativePlugin.socialApiInfo;
            if (api == null || string.IsNullOrEmpty(api.endpoint))
            {
                throw new InitializationException("no social API info");
            }

#pragma warning disable SYSLIB0014
            var request = (HttpWebRequest) WebRequest.Create(api.endpoint + path);
#pragma warning restore SYSLIB0014
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + api.accessToken;
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            var pending = request.BeginGetResponse(null, null);
            while (!pending.IsCompleted)
            {
                yield return null;
            }

            var raw = new RawResult();
            try
            {
                using (var response = (HttpWebResponse) request.EndGetResponse(pending))
                using (var stream = response.GetResponseStream())
                {
                    raw.statusCode = (int) response.StatusCode;
                    raw.body = CoreApi.ToBytesFromStream(stream);
                }
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse)
                {
                    throw new HttpException(ex);
                }
                throw;
            }

            var result = Json.JsonMapper.ToObject<RestApiResult<T>>(Encoding.UTF8.GetString(raw.body));
            result.statusCode = raw.statusCode;
            subject.OnNext(result);
            subject.OnCompleted();
        }
    }
}
