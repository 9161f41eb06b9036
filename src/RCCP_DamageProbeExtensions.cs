/*
 * Adds a Vector3 extension that returns a copy with only its y value replaced.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Object = UnityEngine.Object;

namespace QualeVo
{
    [MovedFrom(true, sourceNamespace: "")]
    static class RCCP_DamageProbeExtensions
    {
        public static Vector3 WithY(this Vector3 v, float y)
        {
            // Keeps x and z, so (1, 2, 3).WithY(5) gives (1, 5, 3).
            return new Vector3(v.x, y, v.z);
        }
    }
}
