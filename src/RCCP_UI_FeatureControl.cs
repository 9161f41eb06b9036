/*
 * Connects one settings row to a Feature Lab entry and keeps the row's control in step with it.
 * Bind stores the owning settings panel, the entry and the shared context, then wires the row's
 * toggle, slider or button to a matching handler. Refresh asks the owner for a block reason and
 * the entry for availability. When either fails, it disables the control and shows the reason.
 * Otherwise it copies the entry's current value into the control and value label without raising
 * change events. The handlers recheck the same conditions before writing to the entry, then call
 * ControlApplied so the owner refreshes every row.
 */
using QualeVo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo {

    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Feature Control")]
    public class RCCP_UI_FeatureControl : MonoBehaviour {

        [Tooltip("The identifier of the Feature Lab entry that this row controls.")]
        public string featureId;
        [Tooltip("The button, toggle or slider that changes this feature. Leave empty for a readout.")]
        public Selectable control;
        [Tooltip("Optional text for the current slider value, action status or readout.")]
        public TMP_Text valueLabel;
        [Tooltip("Text that shows why this control is unavailable.")]
        public TMP_Text availabilityLabel;
        [Tooltip("The explanation shown when the current vehicle lacks the required module.")]
        public string unavailableMessage = "This vehicle does not have the required module.";

        /// <summary>
        /// Set only by Bind. Until then, Refresh returns early and CanApply is false.
        /// </summary>
        RCCP_UI_FeatureSettings owner;
        RCCP_FeatureLabEntry entry;
        RCCP_FeatureLabContext context;

        internal void Bind(RCCP_UI_FeatureSettings settings, RCCP_FeatureLabEntry feature, RCCP_FeatureLabContext featureContext) {
            owner = settings;
            entry = feature;
            context = featureContext;

            // A toggle or button gets a listener whatever entry type it is bound to, and the
            // handlers ignore a mismatch. A slider is wired only when the entry is a slider entry,
            // because its range comes from that entry.
            if (control is Toggle toggle) {
                toggle.onValueChanged.AddListener(SetToggle);
            } else if (control is Slider slider && entry is RCCP_FeatureLabSlider range) {
                slider.minValue = range.min;
                slider.maxValue = range.max;
                slider.onValueChanged.AddListener(SetSlider);
            } else if (control is Button button) {
                button.onClick.AddListener(InvokeAction);
            }

            // An inactive row is refreshed by OnEnable once it becomes active.
            if (gameObject.activeInHierarchy)
                Refresh();
        }

        void OnEnable() {
            Refresh();
        }

        internal void Refresh() {
            if (!owner || context == null)
                return;

            string reason = owner.BlockReason(featureId);

            // A missing entry overrides any block reason. Availability is checked only when
            // nothing blocked the row, and the message then depends on whether context.V is set.
            if (entry == null)
                reason = "This feature is not configured.";
            else if (reason.Length == 0 && !entry.IsAvailable(context))
                reason = context.V ? unavailableMessage : "Spawn a vehicle to use this control.";

            bool enabled = reason.Length == 0;

            if (control)
                control.interactable = enabled;

            if (availabilityLabel) {
                availabilityLabel.text = reason;
                // If the owner already shows this reason in its shared Recorder notice, or the row
                // is the paused-replay entry whose text the replay status covers, the row's own
                // label stays hidden so the text does not appear twice.
                bool sharedStatus = owner.HasSharedRecorderNotice(reason) || (entry != null && owner.HasSharedReplayStatus(featureId));
                availabilityLabel.gameObject.SetActive(!enabled && !sharedStatus);
                // Showing or hiding the reason changes the row height, so it is recomputed here.
                RefreshRowHeight();
            }

            // A blocked row still syncs the toggle visual to isOn and shows a dash, so no stale
            // value remains on screen.
            if (!enabled) {
                if (control is Toggle blockedToggle)
                    RefreshToggleVisual(blockedToggle);
                if (valueLabel)
                    valueLabel.text = "—";
                return;
            }

            if (entry is RCCP_FeatureLabToggle toggleEntry && control is Toggle toggle) {
                // The WithoutNotify setters keep the refresh from calling SetToggle or SetSlider
                // and writing the value back to the entry.
                toggle.SetIsOnWithoutNotify(toggleEntry.get(context));
                RefreshToggleVisual(toggle);
            } else if (entry is RCCP_FeatureLabSlider sliderEntry && control is Slider slider) {
                float value = sliderEntry.get(context);
                slider.SetValueWithoutNotify(value);
                if (valueLabel)
                    valueLabel.text = value.ToString(sliderEntry.format) + (sliderEntry.unit.Length > 0 ? " " + sliderEntry.unit : "");
            } else if (entry is RCCP_FeatureLabReadout readoutEntry && valueLabel) {
                valueLabel.text = readoutEntry.read(context);
            } else if (entry is RCCP_FeatureLabAction actionEntry && valueLabel) {
                valueLabel.text = actionEntry.status != null ? actionEntry.status(context) : "";
            }
        }

        internal void RefreshRowHeight() {
            if (!availabilityLabel)
                return;
            var layout = GetComponent<LayoutElement>();
            var label = transform.Find("Label") as RectTransform;
            var value = transform.Find("Value") as RectTransform;
            if (!layout || !label || !value)
                return;

            // The row is as tall as the taller of the Label child and the Value child's bottom
            // edge (its negated anchored y plus its height). Example: label 40, value at y -10
            // with height 36 gives 46. A visible reason adds its wrapped text height, at least 32,
            // so 50 would make 96.
            float visibleHeight = Mathf.Max(label.rect.height, -value.anchoredPosition.y + value.rect.height);
            if (availabilityLabel.gameObject.activeSelf) {
                float reasonHeight = Mathf.Max(32f, Mathf.Ceil(availabilityLabel.GetPreferredValues(availabilityLabel.text, availabilityLabel.rectTransform.rect.width, float.PositiveInfinity).y));
                availabilityLabel.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, reasonHeight);
                visibleHeight += reasonHeight;
            }
            if (!Mathf.Approximately(layout.preferredHeight, visibleHeight))
                layout.minHeight = layout.preferredHeight = visibleHeight;
        }

        /// <summary>
        /// The toggle graphic shows when on. A child at Track/OffThumb, if present, shows when off.
        /// The settings panel also calls this for its instant replay toggle.
        /// </summary>
        internal static void RefreshToggleVisual(Toggle toggle) {
            if (toggle.graphic)
                toggle.graphic.gameObject.SetActive(toggle.isOn);
            var thumb = toggle.transform.Find("Track/OffThumb");
            if (thumb)
                thumb.gameObject.SetActive(!toggle.isOn);
        }

        /// <summary>
        /// A change can arrive between 0.1 s refreshes, so this recomputes the gate instead of
        /// trusting the control's interactable state.
        /// </summary>
        bool CanApply() {
            return owner && entry != null && owner.BlockReason(featureId).Length == 0 && entry.IsAvailable(context);
        }

        void SetToggle(bool value) {
            if (!CanApply())
                return;
            if (entry is RCCP_FeatureLabToggle toggle) {
                toggle.set(context, value);
                owner.ControlApplied(featureId);
            }
        }

        void SetSlider(float value) {
            if (!CanApply())
                return;
            if (entry is RCCP_FeatureLabSlider slider) {
                // The slider range is set from min and max in Bind, and the value is clamped again
                // before writing.
                slider.set(context, Mathf.Clamp(value, slider.min, slider.max));
                owner.ControlApplied(featureId);
            }
        }

        void InvokeAction() {
            if (!CanApply())
                return;
            if (entry is RCCP_FeatureLabAction action) {
                action.invoke(context);
                owner.ControlApplied(featureId);
            }
        }

    }

}
