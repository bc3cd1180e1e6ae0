/*
 * Serializable shapes for the validation JSON: a code, a message, and a data object holding userSn
 * and uuid.
 */
using System;
using UnityEngine;
using DALBELIO.Sdk.Unity.Util;

namespace DALBELIO.Sdk.Unity.Auth
{
    [Serializable]
    public class ValidateInfo
    {
        public int code;
        public ValidateData data;
        public string message;
    }

    [Serializable]
    public class ValidateData
    {
        public string userSn;
        public string uuid;
    }
}
