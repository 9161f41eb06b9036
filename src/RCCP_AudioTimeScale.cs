using UnityEngine;
using UnityEngine.Audio;

namespace QualeVo {
    /// <summary>
    /// Optional time-scale audio awareness through AudioListener pause and
    /// mixer pitch. All Play/Stop behavior stays untouched.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true)]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Audio/RCCP Audio Time Scale")]
    public class RCCP_AudioTimeScale : RCCP_GenericComponent {

        // Master Mixer exposed parameters.
        const string PITCH_PARAM = "RCCP_Pitch";
        const string VOLUME_PARAM = "volume";
        const float MUTE_DB = -80f;

        float authoredPitch = 1f;
        /// <summary>
        /// NaN fails every Mathf.Approximately check, so resetting to NaN forces the next SetFloat
        /// to write.
        /// </summary>
        float lastPitch = float.NaN;
        float lastVolumeDb = float.NaN;

        bool pausedAudio;
        bool mixerApplied;
        float authoredVolumeDb;

        public bool PausedAudio {
            get { return pausedAudio; }
        }

        public bool MixerApplied {
            get { return mixerApplied; }
        }

        AudioMixer Mixer {
            get {
                RCCP_Settings settings = RCCPSettings;
                if (settings == null || settings.audioMixer == null)
                    return null;

                return settings.audioMixer.audioMixer;
            }
        }

        void Update() {
            RCCP_Settings settings = RCCPSettings;
            if (settings == null || !settings.audioFollowsTimeScale) {
                Release();
                return;
            }

            float timeScale = Time.timeScale;
            UpdatePause(timeScale);
            UpdateMixer(settings, timeScale);
        }

        void UpdatePause(float timeScale) {
            if (timeScale <= 0f) {
                // The pause is only taken when nothing else set it, so Release never lifts a pause
                // this script didn't make.
                if (!pausedAudio && !AudioListener.pause) {
                    AudioListener.pause = true;
                    pausedAudio = true;
                }
            } else if (pausedAudio) {
                if (AudioListener.pause)
                    AudioListener.pause = false;

                pausedAudio = false;
            }
        }

        void UpdateMixer(RCCP_Settings settings, float timeScale) {
            AudioMixer mixer = Mixer;
            if (mixer == null)
                return;

            // The crash camera owns time right now; it writes the mixer itself.
            if (RCCP_CrashCamera.OwnsTimeNow) {
                // The reset makes the first frame after the crash camera lets go rewrite pitch,
                // since the camera wrote the mixer meanwhile.
                lastPitch = float.NaN;
                return;
            }

            // At zero time scale the mixer is left as is; AudioListener.pause already silences
            // playback.
            if (timeScale <= 0f)
                return;

            // Rewinding replays are muted when the settings ask for it.
            bool rewinding = settings.muteWhileRewinding
                && RCCP_ReplayDirector.Current != null
                && RCCP_ReplayDirector.Current.IsRewinding;

            // At normal speed the overrides are cleared instead of being written with a scale of
            // 1.
            bool atNormal = Mathf.Approximately(timeScale, 1f) && !rewinding;
            if (atNormal) {
                ClearMixer(mixer);
                return;
            }

            // Capture the authored values exactly once, the moment this script
            // first drives the mixer.
            if (!mixerApplied) {
                // These values are the base for every later pitch and volume. A missing parameter
                // falls back to pitch 1 and 0 dB.
                if (!mixer.GetFloat(PITCH_PARAM, out authoredPitch))
                    authoredPitch = 1f;

                if (!mixer.GetFloat(VOLUME_PARAM, out authoredVolumeDb))
                    authoredVolumeDb = 0f;

                lastPitch = float.NaN;
                lastVolumeDb = float.NaN;
                mixerApplied = true;
            }

            // Pitch follows the square root of the time scale, clamped to the
            // configured range.
            float pitch = authoredPitch * Mathf.Clamp(
                Mathf.Sqrt(timeScale),
                settings.timeScalePitchMin,
                settings.timeScalePitchMax);

            // For example, at authored 0 dB with slowMotionVolumeDb -12 and timeScale 0.25, pitch
            // is 0.5 times authored if inside the min/max range, and volume is -9 dB. Above 1,
            // volume stays authored.
            float volumeDb;
            if (rewinding)
                volumeDb = MUTE_DB;
            else if (timeScale < 1f)
                volumeDb = authoredVolumeDb + Mathf.Lerp(settings.slowMotionVolumeDb, 0f, timeScale);
            else
                volumeDb = authoredVolumeDb;

            // Compare before calling SetFloat, so unchanged values are not
            // written to the mixer every frame.
            if (!Mathf.Approximately(pitch, lastPitch)) {
                mixer.SetFloat(PITCH_PARAM, pitch);
                lastPitch = pitch;
            }

            if (!Mathf.Approximately(volumeDb, lastVolumeDb)) {
                mixer.SetFloat(VOLUME_PARAM, volumeDb);
                lastVolumeDb = volumeDb;
            }
        }

        /// <summary>
        /// This only clears after this script has written, so mixer values it never set are left
        /// alone.
        /// </summary>
        void ClearMixer(AudioMixer mixer) {
            if (!mixerApplied || mixer == null)
                return;

            // ClearFloat restores the mixer asset's authored value rather than
            // leaving a value this script last wrote.
            mixer.ClearFloat(PITCH_PARAM);
            mixer.ClearFloat(VOLUME_PARAM);
            mixerApplied = false;
            lastPitch = float.NaN;
            lastVolumeDb = float.NaN;
        }

        /// <summary>
        /// This runs every frame while the setting is off; the guards make repeat calls no-ops.
        /// </summary>
        void Release() {
            if (pausedAudio) {
                if (AudioListener.pause)
                    AudioListener.pause = false;

                pausedAudio = false;
            }

            ClearMixer(Mixer);
        }

        void OnDisable() {
            Release();
        }

    }

}
