using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The engine: its speed between idle and the maximum RPM, the torque it makes at that speed for the throttle, its
    /// friction, the idle governor, the rev and speed limiters, starting and stopping. The clutch couples it to the
    /// gearbox and turns it; the vehicle steps both each physics step.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Engine : RCCP_Component
    {
        private const float RpmToRadians = 2f * Mathf.PI / 60f;

        [Tooltip("Starts the engine when the vehicle is created.")]
        public bool runEngineAtAwake = true;

        [Tooltip("Seconds the starter turns the engine before it runs.")]
        [Min(0f)]
        public float engineStartUpTime = 0.6f;

        [Tooltip("Idle speed. The governor holds the engine here without throttle.")]
        [Min(100f)]
        public float minEngineRPM = 800f;

        [Tooltip("Highest engine speed. The rev limiter cuts the fuel just below it.")]
        [Min(1000f)]
        public float maxEngineRPM = 7000f;

        [Tooltip("Engine speed of the peak torque.")]
        public float maxTorqueAtRPM = 4500f;

        [Tooltip("Peak torque in N m at full throttle.")]
        [Min(0f)]
        public float maximumTorqueAsNM = 350f;

        [Tooltip("Share of the peak torque the engine makes at idle and at the maximum RPM, at full throttle.")]
        public float idleTorqueShare = 0.65f, maxRPMTorqueShare = 0.75f;

        [Tooltip("Friction torque in N m at the maximum RPM; a third of it at standstill. It slows the engine and gives the engine braking.")]
        [Min(0f)]
        public float engineFriction = 40f;

        [Tooltip("Inertia of the engine's turning parts, in kg m².")]
        [Min(0.01f)]
        public float engineInertia = 0.2f;

        [Tooltip("Cuts the fuel when the engine reaches its maximum RPM.")]
        public bool engineRevLimiter = true;

        [Tooltip("Top speed in km/h. The throttle is cut above it.")]
        [Min(1f)]
        public float maximumSpeed = 240f;

        [Tooltip("Torque in N m that an accessory at full power (a winch pump) takes from the engine.")]
        [Min(0f)]
        public float auxiliaryTorque = 40f;

        [Tooltip("The engine has a turbocharger whose blow-off valve vents when the throttle closes at speed.")]
        public bool turboCharged = false;

        /// <summary>
        /// True while the engine runs.
        /// </summary>
        public bool engineRunning;

        /// <summary>
        /// Engine speed now.
        /// </summary>
        [System.NonSerialized] public float engineRPM;

        /// <summary>
        /// Share of the torque left by damage, from 0 to 1. The damage mechanics set it.
        /// </summary>
        [System.NonSerialized] public float damageTorqueMultiplier = 1f;

        /// <summary>
        /// True in the step the turbo's blow-off valve vents.
        /// </summary>
        [System.NonSerialized] public bool turboBlowOut;

        /// <summary>
        /// The throttle the engine takes this step after the governor and the limiters (the fuel it is given), 0 to 1.
        /// </summary>
        public float fuelInput { get; private set; }

        private bool starting, cutFuel;
        private float startTimer, auxiliaryRPM, auxiliaryPower, lastThrottle;

        private void Awake()
        {
            if (runEngineAtAwake)
            {
                engineRunning = true;
                engineRPM = minEngineRPM;
            }
        }

        /// <summary>
        /// Turns the starter; the engine runs after engineStartUpTime if it has fuel.
        /// </summary>
        public void StartEngine()
        {
            if (engineRunning || starting)
                return;

            starting = true;
            startTimer = 0f;
        }

        public void KillEngine()
        {
            engineRunning = false;
            starting = false;
        }

        /// <summary>
        /// Asks for engine power for an accessory for this step: the idle is held at least at targetRpm, and power (0 to
        /// 1) of auxiliaryTorque is taken from the engine. Call it every step while the accessory works.
        /// </summary>
        public void RequestAuxiliaryPower(float targetRpm, float power)
        {
            auxiliaryRPM = Mathf.Max(auxiliaryRPM, targetRpm);
            auxiliaryPower = Mathf.Max(auxiliaryPower, Mathf.Clamp01(power));
        }

        /// <summary>
        /// Full-throttle torque at the given speed, in N m, before damage.
        /// </summary>
        public float TorqueCurve(float rpm)
        {
            if (rpm <= maxTorqueAtRPM)
                return maximumTorqueAsNM * Mathf.Lerp(idleTorqueShare, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(minEngineRPM, maxTorqueAtRPM, rpm)));

            return maximumTorqueAsNM * Mathf.Lerp(1f, maxRPMTorqueShare, Mathf.InverseLerp(maxTorqueAtRPM, maxEngineRPM, rpm));
        }

        /// <summary>
        /// Net torque of the engine this step, in N m: combustion for the throttle (times boost) less friction and the
        /// accessory's load. Also runs the starter and the limiters.
        /// </summary>
        internal float NetTorque(float dt, float throttle, float boost, float speedKmh, bool hasFuel)
        {
            if (starting)
            {
                startTimer += dt;

                if (startTimer >= engineStartUpTime)
                {
                    starting = false;
                    engineRunning = hasFuel;
                }
            }

            if (engineRunning && !hasFuel)
                engineRunning = false;

            // The limiter cuts the fuel at the top and gives it back 300 RPM lower.
            if (engineRevLimiter)
            {
                if (engineRPM >= maxEngineRPM - 100f)
                    cutFuel = true;
                else if (engineRPM < maxEngineRPM - 300f)
                    cutFuel = false;
            }

            if (speedKmh >= maximumSpeed)
                throttle = 0f;

            // The governor opens the throttle as the engine falls toward idle (or the accessory's speed).
            float idle = Mathf.Max(minEngineRPM, auxiliaryRPM);
            float governor = Mathf.Clamp01((idle + 100f - engineRPM) / 400f) * 0.3f;
            fuelInput = engineRunning && !cutFuel ? Mathf.Max(Mathf.Clamp01(throttle), governor) : 0f;

            turboBlowOut = turboCharged && engineRunning && lastThrottle > 0.5f && throttle < 0.1f && engineRPM > maxTorqueAtRPM * 0.6f;
            lastThrottle = throttle;

            float torque = fuelInput * TorqueCurve(engineRPM) * Mathf.Clamp01(damageTorqueMultiplier) * Mathf.Max(1f, boost);
            torque -= engineFriction * (0.33f + 0.67f * Mathf.Clamp01(engineRPM / maxEngineRPM)) * (engineRPM > 0f ? 1f : 0f);
            torque -= engineRunning ? auxiliaryPower * auxiliaryTorque : 0f;

            // The starter turns a stopped engine at a quarter of idle.
            if (starting)
                torque += Mathf.Max(0f, minEngineRPM * 0.25f - engineRPM) * 0.5f;

            auxiliaryRPM = auxiliaryPower = 0f;
            return torque;
        }

        /// <summary>
        /// Turns the engine by the torque left after the clutch took its share.
        /// </summary>
        internal void Accelerate(float torque, float dt)
        {
            engineRPM = Mathf.Clamp(engineRPM + torque / engineInertia * dt / RpmToRadians, 0f, maxEngineRPM);
        }
    }
}
