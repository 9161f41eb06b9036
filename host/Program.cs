// The program's start: does the engine's part (builds each scene, runs the frame loop, feeds the keyboard and
// the pointer) and reads typed commands, one a line, until quit or the end of input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QualeVo.Host
{
    public static class Program
    {
        /// <summary>
        /// Takes the scene name from the first argument, or "menu" when there is none, and prints
        /// to the console. It returns 1 when that scene can't be loaded and 0 otherwise. Commands
        /// are read until a quit command, a quit request from the game, or the end of input.
        /// </summary>
        public static int Main(string[] args)
        {
            // The using block makes Dispose run, and with it the quit callbacks and the engine
            // reset, however the loop ends.
            using (var session = new Session(args.Length > 0 ? args[0] : "menu", null, Console.Out))
            {
                if (!session.Started) return 1;
                string line;
                while (!session.Quit && (line = Console.ReadLine()) != null) session.Execute(line);
            }
            return 0;
        }
    }

    /// <summary>
    /// One run of the program: the engine reset, a scene loaded, and the commands. Tests make one per test.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Every line the session prints goes to this writer, log lines included. When no writer is
        /// given it is a StringWriter, which is the only case where Run and Output can read the
        /// text back.
        /// </summary>
        readonly TextWriter output;
        public bool Started { get; }
        /// <summary>
        /// Set by the quit command and by the game's quit request. Both Main's read loop and Wait
        /// stop on it.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>
        /// The steps go in a fixed order: the output and the log sink first, so anything logged
        /// later is caught; then the data folder, the quit hook and the resource folder; then scene
        /// registration and the engine reset; then the prefs reload, the resource clear and the
        /// asset registration. The scene load and runtime initialization come last.
        /// </summary>
        public Session(string scene, string dataPath = null, TextWriter output = null)
        {
            this.output = output ?? new StringWriter();
            // Log lines carry their type's prefix and share the writer with command output, so
            // both appear in the order they happened.
            Debug.sink = (type, text) => this.output.WriteLine(Debug.Prefix(type) + text);
            // With no data path given, it defaults to a "QualeVo" folder under the user's local
            // application data. The Create option makes that base folder if it is missing.
            Application.persistentPath = dataPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "QualeVo");
            Directory.CreateDirectory(Application.persistentPath);
            Application.quitRequested = () => Quit = true;
            Resources.folders.Clear();
            Resources.folders.Add(Path.Combine(AppContext.BaseDirectory, "Resources"));
            Scenes.Register();
            Engine.Reset();
            PlayerPrefs.Reload();
            Resources.Clear();
            Scenes.RegisterAssets();
            // For an unknown scene name the session stays unstarted. It prints the registered
            // scene names and skips the runtime initialization, and Main then returns 1.
            if (!SceneManager.LoadNow(scene))
            {
                this.output.WriteLine("unknown scene '" + scene + "'; scenes: " + string.Join(", ", SceneManager.RegisteredNames()));
                return;
            }
            RuntimeInitialize.Run(true);
            Started = true;
        }

        /// <summary>The text written so far, when the session writes to its own buffer.</summary>
        public string Output => output.ToString();

        /// <summary>
        /// Tells the application it is quitting, then sends OnApplicationQuit to every
        /// MonoBehaviour, inactive ones included. Resetting the engine after that lets the next
        /// Session begin from an empty state.
        /// </summary>
        public void Dispose()
        {
            Application.RaiseQuitting();
            foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Engine.CallMessage(mb, "OnApplicationQuit");
            Engine.Reset();
        }

        /// <summary>Runs the commands in order and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            // Takes the buffer length before the commands run, so only the text they add is
            // returned. For example, if 120 characters were already written and the commands add
            // 30, the result is characters 120 to 149. With a writer that isn't a StringWriter,
            // the commands still run but the result is empty.
            int start = output is StringWriter sw ? sw.GetStringBuilder().Length : 0;
            foreach (string c in commands) Execute(c);
            return output is StringWriter w ? w.GetStringBuilder().ToString(start, w.GetStringBuilder().Length - start) : string.Empty;
        }

        /// <summary>Runs frames for the given seconds of unscaled time.</summary>
        public void Wait(double seconds)
        {
            // The end time is pulled in by a microsecond so rounding in the clock doesn't cost an
            // extra frame. For example, "wait 0.5" from 10.0 runs frames until the time reaches
            // 10.499999. The loop also stops early once Quit is set.
            double end = Time.unscaledTimeAsDouble + seconds - 1e-6;
            while (Time.unscaledTimeAsDouble < end && !Quit) Engine.Frame();
        }

        public void Execute(string line)
        {
            List<string> words = Split(line);
            // A line with no words, or whose first word starts with "#", does nothing. For
            // example, "# open settings" works as a comment.
            if (words.Count == 0 || words[0].StartsWith("#")) return;
            // Only the verb is lowercased; names and values keep their case, because object names
            // are matched exactly.
            string verb = words[0].ToLowerInvariant();
            // Arg, Number, Float, Bool, DropdownIndex, Convert and Enum.Parse report bad input
            // with ArgumentException. This catch turns those into a "refused:" line, so one bad
            // command doesn't end the session.
            try
            {
                switch (verb)
                {
                    case "wait": Wait(Number(words, 1)); break;
                    case "press": Key(words, HostKeyboard.Press); break;
                    // A UI object by that name is tried first. Only when Pointer finds no object
                    // with a pointer-down handler is the word taken as a key name.
                    case "hold": if (!Pointer(Arg(words, 1), true)) Key(words, HostKeyboard.Hold); break;
                    case "release": if (!Pointer(Arg(words, 1), false)) Key(words, HostKeyboard.Release); break;
                    case "click": Click(Arg(words, 1)); break;
                    case "drag": Drag(Arg(words, 1), (float)Number(words, 2), (float)Number(words, 3)); break;
                    case "set": SetValue(Arg(words, 1), Arg(words, 2)); break;
                    // The fourth word is optional. Without it, call looks for a method with no
                    // parameters, or for a field or property to print.
                    case "call": Call(Arg(words, 1), Arg(words, 2), words.Count > 3 ? words[3] : null); break;
                    case "show": Show(); break;
                    case "load":
                        // Arg has already checked that a second word exists, so words[1] is safe
                        // to read in the message.
                        if (!SceneManager.LoadNow(Arg(words, 1))) Refuse("no scene '" + words[1] + "'; scenes: " + string.Join(", ", SceneManager.RegisteredNames()));
                        break;
                    case "quit": Quit = true; break;
                    default: Refuse("unknown command '" + words[0] + "'"); break;
                }
            }
            catch (ArgumentException e)
            {
                Refuse(e.Message);
            }
        }

        void Refuse(string reason) => output.WriteLine("refused: " + reason);

        /// <summary>
        /// Splits on whitespace outside double quotes. The quote marks are dropped, and a pair of
        /// quotes alone still makes a word. For example, set "Player Name" "" gives set, Player
        /// Name and an empty word.
        /// </summary>
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line.Trim())
            {
                // Setting any here is what lets "" become an empty word instead of vanishing.
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any) words.Add(current.ToString());
                    current.Clear();
                    any = false;
                    continue;
                }
                current.Append(ch);
                any = true;
            }
            if (any) words.Add(current.ToString());
            return words;
        }

        /// <summary>
        /// When a word is missing, the message names the verb, e.g. "'drag' needs more words".
        /// </summary>
        static string Arg(List<string> words, int i)
        {
            if (i >= words.Count) throw new ArgumentException("'" + words[0] + "' needs more words");
            return words[i];
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" is read the same on every system locale.
        /// </summary>
        static double Number(List<string> words, int i)
        {
            if (!double.TryParse(Arg(words, i), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw new ArgumentException("'" + words[i] + "' is not a number");
            return value;
        }

        /// <summary>
        /// The keyboard actions return false for a key name they don't know; that becomes a refusal
        /// that names the key.
        /// </summary>
        void Key(List<string> words, Func<string, bool> action)
        {
            if (!action(Arg(words, 1))) Refuse("no key '" + words[1] + "'");
        }

        /// <summary>
        /// Presses that are still down, keyed by the object that handles the pointer-down. The same
        /// event data is kept so that the later release goes to the same object with the same
        /// positions.
        /// </summary>
        readonly Dictionary<GameObject, PointerEventData> heldPointers = new Dictionary<GameObject, PointerEventData>();

        /// <summary>
        /// hold / release on an active UI object (by name or path) that takes pointer presses: the pointer goes down on
        /// it and stays down until release. False when NAME is no such object (it is then taken as a key).
        /// </summary>
        bool Pointer(string name, bool down)
        {
            // Picks the first active object in hierarchy order whose name or path matches and
            // which has a RectTransform.
            GameObject target = null;
            foreach (GameObject go in All())
                if (go.activeInHierarchy && (go.name == name || PathOf(go.transform) == name) && go.transform is RectTransform) { target = go; break; }
            // The handler can be the object itself or one of its parents. If none is found,
            // Pointer returns false and the caller treats the word as a key.
            GameObject press = target != null ? ExecuteEvents.GetEventHandler<IPointerDownHandler>(target) : null;
            if (press == null) return false;
            // A second hold on an object already held sends nothing. A release with no matching
            // hold also sends nothing, but both still return true, so the word is not taken as a
            // key.
            if (down && !heldPointers.ContainsKey(press))
            {
                Vector2 at = ScreenPoint(target.transform);
                var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = at, pressPosition = at, pointerPress = press };
                data.pointerCurrentRaycast = data.pointerPressRaycast = new RaycastResult { gameObject = target, screenPosition = at };
                heldPointers[press] = data;
                ExecuteEvents.Execute(press, data, ExecuteEvents.pointerDownHandler);
            }
            else if (!down && heldPointers.TryGetValue(press, out PointerEventData data))
            {
                heldPointers.Remove(press);
                ExecuteEvents.Execute(press, data, ExecuteEvents.pointerUpHandler);
            }
            return true;
        }

        // ------------------------------------------------------------------ finding objects

        /// <summary>Every live GameObject, scene by scene in hierarchy order.</summary>
        static IEnumerable<GameObject> All()
        {
            // The roots are copied to an array, so objects added or destroyed while the caller is
            // walking don't change the collection being enumerated.
            foreach (SceneData scene in SceneManager.AllScenes())
                foreach (GameObject root in scene.roots.ToArray())
                    foreach (GameObject go in Walk(root)) yield return go;
        }

        static IEnumerable<GameObject> Walk(GameObject go)
        {
            // Unity's boolean check on a destroyed object is false, so a destroyed object and
            // everything under it are skipped.
            if (!go) yield break;
            yield return go;
            foreach (Transform child in go.transform.children.ToArray())
                foreach (GameObject g in Walk(child.gameObject)) yield return g;
        }

        /// <summary>
        /// Builds a path by joining names from the root down, e.g. "RCCP Canvas/HUD/Cluster/Speed".
        /// A command may use either this path or the bare name.
        /// </summary>
        internal static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>The object named NAME (its name or its path) that holds a T; active ones first.</summary>
        static T Find<T>(string name, bool activeOnly) where T : class
        {
            // Holds the first inactive match, returned only when no active match turns up and
            // activeOnly is false.
            T inactive = null;
            foreach (GameObject go in All())
            {
                if (go.name != name && PathOf(go.transform) != name) continue;
                T c = go.GetComponent<T>();
                if (c == null) continue;
                // The first active match wins at once; an active object later in the hierarchy
                // never replaces an earlier one.
                if (go.activeInHierarchy) return c;
                inactive = inactive ?? c;
            }
            return activeOnly ? null : inactive;
        }

        // ------------------------------------------------------------------ UI commands

        void Click(string name)
        {
            // Inactive buttons are looked up too, so the command can say "not active" instead of
            // "no button".
            var selectable = Find<Selectable>(name, false);
            if (selectable == null) { Refuse("no button '" + name + "'"); return; }
            if (!selectable.gameObject.activeInHierarchy) { Refuse("'" + name + "' is not active"); return; }
            if (!selectable.enabled || !selectable.IsInteractable()) { Refuse("'" + name + "' is not interactable"); return; }
            // The press is placed at the centre of the control, so handlers that read the position
            // see a point inside it.
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = ScreenPoint(selectable.transform) };
            data.pointerPress = selectable.gameObject;
            data.pointerCurrentRaycast = new RaycastResult { gameObject = selectable.gameObject, screenPosition = data.position };
            // The events are sent in the order a real pointer would produce: enter, down, up,
            // click, exit.
            ExecuteEvents.Execute(selectable.gameObject, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(selectable.gameObject, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(selectable.gameObject, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(selectable.gameObject, data, ExecuteEvents.pointerClickHandler);
            ExecuteEvents.Execute(selectable.gameObject, data, ExecuteEvents.pointerExitHandler);
        }

        static Vector2 ScreenPoint(Transform t)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order.
            // The midpoint of corners 0 and 2 is therefore the rectangle's centre.
            if (t is RectTransform rt)
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                Vector3 c = (corners[0] + corners[2]) * 0.5f;
                return new Vector2(c.x, c.y);
            }
            // A non-UI object is projected through the main camera. With no main camera the point
            // is (0, 0).
            return Camera.main ? (Vector2)Camera.main.WorldToScreenPoint(t.position) : Vector2.zero;
        }

        void Drag(string name, float x, float y)
        {
            // Drag picks its target the same way Pointer does: the first active matching object
            // that has a RectTransform.
            GameObject target = null;
            foreach (GameObject go in All())
                if (go.activeInHierarchy && (go.name == name || PathOf(go.transform) == name) && go.transform is RectTransform) { target = go; break; }
            if (target == null) { Refuse("no active UI object '" + name + "'"); return; }
            Vector2 from = ScreenPoint(target.transform), to = new Vector2(x, y);
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = from, pressPosition = from };
            data.pointerCurrentRaycast = data.pointerPressRaycast = new RaycastResult { gameObject = target, screenPosition = from };
            // If no parent handles pointer-down, the target itself gets the down and up events.
            GameObject press = ExecuteEvents.GetEventHandler<IPointerDownHandler>(target) ?? target;
            data.pointerPress = press;
            ExecuteEvents.Execute(press, data, ExecuteEvents.pointerDownHandler);
            // Without a drag handler the pointer still goes down, moves and comes up, but no drag
            // events are sent.
            GameObject dragged = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            data.pointerDrag = dragged;
            if (dragged != null)
            {
                ExecuteEvents.Execute(dragged, data, ExecuteEvents.initializePotentialDrag);
                ExecuteEvents.Execute(dragged, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
            }
            // The move is split into five equal steps, with one frame after each. For example,
            // from (100, 100) to (200, 50) the first step goes to (120, 90) with a delta of (20,
            // -10).
            const int steps = 5;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                data.delta = p - data.position;
                data.position = p;
                if (dragged != null) ExecuteEvents.Execute(dragged, data, ExecuteEvents.dragHandler);
                Engine.Frame();
            }
            // The pointer-up comes before end-drag, and both use the final position.
            ExecuteEvents.Execute(press, data, ExecuteEvents.pointerUpHandler);
            if (dragged != null)
            {
                ExecuteEvents.Execute(dragged, data, ExecuteEvents.endDragHandler);
                data.dragging = false;
            }
        }

        void SetValue(string name, string value)
        {
            // A control is first sought as any Selectable, then as a TMP or legacy input field.
            // The switch below chooses what to set from the component's actual type.
            var selectable = Find<Selectable>(name, false);
            var field = Find<TMP_InputField>(name, false) as Component ?? Find<InputField>(name, false);
            var target = (Component)selectable ?? field;
            if (target == null) { Refuse("no control '" + name + "'"); return; }
            switch (target)
            {
                // Slider values are parsed with the invariant culture. A Button, or any other
                // Selectable not listed here, falls to the refusal.
                case Slider s: s.value = Float(value); break;
                case Toggle t: t.isOn = Bool(value); break;
                case TMP_Dropdown d: d.value = DropdownIndex(value, d.options.Select(o => o.text).ToList()); break;
                case Dropdown d: d.value = DropdownIndex(value, d.options.Select(o => o.text).ToList()); break;
                case TMP_InputField f: f.text = value; break;
                case InputField f: f.text = value; break;
                default: Refuse("'" + name + "' takes no value"); break;
            }
        }

        static float Float(string s) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw new ArgumentException("'" + s + "' is not a number");

        /// <summary>
        /// Accepts 1/0, true/false and on/off, ignoring case. Anything else becomes a refusal.
        /// </summary>
        static bool Bool(string s) =>
            s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase) ? true :
            s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase) ? false :
            throw new ArgumentException("'" + s + "' is not on or off");

        static int DropdownIndex(string value, List<string> options)
        {
            // An option's text is matched first, ignoring case. Only if no text matches is the
            // value read as an index. For example, with options Off, 0.25x and 0.5x, "0.25X" gives
            // 1 and "2" gives 2.
            int i = options.FindIndex(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
            if (int.TryParse(value, out i)) return i;
            throw new ArgumentException("no option '" + value + "'");
        }

        void Call(string name, string method, string argument)
        {
            // Picks the first active object with that name or path, or else the first inactive
            // one.
            GameObject go = null;
            foreach (GameObject g in All())
                if (g.name == name || PathOf(g.transform) == name)
                {
                    if (g.activeInHierarchy) { go = g; break; }
                    go = go ?? g;
                }
            if (go == null) { Refuse("no object '" + name + "'"); return; }
            foreach (Component c in go.GetComponents<Component>())
            {
                // Only public instance methods qualify, with that name and exactly as many
                // parameters as words given. Among one-parameter overloads, one that doesn't take
                // a string is tried first, so a numeric word reaches a numeric overload before a
                // string one.
                MethodInfo m = c.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => x.Name == method && x.GetParameters().Length == (argument == null ? 0 : 1))
                    .OrderBy(x => x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType == typeof(string) ? 1 : 0)
                    .FirstOrDefault();
                // With no matching method and no argument, a public field or property of that name
                // is printed. If there is none, or an argument was given, the next component is
                // tried.
                if (m == null)
                {
                    // A public field or property is printed (a value an inspector would show).
                    MemberInfo member = argument == null ? c.GetType().GetMember(method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                        .FirstOrDefault(x => x is FieldInfo || x is PropertyInfo p && p.GetIndexParameters().Length == 0) : null;
                    if (member == null) continue;
                    object value = member is FieldInfo fi ? fi.GetValue(c) : ((PropertyInfo)member).GetValue(c);
                    output.WriteLine(method + ": " + Format(value));
                    return;
                }
                // The word is converted to the parameter's type before the call. A type Convert
                // can't handle ends the command as a refusal.
                object[] args = argument == null ? null : new[] { Convert(argument, m.GetParameters()[0].ParameterType) };
                object result;
                try { result = m.Invoke(c, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, c); return; }
                // A returned IEnumerator is started as a coroutine on the component. Other
                // non-void results are printed as "method: value", and void methods print nothing.
                if (result is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
                else if (m.ReturnType != typeof(void)) output.WriteLine(method + ": " + Format(result));
                return;
            }
            Refuse("no public method '" + method + "' with " + (argument == null ? "no argument" : "one argument") + " on '" + name + "'");
        }

        static object Convert(string s, Type type)
        {
            // Enum names are matched ignoring case, e.g. "digital" for a member named Digital.
            if (type == typeof(string)) return s;
            if (type == typeof(bool)) return Bool(s);
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return Float(s);
            if (type == typeof(double)) return double.Parse(s, CultureInfo.InvariantCulture);
            throw new ArgumentException("an argument of type " + type.Name + " can't be typed");
        }

        /// <summary>
        /// Formattable values use the invariant culture, so 0.25 prints as "0.25" on every locale;
        /// null prints as "null".
        /// </summary>
        static string Format(object o) => o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "null";

        // ------------------------------------------------------------------ show

        void Show()
        {
            // The time scale line appears only when the scale is not 1, so normal output stays
            // short.
            output.WriteLine("scene: " + SceneManager.GetActiveScene().name);
            if (Time.timeScale != 1f) output.WriteLine("time scale: " + Format(Time.timeScale));
            foreach (GameObject go in All())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.GetComponents<Component>())
                {
                    // Only enabled Text and TMP_Text components on active objects are listed. Line
                    // breaks are shown as \n so each text stays on one output line.
                    string text = c is Text t && t.enabled ? t.text : c is TMP_Text tmp && tmp.enabled ? tmp.text : null;
                    if (text != null) output.WriteLine(PathOf(go.transform) + ": " + text.Replace("\r", "").Replace("\n", "\\n"));
                }
            }
            // After the texts come the vehicle lines that Scenes.ShowVehicles writes to the same
            // writer.
            Scenes.ShowVehicles(output);
        }
    }
}
