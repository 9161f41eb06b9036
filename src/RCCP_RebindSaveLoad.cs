using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    /// <summary>
    /// Saves and loads rebinds.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [Serializable]
    public class RCCP_RebindSaveLoad {

        private const string RebindsKey = "RCCP_Rebinds";
        private const string LegacyRebindsKey = "rebinds";

        public static void Save() {

            var rebinds = RCCP_InputActions.Instance.inputActions.SaveBindingOverridesAsJson();

            PlayerPrefs.SetString(RebindsKey, rebinds);

        }

        public static void Load() {

            var actions = RCCP_InputActions.Instance.inputActions;
            // The legacy key is read only when the current key is absent. With neither key stored,
            // the string is empty and the legacy rules reject it, so nothing loads.
            var usedLegacyKey = !PlayerPrefs.HasKey(RebindsKey);
            var rebinds = PlayerPrefs.GetString(usedLegacyKey ? LegacyRebindsKey : RebindsKey);

            // Legacy builds stored an empty string for default bindings. An explicit
            // empty string is the only valid way to remove every saved override.
            if (!ValidOverrides(actions, rebinds, !usedLegacyKey))
                return;

            // Snapshot of the active overrides so a failed load can put them back.
            var previous = actions.SaveBindingOverridesAsJson();

            try {

                actions.LoadBindingOverridesFromJson(rebinds);
                // This runs inside the try so that a failure here also rolls back the whole load.
                PreserveAssignedRecoveryControls(actions);

            } catch (Exception) {

                actions.LoadBindingOverridesFromJson(previous);
                return;

            }

            // Move legacy data to the current key.
            if (usedLegacyKey)
                PlayerPrefs.SetString(RebindsKey, rebinds);

        }

        // Saved overrides may reuse a control that a recovery or winch action uses by
        // default. Disable those default bindings so one control does not trigger both.
        static void PreserveAssignedRecoveryControls(InputActionAsset actions) {

            var vehicleActions = actions.FindActionMap("Vehicle", false);

            if (vehicleActions == null)
                return;

            var assignedPaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var binding in actions.bindings) {

                // Only overrides that differ from the default path count as reassigned controls.
                // Paths are compared case-insensitively.
                if (!string.IsNullOrEmpty(binding.overridePath) &&
                    !string.Equals(binding.overridePath, binding.path, StringComparison.OrdinalIgnoreCase))
                    assignedPaths.Add(binding.overridePath);

            }

            if (assignedPaths.Count == 0)
                return;

            foreach (var action in vehicleActions.actions) {

                if (!action.name.StartsWith("Recovery ", StringComparison.Ordinal) &&
                    action.name != "Winch Attach" &&
                    action.name != "Winch Detach")
                    continue;

                for (int i = 0; i < action.bindings.Count; i++) {

                    var binding = action.bindings[i];

                    // Skip bindings that already have an override, including an empty one from an
                    // earlier pass. Also skip composite parents and any default path the player
                    // has not reassigned.
                    if (binding.overridePath != null || binding.isComposite || !assignedPaths.Contains(binding.path))
                        continue;

                    // An empty override path disables the binding.
                    action.ApplyBindingOverride(i, string.Empty);

                }

            }

        }

        // Reject malformed or stale JSON so the active overrides stay intact.
        static bool ValidOverrides(InputActionAsset actions, string json, bool allowEmptyOverrides) {

            if (string.IsNullOrEmpty(json))
                return allowEmptyOverrides;

            // A cheap shape check, so text that is not an overrides object never reaches
            // JsonUtility.
            if (!Regex.IsMatch(json, @"^\s*\{\s*""bindings""\s*:\s*\["))
                return false;

            BindingOverrides overrides;

            try {

                overrides = JsonUtility.FromJson<BindingOverrides>(json);

            } catch (ArgumentException) {

                return false;

            }

            if (overrides == null || overrides.bindings == null)
                return false;

            // An empty bindings array is accepted only under the current key.
            if (!allowEmptyOverrides && overrides.bindings.Length == 0)
                return false;

            // Every saved override must name an existing binding and must actually
            // carry one of the three fields Unity would apply.
            foreach (var saved in overrides.bindings) {

                // A null entry, an unparsable id or an all-zero id rejects the whole set, not just
                // that entry.
                if (saved == null || !Guid.TryParse(saved.id, out Guid bindingId) || bindingId == Guid.Empty)
                    return false;

                var lookup = new InputBinding { id = bindingId };
                InputAction ignored = null;

                if (actions.FindBinding(lookup, out ignored) < 0)
                    return false;

                if (saved.path == null && saved.interactions == null && saved.processors == null)
                    return false;

            }

            return true;

        }

        /// <summary>
        /// These classes mirror the bindings array written by SaveBindingOverridesAsJson.
        /// </summary>
        [Serializable]
        class BindingOverrides {

            public BindingOverride[] bindings;

        }

        [Serializable]
        class BindingOverride {

            public string id;
            public string path;
            public string interactions;
            public string processors;

        }

    }

}
