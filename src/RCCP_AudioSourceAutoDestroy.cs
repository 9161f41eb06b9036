using UnityEngine;

namespace QualeVo {
    /// <summary>
    /// Destroys an AudioSource GameObject after its clip finishes.
    /// OnDisable destroys the object as well, unless the application is quitting.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true)]
    [AddComponentMenu("")]
    public class RCCP_AudioSourceAutoDestroy : MonoBehaviour {

        private AudioSource source;
        private bool hasPlayed;
        private float spawnRealtime;
        private bool quitting;

        void Awake() {
            source = GetComponent<AudioSource>();
            spawnRealtime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Negative means no fade is running. Zero or above marks an active fade.
        /// </summary>
        float fadeOutSecondsLeft = -1f;

        float fadeStartVolume;
        float lastFadeRealtime;
        float fadeDuration;

        public void FadeOutAndDestroy(float seconds) {
            // Ignore repeated requests while a fade is already running.
            if (fadeOutSecondsLeft >= 0f)
                return;

            // The 0.01 s floor keeps fadeDuration above zero for the division in Update. For
            // example, a request of 0 fades over 0.01 s.
            fadeOutSecondsLeft = Mathf.Max(0.01f, seconds);
            fadeDuration = fadeOutSecondsLeft;
            fadeStartVolume = source ? source.volume : 0f;
            lastFadeRealtime = Time.realtimeSinceStartup;
        }

        void Update() {
            // This runs before the listener-pause check, so a fade still finishes and destroys the
            // object while audio is paused or time is stopped.
            if (fadeOutSecondsLeft >= 0f) {
                float realDelta = Time.realtimeSinceStartup - lastFadeRealtime;
                lastFadeRealtime = Time.realtimeSinceStartup;
                fadeOutSecondsLeft -= realDelta;

                if (source)
                    source.volume = fadeStartVolume * Mathf.Clamp01(fadeOutSecondsLeft / fadeDuration);

                if (fadeOutSecondsLeft <= 0f) {
                    Destroy(gameObject);
                    return;
                }
            }

            if (!source) {
                Destroy(gameObject);
                return;
            }

            // Paused listener keeps playback state intact; waiting avoids
            // destroying a source whose clip was still pending on Play().
            if (AudioListener.pause)
                return;

            if (source.isPlaying) {
                hasPlayed = true;
                return;
            }

            // A source never seen playing is destroyed once its clip length has passed since
            // Awake. With no clip, that happens on the first unpaused idle frame.
            float clipLength = source.clip ? source.clip.length : 0f;
            if (hasPlayed || Time.realtimeSinceStartup - spawnRealtime >= clipLength)
                Destroy(gameObject);
        }

        void OnApplicationQuit() {
            quitting = true;
        }

        void OnDisable() {
            if (!quitting)
                Destroy(gameObject);
        }

    }

}
