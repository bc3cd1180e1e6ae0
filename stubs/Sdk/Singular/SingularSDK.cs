// Stand-in for the Singular Unity SDK (global namespace, as the real one): sends nothing, records what
// it is told in static fields that tests can read.
using System.Collections.Generic;
using UnityEngine;

public interface SingularLinkHandler
{
    void OnSingularLinkResolved(SingularLinkParams linkParams);
}

public class SingularLinkParams
{
    public string Deeplink { get; set; }
    public string Passthrough { get; set; }
    public bool IsDeferred { get; set; }
}

public class SingularSDK : MonoBehaviour
{
    public class RecordedEvent
    {
        public string Name;
        public Dictionary<string, object> Attributes;
    }

    public static readonly List<RecordedEvent> Events = new List<RecordedEvent>();
    public static bool Initialized;
    public static string CustomUserId;
    public static string DeviceCustomUserId;
    public static SingularLinkHandler LinkHandler;

    public static void InitializeSingularSDK()
    {
        Initialized = true;
    }

    public static void SetSingularLinkHandler(SingularLinkHandler handler)
    {
        LinkHandler = handler;
    }

    public static void SetCustomUserId(string customUserId)
    {
        CustomUserId = customUserId;
    }

    public static void SetDeviceCustomUserId(string customUserId)
    {
        DeviceCustomUserId = customUserId;
    }

    /// <summary>Name plus key/value pairs, or name plus one dictionary of attributes.</summary>
    public static void Event(string name, params object[] args)
    {
        var attributes = new Dictionary<string, object>();
        if (args.Length == 1 && args[0] is Dictionary<string, object>)
        {
            attributes = new Dictionary<string, object>((Dictionary<string, object>)args[0]);
        }
        else
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
                attributes[args[i].ToString()] = args[i + 1];
        }
        Events.Add(new RecordedEvent { Name = name, Attributes = attributes });
    }

    public static void Event(Dictionary<string, object> args, string name)
    {
        Events.Add(new RecordedEvent { Name = name, Attributes = new Dictionary<string, object>(args) });
    }
}
