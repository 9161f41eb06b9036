// Stand-in for the engine's API: the Input System's static InputSystem (devices, settings, the input update) and the
// host's keyboard feed. Each frame's input update runs in Engine.beforeFrame: queued control changes are applied in
// order, then the enabled actions re-read their controls and fire their callbacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputSettings : ScriptableObject
    {
        public float defaultButtonPressPoint { get; set; } = 0.5f;
        public float defaultDeadzoneMin { get; set; } = 0.125f;
        public float defaultDeadzoneMax { get; set; } = 0.925f;
    }

    public static class InputSystem
    {
        sealed class InputEvent
        {
            public int due;
            public AxisControl[] controls;
            public float[] values;
        }

        internal static readonly List<InputDevice> deviceList = new List<InputDevice>();
        static readonly List<InputEvent> pending = new List<InputEvent>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        /// <summary>Number of input updates run; "this frame" means during the last one.</summary>
        internal static int updateCount;
        /// <summary>Bumped when devices or bindings change, so cached binding resolutions are redone.</summary>
        internal static int bindingsVersion;
        static int nextDeviceId;
        static InputSettings settingsValue;

        internal static double currentTime => Time.realtimeSinceStartupAsDouble;

        public static InputSettings settings
        {
            get => settingsValue ?? (settingsValue = new InputSettings());
            set => settingsValue = value ?? throw new ArgumentNullException(nameof(value));
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            if (name != null) device.controlName = name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.isAdded) return;
            string baseName = device.controlName ?? device.GetType().Name;
            string unique = baseName;
            for (int n = 1; deviceList.Exists(d => string.Equals(d.name, unique, StringComparison.OrdinalIgnoreCase)); n++) unique = baseName + n;
            device.controlName = unique;
            device.display = device.display ?? device.GetType().Name;
            device.id = ++nextDeviceId;
            device.isAdded = true;
            deviceList.Add(device);
            bindingsVersion++;
            device.OnAdded();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.isAdded) return;
            deviceList.Remove(device);
            device.isAdded = false;
            bindingsVersion++;
            device.OnRemoved();
            // Actions driven by the device let go of it.
            foreach (InputAction a in enabledActions.ToArray())
                if (a.enabled) a.Evaluate(true);
        }

        /// <summary>Queues new values for controls, applied at the input update <paramref name="delay"/> updates from now.</summary>
        internal static void Queue(AxisControl[] controls, float[] values, int delay)
        {
            pending.Add(new InputEvent { due = updateCount + delay, controls = controls, values = values });
        }

        /// <summary>One input update: the frame's key and control changes, in the order they were queued.</summary>
        public static void Update()
        {
            updateCount++;
            foreach (InputDevice d in deviceList)
                foreach (AxisControl a in d.axes) a.previous = a.ReadValue();
            // An update with no input to reset, no queued event and no action to check allocates nothing.
            List<AxisControl> resets = null;
            foreach (InputDevice d in deviceList)
                foreach (AxisControl a in d.axes)
                    if (a.resetEachUpdate && a.stored != 0f) (resets ??= new List<AxisControl>()).Add(a);
            if (resets != null) Process(resets.ToArray(), new float[resets.Count]);
            if (pending.Count > 0)
            {
                var due = pending.FindAll(e => e.due <= updateCount);
                pending.RemoveAll(e => e.due <= updateCount);
                foreach (InputEvent e in due) Process(e.controls, e.values);
            }
            if (enabledActions.Exists(a => a.needsInitialCheck))
                foreach (InputAction a in enabledActions.ToArray())
                {
                    if (!a.enabled || !a.needsInitialCheck) continue;
                    a.needsInitialCheck = false;
                    a.Evaluate(true);
                }
        }

        static void Process(AxisControl[] controls, float[] values)
        {
            var before = new float[controls.Length];
            bool any = false;
            for (int i = 0; i < controls.Length; i++)
            {
                InputDevice device = controls[i].device;
                if (device == null || !device.isAdded) continue;
                before[i] = controls[i].EvaluateMagnitude();
                controls[i].stored = values[i];
                device.updateTime = currentTime;
                device.updateFrame = updateCount;
                any = true;
            }
            if (!any) return;
            foreach (InputAction a in enabledActions.ToArray())
            {
                if (!a.enabled) continue;
                InputActionAsset asset = a.map?.owner;
                if (!ReferenceEquals(asset, null) && !asset)
                {
                    // The asset was destroyed: its actions stop without callbacks.
                    a.isEnabled = false;
                    a.currentPhase = InputActionPhase.Disabled;
                    enabledActions.Remove(a);
                    continue;
                }
                a.Evaluate(true);
            }
        }

        static void Reset()
        {
            pending.Clear();
            foreach (InputAction a in enabledActions)
            {
                a.isEnabled = false;
                a.currentPhase = InputActionPhase.Disabled;
            }
            enabledActions.Clear();
            foreach (InputDevice d in deviceList.ToArray()) RemoveDevice(d);
            updateCount = 0;
            settingsValue = null;
            AddDevice<Keyboard>();
        }

        [ModuleInitializer]
        internal static void Initialize()
        {
            Engine.beforeFrame += Update;
            Engine.onReset += Reset;
            Resources.textLoaders[typeof(InputActionAsset)] = text => InputActionAsset.FromJson(text);
            AddDevice<Keyboard>();
        }
    }

    /// <summary>The host's keyboard: a key goes down (and, for Press, up a frame later) at the start of the next frame.</summary>
    internal static class HostKeyboard
    {
        internal static bool Press(string key) => Send(key, true, true);
        internal static bool Hold(string key) => Send(key, true, false);
        internal static bool Release(string key) => Send(key, false, false);

        static bool Send(string key, bool down, bool once)
        {
            KeyControl control = Find(key);
            if (control == null) return false;
            InputSystem.Queue(new AxisControl[] { control }, new[] { down ? 1f : 0f }, 1);
            if (once) InputSystem.Queue(new AxisControl[] { control }, new[] { 0f }, 2);
            return true;
        }

        static KeyControl Find(string key)
        {
            key = key?.Trim();
            if (string.IsNullOrEmpty(key) || !char.IsLetter(key[0]) || key.IndexOf(',') >= 0) return null;
            if (!Enum.TryParse(key, true, out Key k) || !Enum.IsDefined(typeof(Key), k) || k == Key.None || k == Key.IMESelected) return null;
            return Keyboard.current?[k];
        }
    }
}
