// Stand-in for the engine's API: Pose, a position and a rotation.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Pose : IEquatable<Pose>, IFormattable
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public static bool operator ==(Pose a, Pose b) => a.position == b.position && a.rotation == b.rotation;
        public static bool operator !=(Pose a, Pose b) => !(a == b);

        /// <summary>
        /// Compares components exactly, unlike Unity, whose Pose.Equals uses the approximate == of
        /// Vector3 and Quaternion.
        /// </summary>
        public bool Equals(Pose other) => position.Equals(other.position) && rotation.Equals(other.rotation);
        public override bool Equals(object obj) => obj is Pose p && Equals(p);
        public override int GetHashCode() => position.GetHashCode() ^ (rotation.GetHashCode() << 1);

        public override string ToString() => ToString(null, null);
        public string ToString(string format, IFormatProvider formatProvider)
        {
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            return "(" + position.ToString(format, formatProvider) + ", " + rotation.ToString(format, formatProvider) + ")";
        }
    }
}
