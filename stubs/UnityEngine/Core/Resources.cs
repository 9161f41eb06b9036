// Stand-in for the engine's API: Resources.Load over the assets the host registers: objects registered in code,
// and the files of the project's Resources folder (JSON for ScriptableObjects and other text assets).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// This stub exposes the text only through ToString; Unity's TextAsset also has text and bytes
    /// properties.
    /// </summary>
    public class TextAsset : Object
    {
        readonly string content;
        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { content = text ?? string.Empty; }
        public override string ToString() => content;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        /// <summary>Folders holding the Resources files; the host adds the copy of src/Resources beside its program.</summary>
        internal static readonly List<string> folders = new List<string>();
        /// <summary>Builders of assets of engine types from their file text (the input actions asset, for one).</summary>
        internal static readonly Dictionary<Type, Func<string, Object>> textLoaders = new Dictionary<Type, Func<string, Object>>();

        internal static void Register(string path, Object asset) => registered[path] = asset;

        internal static void Clear()
        {
            registered.Clear();
            loaded.Clear();
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            if (registered.TryGetValue(path, out Object asset) && asset && type.IsInstanceOfType(asset)) return asset;
            if (loaded.TryGetValue((path, type), out asset) && asset) return asset;
            string file = FindFile(path);
            if (file == null) return null;
            asset = FromText(File.ReadAllText(file), type, Path.GetFileNameWithoutExtension(file));
            // Loads are cached per path and requested type, so loading one file as two types
            // builds two separate objects, while Unity returns the same asset object.
            if (asset != null) loaded[(path, type)] = asset;
            return asset;
        }

        static string FindFile(string path)
        {
            foreach (string folder in folders)
            {
                string dir = Path.Combine(folder, Path.GetDirectoryName(path) ?? string.Empty);
                if (!Directory.Exists(dir)) continue;
                foreach (string f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                    if (Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path)) return f;
            }
            return null;
        }

        static Object FromText(string text, Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (textLoaders.TryGetValue(t, out Func<string, Object> loader))
                {
                    Object o = loader(text);
                    if (o != null) o.name = name;
                    return o;
                }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var so = (ScriptableObject)Activator.CreateInstance(type, true);
                Engine.RegisterObject(so);
                JsonUtility.FromJsonOverwrite(text, so);
                so.name = name;
                Engine.CallMessage(so, "Awake");
                Engine.CallMessage(so, "OnEnable");
                return so;
            }
            if (type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(text) { name = name };
            return null;
        }
    }
}
