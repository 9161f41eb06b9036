using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo
{

    /// <summary>
    /// Drives the dashboard's time-of-day slider and 24-hour clock label. While a scene RCCP_TimeOfDay is enabled, the component shows the rows and keeps the slider and the label synchronized with the scene clock; without one, the component hides the rows.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Time Of Day")]
    public class RCCP_UI_TimeOfDay : MonoBehaviour
    {

        [Tooltip("The slider that sets the hour of the scene clock.")]
        public Slider slider;

        [Tooltip("The label that shows the hour as 24-hour HH:mm text.")]
        public TMP_Text label;

        [Tooltip("The child objects (section heading and row) to show only when the scene has an enabled clock.")]
        public GameObject[] rows = new GameObject[0];

        /// <summary>
        /// -1 matches no real minute, so the first Refresh always writes the label.
        /// </summary>
        int lastShownMinute = -1;

        void Awake()
        {

            // configure the slider and hook the drag handler
            if (slider == null)
                return;

            slider.minValue = 0f;
            slider.maxValue = 24f;
            slider.wholeNumbers = false;
            // The listener fires only on player input, because Refresh writes the slider with
            // SetValueWithoutNotify.
            slider.onValueChanged.AddListener(SetHour);

        }

        void OnDestroy()
        {

            if (slider != null)
                slider.onValueChanged.RemoveListener(SetHour);

        }

        void OnEnable()
        {

            // Forces the label to be rewritten, because the clock may have moved while this
            // component was disabled.
            lastShownMinute = -1;
            Refresh();

        }

        void Update()
        {

            // keep the visibility and the handle current
            Refresh();

        }

        void Refresh()
        {

            RCCP_TimeOfDay clock = RCCP_TimeOfDay.Instance;
            bool active = clock != null && clock.isActiveAndEnabled;

            for (int i = 0; i < rows.Length; i++)
            {

                // Checks activeSelf first, so SetActive runs only on a change and not every frame.
                if (rows[i] != null && rows[i].activeSelf != active)
                    rows[i].SetActive(active);

            }

            if (!active)
                return;

            float hour = clock.Hour;

            // re-format the label only when the minute changes
            int minute = Mathf.FloorToInt(hour * 60f);

            // Hour 13.5 gives minute 810. The label is rewritten only when that count changes.
            if (label != null && minute != lastShownMinute)
            {

                label.text = RCCP_TimeOfDay.FormatHour(hour);
                lastShownMinute = minute;

            }

            if (slider != null)
                slider.SetValueWithoutNotify(hour);

        }

        /// <summary>
        /// UI callback: the player dragged the slider to the given hour.
        /// </summary>
        public void SetHour(float hour)
        {

            RCCP_TimeOfDay clock = RCCP_TimeOfDay.Instance;

            // Ignores slider input when the scene has no enabled clock. The rows are hidden then
            // anyway.
            if (clock != null && clock.isActiveAndEnabled)
                clock.Hour = hour;

        }

    }

}
