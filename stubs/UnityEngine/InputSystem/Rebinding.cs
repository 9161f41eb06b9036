// Stand-in for the engine's API: the Input System's binding overrides (apply, remove, save to and load from JSON),
// binding display strings, and interactive rebinding that completes on the next control pressed.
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

        // ---------------------------------------------------------------- interactive rebinding

        /// <summary>Waits for a control to go over its press point (through the input updates) and applies its path as the override.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            InputAction m_Action;
            int m_Target = -1;
            InputBinding? m_Mask;
            string m_Expected;
            readonly List<string> m_Excluding = new List<string>();
            readonly List<string> m_CancelThrough = new List<string>();
            readonly List<InputControl> m_Candidates = new List<InputControl>();
            float m_Wait, m_Timeout;
            bool m_Suppress;
            double m_StartTime, m_MatchTime = -1;
            Action<RebindingOperation> m_OnComplete, m_OnCancel, m_OnPotentialMatch;
            Action<RebindingOperation, string> m_OnApply;

            public InputAction action => m_Action;
            public string expectedControlType => m_Expected;
            public InputControl selectedControl { get; private set; }
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation Start()
            {
                if (m_Action == null) throw new InvalidOperationException("Must set action to rebind before starting a rebinding operation");
                if (m_Action.enabled) throw new InvalidOperationException($"Cannot rebind action '{m_Action}' while it is enabled");
                if (started) return this;
                started = true;
                completed = canceled = false;
                selectedControl = null;
                m_Candidates.Clear();
                m_MatchTime = -1;
                m_StartTime = InputSystem.currentTime;
                if (m_Expected == null)
                {
                    bool part = m_Target >= 0 && m_Target < m_Action.bindingIndices.Count && m_Action.map.bindingArray[m_Action.bindingIndices[m_Target]].isPartOfComposite;
                    m_Expected = part ? "Button" : m_Action.expectedControlType;
                }
                InputSystem.rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started) return;
                started = false;
                canceled = true;
                InputSystem.rebinds.Remove(this);
                m_OnCancel?.Invoke(this);
            }

            public void Complete()
            {
                if (!started) return;
                if (selectedControl == null)
                {
                    Cancel();
                    return;
                }
                string path = InputControlPath.ForControl(selectedControl);
                if (m_OnApply != null) m_OnApply(this, path);
                else
                {
                    int index = m_Target >= 0 ? m_Target : m_Mask.HasValue ? m_Action.GetBindingIndex(m_Mask.Value) : FirstPlainBinding();
                    if (index >= 0) m_Action.ApplyBindingOverride(index, path);
                }
                started = false;
                completed = true;
                InputSystem.rebinds.Remove(this);
                m_OnComplete?.Invoke(this);
            }

            int FirstPlainBinding()
            {
                for (int i = 0; i < m_Action.bindingIndices.Count; i++)
                    if (!m_Action.map.bindingArray[m_Action.bindingIndices[i]].isComposite) return i;
                return -1;
            }

            public void Dispose()
            {
                started = false;
                InputSystem.rebinds.Remove(this);
                m_Candidates.Clear();
                selectedControl = null;
            }

            /// <summary>Told of a control that rose past its threshold in an input update; true when the event is consumed.</summary>
            internal bool Consider(AxisControl changed, float before)
            {
                if (!started || changed.synthetic) return false;
                float threshold = changed is ButtonControl b ? b.pressPointOrDefault : 0.2f;
                float after = changed.EvaluateMagnitude();
                if (!(after >= threshold && before < threshold)) return false;
                InputControl candidate = changed;
                string expected = m_Expected?.ToLowerInvariant();
                if ((expected == "vector2" || expected == "stick" || expected == "dpad") && changed.parent is Vector2Control v) candidate = v;
                foreach (string p in m_CancelThrough)
                    if (InputControlPath.Matches(p, candidate))
                    {
                        Cancel();
                        return m_Suppress;
                    }
                foreach (string p in m_Excluding)
                    if (InputControlPath.Matches(p, candidate)) return false;
                if (!OfType(candidate, expected)) return false;
                m_Candidates.Remove(candidate);
                m_Candidates.Insert(0, candidate);
                selectedControl = candidate;
                m_MatchTime = InputSystem.currentTime;
                m_OnPotentialMatch?.Invoke(this);
                if (started && m_Wait <= 0f && selectedControl != null) Complete();
                return m_Suppress;
            }

            internal void Tick()
            {
                if (!started) return;
                double now = InputSystem.currentTime;
                if (selectedControl != null && m_MatchTime >= 0 && now >= m_MatchTime + m_Wait) Complete();
                else if (selectedControl == null && m_Timeout > 0f && now >= m_StartTime + m_Timeout) Cancel();
            }

            static bool OfType(InputControl control, string expected)
            {
                switch (expected)
                {
                    case null:
                    case "":
                        return true;
                    case "button": return control is ButtonControl;
                    case "key": return control is KeyControl;
                    case "axis":
                    case "analog": return control is AxisControl;
                    case "vector2":
                    case "stick":
                    case "dpad": return control is Vector2Control;
                    case "touch": return control is TouchControl;
                    default: return true;
                }
            }
        }
    }
}
