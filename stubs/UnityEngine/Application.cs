// Stand-in for the Unity engine: Application, SystemLanguage, SystemInfo, Debug, Screen, Input,
// Mathf, Vector3, Camera, Material.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>The languages the SDKs tell apart (Unity's enum has more).</summary>
    public enum SystemLanguage { Chinese, ChineseSimplified, ChineseTraditional, English, Vietnamese }

    public static class Application
    {
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        /// <summary>The stand-in device and app.</summary>
        public static SystemLanguage systemLanguage { get; } = SystemLanguage.English;
        /// <summary>
        /// These are fixed values here. In Unity, identifier and version come from the installed
        /// app's package.
        /// </summary>
        public static string identifier { get; } = "com.example.game";
        public static string version { get; } = "1.0.0";
        internal const string advertisingIdentifier = "38400000-8cf0-11bd-b23e-10b96e40000d";

        /// <summary>Set by the host (tests use a folder of their own).</summary>

        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");

        /// <summary>Scenes are not written: LoadLevel only records the name.</summary>
        public static string loadedLevelName { get; internal set; } = string.Empty;

        public static void LoadLevel(string name) { loadedLevelName = name; }

        /// <summary>Hands the URL to the device (recorded in AndroidDevice.OpenedUrls).</summary>
        public static void OpenURL(string url) { AndroidDevice.OpenUrl(url); }

        /// <summary>Answers on the next frame with advertisingIdentifier, tracking enabled.</summary>
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback delegateMethod)
        {
            EngineHost.Post(() => delegateMethod(advertisingIdentifier, true, string.Empty));
            return true;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed names. Unity reports the real device's model and name.
        /// </summary>
        public static string deviceModel { get; } = "Stand-in Phone";
        public static string deviceName { get; } = "Stand-in";
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogFormat(string format, params object[] args) { Console.WriteLine(format, args); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogErrorFormat(string format, params object[] args) { Console.WriteLine("Error: " + string.Format(format, args)); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    public static class Screen
    {
        /// <summary>
        /// The host can set these here. Unity's Screen.width and Screen.height are read-only and
        /// follow the display.
        /// </summary>
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    public static class Input
    {
        /// <summary>Set by the host to move the pointer.</summary>
        public static Vector3 mousePosition { get; set; }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public override bool Equals(object o) { return o is Vector3 v && x == v.x && y == v.y && z == v.z; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Material(string name) { this.name = name; }
        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { float v; return floats.TryGetValue(name, out v) ? v : 0f; }
    }
}
