// Stand-in for the engine's API: Transform, the hierarchy with local and world position, rotation and scale,
// and the point, direction and vector conversions between them.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentValue;
        internal Vector3 localPositionValue;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Vector3 localScaleValue = Vector3.one;
        /// <summary>Bumped on every change of this transform or an ancestor; the physics part compares it.</summary>
        internal int version;

        internal Transform() { }

        public bool hasChanged { get; set; } = true;

        internal void Changed()
        {
            version++;
            hasChanged = true;
            foreach (Transform c in children) c.Changed();
        }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null) t = t.parentValue;
                return t;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This enumerates a copy made at the call, so reparenting children inside a foreach does
        /// not change what is visited; Unity's enumerator reads the children by index as it goes.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; LocalPositionSet(); Changed(); } }

        internal virtual void LocalPositionSet() { }
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = Normalized(value); Changed(); } }
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; Changed(); } }

        static Quaternion Normalized(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-12f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            set { localPositionValue = parentValue == null ? value : parentValue.InverseTransformPoint(value); LocalPositionSet(); Changed(); }
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set { localRotationValue = Normalized(parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value); Changed(); }
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotationValue.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleValue;
                // Scales are multiplied per axis, with rotation ignored, so the result differs
                // from Unity's once a parent is rotated and scaled unevenly; Unity approximates
                // lossyScale from the full world matrix.
                for (Transform p = parentValue; p != null; p = p.parentValue) s = Vector3.Scale(s, p.localScaleValue);
                return s;
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            if (ReferenceEquals(p, parentValue)) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            GameObject go = gameObject;
            SceneData scene = root.gameObject.sceneData;
            if (parentValue != null) parentValue.children.Remove(this);
            else Engine.RemoveRoot(go);
            parentValue = p;
            if (p != null)
            {
                p.children.Add(this);
                go.sceneData = null;
            }
            else Engine.AddRoot(go, scene);
            if (worldPositionStays)
            {
                localPositionValue = p == null ? pos : p.InverseTransformPoint(pos);
                localRotationValue = Normalized(p == null ? rot : Quaternion.Inverse(p.rotation) * rot);
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScaleValue = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Changed();
            OnParentChanged();
            bool isActive = go.activeInHierarchy;
            if (wasActive != isActive) Engine.HierarchyActiveChanged(go, isActive);
        }

        internal virtual void OnParentChanged() { }

        static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? a : a / b;

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentValue)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.parentValue; if (t == null) return null; continue; }
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public int GetSiblingIndex() => parentValue == null ? Engine.RootIndex(gameObject) : parentValue.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here; in Unity this call also reorders the roots of
            // its scene.
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Mathf.Clamp(index, 0, parentValue.children.Count), this);
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            localPositionValue = parentValue == null ? p : parentValue.InverseTransformPoint(p);
            LocalPositionSet();
            rotation = r;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
        {
            localPositionValue = p;
            LocalPositionSet();
            localRotation = r;
        }

        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void GetLocalPositionAndRotation(out Vector3 p, out Quaternion r) { p = localPositionValue; r = localRotationValue; }

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotationValue * q;
            else rotation = q * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }
}
