// Stand-in for the engine's API: the Input System's controls (buttons, keys, axes, sticks, d-pads, touches). Leaf axes
// hold the value the last input update applied and the value before it, so wasPressedThisFrame is computed for real.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string controlName;
        internal string display;
        internal string[] aliases = Array.Empty<string>();
        internal InputControl parentControl;
        internal readonly List<InputControl> childList = new List<InputControl>();
        internal bool synthetic;

        public string name => controlName;
        public InputDevice device => this as InputDevice ?? parentControl?.device;
        public string path => parentControl == null ? "/" + controlName : parentControl.path + "/" + controlName;
        public virtual string layout => GetType().Name.EndsWith("Control") ? GetType().Name.Substring(0, GetType().Name.Length - 7) : GetType().Name;
        public virtual float EvaluateMagnitude() => 0f;

        internal InputControl Child(string segment)
        {
            foreach (InputControl c in childList)
                if (c.Named(segment)) return c;
            return null;
        }

        internal bool Named(string segment)
        {
            if (segment == "*" || string.Equals(controlName, segment, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string alias in aliases)
                if (string.Equals(alias, segment, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal T Add<T>(T child, string childName, string childDisplay = null, params string[] childAliases) where T : InputControl
        {
            child.controlName = childName;
            child.display = childDisplay ?? InputControlPath.Words(childName);
            child.aliases = childAliases;
            child.parentControl = this;
            childList.Add(child);
            return child;
        }

        internal IEnumerable<InputControl> Descendants()
        {
            foreach (InputControl c in childList)
            {
                yield return c;
                foreach (InputControl d in c.Descendants()) yield return d;
            }
        }

        public override string ToString() => $"{layout}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float stored;
        internal float previous;
        /// <summary>Set for controls computed from others (stick directions, any key, shift...).</summary>
        internal Func<float> source;
        /// <summary>Set for deltas, which go back to zero at each input update.</summary>
        internal bool resetEachUpdate;

        public override float ReadValue() => source != null ? source() : stored;
        public override float EvaluateMagnitude() => Mathf.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        public float pressPoint = -1f;
        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : InputSystem.settings.defaultButtonPressPoint;
        public bool isPressed => ReadValue() >= pressPointOrDefault;
        public bool wasPressedThisFrame => isPressed && !(previous >= pressPointOrDefault);
    }

    public class KeyControl : ButtonControl
    {
        internal Key key;
    }

    public class AnyKeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }

        public Vector2Control()
        {
            x = Add(new AxisControl(), "x", "X");
            y = Add(new AxisControl(), "y", "Y");
        }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public StickControl()
        {
            up = Add(new ButtonControl { source = () => Mathf.Clamp01(y.ReadValue()), synthetic = true }, "up");
            down = Add(new ButtonControl { source = () => Mathf.Clamp01(-y.ReadValue()), synthetic = true }, "down");
            left = Add(new ButtonControl { source = () => Mathf.Clamp01(-x.ReadValue()), synthetic = true }, "left");
            right = Add(new ButtonControl { source = () => Mathf.Clamp01(x.ReadValue()), synthetic = true }, "right");
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DpadControl()
        {
            up = Add(new ButtonControl(), "up");
            down = Add(new ButtonControl(), "down");
            left = Add(new ButtonControl(), "left");
            right = Add(new ButtonControl(), "right");
            // A pressed diagonal reads as (1, 1) here, with a length of about 1.41; Unity's d-pad
            // normalizes diagonals to length 1.
            x.source = () => right.ReadValue() - left.ReadValue();
            y.source = () => up.ReadValue() - down.ReadValue();
            x.synthetic = y.synthetic = true;
        }
    }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public AxisControl pressure { get; }

        public TouchControl()
        {
            press = Add(new ButtonControl(), "press");
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control(), "delta");
            pressure = Add(new AxisControl(), "pressure");
            delta.x.resetEachUpdate = delta.y.resetEachUpdate = true;
        }

        public override float EvaluateMagnitude() => press.ReadValue();
    }
}
