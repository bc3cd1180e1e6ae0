// Stand-in for the Unity engine: Resources and TextAsset, read from the Resources folder beside
// the program (or env UNITY_RESOURCES). A text file gives a TextAsset; a .prefab file lists the
// component type names (full names, one a line) of a GameObject template.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_bytes;
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }
        public string text { get { return new UTF8Encoding(false).GetString(m_bytes).TrimStart('\uFEFF'); } }
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        private static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml" };

        private static string Folder
        {
            get
            {
                string env = System.Environment.GetEnvironmentVariable("UNITY_RESOURCES");
                return string.IsNullOrEmpty(env) ? Path.Combine(AppContext.BaseDirectory, "Resources") : env;
            }
        }

        public static T Load<T>(string path) where T : Object { return Load(path) as T; }

        /// <summary>The asset at path (no extension), or null when there is none.</summary>
        public static Object Load(string path)
        {
            Object asset;
            if (cache.TryGetValue(path, out asset) && Object.Alive(asset)) return asset;
            string full = Path.Combine(Folder, path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir, Path.GetFileName(full) + ".*")
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(full));
            if (file == null) return null;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".prefab") asset = LoadPrefab(file);
            else if (textExtensions.Contains(ext)) asset = new TextAsset(File.ReadAllBytes(file));
            else return null;
            asset.name = Path.GetFileNameWithoutExtension(file);
            cache[path] = asset;
            return asset;
        }

        private static GameObject LoadPrefab(string file)
        {
            var template = new GameObject(Path.GetFileNameWithoutExtension(file), true);
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Type type = FindType(line);
                if (type == null) Debug.LogError("Resources: no component type " + line + " for " + file);
                else template.AddComponent(type);
            }
            return template;
        }

        internal static Type FindType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }
    }
}
