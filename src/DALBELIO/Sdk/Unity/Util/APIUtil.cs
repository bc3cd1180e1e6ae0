using System;
using System.Collections.Generic;

using UnityEngine;

namespace DALBELIO.Sdk.Unity.Util
{
    /// <summary>
    /// The SDK's HTTP calls, handed on to GALDAVIA's APIUtil (URL = domain + path + "?" + query,
    /// Authorization header, JSON body, run on the given MonoBehaviour); its reply is handed back
    /// as DALBELIO's RawResponse.
    /// </summary>
    public static class APIUtil
    {
        public static void Get(string domain, string path, Dictionary<string, string> queries, string authorization, Action<RawResponse> callback, MonoBehaviour monoBehaviour)
        {
            GALDAVIA.Sdk.Unity.Util.APIUtil.Get(domain, path, queries, authorization, Answer(callback), monoBehaviour);
        }

        public static void Post(string domain, string path, Dictionary<string, string> queries, string authorization, string body, Action<RawResponse> callback, MonoBehaviour monoBehaviour)
        {
            GALDAVIA.Sdk.Unity.Util.APIUtil.Post(domain, path, queries, authorization, body, Answer(callback), monoBehaviour);
        }

        public static string GetQueryString(Dictionary<string, string> queries)
        {
            return GALDAVIA.Sdk.Unity.Util.APIUtil.GetQueryString(queries);
        }

        private static Action<GALDAVIA.Sdk.Unity.RawResponse> Answer(Action<RawResponse> callback)
        {
            return (response) => callback(new RawResponse(response.StatusCode, response.Data, response.Exception != null ? response.Exception.Message : null));
        }
    }
}
