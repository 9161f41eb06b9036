/*
 * Fades a UI page's CanvasGroup in on enable and out on request, using unscaled time. Each fade
 * first stops every coroutine, so a new fade never competes with an older one. FadeIn ramps alpha
 * from 0 toward 1 and then restores the alpha captured in Awake. FadeOutAndDisable lerps from the
 * current alpha to 0 and then deactivates the GameObject.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    /// <summary>
    /// Fades a UI page's CanvasGroup in when the page is shown, and out when it's hidden.
    /// Attach to a page along with a CanvasGroup on the same GameObject.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/RCCP UI Page Fader")]
    [MovedFrom(true)]
    [RequireComponent(typeof(CanvasGroup))]
    public class RCCP_UI_PageFader : MonoBehaviour {

        [Tooltip("Sets the duration of the fade, in seconds. The page fades in when the GameObject is enabled. FadeOutAndDisable() fades the page out with the same duration. The fades use unscaled time.")]
        [Range(0.05f, 1f)]
        public float duration = 0.2f;

        private CanvasGroup canvasGroup;
        /// <summary>
        /// This is the authored alpha. For example, a page set to 0.5 ramps up to 1 and then snaps
        /// back to 0.5 when the fade-in ends.
        /// </summary>
        private float defAlpha;

        private void Awake() {

            TryGetComponent(out canvasGroup);
            defAlpha = canvasGroup.alpha;

        }

        private void OnEnable() {

            if (canvasGroup == null)
                TryGetComponent(out canvasGroup);

            StopAllCoroutines();
            StartCoroutine(FadeIn());

        }

        private IEnumerator FadeIn() {

            canvasGroup.alpha = 0f;

            float elapsed = 0f;

            while (elapsed < duration) {

                elapsed += Time.unscaledDeltaTime;
                canvasGroup.alpha = Mathf.Clamp01(elapsed / duration);
                yield return null;

            }

            canvasGroup.alpha = defAlpha;

        }

        public void FadeOutAndDisable() {

            // An inactive object can't run coroutines, so it is disabled at once with no fade.
            if (!gameObject.activeInHierarchy) {

                gameObject.SetActive(false);
                return;

            }

            if (canvasGroup == null)
                TryGetComponent(out canvasGroup);

            StopAllCoroutines();
            StartCoroutine(FadeOut());

        }

        private IEnumerator FadeOut() {

            // Starting from the current alpha lets a fade-out that interrupts a fade-in continue
            // smoothly, for example from 0.4 down to 0.
            float startAlpha = canvasGroup.alpha;
            float elapsed = 0f;

            while (elapsed < duration) {

                elapsed += Time.unscaledDeltaTime;
                canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, Mathf.Clamp01(elapsed / duration));
                yield return null;

            }

            canvasGroup.alpha = 0f;
            gameObject.SetActive(false);

        }

    }

}
