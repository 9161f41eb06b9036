/*
 * Each fixed physics step forwards late-phase work to the assigned director: while replaying it
 * advances playback, and while idle with a non-negative current frame it samples capture for that
 * frame.
 */
using UnityEngine;

namespace QualeVo
{
    /// <summary>
    /// Executes a single late-phase tick per fixed frame for the replay director.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    [DefaultExecutionOrder(-1)]
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public class RCCP_ReplayLatePhase : MonoBehaviour
    {
        [System.NonSerialized]
        public RCCP_ReplayDirector director;

        private void FixedUpdate()
        {
            RCCP_ReplayDirector d = director;
            // Does nothing until a director is assigned, or while it is inactive or disabled.
            if (d == null || !d.isActiveAndEnabled) return;

            if (d.State == RCCP_ReplayDirector.ReplayState.Replaying)
            {
                if (d.Playback != null) d.Playback.LateStep();
            }
            else if (d.State == RCCP_ReplayDirector.ReplayState.Idle && d.currentFrame >= 0)
            {
                // A negative currentFrame skips sampling.
                d.Capture.SampleLate(d.currentFrame);
            }
        }
    }
}
