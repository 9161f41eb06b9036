// Stand-in for the engine's runtime: the object registry, the messages called by name (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy...), the frame loop in [DefaultExecutionOrder] order,
// deferred Destroy and Instantiate. The host drives it one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        const BindingFlags InstanceAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal sealed class State
        {
            public bool awoken, enableCalled, started, startQueued;
            public long order;
            public Action fixedUpdate, update, lateUpdate;
            public bool hasLoopMethods;
        }

        static readonly List<Object> live = new List<Object>();
        static int deadInLive;
        static readonly Dictionary<Component, State> states = new Dictionary<Component, State>();
        static readonly List<Component> ordered = new List<Component>();
        static readonly List<Component> startQueue = new List<Component>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, double time)> timedDestroy = new List<(Object, double)>();
        static readonly List<Component> deferred = new List<Component>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        static long creation;
        internal static int deferDepth;
        internal static int prefabDepth;

        /// <summary>Physics step hook, set by the physics part: runs the world for the given step and sends the contact messages.</summary>
        internal static Action<float> physicsStep;
        /// <summary>Hooks run at fixed points of a frame by other parts of the stand-in (input, UI).</summary>
        internal static Action beforeFrame, afterUpdate, endOfFrame;
        /// <summary>Resets the statics of other parts of the stand-in on <see cref="Reset"/>.</summary>
        internal static Action onReset;

        // ---------------------------------------------------------------- registry

        internal static void RegisterObject(Object o)
        {
            live.Add(o);
        }

        internal static void RegisterGameObject(GameObject go)
        {
            RegisterObject(go);
            if (prefabDepth > 0) { go.isAsset = true; return; }
            AddRoot(go, SceneManager.BuildTarget);
        }

        internal static void AddRoot(GameObject go, SceneData scene)
        {
            if (go.isAsset) return;
            go.sceneData = scene ?? SceneManager.BuildTarget;
            go.sceneData?.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            go.sceneData?.roots.Remove(go);
        }

        internal static int RootIndex(GameObject go) => go.sceneData?.roots.IndexOf(go) ?? 0;

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            for (int i = 0; i < live.Count; i++)
                if (live[i] is GameObject go && !go.destroyed && !go.isAsset) yield return go;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            for (int i = 0; i < live.Count; i++)
            {
                Object o = live[i];
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.owner;
                if (go != null)
                {
                    if (go.isAsset) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        static void CompactLive()
        {
            if (deadInLive < 256 || deadInLive < live.Count / 2) return;
            live.RemoveAll(o => o.destroyed);
            deadInLive = 0;
        }

        // ---------------------------------------------------------------- messages

        internal static MethodInfo FindMethod(Type type, string name, int parameters)
        {
            var key = (type, name, parameters);
            if (methodCache.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(InstanceAll | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.GetParameters().Length != parameters || m.IsGenericMethodDefinition) continue;
                    found = m;
                    break;
                }
                if (found != null) break;
            }
            methodCache[key] = found;
            return found;
        }

        /// <summary>Calls a message by name; false when the object has no such method.</summary>
        internal static bool CallMessage(Object target, string name, object argument = null, bool withArgument = false)
        {
            MethodInfo m = FindMethod(target.GetType(), name, withArgument ? 1 : 0);
            if (m == null && !withArgument) return false;
            if (m == null) m = FindMethod(target.GetType(), name, 0);
            if (m == null) return false;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 1 ? new[] { argument } : null);
                // A message that returns an IEnumerator is started as a coroutine whatever its
                // name, so Awake and OnEnable also run as coroutines in this stub, while Unity
                // does not accept either of them as a coroutine.
                if (result is IEnumerator routine && target is MonoBehaviour mb && mb.owner && mb.owner.activeInHierarchy)
                    Coroutines.Start(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            return true;
        }

        internal static bool InvokeByName(MonoBehaviour target, string name, object value)
        {
            return CallMessage(target, name, value, value != null) ||
                   (value == null && FindMethod(target.GetType(), name, 1) != null && CallMessage(target, name, null, true));
        }

        static int ExecutionOrder(Type t)
        {
            if (orderCache.TryGetValue(t, out int order)) return order;
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            order = attr?.order ?? 0;
            orderCache[t] = order;
            return order;
        }

        static State StateOf(Component c)
        {
            if (!states.TryGetValue(c, out State s))
            {
                // Components run by their DefaultExecutionOrder value and then by the order their
                // state was first made, so components with equal values always run in creation
                // order here, where Unity promises no order within one value; for example a value
                // of -100 gives (-100 << 40) plus the running count, which sorts below every
                // component with value 0 whatever the count.
                s = new State { order = ((long)ExecutionOrder(c.GetType()) << 40) + creation++ };
                states[c] = s;
            }
            return s;
        }

        internal static bool IsAwake(Component c) => states.TryGetValue(c, out State s) && s.awoken;

        static Action LoopDelegate(Component c, string name)
        {
            MethodInfo m = FindMethod(c.GetType(), name, 0);
            if (m == null || m.ReturnType != typeof(void)) return m == null ? null : () => m.Invoke(c, null);
            return (Action)Delegate.CreateDelegate(typeof(Action), c, m);
        }

        // ---------------------------------------------------------------- lifetime

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(Transform)) return go.transform;
            if (type == typeof(RectTransform))
            {
                if (go.transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                Transform old = go.transform;
                rt.owner = go;
                rt.CopyFrom(old);
                go.ReplaceTransform(rt);
                RegisterObject(rt);
                old.destroyed = true;
                return rt;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && go.GetComponent(needed) == null) AddComponent(go, needed);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            go.components.Add(c);
            RegisterObject(c);
            Created(c);
            return c;
        }

        internal static void Created(Component c)
        {
            State s = StateOf(c);
            s.fixedUpdate = LoopDelegate(c, "FixedUpdate");
            s.update = LoopDelegate(c, "Update");
            s.lateUpdate = LoopDelegate(c, "LateUpdate");
            s.hasLoopMethods = s.fixedUpdate != null || s.update != null || s.lateUpdate != null;
            if (s.hasLoopMethods) InsertOrdered(c, s);
            if (c.owner.isAsset) return;
            if (deferDepth > 0) { deferred.Add(c); return; }
            if (c.owner.activeInHierarchy) Activate(c);
        }

        static void InsertOrdered(Component c, State s)
        {
            int lo = 0, hi = ordered.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (states[ordered[mid]].order < s.order) lo = mid + 1; else hi = mid;
            }
            ordered.Insert(lo, c);
        }

        /// <summary>Awake (once) then OnEnable for a component whose GameObject is active in the hierarchy.</summary>
        static void Activate(Component c)
        {
            if (c.destroyed) return;
            State s = StateOf(c);
            if (!s.awoken)
            {
                s.awoken = true;
                CallMessage(c, "Awake");
                if (c.destroyed || !c.owner.activeInHierarchy) return;
            }
            if (c is Behaviour b && b.enabled && !s.enableCalled)
            {
                s.enableCalled = true;
                CallMessage(c, "OnEnable");
                QueueStart(c, s);
            }
            else if (!(c is Behaviour) && !s.started && !s.startQueued)
                QueueStart(c, s);
        }

        static void Deactivate(Component c)
        {
            if (!states.TryGetValue(c, out State s) || !s.enableCalled) return;
            s.enableCalled = false;
            CallMessage(c, "OnDisable");
        }

        static void QueueStart(Component c, State s)
        {
            if (s.started || s.startQueued) return;
            s.startQueued = true;
            startQueue.Add(c);
        }

        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (b.owner == null || b.destroyed || !b.owner.activeInHierarchy || !IsAwake(b) || deferDepth > 0) return;
            State s = StateOf(b);
            if (value && !s.enableCalled)
            {
                s.enableCalled = true;
                CallMessage(b, "OnEnable");
                QueueStart(b, s);
            }
            else if (!value && s.enableCalled)
            {
                s.enableCalled = false;
                CallMessage(b, "OnDisable");
            }
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            if (go.isAsset || deferDepth > 0) return;
            if (active) ActivateTree(go); else DeactivateTree(go);
        }

        static void ActivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (!(c is Transform)) Activate(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf && go.activeInHierarchy) ActivateTree(child.gameObject);
        }

        static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                Deactivate(c);
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) DeactivateTree(child.gameObject);
        }

        /// <summary>Runs the Awake and OnEnable calls held back while a scene or a clone was being built.</summary>
        internal static void FlushDeferred()
        {
            if (deferDepth > 0) return;
            var list = deferred.ToArray();
            deferred.Clear();
            foreach (Component c in list)
                if (!c.destroyed && c.owner.activeInHierarchy) Activate(c);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            destroyQueue.Add(obj);
        }

        internal static void DestroyLater(Object obj, float t) => timedDestroy.Add((obj, Time.timeAsDouble + t));

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                else RemoveRoot(go);
                DisableTree(go);
                DestroyTree(go);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform in this stub destroys its whole GameObject, while Unity
                // refuses to destroy a Transform on its own, logs an error and leaves the object
                // as it was.
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                Deactivate(c);
                DestroyComponent(c);
                c.owner?.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
                deadInLive++;
                if (obj is ScriptableObject) { CallMessage(obj, "OnDisable"); CallMessage(obj, "OnDestroy"); }
            }
        }

        static void DisableTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                Deactivate(c);
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (Transform child in go.transform.children.ToArray()) DisableTree(child.gameObject);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go.components.ToArray()) DestroyComponent(c);
            go.destroyed = true;
            deadInLive++;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (states.TryGetValue(c, out State s))
            {
                if (s.awoken) CallMessage(c, "OnDestroy");
                states.Remove(c);
                if (s.hasLoopMethods) ordered.Remove(c);
            }
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            c.destroyed = true;
            deadInLive++;
            componentDestroyed?.Invoke(c);
        }

        /// <summary>Told of each destroyed component, so other parts of the stand-in can drop it (physics bodies, colliders).</summary>
        internal static Action<Component> componentDestroyed;

        // ---------------------------------------------------------------- frame loop

        internal static void RunPendingStarts()
        {
            while (startQueue.Count > 0)
            {
                var batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (Component c in batch)
                {
                    if (c.destroyed || !states.TryGetValue(c, out State s)) continue;
                    s.startQueued = false;
                    if (s.started) continue;
                    if (c is Behaviour b && !(b.enabled && b.owner.activeInHierarchy)) continue;
                    s.started = true;
                    CallMessage(c, "Start");
                }
            }
        }

        // The loop's copy of the ordered list, reused while no loop runs inside another, so a frame allocates nothing.
        static Component[] loopBuffer = new Component[0];
        static bool loopBusy;

        static void RunLoop(int which)
        {
            int count = ordered.Count;
            bool reuse = !loopBusy;
            Component[] snapshot = reuse ? loopBuffer : new Component[count];
            if (snapshot.Length < count) snapshot = loopBuffer = new Component[count * 2];
            ordered.CopyTo(snapshot);
            loopBusy = true;
            try { RunLoop(which, snapshot, count); }
            finally
            {
                if (reuse) { loopBusy = false; Array.Clear(snapshot, 0, count); }
            }
        }

        static void RunLoop(int which, Component[] snapshot, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Component c = snapshot[i];
                if (c.destroyed || !states.TryGetValue(c, out State s) || !s.started || !s.enableCalled) continue;
                Action a = which == 0 ? s.fixedUpdate : which == 1 ? s.update : s.lateUpdate;
                if (a == null) continue;
                if (c is Behaviour b && !b.enabled) continue;
                if (!c.owner.activeInHierarchy) continue;
                try { a(); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, c); }
                catch (Exception e) { Debug.LogException(e, c); }
            }
        }

        /// <summary>One frame: Start calls, the fixed steps with physics, Update, coroutines, LateUpdate, end of frame.</summary>
        internal static void Frame()
        {
            Time.BeginFrame();
            beforeFrame?.Invoke();
            RunPendingStarts();
            int steps = Time.FixedStepsThisFrame();
            for (int i = 0; i < steps; i++)
            {
                Time.BeginFixedStep();
                RunPendingStarts();
                RunLoop(0);
                physicsStep?.Invoke(Time.fixedDeltaTime);
                Coroutines.Resume(Coroutines.Phase.FixedUpdate);
                Time.EndFixedStep();
            }
            RunPendingStarts();
            RunLoop(1);
            afterUpdate?.Invoke();
            Coroutines.Resume(Coroutines.Phase.Update);
            RunPendingStarts();
            RunLoop(2);
            endOfFrame?.Invoke();
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            SceneManager.ProcessPending();
            EndOfFrame();
        }

        internal static void EndOfFrame()
        {
            for (int i = timedDestroy.Count - 1; i >= 0; i--)
            {
                if (timedDestroy[i].time > Time.timeAsDouble) continue;
                Object o = timedDestroy[i].obj;
                timedDestroy.RemoveAt(i);
                if (o) QueueDestroy(o);
            }
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            CompactLive();
        }

        /// <summary>Destroys every object, clears the queues and the statics, and calls the project's reset methods again.</summary>
        internal static void Reset()
        {
            foreach (SceneData scene in SceneManager.AllScenes())
                foreach (GameObject go in scene.roots.ToArray()) DestroyNow(go);
            foreach (Object o in live.ToArray()) if (!o.destroyed && !(o is Component)) DestroyNow(o);
            live.Clear();
            deadInLive = 0;
            states.Clear();
            ordered.Clear();
            startQueue.Clear();
            destroyQueue.Clear();
            timedDestroy.Clear();
            deferred.Clear();
            deferDepth = 0;
            prefabDepth = 0;
            Coroutines.Clear();
            Time.Reset();
            SceneManager.Reset();
            onReset?.Invoke();
            RuntimeInitialize.Run();
        }

        // ---------------------------------------------------------------- instantiate

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.owner;
            if (sourceGo == null)
            {
                Object copy = Cloner.CloneAsset(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            deferDepth++;
            GameObject clone;
            try
            {
                clone = Cloner.CloneHierarchy(sourceGo, map);
                clone.name = sourceGo.name + "(Clone)";
                Transform t = clone.transform;
                if (parent != null)
                {
                    if (position.HasValue) { t.SetParent(parent, false); t.position = position.Value; t.rotation = rotation.Value; }
                    else t.SetParent(parent, worldSpace);
                }
                else if (position.HasValue)
                {
                    t.localPositionValue = position.Value;
                    t.localRotationValue = rotation.Value;
                    t.Changed();
                }
            }
            finally { deferDepth--; }
            FlushDeferred();
            return map[original];
        }
    }
}
