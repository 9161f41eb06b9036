// Stand-in for the engine's API: AudioMixer, AudioMixerGroup and AudioMixerSnapshot. A mixer holds its groups by path
// ("Master/Engine"), its exposed parameters with their authored values, and the values set over them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        internal string path;

        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixer : Object
    {
        [NonSerialized] internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        [NonSerialized] internal readonly List<AudioMixerSnapshot> snapshots = new List<AudioMixerSnapshot>();
        [NonSerialized] readonly Dictionary<string, float> authored = new Dictionary<string, float>();
        [NonSerialized] readonly Dictionary<string, float> values = new Dictionary<string, float>();
        internal AudioMixerSnapshot currentSnapshot;

        /// <summary>Makes a mixer with a "Master" group, the given groups (paths below Master, "Engine" or
        /// "Master/Engine/Idle"; missing parents are added) and a snapshot named "Snapshot".</summary>
        internal static AudioMixer Create(string name, params string[] groupPaths)
        {
            var mixer = new AudioMixer { name = name };
            mixer.AddGroup("Master");
            foreach (string p in groupPaths) mixer.AddGroup(p);
            mixer.currentSnapshot = mixer.AddSnapshot("Snapshot");
            return mixer;
        }

        /// <summary>Adds a group (and its missing parents) and returns it.</summary>
        internal AudioMixerGroup AddGroup(string path)
        {
            path = path.Trim('/');
            if (path != "Master" && !path.StartsWith("Master/", StringComparison.Ordinal)) path = "Master/" + path;
            AudioMixerGroup found = groups.Find(g => g.path == path);
            if (found != null) return found;
            int slash = path.LastIndexOf('/');
            if (slash > 0) AddGroup(path.Substring(0, slash));
            var group = new AudioMixerGroup { name = path.Substring(slash + 1), path = path, audioMixer = this };
            groups.Add(group);
            return group;
        }

        internal AudioMixerSnapshot AddSnapshot(string name)
        {
            var snapshot = new AudioMixerSnapshot { name = name, audioMixer = this };
            snapshots.Add(snapshot);
            return snapshot;
        }

        /// <summary>Exposes a parameter with its authored value; returns the mixer for chaining.</summary>
        internal AudioMixer Expose(string parameter, float authoredValue)
        {
            authored[parameter] = authoredValue;
            return this;
        }

        /// <summary>False (nothing stored) when the parameter is not exposed.</summary>
        public bool SetFloat(string name, float value)
        {
            if (name == null || !authored.ContainsKey(name)) return false;
            values[name] = value;
            return true;
        }

        /// <summary>The value set, else the authored one; false when the parameter is not exposed.</summary>
        public bool GetFloat(string name, out float value)
        {
            value = 0f;
            if (name == null || !authored.TryGetValue(name, out float a)) return false;
            value = values.TryGetValue(name, out float v) ? v : a;
            return true;
        }

        /// <summary>Drops the value set, so the parameter reads its authored value again.</summary>
        public bool ClearFloat(string name)
        {
            if (name == null || !authored.ContainsKey(name)) return false;
            values.Remove(name);
            return true;
        }

        /// <summary>The groups whose path has subPath starting at one of its segments ("Engine" finds
        /// "Master/Engine" and its children; "Master" finds all), in creation order.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var result = new List<AudioMixerGroup>();
            string key = (subPath ?? string.Empty).Trim('/');
            foreach (AudioMixerGroup g in groups)
            {
                if (key.Length == 0) { result.Add(g); continue; }
                for (int start = 0; start >= 0 && start < g.path.Length; start = NextSegment(g.path, start))
                {
                    if (string.Compare(g.path, start, key, 0, key.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    int end = start + key.Length;
                    if (end <= g.path.Length && (end == g.path.Length || g.path[end] == '/')) { result.Add(g); break; }
                }
            }
            return result.ToArray();
        }

        static int NextSegment(string path, int start)
        {
            int slash = path.IndexOf('/', start);
            return slash < 0 ? -1 : slash + 1;
        }
    }
}
