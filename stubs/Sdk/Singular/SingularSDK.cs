// Stand-in for the Singular Unity SDK (global namespace, as the real one): sends nothing, records the
// user id it is given and the names of the events, in static fields that tests can read.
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
    }

    public static readonly List<RecordedEvent> Events = new List<RecordedEvent>();
    public static string CustomUserId;

    public static void InitializeSingularSDK() { }

    public static void SetSingularLinkHandler(SingularLinkHandler handler) { }

    public static void SetCustomUserId(string customUserId)
    {
        CustomUserId = customUserId;
    }

    public static void SetDeviceCustomUserId(string customUserId) { }

    /// <summary>Name plus key/value pairs, or name plus one dictionary of attributes.</summary>
    public static void Event(string name, params object[] args)
    {
        Events.Add(new RecordedEvent { Name = name });
    }

    public static void Event(Dictionary<string, object> args, string name)
    {
        Events.Add(new RecordedEvent { Name = name });
    }
}
