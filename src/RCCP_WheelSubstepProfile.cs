/*
 * Retired substep presets; because the Obsolete attribute lacks the error flag, existing uses
 * still build and only raise a warning.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    [Obsolete("The wheel solver selects substeps automatically. V4.1 removes it.")]
    [HideInInspector]
    public enum RCCP_WheelSubstepProfile
    {
        Realistic,
        Arcade,
        OffRoad,
        HighSpeed
    }
}
