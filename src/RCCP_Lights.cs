using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The light switches of a vehicle: low and high beams, the left, right and all (hazard) indicators, with the
    /// indicators' blink. The brake and reverse lights follow the vehicle's brake and gear. Each RCCP_Light below the
    /// vehicle reads these to light its lamp.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Lights : RCCP_Component
    {
        [Tooltip("Low beam headlights (and the tail lights) are on.")]
        public bool lowBeamHeadlights;

        [Tooltip("High beam headlights are on.")]
        public bool highBeamHeadlights;

        [Tooltip("The left indicators blink.")]
        public bool indicatorsLeft;

        [Tooltip("The right indicators blink.")]
        public bool indicatorsRight;

        [Tooltip("All indicators blink together (hazard lights).")]
        public bool indicatorsAll;

        [Tooltip("Sets the time of one blink of the indicators, on and off, in seconds.")]
        [Min(0.1f)]
        public float indicatorPeriod = 0.8f;

        [Tooltip("Sets the brake input above which the brake lights are on.")]
        [Range(0f, 1f)]
        public float brakeLightThreshold = 0.1f;

        /// <summary>
        /// The vehicle's fake headlight beams, if it had them when this component woke; null otherwise.
        /// </summary>
        public RCCP_LightCones LightCones { get; private set; }

        /// <summary>
        /// True in the lit half of the indicators' blink.
        /// </summary>
        public bool IndicatorsOn { get; private set; }

        /// <summary>
        /// True while the vehicle brakes.
        /// </summary>
        public bool BrakeLightsOn => CarController && CarController.brakeInput_V > brakeLightThreshold;

        /// <summary>
        /// True while the vehicle is in reverse gear.
        /// </summary>
        public bool ReverseLightsOn => CarController && CarController.Gearbox && CarController.Gearbox.IsInReverseGear;

        private float indicatorTimer;

        private void Awake()
        {
            LightCones = CarController ? CarController.GetComponentInChildren<RCCP_LightCones>(true) : null;
        }

        public override void OnEnable()
        {
            base.OnEnable();
            RCCP_InputManager.OnLowBeamHeadlights += LowBeamKey;
            RCCP_InputManager.OnHighBeamHeadlights += HighBeamKey;
            RCCP_InputManager.OnIndicatorLeft += IndicatorLeftKey;
            RCCP_InputManager.OnIndicatorRight += IndicatorRightKey;
            RCCP_InputManager.OnIndicatorHazard += IndicatorHazardKey;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            RCCP_InputManager.OnLowBeamHeadlights -= LowBeamKey;
            RCCP_InputManager.OnHighBeamHeadlights -= HighBeamKey;
            RCCP_InputManager.OnIndicatorLeft -= IndicatorLeftKey;
            RCCP_InputManager.OnIndicatorRight -= IndicatorRightKey;
            RCCP_InputManager.OnIndicatorHazard -= IndicatorHazardKey;
        }

        // The keys switch the lights of the vehicle the player drives.
        private bool PlayerKeys => CarController && CarController.IsControllableByPlayer();

        private void LowBeamKey()
        {
            if (PlayerKeys)
                lowBeamHeadlights = !lowBeamHeadlights;
        }

        private void HighBeamKey()
        {
            if (PlayerKeys)
                highBeamHeadlights = !highBeamHeadlights;
        }

        // An indicator switched on switches the others off.
        private void IndicatorLeftKey()
        {
            if (PlayerKeys)
                SetIndicators(!indicatorsLeft, false, false);
        }

        private void IndicatorRightKey()
        {
            if (PlayerKeys)
                SetIndicators(false, !indicatorsRight, false);
        }

        private void IndicatorHazardKey()
        {
            if (PlayerKeys)
                SetIndicators(false, false, !indicatorsAll);
        }

        private void SetIndicators(bool left, bool right, bool all)
        {
            indicatorsLeft = left;
            indicatorsRight = right;
            indicatorsAll = all;
        }

        private void Update()
        {
            // The blink starts lit when an indicator is switched on.
            if (indicatorsLeft || indicatorsRight || indicatorsAll)
            {
                IndicatorsOn = indicatorTimer % indicatorPeriod < indicatorPeriod * 0.5f;
                indicatorTimer += Time.deltaTime;
            }
            else
            {
                IndicatorsOn = false;
                indicatorTimer = 0f;
            }
        }
    }
}
