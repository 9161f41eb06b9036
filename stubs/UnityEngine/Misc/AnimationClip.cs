// Stand-in for the engine's API: AnimationClip as a named length; sampling applies only the Transform localPosition
// curves set with SetCurve (a placeholder clip without curves changes nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }

        /// <summary>For the host: a placeholder clip of the given length.</summary>
        internal AnimationClip(string name, float length, bool looping = false)
        {
            this.name = name;
            this.length = length;
            isLooping = looping;
        }

        public float length { get; internal set; }
        public bool isLooping { get; internal set; }
        public bool empty => curves.Count == 0;

        readonly List<(string path, int axis, AnimationCurve curve)> curves = new List<(string, int, AnimationCurve)>();

        /// <summary>A curve of a Transform's "localPosition.x|y|z" under the relative path; other properties are not kept.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            int axis = Array.IndexOf(new[] { "localPosition.x", "localPosition.y", "localPosition.z" }, propertyName);
            if (type != typeof(Transform) || axis < 0 || curve == null || curve.length == 0) return;
            curves.Add((relativePath ?? string.Empty, axis, curve));
            length = Mathf.Max(length, curve[curve.length - 1].time);
        }

        /// <summary>Sets each curve's value at the time on the Transform its path names under the GameObject.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, axis, curve) in curves)
            {
                Transform target = path.Length == 0 ? go.transform : go.transform.Find(path);
                if (!target) continue;
                Vector3 p = target.localPosition;
                p[axis] = curve.Evaluate(time);
                target.localPosition = p;
            }
        }
    }
}
