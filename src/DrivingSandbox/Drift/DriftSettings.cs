/*
 * Holds, as an editor asset, the run length, the speed and angle limits for a valid drift, the
 * scoring rate, the combo tuning and a personal-best key, all exposed read-only. Inspector
 * attributes clamp values in the editor, while HasValidLimits and HasValidScoring check the same
 * bounds in code and also reject infinities. Its scoring properties match DriftRun.Start's
 * parameters, and the limits match Step's thresholds.
 */
using UnityEngine;

namespace QualeVo.DrivingSandbox.Drift
{
    /// <summary>Scoring parameters for a drift challenge.</summary>
    [CreateAssetMenu(menuName = "BoneCracker Games/Driving Sandbox/Drift Settings", fileName = "Drift Settings")]
    public sealed class DriftSettings : ScriptableObject
    {
        [Header("Run")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Time available for one run in seconds.")]
        private float duration = 60f;

        [Header("Valid Drift")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Minimum planar vehicle speed in kilometres per hour.")]
        private float minimumSpeedKph = 25f;

        [SerializeField]
        [Range(0f, 89f)]
        [Tooltip("Minimum angle between forward and planar motion in degrees.")]
        private float minimumAngle = 15f;

        /// <summary>
        /// Also divides the angle in the score, so with 60 a 30° slide earns half the rate; it must
        /// exceed minimumAngle.
        /// </summary>
        [SerializeField]
        [Range(0.1f, 89f)]
        [Tooltip("Maximum scoring angle in degrees.")]
        private float maximumAngle = 60f;

        [Header("Scoring")]
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Points per second at the maximum scoring angle and a 1x combo.")]
        private float pointsPerSecond = 100f;

        [Header("Combo")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Amount added to the multiplier each time the combo interval elapses.")]
        private float comboStep = 0.25f;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Highest multiplier the run can reach. Set to 1 to disable the multiplier.")]
        private float maxCombo = 2f;

        /// <summary>
        /// Divides accumulated drift time in DriftRun, hence the positive minimum.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Seconds of valid drift needed for each increase in the multiplier.")]
        private float comboInterval = 2f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds of invalid drift allowed before the multiplier returns to 1x.")]
        private float comboGrace = 0.35f;

        /// <summary>
        /// An empty ID keeps the best only while the challenge exists.
        /// </summary>
        [Header("Personal Best")]
        [SerializeField]
        [Tooltip("Use a unique ID for each course or scoring preset. Leave empty to keep the best only while the challenge exists.")]
        private string personalBestId;

        public float Duration => duration;
        public float MinimumSpeedKph => minimumSpeedKph;
        public float MinimumAngle => minimumAngle;
        public float MaximumAngle => maximumAngle;
        public float PointsPerSecond => pointsPerSecond;
        public float ComboStep => comboStep;
        public float MaxCombo => maxCombo;
        public float ComboInterval => comboInterval;
        public float ComboGrace => comboGrace;
        public string PersonalBestId => personalBestId;

        /// <summary>
        /// NaN fails every comparison, so NaN values are rejected. The minimum-below-maximum rule
        /// is checked only here, since the Range attributes bound each angle separately.
        /// </summary>
        internal bool HasValidLimits =>
            duration >= 0.1f && !float.IsInfinity(duration)
            && minimumSpeedKph >= 0f && !float.IsInfinity(minimumSpeedKph)
            && minimumAngle >= 0f && maximumAngle > minimumAngle && maximumAngle < 90f;

        /// <summary>
        /// Same rule for scoring: each value needs its minimum, no infinity, and no NaN.
        /// </summary>
        internal bool HasValidScoring =>
            pointsPerSecond >= 0.01f && !float.IsInfinity(pointsPerSecond)
            && comboStep >= 0f && !float.IsInfinity(comboStep)
            && maxCombo >= 1f && !float.IsInfinity(maxCombo)
            && comboInterval >= 0.01f && !float.IsInfinity(comboInterval)
            && comboGrace >= 0f && !float.IsInfinity(comboGrace);
    }
}
