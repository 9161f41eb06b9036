using UnityEngine;

namespace QualeVo
{
    /// <summary>
    /// The crash camera's entry points of the facade.
    /// </summary>
    public static partial class RCCP
    {
        /// <summary>
        /// Starts the crash camera's shot of the player vehicle at once, whatever the last impact was: anchored 2 m ahead
        /// of the vehicle's origin, facing back. Returns whether the shot started (not during a replay, nor without a
        /// player vehicle, a player camera in crash mode or a clear viewpoint).
        /// </summary>
        public static bool TriggerCrashCam()
        {
            RCCP_CarController car = RCCP_SceneManager.Instance.activePlayerVehicle;
            if (!car)
                return false;

            Transform body = car.transform;
            return RCCP_CrashCamera.Instance.BeginSequence(car, body.position + body.forward * 2f, -body.forward);
        }

        static partial void EndCrashShot()
        {
            if (RCCP_CrashCamera.IsActive || RCCP_CrashCamera.OwnsTimeNow)
                RCCP_CrashCamera.Instance.EndSequenceImmediate();
        }
    }
}
