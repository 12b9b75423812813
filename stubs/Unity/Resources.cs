// Stand-in for the Unity engine's Resources: placeholder asset files in Resources/ beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        static Resources()
        {
            UnityHost.Resetting += () => loaded.Clear();
        }

        // The asset kind comes from the file's extension, as the importer decides it; a kind other than the one asked for gives null.
        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue(path, out Object asset) || asset == null)
            {
                asset = Import(path);
                if (asset == null)
                    return null;
                loaded[path] = asset;
            }
            return asset as T;
        }

        private static Object Import(string path)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? string.Empty);
            string name = Path.GetFileName(path);
            string file = Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, name + ".*").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name)
                : null;
            switch (file == null ? null : Path.GetExtension(file).ToLowerInvariant())
            {
                case ".prefab":
                case ".fbx":
                case ".obj":
                    return UnityHost.CreatePrefab(name);
                case ".mat":
                    return new Material(Shader.Find("Standard")) { name = name };
                default:
                    return null;
            }
        }
    }
}
