using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Networking;

namespace GALDAVIA.Sdk.Unity.Util
{
    /// <summary>
    /// HTTP calls of the SDK: URL = domain + path + "?" + query, an optional Authorization header,
    /// a JSON body for POST. The request runs as a coroutine of the given MonoBehaviour and always
    /// answers one RawResponse (status 0 and the error text when there was no HTTP answer).
    /// </summary>
    public static class APIUtil
    {
        public static void Get(string domain, string path, Dictionary<string, string> queries, string authorization, Action<RawResponse> callback, MonoBehaviour monoBehaviour)
        {
            var request = UnityWebRequest.Get(GetURL(domain, path, queries));
            monoBehaviour.StartCoroutine(Send(request, authorization, callback));
        }

        public static void Post(string domain, string path, Dictionary<string, string> queries, string authorization, string body, Action<RawResponse> callback, MonoBehaviour monoBehaviour)
        {
            var request = UnityWebRequest.Post(GetURL(domain, path, queries), body, "application/json");
            monoBehaviour.StartCoroutine(Send(request, authorization, callback));
        }

        /// <summary>
        /// Example: {a: "1", b: "x y"} gives "a=1&amp;b=x%20y"; a null value is sent empty.
        /// </summary>
        public static string GetQueryString(Dictionary<string, string> queries)
        {
            if (queries == null)
            {
                return "";
            }
            return string.Join("&", queries.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        }

        private static string GetURL(string domain, string path, Dictionary<string, string> queries)
        {
            var query = GetQueryString(queries);
            return string.IsNullOrEmpty(query) ? domain + path : domain + path + "?" + query;
        }

        private static IEnumerator Send(UnityWebRequest request, string authorization, Action<RawResponse> callback)
        {
            if (!string.IsNullOrEmpty(authorization))
            {
                request.SetRequestHeader("Authorization", authorization);
            }

            yield return request.SendWebRequest();

            // Data is never null, so callers can compare it without a null check.
            var response = new RawResponse((int)request.responseCode, request.downloadHandler.text ?? "", request.error);
            request.Dispose();
            callback(response);
        }
    }
}
