// Stand-in for the engine's API: the Input System's devices (keyboard, mouse, pointer, touchscreen, gamepad,
// joystick) with their controls and `current` devices. The host feeds the keyboard; tests add and drive the others.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged
    }

    public class InputDevice : InputControl
    {
        internal int id;
        internal bool isAdded;
        internal AxisControl[] axes;
        internal double updateTime;

        public int deviceId => id;
        public bool added => isAdded;
        public bool enabled => isAdded;
        public double lastUpdateTime => updateTime;
        public bool wasUpdatedThisFrame => updateFrame == InputSystem.updateCount;
        internal int updateFrame = -1;
        public override Type valueType => typeof(byte[]);
        public override object ReadValueAsObject() => null;

        public ReadOnlyArray<InputControl> allControls => new List<InputControl>(Descendants()).ToArray();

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

        public ReadOnlyArray<KeyControl> allKeys => keyList;
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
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
        public static ReadOnlyArray<Gamepad> all => gamepads.ToArray();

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
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
        public ButtonControl crossButton => buttonSouth;
        public ButtonControl circleButton => buttonEast;
        public ButtonControl squareButton => buttonWest;
        public ButtonControl triangleButton => buttonNorth;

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
