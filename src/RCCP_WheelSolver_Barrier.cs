/*
 * Result records for ground sampling: a raw per-sample hit with distance, point and normal; a
 * fallback hit with a byte validity field and a centre-overlap marker; and an internal validated
 * sample reduced to validity, compression and normal.
 */
using System.Runtime.CompilerServices;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public struct RCCP_SampleHit
    {
        public bool hit;
        public float distance;
        public UnityEngine.Vector3 point;
        public UnityEngine.Vector3 normal;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_FallbackHit
    {
        public byte valid;
        public float distance;
        public UnityEngine.Vector3 point;
        public UnityEngine.Vector3 normal;
        public bool centreOverlap;
    }

    [MovedFrom(true, "", null, null)]
    internal struct RCCP_ValidatedSample
    {
        public byte valid;
        public float compression;
        public UnityEngine.Vector3 normal;
    }
}
