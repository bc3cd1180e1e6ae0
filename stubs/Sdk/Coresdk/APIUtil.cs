// Stand-in for the publisher core SDK's HTTP helper (Games.Coresdk.Unity.APIUtil): the Post that
// PayCenterPatKit calls. A real HTTP POST through the engine's UnityWebRequest, run as a coroutine on
// the given MonoBehaviour: URL = host + path, JSON body from the fields, "Authorization: Bearer <token>".
// The answer carries the reply text (Data), or an Exception for no connection or a non-2xx status.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Games.Coresdk.Unity
{
    public class APIResult
    {
        public string Data;
        public Exception Exception;
    }

    public static class APIUtil
    {
        public static void Post(string host, string path, Dictionary<string, string> body, string token, Action<APIResult> callback, MonoBehaviour mono)
        {
            mono.StartCoroutine(Send(host.TrimEnd('/') + path, JsonConvert.SerializeObject(body ?? new Dictionary<string, string>()), token, callback));
        }

        static IEnumerator Send(string url, string json, string token, Action<APIResult> callback)
        {
            UnityWebRequest request = UnityWebRequest.Post(url, json, "application/json");
            if (!string.IsNullOrEmpty(token)) request.SetRequestHeader("Authorization", "Bearer " + token);
            yield return request.SendWebRequest();
            var result = new APIResult { Data = request.downloadHandler.text };
            if (request.error != null) result.Exception = new Exception(request.error);
            callback(result);
        }
    }
}
