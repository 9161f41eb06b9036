// Stand-in for the engine's API: the Input System's InputActionMap and InputActionAsset, read from the asset JSON
// (maps, actions, bindings, composites), with lookups by name, "Map/Action" and id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public interface IInputActionCollection : IEnumerable<InputAction>
    {
        void Enable();
        void Disable();
    }

    public interface IInputActionCollection2 : IInputActionCollection
    {
        IEnumerable<InputBinding> bindings { get; }
        InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false);
        int FindBinding(InputBinding mask, out InputAction action);
    }

    public sealed class InputActionMap : IInputActionCollection2, IDisposable
    {
        internal string mapName;
        internal Guid mapId = Guid.NewGuid();
        internal InputActionAsset owner;
        internal readonly List<InputAction> actionList = new List<InputAction>();
        internal InputBinding[] bindingArray = Array.Empty<InputBinding>();
        InputControl[][] resolved = Array.Empty<InputControl[]>();
        string[] resolvedPath = Array.Empty<string>();
        int[] resolvedVersion = Array.Empty<int>();

        public InputActionMap(string name = null)
        {
            mapName = name;
        }

        public string name => mapName;
        public Guid id => mapId;
        public ReadOnlyArray<InputAction> actions => actionList.ToArray();
        public ReadOnlyArray<InputBinding> bindings => bindingArray;
        IEnumerable<InputBinding> IInputActionCollection2.bindings => bindingArray;
        public bool enabled => actionList.Exists(a => a.enabled);

        public event Action<InputAction.CallbackContext> actionTriggered;

        internal void RaiseTriggered(InputAction.CallbackContext context)
        {
            if (actionTriggered == null) return;
            foreach (Action<InputAction.CallbackContext> h in actionTriggered.GetInvocationList())
            {
                try { h(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Enable()
        {
            foreach (InputAction a in actionList) a.Enable();
        }

        public void Disable()
        {
            foreach (InputAction a in actionList) a.Disable();
        }

        /// <summary>
        /// This stub's Dispose only disables the map's actions, whereas Unity's also releases the
        /// internal state the map allocated when its actions were enabled.
        /// </summary>
        public void Dispose() => Disable();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            InputAction found = Find(actionNameOrId);
            int slash = actionNameOrId.IndexOf('/');
            if (found == null && slash > 0 && string.Equals(actionNameOrId.Substring(0, slash), mapName, StringComparison.OrdinalIgnoreCase))
                found = Find(actionNameOrId.Substring(slash + 1));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return found;
        }

        InputAction Find(string nameOrId)
        {
            string trimmed = nameOrId.Trim('{', '}');
            bool isId = Guid.TryParse(trimmed, out Guid guid);
            foreach (InputAction a in actionList)
                if (string.Equals(a.actionName, nameOrId, StringComparison.OrdinalIgnoreCase) || isId && a.actionId == guid) return a;
            return null;
        }

        public int FindBinding(InputBinding mask, out InputAction action)
        {
            foreach (InputAction a in actionList)
                for (int i = 0; i < a.bindingIndices.Count; i++)
                    if (mask.Matches(bindingArray[a.bindingIndices[i]]))
                    {
                        action = a;
                        return i;
                    }
            action = null;
            return -1;
        }

        public IEnumerator<InputAction> GetEnumerator() => actionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => owner != null ? owner.name + ":" + mapName : mapName ?? "<Unnamed Action Map>";

        /// <summary>Gives each action the indices of its bindings; composite parts without an action name follow their composite.</summary>
        internal void Setup()
        {
            foreach (InputAction a in actionList) a.bindingIndices.Clear();
            string compositeAction = null;
            for (int i = 0; i < bindingArray.Length; i++)
            {
                InputBinding b = bindingArray[i];
                string actionName = b.action;
                if (b.isPartOfComposite && string.IsNullOrEmpty(actionName)) actionName = compositeAction;
                if (b.isComposite) compositeAction = actionName;
                InputAction a = string.IsNullOrEmpty(actionName) ? null : Find(actionName);
                if (a == null && actionList.Count == 1 && owner == null && mapName == null) a = actionList[0];
                a?.bindingIndices.Add(i);
            }
            resolved = new InputControl[bindingArray.Length][];
            resolvedPath = new string[bindingArray.Length];
            resolvedVersion = new int[bindingArray.Length];
        }

        /// <summary>The controls a binding's effective path names on the added devices, cached until devices or overrides change.</summary>
        internal InputControl[] Controls(int index)
        {
            string path = bindingArray[index].effectivePath;
            if (resolved[index] == null || resolvedVersion[index] != InputSystem.bindingsVersion || resolvedPath[index] != path)
            {
                resolved[index] = bindingArray[index].isComposite ? Array.Empty<InputControl>() : InputControlPath.Resolve(path).ToArray();
                resolvedPath[index] = path;
                resolvedVersion[index] = InputSystem.bindingsVersion;
            }
            return resolved[index];
        }

        internal void SetBinding(int index, InputBinding binding)
        {
            bindingArray[index] = binding;
            InputSystem.bindingsVersion++;
        }
    }

    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        [NonSerialized] internal List<InputActionMap> mapList;
        [NonSerialized] string controlSchemesJson;
        // Kept for copies made by Instantiate, which rebuild their maps from it.
        string sourceJson;

        internal List<InputActionMap> Maps
        {
            get
            {
                if (mapList == null)
                {
                    mapList = new List<InputActionMap>();
                    if (!string.IsNullOrEmpty(sourceJson)) LoadFromJson(sourceJson);
                }
                return mapList;
            }
        }

        public IEnumerable<InputBinding> bindings
        {
            get
            {
                foreach (InputActionMap m in Maps)
                    foreach (InputBinding b in m.bindingArray) yield return b;
            }
        }

        public bool enabled => Maps.Exists(m => m.enabled);

        public void Enable()
        {
            foreach (InputActionMap m in Maps) m.Enable();
        }

        public void Disable()
        {
            foreach (InputActionMap m in Maps) m.Disable();
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            if (nameOrId == null) throw new ArgumentNullException(nameof(nameOrId));
            bool isId = Guid.TryParse(nameOrId.Trim('{', '}'), out Guid guid);
            foreach (InputActionMap m in Maps)
                if (string.Equals(m.mapName, nameOrId, StringComparison.OrdinalIgnoreCase) || isId && m.mapId == guid) return m;
            if (throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return null;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            int slash = actionNameOrId.IndexOf('/');
            if (slash > 0)
            {
                InputActionMap m = FindActionMap(actionNameOrId.Substring(0, slash));
                InputAction inMap = m?.FindAction(actionNameOrId.Substring(slash + 1));
                if (inMap != null) return inMap;
            }
            foreach (InputActionMap m in Maps)
            {
                InputAction a = m.FindAction(actionNameOrId);
                if (a != null) return a;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return null;
        }

        public int FindBinding(InputBinding mask, out InputAction action)
        {
            foreach (InputActionMap m in Maps)
            {
                int i = m.FindBinding(mask, out action);
                if (i >= 0) return i;
            }
            action = null;
            return -1;
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (InputActionMap m in Maps)
                foreach (InputAction a in m.actionList) yield return a;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---------------------------------------------------------------- JSON

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            asset.name = Str(ParseObject(json), "name") ?? string.Empty;
            return asset;
        }

        public void LoadFromJson(string json)
        {
            JsonObject root = ParseObject(json);
            var maps = new List<InputActionMap>();
            if (root["maps"] is JsonArray mapNodes)
                foreach (JsonNode mapNode in mapNodes)
                {
                    if (!(mapNode is JsonObject mo)) continue;
                    var map = new InputActionMap(Str(mo, "name")) { owner = this, mapId = Id(mo) };
                    if (mo["actions"] is JsonArray actionNodes)
                        foreach (JsonNode an in actionNodes)
                        {
                            if (!(an is JsonObject ao)) continue;
                            Enum.TryParse(Str(ao, "type") ?? "Value", true, out InputActionType type);
                            var action = new InputAction(map, Str(ao, "name"), type)
                            {
                                actionId = Id(ao),
                                expectedControlType = Str(ao, "expectedControlType") ?? Str(ao, "expectedControlLayout"),
                                processors = Str(ao, "processors") ?? string.Empty,
                                interactions = Str(ao, "interactions") ?? string.Empty,
                                wantsInitialStateCheck = Bool(ao, "initialStateCheck"),
                            };
                            map.actionList.Add(action);
                        }
                    var list = new List<InputBinding>();
                    if (mo["bindings"] is JsonArray bindingNodes)
                        foreach (JsonNode bn in bindingNodes)
                        {
                            if (!(bn is JsonObject bo)) continue;
                            list.Add(new InputBinding
                            {
                                name = Str(bo, "name") ?? string.Empty,
                                id = Id(bo),
                                path = Str(bo, "path") ?? string.Empty,
                                interactions = Str(bo, "interactions") ?? string.Empty,
                                processors = Str(bo, "processors") ?? string.Empty,
                                groups = Str(bo, "groups") ?? string.Empty,
                                action = Str(bo, "action") ?? string.Empty,
                                isComposite = Bool(bo, "isComposite"),
                                isPartOfComposite = Bool(bo, "isPartOfComposite"),
                            });
                        }
                    map.bindingArray = list.ToArray();
                    map.Setup();
                    maps.Add(map);
                }
            if (mapList != null) Disable();
            mapList = maps;
            controlSchemesJson = root["controlSchemes"]?.ToJsonString();
            sourceJson = json;
            InputSystem.bindingsVersion++;
        }

        internal static JsonSerializerOptions WriteOptions(bool indented) =>
            new JsonSerializerOptions { WriteIndented = indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static JsonObject ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Input actions JSON is empty", nameof(json));
            try
            {
                return JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) as JsonObject
                       ?? throw new ArgumentException("Input actions JSON must be an object", nameof(json));
            }
            catch (JsonException e)
            {
                throw new ArgumentException("Malformed input actions JSON: " + e.Message, nameof(json), e);
            }
        }

        internal static string Str(JsonObject o, string key) =>
            o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

        static bool Bool(JsonObject o, string key) =>
            o[key] is JsonValue v && (v.TryGetValue(out bool b) ? b : v.TryGetValue(out string s) && bool.TryParse(s, out b) && b);

        static Guid Id(JsonObject o) =>
            Guid.TryParse((Str(o, "id") ?? string.Empty).Trim('{', '}'), out Guid g) ? g : Guid.NewGuid();
    }
}
