// Stand-in for the Unity engine: UnityWebRequest, WWW and WWWForm, handed on to one HttpClient and
// completed on the frame loop (isDone turns true in the first frame after the reply arrived).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Host setting of the stand-in networking: a request to a host listed here goes to the
        /// mapped base address instead (e.g. "coins.example" -> "http://127.0.0.1:18082"),
        /// keeping path and query. WWW honours it too.
        /// </summary>
        public static readonly Dictionary<string, string> HostMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private UnityWebRequestAsyncOperation operation;

        public string url { get; }
        private readonly string method;
        /// <summary>Seconds of real time before the request fails; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; }
        private readonly UploadHandler uploadHandler;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone { get { return operation != null && operation.isDone; } }

        private UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandler(), null);
        }

        /// <summary>The string sent as it is, with this content type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            return new UnityWebRequest(uri, "POST", new DownloadHandler(),
                new UploadHandler { data = Encoding.UTF8.GetBytes(postData ?? string.Empty), contentType = contentType });
        }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation(this);
            var headers = new Dictionary<string, string>(requestHeaders, StringComparer.OrdinalIgnoreCase);
            byte[] body = uploadHandler?.data;
            if (body != null && !headers.ContainsKey("Content-Type"))
                headers["Content-Type"] = uploadHandler.contentType ?? "application/octet-stream";
            Http.Start(method, url, body, headers, timeout, reply =>
            {
                responseCode = reply.status;
                error = reply.error;
                result = reply.status == 0 ? Result.ConnectionError : reply.status >= 400 ? Result.ProtocolError : Result.Success;
                if (downloadHandler != null) downloadHandler.m_data = reply.body;
                operation.isDone = true;
            });
            return operation;
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }

    public class DownloadHandler
    {
        internal byte[] m_data;
        public string text { get { return m_data == null ? null : Encoding.UTF8.GetString(m_data); } }
    }


    internal sealed class UploadHandler
    {
        internal byte[] data;
        internal string contentType;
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
            public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private sealed class Pending : EngineHost.IPending
        {
            public Task<Reply> task;
            public Action<Reply> done;
            public bool Ready { get { return task.IsCompleted; } }
            public void Complete() { done(task.Result); }
        }

        internal static void Start(string method, string url, byte[] body, Dictionary<string, string> headers, int timeoutSeconds, Action<Reply> done)
        {
            EngineHost.AddPending(new Pending { task = Send(method, url, body, headers, timeoutSeconds), done = done });
        }

        internal static string Route(string url)
        {
            Uri uri;
            string target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return url;
            if (!UnityWebRequest.HostMap.TryGetValue(uri.Host, out target) && !UnityWebRequest.HostMap.TryGetValue(uri.Authority, out target))
                return url;
            return target.TrimEnd('/') + uri.PathAndQuery;
        }

        private static async Task<Reply> Send(string method, string url, byte[] body, Dictionary<string, string> headers, int timeoutSeconds)
        {
            var reply = new Reply();
            using (var cts = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
            {
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(method), Route(url));
                    if (body != null) request.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                    {
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            if (request.Content == null) request.Content = new ByteArrayContent(new byte[0]);
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        else if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using (HttpResponseMessage response = await client.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        reply.status = (int)response.StatusCode;
                        reply.body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                        string status = "HTTP/" + response.Version.ToString(2) + " " + reply.status + " " + response.ReasonPhrase;
                        reply.headers["STATUS"] = status;
                        foreach (var h in response.Headers.Concat(response.Content.Headers))
                            reply.headers[h.Key] = string.Join(", ", h.Value);
                        if (reply.status >= 400) reply.error = status;
                    }
                }
                catch (OperationCanceledException)
                {
                    reply = new Reply { error = "Request timeout" };
                }
                catch (HttpRequestException e)
                {
                    bool dns = e.InnerException is SocketException s && s.SocketErrorCode == SocketError.HostNotFound;
                    reply = new Reply { error = dns ? "Cannot resolve destination host" : "Cannot connect to destination host" };
                }
                catch (Exception e) when (e is UriFormatException || e is InvalidOperationException || e is ArgumentException)
                {
                    reply = new Reply { error = "Malformed URL: " + url };
                }
            }
            return reply;
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        private Http.Reply reply;

        public bool isDone { get; private set; }
        public override bool keepWaiting { get { return !isDone; } }
        public byte[] bytes { get { return reply == null ? new byte[0] : reply.body; } }
        public string text { get { return reply == null ? string.Empty : Encoding.UTF8.GetString(reply.body); } }
        /// <summary>Null when the request succeeded.</summary>
        public string error { get { return reply == null ? null : reply.error; } }
        /// <summary>The reply's headers, with its status line under "STATUS".</summary>
        public Dictionary<string, string> responseHeaders { get { return reply == null ? new Dictionary<string, string>() : reply.headers; } }

        public WWW(string url) : this(url, null, null, "GET") { }
        public WWW(string url, WWWForm form) : this(url, form.data, form.headers, "POST") { }

        private WWW(string url, byte[] postData, Dictionary<string, string> headers, string method)
        {
            var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (headers != null) foreach (var h in headers) all[h.Key] = h.Value;
            if (postData != null && !all.ContainsKey("Content-Type")) all["Content-Type"] = "application/x-www-form-urlencoded";
            Http.Start(method, url, postData, all, 0, r => { reply = r; isDone = true; });
        }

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

        internal Dictionary<string, string> headers
        {
            get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; }
        }
    }
}
