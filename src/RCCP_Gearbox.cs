using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The transmission: forward gear ratios, reverse, neutral and park. A shift takes shiftingTime, during which no
    /// drive goes through (the clutch is open) and no other shift starts. Automatic_DNRP shifts up at shiftUpRPM once
    /// the car has the speed of the gear, down when its speed would turn the engine below shiftDownRPM, and (with
    /// autoReverse) selects reverse when the brake is held at a standstill; in reverse the throttle and brake controls
    /// swap. Manual shifts only on request: up from reverse to neutral to first, down the other way.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Gearbox : RCCP_Component
    {
        public enum TransmissionType { Manual, Automatic_DNRP }

        /// <summary>
        /// Positions of the automatic's selector: drive, neutral, reverse, park.
        /// </summary>
        public enum SemiAutomaticDNRPGear { D, N, R, P }

        /// <summary>
        /// What the gearbox is in: a forward gear, reverse, neutral (shifted out of gear or held there), or the
        /// automatic's selector at N or P.
        /// </summary>
        [System.Serializable]
        public class CurrentGearState
        {
            public enum GearState { InForwardGear, InReverseGear, InNeutralGear, Neutral, Park }

            public GearState gearState = GearState.InForwardGear;
        }

        [Tooltip("Manual shifts only when asked; Automatic_DNRP shifts by itself and has a D, N, R, P selector.")]
        public TransmissionType transmissionType = TransmissionType.Automatic_DNRP;

        [Tooltip("Ratio of each forward gear, first gear first. The differential's final drive multiplies them.")]
        public float[] gearRatios = { 3.6f, 2.2f, 1.5f, 1.15f, 0.92f, 0.75f };

        [Tooltip("Ratio of the reverse gear.")]
        [Min(0.1f)]
        public float reverseGearRatio = 3.4f;

        [Tooltip("Seconds a shift takes. No drive goes through and no other shift starts meanwhile.")]
        [Min(0f)]
        public float shiftingTime = 0.25f;

        [Tooltip("The automatic shifts up when the engine reaches this speed and the car has the gear's speed.")]
        public float shiftUpRPM = 6000f;

        [Tooltip("The automatic shifts down when the car's speed would turn the engine slower than this in the gear it is in.")]
        public float shiftDownRPM = 2200f;

        [Tooltip("Share of a gear's target speed the car must have before the automatic shifts up from it (so spinning wheels do not shift).")]
        [Range(0.1f, 1f)]
        public float shiftThreshold = 0.7f;

        [Tooltip("The automatic selects reverse when the brake is held at a standstill, and drive when the throttle is.")]
        public bool autoReverse = true;

        [Tooltip("Holds the gearbox in neutral.")]
        public bool forceToNGear = false;

        [Tooltip("Holds the gearbox in reverse.")]
        public bool forceToRGear = false;

        [Tooltip("Set while something outside (a replay) sets the gear; the gearbox then shifts only when asked.")]
        public bool overrideGear = false;

        /// <summary>
        /// The automatic's selector position.
        /// </summary>
        public SemiAutomaticDNRPGear automaticGearSelector = SemiAutomaticDNRPGear.D;

        /// <summary>
        /// What the gearbox is in now.
        /// </summary>
        public CurrentGearState currentGearState = new CurrentGearState();

        /// <summary>
        /// The forward gear, 0 for first. It keeps its value in reverse and neutral.
        /// </summary>
        [System.NonSerialized] public int currentGear;

        /// <summary>
        /// True during a shift.
        /// </summary>
        [System.NonSerialized] public bool shiftingNow;

        private int targetGear;
        private float shiftTimer, selectorTimer;
        private float[] targetSpeeds;

        /// <summary>
        /// The gear being shifted into, or the gear now; -1 is reverse.
        /// </summary>
        public int TargetGear => shiftingNow ? targetGear : IsInReverseGear ? -1 : currentGear;

        public bool IsInReverseGear => currentGearState.gearState == CurrentGearState.GearState.InReverseGear;

        /// <summary>
        /// Speed in km/h at which each forward gear reaches the engine's maximum RPM.
        /// </summary>
        public float[] TargetSpeeds
        {
            get
            {
                if (targetSpeeds == null || targetSpeeds.Length != gearRatios.Length)
                    targetSpeeds = ComputeTargetSpeeds();

                return targetSpeeds;
            }
        }

        /// <summary>
        /// Ratio between the engine and the differential this step: negative in reverse, 0 in neutral, park and during
        /// a shift.
        /// </summary>
        public float CurrentRatio
        {
            get
            {
                if (shiftingNow)
                    return 0f;

                switch (currentGearState.gearState)
                {
                    case CurrentGearState.GearState.InForwardGear: return gearRatios[Mathf.Clamp(currentGear, 0, gearRatios.Length - 1)];
                    case CurrentGearState.GearState.InReverseGear: return -reverseGearRatio;
                    default: return 0f;
                }
            }
        }

        private void Awake()
        {
            Reload();
        }

        /// <summary>
        /// Starts over after settings changed: first gear (or the forced one), no shift under way, the selector at D,
        /// target speeds computed again.
        /// </summary>
        public void Reload()
        {
            shiftingNow = false;
            currentGear = 0;
            selectorTimer = 0f;
            automaticGearSelector = forceToRGear ? SemiAutomaticDNRPGear.R : SemiAutomaticDNRPGear.D;
            currentGearState.gearState = forceToNGear ? CurrentGearState.GearState.InNeutralGear : forceToRGear ? CurrentGearState.GearState.InReverseGear : CurrentGearState.GearState.InForwardGear;
            targetSpeeds = null;
        }

        /// <summary>
        /// Starts a timed shift into the gear (-1 is reverse). Refused while another shift is under way.
        /// </summary>
        public void ShiftToGear(int gear)
        {
            if (shiftingNow || gearRatios.Length == 0)
                return;

            targetGear = Mathf.Clamp(gear, -1, gearRatios.Length - 1);
            shiftingNow = true;
            shiftTimer = shiftingTime;

            if (shiftingTime <= 0f)
                CommitGear();
        }

        /// <summary>
        /// Shifts into the gear as a driver picks it; the same timed shift as ShiftToGear. The automatic takes over
        /// again from there if an outside selection held it.
        /// </summary>
        public void selectGear(int gear)
        {
            overrideGear = false;
            ShiftToGear(gear);
        }

        /// <summary>
        /// A gear chosen from outside (-1 is reverse): at once, or as a timed shift. The gearbox holds it (overrideGear)
        /// until a driver picks a gear. False when the gear does not exist or another shift is under way.
        /// </summary>
        public bool SelectGearExternally(int gear, bool immediate)
        {
            if (gear < -1 || gear >= gearRatios.Length || (shiftingNow && !immediate))
                return false;

            overrideGear = true;
            automaticGearSelector = gear < 0 ? SemiAutomaticDNRPGear.R : SemiAutomaticDNRPGear.D;
            shiftingNow = false;
            ShiftToGear(gear);

            if (immediate)
                CommitGear();

            return true;
        }

        /// <summary>
        /// Finishes a shift under way now.
        /// </summary>
        public void CommitGear()
        {
            if (!shiftingNow)
                return;

            shiftingNow = false;

            if (targetGear < 0)
            {
                currentGearState.gearState = CurrentGearState.GearState.InReverseGear;
            }
            else
            {
                currentGear = targetGear;
                currentGearState.gearState = CurrentGearState.GearState.InForwardGear;
            }
        }

        /// <summary>
        /// The shift up control: the next gear (manual, from reverse to neutral to first), or the selector one place
        /// toward D (automatic).
        /// </summary>
        public void ShiftUp()
        {
            if (transmissionType == TransmissionType.Automatic_DNRP)
            {
                Select((SemiAutomaticDNRPGear)Mathf.Max((int)automaticGearSelector - 1, 0));
                return;
            }

            if (IsInReverseGear)
                currentGearState.gearState = CurrentGearState.GearState.InNeutralGear;
            else if (currentGearState.gearState != CurrentGearState.GearState.InForwardGear)
                ShiftToGear(0);
            else if (currentGear < gearRatios.Length - 1)
                ShiftToGear(currentGear + 1);
        }

        /// <summary>
        /// The shift down control: the gear below (manual, from first to neutral to reverse), or the selector one place
        /// toward P (automatic).
        /// </summary>
        public void ShiftDown()
        {
            if (transmissionType == TransmissionType.Automatic_DNRP)
            {
                Select((SemiAutomaticDNRPGear)Mathf.Min((int)automaticGearSelector + 1, (int)SemiAutomaticDNRPGear.P));
                return;
            }

            if (currentGearState.gearState == CurrentGearState.GearState.InForwardGear && currentGear > 0)
                ShiftToGear(currentGear - 1);
            else if (currentGearState.gearState == CurrentGearState.GearState.InForwardGear)
                currentGearState.gearState = CurrentGearState.GearState.InNeutralGear;
            else if (!IsInReverseGear)
                ShiftToGear(-1);
        }

        /// <summary>
        /// Runs the shift under way, the forced gears and the automatic's rules for this step. throttle and brake are
        /// the driver's controls, before any swap for reverse.
        /// </summary>
        internal void Step(float dt, float throttle, float brake, float engineRPM, float speedKmh)
        {
            if (shiftingNow)
            {
                shiftTimer -= dt;

                if (shiftTimer <= 0f)
                    CommitGear();
            }

            if (forceToNGear)
                currentGearState.gearState = CurrentGearState.GearState.InNeutralGear;
            else if (forceToRGear && !shiftingNow)
                currentGearState.gearState = CurrentGearState.GearState.InReverseGear;

            if (shiftingNow || forceToNGear || forceToRGear || overrideGear || transmissionType != TransmissionType.Automatic_DNRP)
                return;

            switch (automaticGearSelector)
            {
                case SemiAutomaticDNRPGear.D:
                    // Back in gear after a neutral the gearbox was held in.
                    if (currentGearState.gearState != CurrentGearState.GearState.InForwardGear)
                    {
                        ShiftToGear(0);
                        return;
                    }

                    if (autoReverse && HoldAtStandstill(brake > 0.5f && throttle < 0.1f, speedKmh, dt))
                    {
                        Select(SemiAutomaticDNRPGear.R);
                        return;
                    }

                    // Down by the speed the car has, not the wheels' (they may spin or lock).
                    if (currentGear < gearRatios.Length - 1 && engineRPM >= shiftUpRPM && speedKmh >= TargetSpeeds[currentGear] * shiftThreshold)
                        ShiftToGear(currentGear + 1);
                    else if (currentGear > 0 && GearRPM(currentGear, speedKmh) < shiftDownRPM && GearRPM(currentGear - 1, speedKmh) < shiftUpRPM * 0.9f)
                        ShiftToGear(currentGear - 1);
                    break;

                case SemiAutomaticDNRPGear.R:
                    if (!IsInReverseGear)
                        ShiftToGear(-1);
                    else if (autoReverse && HoldAtStandstill(throttle > 0.5f && brake < 0.1f, speedKmh, dt))
                        Select(SemiAutomaticDNRPGear.D);
                    break;

                case SemiAutomaticDNRPGear.N:
                    currentGearState.gearState = CurrentGearState.GearState.Neutral;
                    break;

                case SemiAutomaticDNRPGear.P:
                    currentGearState.gearState = CurrentGearState.GearState.Park;
                    break;
            }
        }

        // True once the condition has held for half a second with the car (nearly) at rest.
        private bool HoldAtStandstill(bool condition, float speedKmh, float dt)
        {
            selectorTimer = condition && Mathf.Abs(speedKmh) < 2f ? selectorTimer + dt : 0f;

            if (selectorTimer < 0.5f)
                return false;

            selectorTimer = 0f;
            return true;
        }

        // Engine speed the car's speed gives in a forward gear.
        private float GearRPM(int gear, float speedKmh)
        {
            RCCP_Engine engine = CarController ? CarController.Engine : null;
            return (engine ? engine.maxEngineRPM : 7000f) * Mathf.Abs(speedKmh) / Mathf.Max(1f, TargetSpeeds[gear]);
        }

        private void Select(SemiAutomaticDNRPGear position)
        {
            automaticGearSelector = position;

            if (position == SemiAutomaticDNRPGear.D)
                ShiftToGear(0);
            else if (position == SemiAutomaticDNRPGear.R)
                ShiftToGear(-1);
        }

        private float[] ComputeTargetSpeeds()
        {
            var speeds = new float[gearRatios.Length];
            RCCP_Engine engine = CarController ? CarController.Engine : null;
            RCCP_Differential differential = CarController ? CarController.Differential : null;
            float maxRPM = engine ? engine.maxEngineRPM : 7000f;
            float finalDrive = differential ? differential.finalDriveRatio : 1f;
            float radius = differential ? differential.WheelRadius : 0.35f;

            for (int i = 0; i < speeds.Length; i++)
                speeds[i] = maxRPM / Mathf.Max(0.01f, gearRatios[i] * finalDrive) * (2f * Mathf.PI / 60f) * radius * 3.6f;

            return speeds;
        }
    }
}
