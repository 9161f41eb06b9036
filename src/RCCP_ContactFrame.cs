using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Ground frame of a wheel contact.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public struct RCCP_ContactFrame
    {
        /// <summary>
        /// Axes used to split tire forces at a wheel contact.
        /// </summary>
        public Vector3 anchor;
        public Vector3 axis;
        public Vector3 forward;
        public Vector3 side;
    }
}
