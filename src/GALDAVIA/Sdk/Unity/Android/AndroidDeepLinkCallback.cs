/*
 * Receives calls from a Java callback interface through Unity's AndroidJavaProxy; the Java side
 * calls onSuccess or onFailure by name, and both hand their string unchanged to the one Action
 * given at construction, so the receiver cannot tell which was called.
 */
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.Android
{
    public class AndroidDeepLinkCallback : AndroidJavaProxy
    {
        private Action<string> m_callback;
        public AndroidDeepLinkCallback(Action<string> callback) : base("games.dalbelio.sdk.DeepLinkCallback")
        {
            m_callback = callback;
        }

        public void onSuccess(string result)
        {
            HandleCallback(result);
        }

        public void onFailure(string message)
        {
            HandleCallback(message);
        }

        private void HandleCallback(string result)
        {
            m_callback(result);
        }
    }
}
