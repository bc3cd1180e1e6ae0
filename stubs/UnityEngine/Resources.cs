// Stand-in for the Unity engine: Resources and TextAsset, read from the Resources folder beside
// the program. A .txt or .json file gives a TextAsset; a .prefab file lists the component type
// names (full names, one a line) of a GameObject template.
using System;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object { return Load(path) as T; }

        /// <summary>The asset at path (no extension), or null when there is none.</summary>
        public static Object Load(string path)
        {
            string full = Path.Combine(Folder, path);
            Object asset;
            if (File.Exists(full + ".json")) asset = new TextAsset(File.ReadAllText(full + ".json"));
            else if (File.Exists(full + ".txt")) asset = new TextAsset(File.ReadAllText(full + ".txt"));
            else if (File.Exists(full + ".prefab")) asset = LoadPrefab(full + ".prefab");
            else return null;
            asset.name = Path.GetFileName(path);
            return asset;
        }

        private static GameObject LoadPrefab(string file)
        {
            var template = new GameObject(Path.GetFileNameWithoutExtension(file), true);
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                Type type = FindType(line);
                if (type == null) Debug.LogError("Resources: no component type " + line + " for " + file);
                else template.AddComponent(type);
            }
            return template;
        }

        private static Type FindType(string fullName)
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
