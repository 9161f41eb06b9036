// Stand-in for the engine's API: ParentConstraint, ConstraintSource and Axis. While active, after Update each frame
// (before LateUpdate), the constraint moves its transform to the weighted source poses, each source's translation
// offset (SetTranslationOffset) taken as a point in the source's space.
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    [Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }

    [Serializable]
    public struct ConstraintSource
    {
        public Transform sourceTransform;
        public float weight;
    }

    public sealed class ParentConstraint : Behaviour
    {
        static readonly List<ParentConstraint> enabledConstraints = new List<ParentConstraint>();

        List<ConstraintSource> sources = new List<ConstraintSource>();
        List<Vector3> translationOffsetList = new List<Vector3>();

        public bool constraintActive;
        public Vector3 translationAtRest, rotationAtRest;
        public Axis translationAxis = Axis.X | Axis.Y | Axis.Z;
        public Axis rotationAxis = Axis.X | Axis.Y | Axis.Z;

        public int AddSource(ConstraintSource source)
        {
            sources.Add(source);
            translationOffsetList.Add(Vector3.zero);
            return sources.Count - 1;
        }

        public void SetTranslationOffset(int index, Vector3 value) { CheckIndex(index); translationOffsetList[index] = value; }

        void CheckIndex(int index)
        {
            if (index < 0 || index >= sources.Count) throw new ArgumentOutOfRangeException(nameof(index), "Constraint source index out of range.");
        }

        void OnEnable() => enabledConstraints.Add(this);
        void OnDisable() => enabledConstraints.Remove(this);

        /// <summary>Evaluates every enabled, active constraint; run after Update each frame.</summary>
        internal static void EvaluateAll()
        {
            for (int i = 0; i < enabledConstraints.Count; i++)
            {
                ParentConstraint c = enabledConstraints[i];
                if (!c.destroyed && c.constraintActive) c.Evaluate();
            }
        }

        internal static void ResetStatics() => enabledConstraints.Clear();

        void Evaluate()
        {
            float total = 0f;
            bool first = true;
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            for (int i = 0; i < sources.Count; i++)
            {
                ConstraintSource s = sources[i];
                if (s.weight <= 0f || !s.sourceTransform) continue;
                Vector3 p = s.sourceTransform.TransformPoint(translationOffsetList[i]);
                // The source rotation is used as it stands, with no rotation offset. Unity's
                // ParentConstraint also stores a rotation offset per source and applies it on top
                // of the source pose.
                Quaternion r = s.sourceTransform.rotation;
                total += s.weight;
                position += p * s.weight;
                rotation = first ? r : Quaternion.Slerp(rotation, r, s.weight / total);
                first = false;
            }
            if (total <= 0f) return;
            position /= total;

            Transform t = transform;
            Transform parent = t.parent;
            Vector3 restPosition = parent ? parent.TransformPoint(translationAtRest) : translationAtRest;
            Quaternion restRotation = (parent ? parent.rotation : Quaternion.identity) * Quaternion.Euler(rotationAtRest);
            float blend = Mathf.Min(total, 1f);
            position = Vector3.Lerp(restPosition, position, blend);
            rotation = Quaternion.Slerp(restRotation, rotation, blend);

            Vector3 localPosition = parent ? parent.InverseTransformPoint(position) : position;
            Quaternion localRotation = parent ? Quaternion.Inverse(parent.rotation) * rotation : rotation;
            Vector3 currentPosition = t.localPosition;
            if ((translationAxis & Axis.X) == 0) localPosition.x = currentPosition.x;
            if ((translationAxis & Axis.Y) == 0) localPosition.y = currentPosition.y;
            if ((translationAxis & Axis.Z) == 0) localPosition.z = currentPosition.z;
            if (rotationAxis != (Axis.X | Axis.Y | Axis.Z))
            {
                Vector3 euler = localRotation.eulerAngles, current = t.localEulerAngles;
                if ((rotationAxis & Axis.X) == 0) euler.x = current.x;
                if ((rotationAxis & Axis.Y) == 0) euler.y = current.y;
                if ((rotationAxis & Axis.Z) == 0) euler.z = current.z;
                localRotation = Quaternion.Euler(euler);
            }
            if (!localPosition.Equals(currentPosition)) t.localPosition = localPosition;
            if (!localRotation.Equals(t.localRotation)) t.localRotation = localRotation;
        }
    }
}
