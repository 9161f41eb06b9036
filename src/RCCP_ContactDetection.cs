using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Swept contact volume for one wheel.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public struct RCCP_ContactSample
    {
        /// <summary>
        /// A sphere of this radius swept from origin along direction for distance.
        /// </summary>
        public Vector3 origin;
        public float radius;
        public Vector3 direction;
        public float distance;
    }

    /// <summary>
    /// Contact state carried across fixed steps: filtered normal, grounded state and wall latch.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public struct RCCP_ContactMemory
    {
        /// <summary>
        /// Carried across steps so contact does not jitter from a single noisy sample.
        /// </summary>
        public Vector3 filteredNormal;
        public bool wasGrounded;
        /// <summary>
        /// Kept from one step to the next so a wall contact doesn't switch on and off every step.
        /// </summary>
        public bool wallLatched;
    }

    /// <summary>
    /// Result of one wheel contact evaluation.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public struct RCCP_ContactResult
    {
        public bool grounded;
        public bool wallContact;
        public bool tireCapable;
        public bool bottomed;
        public Vector3 point;
        public Vector3 normal;
        /// <summary>
        /// The unfiltered normal of this step, kept next to the filtered one.
        /// </summary>
        public Vector3 rawNormal;
        public Vector3 frictionNormal;
        public Vector3 longitudinal;
        public Vector3 lateral;
        public Vector3 hub;
        public float compression;
        public float overtravel;
        public float cosTheta;
        /// <summary>
        /// The index of the sample whose contact was chosen.
        /// </summary>
        public int winningSample;
    }
}
