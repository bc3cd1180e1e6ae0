// Stand-in for the HTTP plumbing of the server stand-ins (game server, publisher portal, coin
// service): an HttpListener on 127.0.0.1 that reads each request (query, form or JSON body, headers)
// and writes the reply; every request is served on a pool thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>One request: path without leading or doubled slashes, query and body fields.</summary>
    public sealed class Request
    {
        public string Method;
        public string Path;
        public string Body;
        /// <summary>The body when it is a JSON object, else null.</summary>
        public JObject Json;
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>();
        /// <summary>Body fields: form fields, or the top-level values of a JSON body.</summary>
        public readonly Dictionary<string, string> Form = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The first non-empty body or query field of these names, else null.</summary>
        public string Field(params string[] names)
        {
            foreach (string name in names)
            {
                string value;
                if (Form.TryGetValue(name, out value) && !string.IsNullOrEmpty(value)) return value;
                if (Query.TryGetValue(name, out value) && !string.IsNullOrEmpty(value)) return value;
            }
            return null;
        }

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The token of an "Authorization: Bearer ..." header, else null.</summary>
        public string BearerToken
        {
            get
            {
                string auth = Header("Authorization");
                if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
                string token = auth.Substring(7).Trim();
                return token.Length == 0 ? null : token;
            }
        }
    }

    public sealed class Reply
    {
        public int Status;
        public string Body;
        public string ContentType;

        public static Reply Json(int status, object value)
        {
            return new Reply { Status = status, Body = JsonConvert.SerializeObject(value), ContentType = "application/json" };
        }

        public static Reply Text(int status, string text, string contentType = "text/plain")
        {
            return new Reply { Status = status, Body = text, ContentType = contentType };
        }
    }

    public abstract class StandInServer
    {
        readonly HttpListener listener = new HttpListener();

        /// <summary>"http://127.0.0.1:PORT/".</summary>
        public string BaseUrl { get; private set; }

        protected StandInServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            var thread = new Thread(Listen) { IsBackground = true, Name = GetType().Name };
            thread.Start();
        }

        protected abstract Reply Handle(Request request);

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                reply = Handle(Read(context.Request));
            }
            catch (Exception e)
            {
                reply = Reply.Json(500, new { error = e.Message });
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = (reply.ContentType ?? "text/plain") + "; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
            }
        }

        static Request Read(HttpListenerRequest http)
        {
            var request = new Request { Method = http.HttpMethod.ToUpperInvariant() };
            string path = http.Url.AbsolutePath;
            while (path.Contains("//")) path = path.Replace("//", "/");
            request.Path = path.Trim('/');
            foreach (string key in http.Headers.AllKeys) request.Headers[key] = http.Headers[key];
            ParseUrlEncoded(http.Url.Query.TrimStart('?'), request.Query);

            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
                request.Body = reader.ReadToEnd();
            string body = request.Body.Trim();
            if (body.StartsWith("{"))
            {
                try { request.Json = JObject.Parse(body); }
                catch (JsonException) { }
            }
            if (request.Json != null)
            {
                foreach (var property in request.Json.Properties())
                    if (property.Value is JValue)
                        request.Form[property.Name] = property.Value.Type == JTokenType.Null ? null
                            : property.Value.Type == JTokenType.String ? (string)property.Value
                            : property.Value.ToString(Formatting.None);
            }
            else if (body.Contains("="))
            {
                ParseUrlEncoded(body, request.Form);
            }
            return request;
        }

        static void ParseUrlEncoded(string text, Dictionary<string, string> into)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                into[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
        }
    }
}
