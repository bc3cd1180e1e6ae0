// Stand-in for the Unity engine: the device side of the player (UnitySendMessage, opened URLs).
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class AndroidDevice
    {
        private static readonly ConcurrentQueue<(string go, string method, string message)> messages =
            new ConcurrentQueue<(string, string, string)>();

        /// <summary>Every URL handed to the system browser, oldest first.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>Java's UnityPlayer.UnitySendMessage: delivered on the next frame.</summary>
        public static void UnitySendMessage(string gameObject, string method, string message)
        {
            messages.Enqueue((gameObject, method, message));
        }

        internal static void OpenUrl(string url)
        {
            OpenedUrls.Add(url);
        }

        internal static void Deliver()
        {
            int n = messages.Count;
            for (int i = 0; i < n && messages.TryDequeue(out var m); i++)
            {
                GameObject target = GameObject.Find(m.go);
                if (target == null) Debug.LogError("UnitySendMessage: object " + m.go + " not found");
                else target.SendMessage(m.method, m.message);
            }
        }

        internal static void Clear()
        {
            while (messages.TryDequeue(out _)) { }
            OpenedUrls.Clear();
        }
    }
}
