using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The scene's clock: the hour of the day turns the sun light about the sky and sets its brightness, so the sun
    /// rises at 6:00, stands highest at 12:00 and sets at 18:00.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_TimeOfDay : MonoBehaviour
    {
        [Tooltip("The directional light that plays the sun.")]
        public Light sun;

        [Tooltip("The hour of the day, from 0 to 24.")]
        [Range(0f, 24f)]
        [SerializeField] private float hour = 12f;

        [Tooltip("The sun's brightness at noon.")]
        [Min(0f)]
        public float dayIntensity = 1.2f;

        [Tooltip("The light's brightness while the sun is below the horizon (moonlight).")]
        [Min(0f)]
        public float nightIntensity = 0.05f;

        [Tooltip("The compass heading of the sun's path, in degrees.")]
        public float sunHeading = 30f;

        /// <summary>
        /// The enabled scene clock, or null.
        /// </summary>
        public static RCCP_TimeOfDay Instance { get; private set; }

        /// <summary>
        /// The hour of the day, from 0 to 24; setting it moves the sun at once.
        /// </summary>
        public float Hour
        {
            get { return hour; }
            set
            {
                hour = Mathf.Repeat(value, 24f);

                // 24:00 is the end of the day, not the start of the next one.
                if (hour == 0f && value >= 24f)
                    hour = 24f;

                Apply();
            }
        }

        /// <summary>
        /// The hour as 24-hour "HH:mm" text: 13.5 gives "13:30".
        /// </summary>
        public static string FormatHour(float hour)
        {
            int minutes = Mathf.Clamp(Mathf.FloorToInt(hour * 60f), 0, 24 * 60 - 1);
            return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }

        private void OnEnable()
        {
            Instance = this;
            Apply();
        }

        private void OnDisable()
        {
            if (Instance == this)
                Instance = null;
        }

        private void Apply()
        {
            if (!sun)
                return;

            // 6:00 puts the sun on the horizon (0 degrees), 12:00 overhead (90) and 18:00 on the other horizon (180).
            float elevation = (hour - 6f) * 15f;
            sun.transform.rotation = Quaternion.Euler(elevation, sunHeading, 0f);
            sun.intensity = Mathf.Lerp(nightIntensity, dayIntensity, Mathf.Clamp01(Mathf.Sin(elevation * Mathf.Deg2Rad)));
        }
    }
}
