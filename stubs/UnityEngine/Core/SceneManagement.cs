// Stand-in for the engine's API: scenes and SceneManager over the scenes the host registers (a name, a path and
// a builder that makes the objects a scene file would hold), LoadScene, LoadSceneAsync with its progress over
// frames, sceneLoaded, and AsyncOperation.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal float progressValue;
        internal bool done;
        public bool isDone => done;
        public float progress => progressValue;
        public bool allowSceneActivation { get; set; } = true;
        /// <summary>
        /// A handler added after Complete has run is never called here; Unity calls a handler added
        /// to an operation that is already done at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            progressValue = 1f;
            done = true;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int nextHandle;
        public readonly int handle = ++nextHandle;
        public string name, path;
        public int buildIndex = -1;
        public bool isLoaded;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    internal sealed class SceneEntry
    {
        public string name, path;
        public int buildIndex;
        public Action build;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public string path => data?.path;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null && data.isLoaded;

        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneManager
    {
        static readonly List<SceneEntry> entries = new List<SceneEntry>();
        static readonly List<SceneData> loadedScenes = new List<SceneData>();
        static SceneData active, building, dontDestroy;
        static readonly List<(SceneEntry entry, AsyncOperation op, LoadSceneMode mode, int frames)> pending = new List<(SceneEntry, AsyncOperation, LoadSceneMode, int)>();
        const int AsyncFrames = 3;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Registers a scene the host can build, by name and path.</summary>
        internal static void Register(string name, string path, Action build)
        {
            // A scene registered again keeps its build index (a second host session registers every scene anew).
            int at = entries.FindIndex(e => e.name == name);
            var entry = new SceneEntry { name = name, path = path, build = build, buildIndex = at >= 0 ? at : entries.Count };
            if (at >= 0) entries[at] = entry;
            else entries.Add(entry);
        }

        internal static IEnumerable<string> RegisteredNames()
        {
            foreach (SceneEntry e in entries) yield return e.name;
        }

        internal static SceneEntry Find(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;
            return entries.Find(e => e.name == nameOrPath || e.path == nameOrPath);
        }

        internal static SceneEntry Find(int index) => index >= 0 && index < entries.Count ? entries[index] : null;

        /// <summary>The scene new objects go into: the one being built, else the active one (made on demand).</summary>
        internal static SceneData BuildTarget
        {
            get
            {
                if (building != null) return building;
                if (active == null)
                {
                    active = new SceneData { name = "Untitled", path = string.Empty, isLoaded = true };
                    loadedScenes.Add(active);
                }
                return active;
            }
        }

        internal static IEnumerable<SceneData> AllScenes()
        {
            var all = new List<SceneData>(loadedScenes);
            if (dontDestroy != null) all.Add(dontDestroy);
            return all;
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            // A child object is ignored silently here, where Unity warns that DontDestroyOnLoad
            // only works for root objects.
            if (root.isAsset || root.transform.parent != null) return;
            if (dontDestroy == null) dontDestroy = new SceneData { name = "DontDestroyOnLoad", path = string.Empty, isLoaded = true };
            Engine.RemoveRoot(root);
            Engine.AddRoot(root, dontDestroy);
        }

        public static Scene GetActiveScene() => new Scene(active);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!scene.IsValid() || go.transform.parent != null) return;
            Engine.RemoveRoot(go);
            Engine.AddRoot(go, scene.data);
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(Require(Find(sceneBuildIndex), "#" + sceneBuildIndex), mode, null);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => QueueAsync(Find(sceneName), sceneName, mode);

        static SceneEntry Require(SceneEntry entry, string name)
        {
            if (entry == null)
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return entry;
        }

        static void Queue(SceneEntry entry, LoadSceneMode mode, AsyncOperation op)
        {
            if (entry != null) pending.Add((entry, op, mode, 0));
        }

        static AsyncOperation QueueAsync(SceneEntry entry, string name, LoadSceneMode mode)
        {
            if (Require(entry, name) == null) return null;
            var op = new AsyncOperation();
            pending.Add((entry, op, mode, AsyncFrames));
            return op;
        }

        /// <summary>At the end of a frame: advances async loads and loads the scenes that are due.</summary>
        internal static void ProcessPending()
        {
            for (int i = 0; i < pending.Count; i++)
            {
                var p = pending[i];
                if (p.op != null && (p.frames > 0 || !p.op.allowSceneActivation))
                {
                    if (p.frames > 0) p.frames--;
                    // Unlike Unity, where the time an async load takes depends on the content, an
                    // async load here takes a fixed number of calls: progress goes 0.3, 0.6 and
                    // 0.9 over three calls, and the scene loads on the fourth, or later if
                    // activation is held back.
                    p.op.progressValue = 0.9f * (AsyncFrames - p.frames) / AsyncFrames;
                    pending[i] = p;
                    continue;
                }
                pending.RemoveAt(i);
                Load(p.entry, p.mode);
                p.op?.Complete();
                return;
            }
        }

        /// <summary>Loads a registered scene at once, as the host's start and its load command do.</summary>
        internal static bool LoadNow(string nameOrPath)
        {
            SceneEntry entry = Find(nameOrPath);
            if (entry == null) return false;
            Load(entry, LoadSceneMode.Single);
            return true;
        }

        static void Unload(SceneData scene)
        {
            foreach (GameObject go in scene.roots.ToArray()) Engine.DestroyNow(go);
            scene.isLoaded = false;
            loadedScenes.Remove(scene);
        }

        static void Load(SceneEntry entry, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData old in loadedScenes.ToArray()) Unload(old);
            var scene = new SceneData { name = entry.name, path = entry.path, buildIndex = entry.buildIndex, isLoaded = true };
            loadedScenes.Add(scene);
            if (mode == LoadSceneMode.Single || active == null) active = scene;
            building = scene;
            Engine.deferDepth++;
            try { entry.build(); }
            finally
            {
                Engine.deferDepth--;
                building = null;
            }
            Engine.FlushDeferred();
            Time.LevelLoaded();
            // Only sceneLoaded is raised here; Unity also raises sceneUnloaded for each scene a
            // Single load removes, and activeSceneChanged.
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        internal static void Reset()
        {
            loadedScenes.Clear();
            pending.Clear();
            active = building = dontDestroy = null;
            sceneLoaded = null;
        }
    }
}
