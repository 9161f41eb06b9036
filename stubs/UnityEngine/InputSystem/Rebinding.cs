// Stand-in for the engine's API: the Input System's binding overrides (apply and remove by binding index, save to and
// load from JSON) and the lookup of a binding's index by mask.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // ---------------------------------------------------------------- lookups and display

        public static int GetBindingIndex(this InputAction action, InputBinding bindingMask)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            for (int i = 0; i < action.bindingIndices.Count; i++)
                if (bindingMask.Matches(action.map.bindingArray[action.bindingIndices[i]])) return i;
            return -1;
        }

        // ---------------------------------------------------------------- overrides

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) =>
            action.ApplyBindingOverride(bindingIndex, new InputBinding { overridePath = path });

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (bindingIndex < 0 || bindingIndex >= action.bindingIndices.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            int index = action.bindingIndices[bindingIndex];
            InputBinding b = action.map.bindingArray[index];
            b.overridePath = bindingOverride.overridePath;
            b.overrideInteractions = bindingOverride.overrideInteractions;
            b.overrideProcessors = bindingOverride.overrideProcessors;
            action.map.SetBinding(index, b);
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) =>
            action.ApplyBindingOverride(bindingIndex, default(InputBinding));

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.bindingIndices.Count; i++) action.RemoveBindingOverride(i);
        }

        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions)
        {
            var list = new JsonArray();
            foreach (InputAction a in actions) AddOverrides(a, list);
            return Write(list);
        }

        static void AddOverrides(InputAction action, JsonArray list)
        {
            foreach (int index in action.bindingIndices)
            {
                InputBinding b = action.map.bindingArray[index];
                if (!b.hasOverrides) continue;
                list.Add(new JsonObject
                {
                    ["action"] = action.ToString(),
                    ["id"] = b.id.ToString(),
                    ["path"] = b.overridePath,
                    ["interactions"] = b.overrideInteractions ?? string.Empty,
                    ["processors"] = b.overrideProcessors ?? string.Empty,
                });
            }
        }

        static string Write(JsonArray list) => new JsonObject { ["bindings"] = list }.ToJsonString(InputActionAsset.WriteOptions(false));

        /// <summary>Throws ArgumentException on text that is not an overrides object; entries naming an unknown binding id are skipped.</summary>
        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true) =>
            Load(new List<InputAction>(actions), json, removeExisting);

        static void Load(List<InputAction> actions, string json, bool removeExisting)
        {
            JsonArray entries = null;
            if (!string.IsNullOrEmpty(json))
            {
                JsonObject root = InputActionAsset.ParseObject(json);
                JsonNode node = root["bindings"];
                if (node != null && !(node is JsonArray)) throw new ArgumentException("Binding overrides JSON: 'bindings' must be an array", nameof(json));
                entries = node as JsonArray;
                if (entries != null)
                    foreach (JsonNode entry in entries)
                        if (!(entry is JsonObject)) throw new ArgumentException("Binding overrides JSON: each binding must be an object", nameof(json));
            }
            if (removeExisting)
                foreach (InputAction a in actions) a.RemoveAllBindingOverrides();
            if (entries == null) return;
            foreach (JsonNode entry in entries)
            {
                var o = (JsonObject)entry;
                if (!Guid.TryParse((InputActionAsset.Str(o, "id") ?? string.Empty).Trim('{', '}'), out Guid id) || id == Guid.Empty) continue;
                foreach (InputAction a in actions)
                {
                    int i = a.GetBindingIndex(new InputBinding { id = id });
                    if (i < 0) continue;
                    string interactions = InputActionAsset.Str(o, "interactions");
                    string processors = InputActionAsset.Str(o, "processors");
                    a.ApplyBindingOverride(i, new InputBinding
                    {
                        overridePath = InputActionAsset.Str(o, "path"),
                        overrideInteractions = string.IsNullOrEmpty(interactions) ? null : interactions,
                        overrideProcessors = string.IsNullOrEmpty(processors) ? null : processors,
                    });
                    break;
                }
            }
        }
    }
}
