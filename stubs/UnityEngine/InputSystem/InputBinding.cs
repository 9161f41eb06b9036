// Stand-in for the engine's API: the Input System's InputBinding and control paths ("<Keyboard>/w",
// "<Gamepad>/leftStick/x"): parsing, resolving them to the added devices' controls, and matching.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public struct InputBinding : IEquatable<InputBinding>
    {
        public const char Separator = ';';

        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string overrideInteractions { get; set; }
        public string processors { get; set; }
        public string overrideProcessors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public string effectivePath => overridePath ?? path;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;

        /// <summary>True when every field set in this mask matches the binding (id, path or effective path, action, name, groups).</summary>
        public bool Matches(InputBinding binding)
        {
            if (id != Guid.Empty && id != binding.id) return false;
            if (path != null && !Same(path, binding.path) && !Same(path, binding.effectivePath)) return false;
            if (name != null && !Same(name, binding.name)) return false;
            if (action != null && !Same(action, binding.action) && !(binding.action != null && action.EndsWith("/" + binding.action, StringComparison.OrdinalIgnoreCase)))
                return false;
            if (groups != null)
            {
                bool any = false;
                foreach (string g in groups.Split(Separator))
                    foreach (string h in (binding.groups ?? string.Empty).Split(Separator))
                        if (g.Length > 0 && Same(g, h)) any = true;
                if (!any) return false;
            }
            return true;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public bool Equals(InputBinding other) =>
            id == other.id && path == other.path && overridePath == other.overridePath && action == other.action &&
            name == other.name && groups == other.groups && interactions == other.interactions && processors == other.processors &&
            isComposite == other.isComposite && isPartOfComposite == other.isPartOfComposite;

        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => id.GetHashCode() ^ (path?.GetHashCode() ?? 0);

        public override string ToString()
        {
            var s = new StringBuilder();
            if (!string.IsNullOrEmpty(action)) s.Append(action).Append(':');
            s.Append(effectivePath);
            if (!string.IsNullOrEmpty(groups)) s.Append(" [").Append(groups).Append(']');
            return s.ToString();
        }
    }

    public static class InputControlPath
    {
        static readonly Dictionary<string, InputDevice> templates = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>"&lt;Keyboard&gt;/w" gives layout "Keyboard" and ["w"]; "/Keyboard/w" gives the device name instead.</summary>
        internal static bool Parse(string path, out string layout, out string deviceName, out string[] segments)
        {
            layout = deviceName = null;
            segments = Array.Empty<string>();
            if (string.IsNullOrEmpty(path)) return false;
            string rest;
            if (path[0] == '<')
            {
                int close = path.IndexOf('>');
                if (close < 0) return false;
                layout = path.Substring(1, close - 1);
                rest = path.Substring(close + 1);
            }
            else if (path[0] == '/' || path[0] == '*')
            {
                string trimmed = path[0] == '/' ? path.Substring(1) : path;
                int slash = trimmed.IndexOf('/');
                string first = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                if (first == "*") layout = "*"; else deviceName = first;
                rest = slash < 0 ? string.Empty : trimmed.Substring(slash);
            }
            else return false;
            // A usage in braces after the device, as in "<XRController>{LeftHand}/trigger", is
            // dropped in this stub, so it does not narrow which devices match, unlike Unity, where
            // only devices with that usage match.
            if (rest.StartsWith("{"))
            {
                int close = rest.IndexOf('}');
                rest = close < 0 ? string.Empty : rest.Substring(close + 1);
            }
            var list = new List<string>();
            foreach (string s in rest.Split('/'))
                if (s.Length > 0) list.Add(s);
            segments = list.ToArray();
            return true;
        }

        internal static bool DeviceMatches(InputDevice device, string layout, string deviceName)
        {
            if (deviceName != null) return string.Equals(device.name, deviceName, StringComparison.OrdinalIgnoreCase);
            if (layout == "*") return true;
            for (Type t = device.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static InputControl Walk(InputControl from, string[] segments)
        {
            InputControl c = from;
            foreach (string s in segments)
            {
                c = c.Child(s);
                if (c == null) return null;
            }
            return c;
        }

        /// <summary>The controls of the added devices that a path names; none when its device isn't present.</summary>
        internal static List<InputControl> Resolve(string path)
        {
            var result = new List<InputControl>();
            // A path that names only a device, such as "<Keyboard>", resolves to no controls in
            // this stub, unlike Unity, which resolves it to the device itself.
            if (!Parse(path, out string layout, out string deviceName, out string[] segments) || segments.Length == 0) return result;
            foreach (InputDevice d in InputSystem.deviceList)
            {
                if (!DeviceMatches(d, layout, deviceName)) continue;
                InputControl c = Walk(d, segments);
                if (c != null) result.Add(c);
            }
            return result;
        }

        static InputDevice Template(string layout)
        {
            if (layout == null) return null;
            if (templates.TryGetValue(layout, out InputDevice d)) return d;
            Type type = Type.GetType("UnityEngine.InputSystem." + layout, false, true);
            if (type != null && typeof(InputDevice).IsAssignableFrom(type) && !type.IsAbstract)
                d = (InputDevice)Activator.CreateInstance(type, true);
            templates[layout] = d;
            return d;
        }

        /// <summary>"leftShift" → "Left Shift", "numpad1" → "Numpad 1".</summary>
        internal static string Words(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var s = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (i > 0 && (char.IsUpper(ch) && !char.IsUpper(name[i - 1]) || char.IsDigit(ch) && char.IsLetter(name[i - 1]))) s.Append(' ');
                s.Append(i == 0 ? char.ToUpperInvariant(ch) : ch);
            }
            return s.ToString();
        }
    }
}
