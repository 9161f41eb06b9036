// Stand-in for the engine's API: the Input System's InputAction with its phases and callbacks. Each input update
// re-reads the bound controls (plain paths and 1DAxis / 2DVector / modifier composites, with the invert, scale,
// clamp, normalize and deadzone processors); interactions are stored but act as the default one.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value, Button, PassThrough
    }

    public enum InputActionPhase
    {
        Disabled, Waiting, Started, Performed, Canceled
    }

    public sealed class InputAction
    {
        internal string actionName;
        internal Guid actionId = Guid.NewGuid();
        internal InputActionType actionType;
        internal InputActionMap map;
        internal readonly List<int> bindingIndices = new List<int>();

        internal bool isEnabled, needsInitialCheck;
        internal InputActionPhase currentPhase = InputActionPhase.Disabled;
        internal object value;
        internal float actuation;
        internal bool pressed;
        internal InputControl active, lastControl;
        internal int pressedUpdate = -1, releasedUpdate = -1, performedUpdate = -1, canceledUpdate = -1;
        internal double startTime;

        internal InputAction(InputActionMap map, string name, InputActionType type)
        {
            this.map = map;
            actionName = name;
            actionType = type;
        }

        public string name => actionName;
        public Guid id => actionId;
        public InputActionType type => actionType;
        public string expectedControlType { get; set; }
        public string processors { get; internal set; }
        public string interactions { get; internal set; }
        public bool wantsInitialStateCheck { get; set; }
        public InputActionMap actionMap => map != null && map.owner == null && map.name == null ? null : map;
        public bool enabled => isEnabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public ReadOnlyArray<InputBinding> bindings
        {
            get
            {
                var list = new InputBinding[bindingIndices.Count];
                for (int i = 0; i < list.Length; i++) list[i] = map.bindingArray[bindingIndices[i]];
                return list;
            }
        }

        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var list = new List<InputControl>();
                foreach (int i in bindingIndices)
                    if (!map.bindingArray[i].isComposite)
                        foreach (InputControl c in map.Controls(i))
                            if (!list.Contains(c)) list.Add(c);
                return list.ToArray();
            }
        }

        public void Enable()
        {
            if (isEnabled) return;
            isEnabled = true;
            ResetState(InputActionPhase.Waiting);
            InputSystem.enabledActions.Add(this);
            // A button held while its action is enabled does not press it; values are picked up at the next update.
            if (actionType == InputActionType.Button && !wantsInitialStateCheck) Evaluate(false);
            else needsInitialCheck = true;
        }

        public void Disable()
        {
            if (!isEnabled) return;
            bool inProgress = currentPhase == InputActionPhase.Started || currentPhase == InputActionPhase.Performed;
            isEnabled = false;
            InputSystem.enabledActions.Remove(this);
            value = null;
            actuation = 0f;
            if (inProgress) Fire(InputActionPhase.Canceled, InputSystem.currentTime);
            ResetState(InputActionPhase.Disabled);
        }

        void ResetState(InputActionPhase to)
        {
            currentPhase = to;
            value = null;
            actuation = 0f;
            pressed = false;
            active = null;
            needsInitialCheck = false;
        }

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(isEnabled ? value : null);
        public bool IsPressed() => isEnabled && pressed;
        public bool IsInProgress() => currentPhase == InputActionPhase.Started || currentPhase == InputActionPhase.Performed;
        public bool WasPerformedThisFrame() => isEnabled && performedUpdate == InputSystem.updateCount;

        public override string ToString()
        {
            string prefix = actionMap != null ? actionMap.name + "/" : string.Empty;
            return prefix + actionName;
        }

        /// <summary>
        /// Unlike Unity, which throws InvalidOperationException when TValue differs from the value
        /// type, this stub converts. A float reads as bool by comparing it with
        /// defaultButtonPressPoint; a Vector2 reads as bool by comparing its magnitude with that
        /// point. A float also reads as double or int (truncated), and a Vector2 reads as Vector3.
        /// Only other mismatches reach the throw below.
        /// </summary>
        internal static TValue Convert<TValue>(object v) where TValue : struct
        {
            if (v == null) return default;
            if (v is TValue t) return t;
            float f = v is float x ? x : v is Vector2 vec ? vec.magnitude : 0f;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)(f >= InputSystem.settings.defaultButtonPressPoint);
            if (v is float)
            {
                if (typeof(TValue) == typeof(double)) return (TValue)(object)(double)f;
                if (typeof(TValue) == typeof(int)) return (TValue)(object)(int)f;
            }
            if (v is Vector2 v2 && typeof(TValue) == typeof(Vector3)) return (TValue)(object)(Vector3)v2;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from control or composite with value type '{v.GetType().Name}'");
        }

        // ---------------------------------------------------------------- evaluation

        internal struct Reading
        {
            public bool vector;
            public float f;
            public Vector2 v;
            public float magnitude;
            public InputControl control;
            public object Boxed => vector ? (object)v : f;
        }

        /// <summary>Reads the bindings; the most actuated one wins, as the engine's conflict resolution does.</summary>
        internal Reading Read()
        {
            var best = new Reading();
            InputBinding[] all = map.bindingArray;
            foreach (int i in bindingIndices)
            {
                InputBinding b = all[i];
                if (b.isPartOfComposite) continue;
                Reading r = b.isComposite ? ReadComposite(i) : ReadControls(map.Controls(i), b.effectiveProcessors);
                // Every action type keeps only the most actuated binding here, PassThrough
                // included. Unity's PassThrough actions skip this conflict resolution and report
                // each bound control's change.
                if (r.control != null && (best.control == null || r.magnitude > best.magnitude)) best = r;
            }
            if (best.control != null && !string.IsNullOrEmpty(processors)) Processors.Apply(processors, ref best);
            return best;
        }

        static Reading ReadControls(InputControl[] list, string procs)
        {
            var best = new Reading();
            foreach (InputControl c in list)
            {
                var r = new Reading { control = c };
                if (c is AxisControl a) r.f = a.ReadValue();
                else if (c is Vector2Control v) { r.vector = true; r.v = v.ReadValue(); }
                else if (c is TouchControl t) { r.vector = true; r.v = t.position.ReadValue(); }
                else continue;
                if (!string.IsNullOrEmpty(procs)) Processors.Apply(procs, ref r);
                r.magnitude = r.vector ? r.v.magnitude : Mathf.Abs(r.f);
                if (best.control == null || r.magnitude > best.magnitude) best = r;
            }
            return best;
        }

        Reading ReadComposite(int index)
        {
            InputBinding[] all = map.bindingArray;
            InputBinding composite = all[index];
            Processors.Split(composite.effectivePath ?? string.Empty, out string kind, out Dictionary<string, string> args);
            var parts = new Dictionary<string, Reading>(StringComparer.OrdinalIgnoreCase);
            InputControl strongest = null;
            float strongestMagnitude = -1f;
            for (int j = index + 1; j < all.Length && all[j].isPartOfComposite; j++)
            {
                Reading r = ReadControls(map.Controls(j), all[j].effectiveProcessors);
                string part = all[j].name ?? string.Empty;
                if (!parts.TryGetValue(part, out Reading old) || r.magnitude > old.magnitude || old.control == null) parts[part] = r;
                if (r.control != null && r.magnitude > strongestMagnitude) { strongest = r.control; strongestMagnitude = r.magnitude; }
            }
            float Part(string n) => parts.TryGetValue(n, out Reading r) ? r.magnitude : 0f;
            var result = new Reading { control = strongest };
            float pp = InputSystem.settings.defaultButtonPressPoint;
            switch (kind.ToLowerInvariant())
            {
                case "1daxis":
                case "axis":
                    float min = Processors.Arg(args, "minValue", -1f), max = Processors.Arg(args, "maxValue", 1f);
                    result.f = Part("positive") * max + Part("negative") * min;
                    break;
                case "2dvector":
                case "dpad":
                    // The mode numbers differ from Unity's Vector2Composite.Mode, where 0 is
                    // DigitalNormalized, 1 Digital and 2 Analog. Here 0 reads the parts as analog,
                    // the default 1 is digital and normalized, and any other value is digital
                    // without normalizing.
                    int mode = (int)Processors.Arg(args, "mode", 1f);
                    float Side(string n) => mode == 0 ? Part(n) : Part(n) >= pp ? 1f : 0f;
                    result.vector = true;
                    result.v = new Vector2(Side("right") - Side("left"), Side("up") - Side("down"));
                    if (mode == 1 && result.v.sqrMagnitude > 0f) result.v = result.v.normalized;
                    break;
                case "onemodifier":
                case "buttonwithonemodifier":
                case "twomodifiers":
                case "buttonwithtwomodifiers":
                    bool held = Part("modifier") >= pp || Part("modifier1") >= pp && Part("modifier2") >= pp;
                    if (!parts.ContainsKey("modifier") && !parts.ContainsKey("modifier1")) held = true;
                    Reading main = parts.TryGetValue("binding", out Reading rb) ? rb : parts.TryGetValue("button", out Reading rbt) ? rbt : default;
                    if (held && main.control != null) { result = main; }
                    else result.control = strongest;
                    break;
                default:
                    return new Reading();
            }
            if (!string.IsNullOrEmpty(composite.effectiveProcessors)) Processors.Apply(composite.effectiveProcessors, ref result);
            result.magnitude = result.vector ? result.v.magnitude : Mathf.Abs(result.f);
            return result;
        }

        /// <summary>Re-reads the controls; with fire, moves the phase and calls started / performed / canceled.</summary>
        internal void Evaluate(bool fire)
        {
            Reading r = Read();
            bool actuated = r.control != null && r.magnitude > 0f;
            object newValue = actuated ? r.Boxed : null;
            bool changed = !Equals(newValue, value);
            bool wasPressed = pressed;
            pressed = actuated && r.magnitude >= InputSystem.settings.defaultButtonPressPoint;
            value = newValue;
            actuation = actuated ? r.magnitude : 0f;
            active = actuated ? r.control : null;
            if (actuated) lastControl = r.control;
            if (!fire) return;
            int now = InputSystem.updateCount;
            double time = InputSystem.currentTime;
            if (pressed && !wasPressed) pressedUpdate = now;
            if (!pressed && wasPressed) releasedUpdate = now;
            switch (actionType)
            {
                case InputActionType.Button:
                    if (pressed && !wasPressed)
                    {
                        Fire(InputActionPhase.Started, time);
                        if (isEnabled && currentPhase == InputActionPhase.Started) Fire(InputActionPhase.Performed, time);
                    }
                    else if (!pressed && wasPressed && IsInProgress()) Fire(InputActionPhase.Canceled, time);
                    break;
                case InputActionType.Value:
                    if (actuated)
                    {
                        if (currentPhase == InputActionPhase.Waiting)
                        {
                            Fire(InputActionPhase.Started, time);
                            if (isEnabled && currentPhase == InputActionPhase.Started) Fire(InputActionPhase.Performed, time);
                        }
                        else if (changed) Fire(InputActionPhase.Performed, time);
                    }
                    else if (IsInProgress()) Fire(InputActionPhase.Canceled, time);
                    break;
                default:
                    if (changed) Fire(InputActionPhase.Performed, time);
                    if (isEnabled && !actuated) currentPhase = InputActionPhase.Waiting;
                    break;
            }
        }

        void Fire(InputActionPhase to, double time)
        {
            currentPhase = to;
            if (to == InputActionPhase.Started) startTime = time;
            else if (to == InputActionPhase.Performed)
            {
                performedUpdate = InputSystem.updateCount;
                if (actionType == InputActionType.PassThrough) startTime = time;
            }
            else if (to == InputActionPhase.Canceled) canceledUpdate = InputSystem.updateCount;
            var context = new CallbackContext(this, to, time, startTime, value, lastControl);
            Action<CallbackContext> handler = to == InputActionPhase.Started ? started : to == InputActionPhase.Performed ? performed : canceled;
            if (handler != null)
                foreach (Action<CallbackContext> h in handler.GetInvocationList())
                {
                    try { h(context); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            map?.RaiseTriggered(context);
            if (to == InputActionPhase.Canceled && currentPhase == InputActionPhase.Canceled)
                currentPhase = isEnabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
        }

        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputActionPhase m_Phase;
            readonly double m_Time, m_StartTime;
            readonly object m_Value;
            readonly InputControl m_Control;

            internal CallbackContext(InputAction action, InputActionPhase phase, double time, double startTime, object value, InputControl control)
            {
                m_Action = action;
                m_Phase = phase;
                m_Time = time;
                m_StartTime = startTime;
                m_Value = value;
                m_Control = control;
            }

            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public InputActionPhase phase => m_Phase;
            public double time => m_Time;
            public double duration => m_Time - m_StartTime;

            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} time={m_Time} control={m_Control} value={m_Value} }}";
        }
    }

    /// <summary>The processors of bindings and actions: "invert,scale(factor=2)".</summary>
    internal static class Processors
    {
        internal static void Split(string text, out string name, out Dictionary<string, string> args)
        {
            args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int open = text.IndexOf('(');
            name = (open < 0 ? text : text.Substring(0, open)).Trim();
            if (open < 0) return;
            int close = text.LastIndexOf(')');
            string inner = text.Substring(open + 1, (close < 0 ? text.Length : close) - open - 1);
            foreach (string pair in inner.Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) args[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
        }

        internal static float Arg(Dictionary<string, string> args, string key, float fallback)
        {
            if (!args.TryGetValue(key, out string s)) return fallback;
            if (bool.TryParse(s, out bool b)) return b ? 1f : 0f;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        }

        static IEnumerable<string> List(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == ',' && depth == 0)
                {
                    string item = text.Substring(start, i - start).Trim();
                    if (item.Length > 0) yield return item;
                    start = i + 1;
                }
                else if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
            }
        }

        internal static void Apply(string text, ref InputAction.Reading r)
        {
            InputSettings s = InputSystem.settings;
            foreach (string item in List(text))
            {
                Split(item, out string name, out Dictionary<string, string> args);
                // Processor names outside this switch leave the reading unchanged. Unity's
                // compensateDirection is one such name.
                switch (name.ToLowerInvariant())
                {
                    case "invert": r.f = -r.f; break;
                    case "scale": r.f *= Arg(args, "factor", 1f); break;
                    case "clamp": r.f = Mathf.Clamp(r.f, Arg(args, "min", 0f), Arg(args, "max", 0f)); break;
                    case "normalize":
                        float min = Arg(args, "min", 0f), max = Arg(args, "max", 1f), zero = Arg(args, "zero", min);
                        r.f = zero > min ? (r.f >= zero ? (r.f - zero) / (max - zero) : -(zero - r.f) / (zero - min))
                                         : (max != min ? (r.f - min) / (max - min) : 0f);
                        break;
                    case "axisdeadzone":
                        float lo = Arg(args, "min", s.defaultDeadzoneMin), hi = Arg(args, "max", s.defaultDeadzoneMax);
                        float abs = Mathf.Abs(r.f);
                        r.f = abs < lo ? 0f : Mathf.Sign(r.f) * Mathf.Clamp01((abs - lo) / (hi - lo));
                        break;
                    case "invertvector2":
                        if (Arg(args, "invertX", 1f) != 0f) r.v.x = -r.v.x;
                        if (Arg(args, "invertY", 1f) != 0f) r.v.y = -r.v.y;
                        break;
                    case "scalevector2": r.v = new Vector2(r.v.x * Arg(args, "x", 1f), r.v.y * Arg(args, "y", 1f)); break;
                    case "normalizevector2": r.v = r.v.normalized; break;
                    case "stickdeadzone":
                        float smin = Arg(args, "min", s.defaultDeadzoneMin), smax = Arg(args, "max", s.defaultDeadzoneMax);
                        float m = r.v.magnitude;
                        r.v = m < smin ? Vector2.zero : r.v / m * Mathf.Clamp01((m - smin) / (smax - smin));
                        break;
                }
            }
            r.magnitude = r.vector ? r.v.magnitude : Mathf.Abs(r.f);
        }
    }
}
