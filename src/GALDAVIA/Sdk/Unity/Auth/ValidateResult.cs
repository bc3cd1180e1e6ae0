using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.Auth
{
    /// <summary>
    /// The user info reply ({code, data{userSn, uuid}, message}: DALBELIO's ValidateInfo) read from
    /// GALDAVIA's RawResponse. DALBELIO's ValidateResult reads DALBELIO's RawResponse, so it cannot
    /// take this one.
    /// </summary>
    public class ValidateResult
    {
        public string UserSn { get; private set; }
        public string UserId { get; private set; }
        public Exception Exception { get; private set; }
        public RawResponse Response { get; private set; }

        public ValidateResult(RawResponse response)
        {
            Response = response;
            // A transport error wins; otherwise codes 0 and 200 are success and any other code
            // turns the server's message into the exception.
            if (response.Exception != null)
            {
                Exception = response.Exception;
                return;
            }

            var info = JsonUtility.FromJson<DALBELIO.Sdk.Unity.Auth.ValidateInfo>(response.Data);
            if (info != null && (info.code == 0 || info.code == 200) && info.data != null)
            {
                UserSn = info.data.userSn;
                UserId = info.data.uuid;
                return;
            }

            Exception = new Exception(info != null ? info.message : "The user info is empty.");
        }
    }
}
