// Stand-in for the Unity engine: UnityWebRequest, WWW and WWWForm, handed on to one HttpClient and
// completed on the frame loop (isDone turns true in the first frame after the reply arrived).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Host setting of the stand-in networking: a request to a host listed here goes to the
        /// mapped base address instead (e.g. "coins.example" -> "http://127.0.0.1:18082"),
        /// keeping path and query. WWW honours it too.
        /// </summary>
        public static readonly Dictionary<string, string> HostMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string method;
        private readonly byte[] body;

        public string url { get; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public long responseCode { get; private set; }
        /// <summary>Null when the request succeeded.</summary>
        public string error { get; private set; }

        private UnityWebRequest(string url, string method, byte[] body)
        {
            this.url = url; this.method = method; this.body = body;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", null);
        }

        /// <summary>The string sent as it is, with this content type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = new UnityWebRequest(uri, "POST", Encoding.UTF8.GetBytes(postData ?? string.Empty));
            request.requestHeaders["Content-Type"] = contentType;
            return request;
        }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Http.Start(method, url, body, requestHeaders, reply =>
            {
                responseCode = reply.status;
                error = reply.error;
                downloadHandler.m_data = reply.body;
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's releases the request's resources,
        /// handlers included; here a sent request still completes and its reply stays readable.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        internal byte[] m_data;
        public string text { get { return m_data == null ? null : Encoding.UTF8.GetString(m_data); } }
    }
}

namespace UnityEngine
{
    /// <summary>The shared HTTP path of UnityWebRequest and WWW.</summary>
    internal static class Http
    {
        internal sealed class Reply
        {
            public int status;
            public byte[] body = new byte[0];
            public string error;
            /// <summary>The status line, e.g. "HTTP/1.1 200 OK"; null without an answer.</summary>
            public string statusLine;
        }

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        private sealed class Pending : EngineHost.IPending
        {
            public Task<Reply> task;
            public Action<Reply> done;
            public bool Ready { get { return task.IsCompleted; } }
            public void Complete() { done(task.Result); }
        }

        internal static void Start(string method, string url, byte[] body, Dictionary<string, string> headers, Action<Reply> done)
        {
            EngineHost.AddPending(new Pending { task = Send(method, url, body, headers), done = done });
        }

        /// <summary>The URL with its host replaced as UnityWebRequest.HostMap says (the device stand-ins' pages too).</summary>
        internal static string Route(string url)
        {
            Uri uri;
            string target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !UnityWebRequest.HostMap.TryGetValue(uri.Host, out target))
                return url;
            return target.TrimEnd('/') + uri.PathAndQuery;
        }

        private static async Task<Reply> Send(string method, string url, byte[] body, Dictionary<string, string> headers)
        {
            var reply = new Reply();
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), Route(url));
                if (body != null) request.Content = new ByteArrayContent(body);
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && request.Content != null)
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    else
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    reply.status = (int)response.StatusCode;
                    reply.body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    reply.statusLine = "HTTP/" + response.Version.ToString(2) + " " + reply.status + " " + response.ReasonPhrase;
                    if (reply.status >= 400) reply.error = reply.statusLine;
                }
            }
            catch (HttpRequestException)
            {
                reply = new Reply { error = "Cannot connect to destination host" };
            }
            catch (Exception e)
            {
                reply = new Reply { error = "Malformed URL: " + url + " (" + e.Message + ")" };
            }
            return reply;
        }
    }

    public class WWW : IDisposable
    {
        private Http.Reply reply;

        public bool isDone { get; private set; }
        public string text { get { return reply == null ? string.Empty : Encoding.UTF8.GetString(reply.body); } }
        /// <summary>Null when the request succeeded.</summary>
        public string error { get { return reply == null ? null : reply.error; } }
        /// <summary>The reply's status line under "STATUS" (the only header the game reads).</summary>
        public Dictionary<string, string> responseHeaders
        {
            get
            {
                var headers = new Dictionary<string, string>();
                // Unity puts every response header in this dictionary, with the status line under
                // STATUS as well; this stub fills in only STATUS, or nothing when no answer came.
                if (reply != null && reply.statusLine != null) headers["STATUS"] = reply.statusLine;
                return headers;
            }
        }

        public WWW(string url) : this(url, null) { }

        public WWW(string url, WWWForm form)
        {
            var headers = new Dictionary<string, string>();
            if (form != null) headers["Content-Type"] = "application/x-www-form-urlencoded";
            Http.Start(form == null ? "GET" : "POST", url, form == null ? null : form.data, headers, r => { reply = r; isDone = true; });
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's aborts a download still in progress;
        /// here the reply still arrives and fills text and error.
        /// </summary>
        public void Dispose() { }
    }

    public class WWWForm
    {
        private readonly StringBuilder body = new StringBuilder();

        public void AddField(string fieldName, string value)
        {
            if (body.Length > 0) body.Append('&');
            body.Append(Uri.EscapeDataString(fieldName)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
        }

        internal byte[] data { get { return Encoding.UTF8.GetBytes(body.ToString()); } }
    }
}
