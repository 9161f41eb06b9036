/*
 * Mirrors a car selection's warm-up on a loading panel, both by polling every frame and by
 * listening for the completion event. OnEnable resolves carSelection from the field or from a
 * scene search and subscribes, and OnDisable removes the listener only when OnEnable added it.
 * Update shows the panel while IsWarmingUp is true and writes WarmUpProgress to the fill and the
 * label. HandleWarmUpCompleted hides the panel at once and then invokes onLoadingFinished. If no
 * selection is found, Update returns early and leaves the panel in whatever state it already has.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TMPro;

namespace QualeVo
{

    /// <summary>
    /// Shows the RCCP_CarSelectionExample warm-up on a loading panel.
    /// The panel covers the selection UI while the warm-up runs and is hidden when the warm-up completes.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Misc/RCCP Vehicle Selection Loading")]
    public class RCCP_UI_VehicleSelectionLoading : RCCP_GenericComponent
    {

        [Tooltip("The RCCP_CarSelectionExample that this component observes. If empty, the code finds an RCCP_CarSelectionExample in the scene at OnEnable.")]
        public RCCP_CarSelectionExample carSelection;

        [Tooltip("The panel that the code shows while the warm-up runs and hides when the warm-up completes. Make the panel cover the selection UI. The panel then blocks clicks on the buttons below.")]
        public GameObject loadingPanel;

        [Tooltip("The Image that fills to show the warm-up progress. Set the Image Type to Filled, because the code writes fillAmount.")]
        public Image progressFill;

        [Tooltip("Optional TextMeshPro label that shows the warm-up progress. The code formats the text with Label Format.")]
        public TextMeshProUGUI progressLabel;

        [Tooltip("Sets the text format of Progress Label. The code replaces {0} with the progress as a whole-number percentage.")]
        public string labelFormat = "Preparing vehicles...  {0}%";

        [Tooltip("The event that the code invokes when the warm-up completes, after the code hides the loading panel. Use this event for a sound, a fade or other actions when the menu becomes usable.")]
        public UnityEvent onLoadingFinished = new UnityEvent();

        /// <summary>
        /// This records whether OnEnable added the listener, so OnDisable never tries to remove a
        /// listener that was never added.
        /// </summary>
        bool subscribed = false;

        private void OnEnable()
        {

            // The scene is searched only when the field is empty. The result is kept in the field,
            // so later enables reuse it.
            if (carSelection == null)
                carSelection = FindAnyObjectByType<RCCP_CarSelectionExample>();

            if (carSelection == null)
            {
                Debug.LogWarning("RCCP_UI_VehicleSelectionLoading on '" + name + "' found no RCCP_CarSelectionExample in the scene. The loading panel will stay hidden.");
                return;
            }

            // If the event is null, Update polling still drives the panel, but onLoadingFinished
            // then never fires.
            if (carSelection.onWarmUpCompleted != null)
            {
                carSelection.onWarmUpCompleted.AddListener(HandleWarmUpCompleted);
                subscribed = true;
            }

        }

        private void OnDisable()
        {

            if (subscribed && carSelection != null && carSelection.onWarmUpCompleted != null)
                carSelection.onWarmUpCompleted.RemoveListener(HandleWarmUpCompleted);

            // This is reset on every disable, so the next OnEnable subscribes again.
            subscribed = false;

        }

        private void Update()
        {

            if (carSelection == null)
                return;

            bool warming = carSelection.IsWarmingUp;

            // The panel is toggled only on a change, and it also closes here once IsWarmingUp
            // turns false, even without the event.
            if (loadingPanel != null && loadingPanel.activeSelf != warming)
                loadingPanel.SetActive(warming);

            // Progress is written only during the warm-up, so the fill and the label keep their
            // last values afterwards.
            if (!warming)
                return;

            float progress = carSelection.WarmUpProgress;

            if (progressFill != null)
                progressFill.fillAmount = progress;

            // A progress of 0.456 becomes 45.6, which rounds to 46 and gives "Preparing
            // vehicles...  46%".
            if (progressLabel != null)
                progressLabel.text = string.Format(labelFormat, Mathf.RoundToInt(progress * 100f));

        }

        /// <summary>
        /// Called when the RCCP_CarSelectionExample warm-up completes.
        /// </summary>
        private void HandleWarmUpCompleted()
        {

            // This hides the panel in the same call as the event instead of waiting for the next
            // Update, and the listeners run only after the hide.
            if (loadingPanel != null)
                loadingPanel.SetActive(false);

            if (onLoadingFinished != null)
                onLoadingFinished.Invoke();

        }

    }

}
