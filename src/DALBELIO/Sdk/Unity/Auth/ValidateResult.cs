/*
 * Turns a raw validation response into a user identity or an error. A transport exception on the
 * response is taken first; otherwise the body is parsed and only codes 0 and 200 count as success.
 */
using System;
using UnityEngine;
using DALBELIO.Sdk.Unity.Util;

namespace DALBELIO.Sdk.Unity.Auth
{
    public class ValidateResult
    {
        public string UserSn { get; private set; }
        public string UserId { get; private set; }
        public Exception Exception { get; private set; }
        public RawResponse Response { get; private set; }

        public ValidateResult(RawResponse response)
        {
            Response = response;
            parseResponse(Response);
        }

        private void parseResponse(RawResponse response)
        {
            Exception responseException = response.Exception;
            if (responseException != null)
            {
                Exception = responseException;
                return;
            }

            ValidateInfo validateInfo = JsonUtility.FromJson<ValidateInfo>(response.Data);
            // Both 0 and 200 mean success. A body with code 401, for example, falls through and
            // its message becomes the Exception.
            if (validateInfo.code == 0 || validateInfo.code == 200)
            {
                // The uuid field feeds UserId, not UserSn.
                UserSn = validateInfo.data.userSn;
                UserId = validateInfo.data.uuid;
                return;
            }

            Exception = new Exception(validateInfo.message);
        }
    }
}
