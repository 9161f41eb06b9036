/*
 * Value records for the suspension model: rates and limits derived from settings, with markers for
 * which of them were clamped; a force result split into spring, preload, damper and stop parts; a
 * per-step input; and the previous compression and grounded state. None of the structs contain
 * logic.
 */
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public struct RCCP_SuspensionDerived
    {
        public float bumpZone;
        public float droopZone;
        public float bumpStiffness;
        public float bumpDamping;
        public float droopStiffness;
        public float droopDamping;
        public float stopForceCap;
        public float stabilityBudget;
        /// <summary>
        /// These markers record whether the matching derived value was limited.
        /// </summary>
        public bool bumpZoneClamped;
        public bool droopZoneClamped;
        public bool stopRatesClamped;
        public bool authoredRatesUnstable;
        public float damperScale;
        public byte damperClamped;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_SuspensionForce
    {
        /// <summary>
        /// The total sits beside its parts; nothing in the struct itself keeps them consistent.
        /// </summary>
        public float total;
        public float spring;
        public float preload;
        public float damper;
        public float bumpStop;
        public float droopStop;
        public float compressionRate;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_SuspensionInput
    {
        public bool grounded;
        public float compression;
        public float bodyRate;
        public float axisRate;
        public float gravityAlongAxis;
        public float deltaTime;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_SuspensionMemory
    {
        public float lastCompression;
        public float roadRate;
        public bool wasGrounded;
    }
}
