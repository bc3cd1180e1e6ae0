/*
 * Implements a Java callback interface through Unity's Android bridge and sends both the success
 * and the failure string to one C# handler, so the handler cannot tell them apart.
 */
using System;
using UnityEngine;

namespace DALBELIO.Sdk.Unity.Android
{
  public class AndroidDeepLinkCallback : AndroidJavaProxy
  {
    private Action<string> m_callback;

    public AndroidDeepLinkCallback(System.Action<string> callback) : base("games.dalbelio.sdk.DeepLinkCallback")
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
