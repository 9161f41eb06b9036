// Stand-in for the engine's API: coroutines and the yield instructions (null, WaitForSecondsRealtime,
// WaitForFixedUpdate, WaitForEndOfFrame, nested enumerators, Coroutine objects and AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Coroutines.Phase phase;
        internal long readyAt;
        internal Func<bool> waiting;
        internal Coroutine() { }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble + 1e-9 < until) return true;
                until = -1;
                return false;
            }
        }
    }

    internal static class Coroutines
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }

        static readonly List<Coroutine> running = new List<Coroutine>();
        static long fixedSteps;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string name = null)
        {
            var co = new Coroutine { owner = owner, root = routine, methodName = name };
            co.stack.Push(routine);
            owner.coroutines.Add(co);
            running.Add(co);
            Step(co);
            return co;
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            co.owner.coroutines.Remove(co);
            running.Remove(co);
        }

        // Coroutines resume in the order they last yielded: one started by another runs before it on later frames.
        static void Step(Coroutine co)
        {
            Advance(co);
            if (!co.done && running.Remove(co)) running.Add(co);
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                co.waiting = null;
                switch (y)
                {
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    case WaitForFixedUpdate _:
                        co.phase = Phase.FixedUpdate;
                        co.readyAt = fixedSteps + (Time.inFixedTimeStep ? 1 : 0);
                        return;
                    case WaitForEndOfFrame _:
                        co.phase = Phase.EndOfFrame;
                        co.readyAt = Time.frameCount;
                        return;
                    case Coroutine other:
                        co.phase = Phase.Update;
                        co.readyAt = Time.frameCount;
                        co.waiting = () => other.done;
                        if (other.done) continue;
                        return;
                    case AsyncOperation op:
                        co.phase = Phase.Update;
                        co.readyAt = Time.frameCount + 1;
                        co.waiting = () => op.isDone;
                        return;
                    default:
                        co.phase = Phase.Update;
                        co.readyAt = Time.frameCount + 1;
                        return;
                }
            }
        }

        internal static void Resume(Phase phase)
        {
            if (phase == Phase.FixedUpdate) fixedSteps++;
            long now = phase == Phase.FixedUpdate ? fixedSteps : Time.frameCount;
            // The copy of the running list is reused unless a resume runs inside another.
            bool reuse = !resuming;
            List<Coroutine> copy = reuse ? resumeCopy : new List<Coroutine>();
            copy.Clear();
            copy.AddRange(running);
            resuming = true;
            try { Resume(phase, now, copy); }
            finally
            {
                if (reuse) { resuming = false; copy.Clear(); }
            }
        }

        static readonly List<Coroutine> resumeCopy = new List<Coroutine>();
        static bool resuming;

        static void Resume(Phase phase, long now, List<Coroutine> copy)
        {
            foreach (Coroutine co in copy)
            {
                if (co.done || co.phase != phase || co.readyAt > now) continue;
                if (co.owner.destroyed) { Finish(co); continue; }
                if (co.waiting != null && !co.waiting()) continue;
                Step(co);
            }
        }

        internal static void Stop(Coroutine co)
        {
            if (!co.done) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in owner.coroutines.ToArray())
                if (co.root == routine) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in owner.coroutines.ToArray()) Finish(co);
        }

        internal static void Clear()
        {
            running.Clear();
            fixedSteps = 0;
        }
    }
}
