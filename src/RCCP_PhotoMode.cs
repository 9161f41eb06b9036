using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Photo mode: freezes the game (time scale exactly 0, audio paused) and holds the player camera's view, until it is
    /// left, which brings back the time scale and audio state from before. IsActive is true while any instance is in
    /// photo mode; it blocks replays, crash shots, HUD updates and hotkeys.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_PhotoMode : MonoBehaviour
    {
        /// <summary>
        /// True while an instance is in photo mode.
        /// </summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// True while this instance is in photo mode.
        /// </summary>
        public bool InPhotoMode { get; private set; }

        // The time scale and audio pause to bring back on leaving.
        private float savedTimeScale = 1f;
        private bool pausedAudio;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsActive = false;
        }

        /// <summary>
        /// Freezes the game. A running crash shot ends first and hands its time back at once, so the time scale kept
        /// for leaving is the one from before the shot.
        /// </summary>
        public void EnterPhotoMode()
        {
            if (InPhotoMode)
                return;

            EndCrashShot();

            savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;

            // Only a pause made here is released on leaving.
            pausedAudio = !AudioListener.pause;
            AudioListener.pause = true;

            InPhotoMode = true;
            IsActive = true;
        }

        /// <summary>
        /// Brings back the time scale and the audio from before photo mode.
        /// </summary>
        public void ExitPhotoMode()
        {
            if (!InPhotoMode)
                return;

            Time.timeScale = savedTimeScale;

            if (pausedAudio)
                AudioListener.pause = false;

            pausedAudio = false;
            InPhotoMode = false;
            IsActive = false;
        }

        /// <summary>
        /// Ends a running crash shot at once: a shot or its ease back to normal time gives the time scale back before
        /// photo mode keeps it.
        /// </summary>
        void EndCrashShot()
        {
            if (RCCP_CrashCamera.IsActive || RCCP_CrashCamera.OwnsTimeNow)
                RCCP_CrashCamera.Instance.EndSequenceImmediate();
        }

        private void Update()
        {
            // The freeze holds against writes by other systems.
            if (InPhotoMode)
                Time.timeScale = 0f;
        }
    }
}
