// Stand-in for the engine's API: the Input System's devices (keyboard, mouse, pointer, touchscreen, gamepad,
// joystick) with their controls and `current` devices. The host feeds the keyboard, which has a control per key of
// the Key enum, reached through its indexer (a few keys also as properties, with any key, shift, ctrl and alt).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal int id;
        internal bool isAdded;
        internal AxisControl[] axes;
        internal double updateTime;

        public bool enabled => isAdded;
        internal int updateFrame = -1;

        /// <summary>Collects the device's axes once its controls are built.</summary>
        internal void Built()
        {
            var list = new List<AxisControl>();
            foreach (InputControl c in Descendants())
                if (c is AxisControl a) list.Add(a);
            axes = list.ToArray();
        }

        public virtual void MakeCurrent() { }
        internal virtual void OnAdded() => MakeCurrent();
        internal virtual void OnRemoved() { }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }

        static readonly HashSet<string> AliasNames = new HashSet<string>
            { "AltGr", "LeftWindows", "RightWindows", "LeftApple", "RightApple", "LeftCommand", "RightCommand" };

        readonly KeyControl[] keys;
        readonly KeyControl[] keyList;

        public Keyboard()
        {
            var byKey = new Dictionary<Key, List<string>>();
            foreach (string n in Enum.GetNames(typeof(Key)))
            {
                var k = (Key)Enum.Parse(typeof(Key), n);
                if (k == Key.None || k == Key.IMESelected) continue;
                if (!byKey.TryGetValue(k, out List<string> names)) byKey[k] = names = new List<string>();
                if (AliasNames.Contains(n)) names.Add(n); else names.Insert(0, n);
            }
            keys = new KeyControl[(int)Key.IMESelected + 1];
            var all = new List<KeyControl>();
            foreach (var pair in byKey)
            {
                string primary = pair.Value[0];
                var aliasList = new List<string>();
                for (int i = 1; i < pair.Value.Count; i++) aliasList.Add(Lower(pair.Value[i]));
                if (primary.StartsWith("Digit")) aliasList.Add(primary.Substring(5));
                var kc = Add(new KeyControl { key = pair.Key }, Lower(primary), KeyDisplay(pair.Key, primary), aliasList.ToArray());
                keys[(int)pair.Key] = kc;
                all.Add(kc);
            }
            all.Sort((a, b) => a.key.CompareTo(b.key));
            keyList = all.ToArray();
            anyKey = Add(new AnyKeyControl { synthetic = true }, "anyKey", "Any Key");
            anyKey.source = () =>
            {
                foreach (KeyControl k in keyList) if (k.stored >= 0.5f) return 1f;
                return 0f;
            };
            shiftKey = Either(Key.LeftShift, Key.RightShift, "shift");
            ctrlKey = Either(Key.LeftCtrl, Key.RightCtrl, "ctrl");
            altKey = Either(Key.LeftAlt, Key.RightAlt, "alt");
            Built();
        }

        ButtonControl Either(Key a, Key b, string controlName)
        {
            KeyControl ka = keys[(int)a], kb = keys[(int)b];
            return Add(new ButtonControl { synthetic = true, source = () => Mathf.Max(ka.stored, kb.stored) }, controlName);
        }

        static string Lower(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);

        /// <summary>
        /// This stub fixes display names from the Key name, while Unity takes a key's display name
        /// from the current keyboard layout.
        /// </summary>
        static string KeyDisplay(Key key, string name)
        {
            switch (key)
            {
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
            }
            if (name.StartsWith("Digit")) return name.Substring(5);
            if (name.Length == 1 || name.StartsWith("OEM") || (name[0] == 'F' && char.IsDigit(name[name.Length - 1]) && name.Length <= 3)) return name;
            return InputControlPath.Words(name);
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= keys.Length || keys[i] == null) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[i];
            }
        }

        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control(), "delta");
            delta.x.resetEachUpdate = delta.y.resetEachUpdate = true;
            press = Add(new ButtonControl(), "press");
            Built();
        }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; private set; }

        public ButtonControl leftButton => press;
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control scroll { get; }

        public Mouse()
        {
            // This stub renames the pointer's press control to leftButton and keeps "press" only
            // as an alias, while Unity's Mouse keeps press as its own synthetic control read from
            // leftButton.
            press.controlName = "leftButton";
            press.display = "Left Button";
            press.aliases = new[] { "press" };
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward");
            backButton = Add(new ButtonControl(), "backButton", "Back");
            scroll = Add(new Vector2Control(), "scroll");
            scroll.x.resetEachUpdate = scroll.y.resetEachUpdate = true;
            Built();
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        internal override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this) current = null;
        }
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; private set; }

        public TouchControl primaryTouch { get; }
        public ReadOnlyArray<TouchControl> touches { get; }

        public Touchscreen()
        {
            primaryTouch = Add(new TouchControl(), "primaryTouch");
            var list = new TouchControl[10];
            for (int i = 0; i < list.Length; i++) list[i] = Add(new TouchControl(), "touch" + i);
            touches = list;
            press.source = () => primaryTouch.press.ReadValue();
            position.x.source = () => primaryTouch.position.x.ReadValue();
            position.y.source = () => primaryTouch.position.y.ReadValue();
            delta.x.source = () => primaryTouch.delta.x.ReadValue();
            delta.y.source = () => primaryTouch.delta.y.ReadValue();
            press.synthetic = position.x.synthetic = position.y.synthetic = delta.x.synthetic = delta.y.synthetic = true;
            Built();
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        internal override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this) current = null;
        }
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> gamepads = new List<Gamepad>();

        public static Gamepad current { get; private set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            buttonSouth = Add(new ButtonControl(), "buttonSouth", null, "a", "cross");
            buttonWest = Add(new ButtonControl(), "buttonWest", null, "x", "square");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", null, "y", "triangle");
            buttonEast = Add(new ButtonControl(), "buttonEast", null, "b", "circle");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftShoulder = Add(new ButtonControl(), "leftShoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder");
            // The sticks report raw values in this stub, while Unity's gamepad applies a stick
            // deadzone processor to them by default.
            leftStick = Add(new StickControl(), "leftStick");
            rightStick = Add(new StickControl(), "rightStick");
            leftTrigger = Add(new ButtonControl(), "leftTrigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger");
            Built();
        }

        public override void MakeCurrent() => current = this;

        internal override void OnAdded()
        {
            gamepads.Add(this);
            MakeCurrent();
        }

        internal override void OnRemoved()
        {
            gamepads.Remove(this);
            if (current == this) current = gamepads.Count > 0 ? gamepads[gamepads.Count - 1] : null;
        }
    }

    public class Joystick : InputDevice
    {
        public static Joystick current { get; private set; }

        public StickControl stick { get; }
        public ButtonControl trigger { get; }

        public Joystick()
        {
            trigger = Add(new ButtonControl(), "trigger");
            stick = Add(new StickControl(), "stick");
            Built();
        }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
    }
}
