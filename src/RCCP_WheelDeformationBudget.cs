/*
 * Defines four deformation tiers, from Full down to Dormant, and a candidate record. The record
 * holds a score, an awake particle count, the current tier, exemption and on-screen markers, and
 * the seconds spent at that tier.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public enum RCCP_DeformationTier
    {
        Full,
        Softened,
        Legacy,
        Dormant
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_DeformationCandidate
    {
        public float score;
        public int awakeParticles;
        public RCCP_DeformationTier currentTier;
        public bool exempt;
        public bool onScreen;
        public float secondsAtCurrentTier;
    }
}
