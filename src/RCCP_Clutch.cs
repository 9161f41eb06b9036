using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The clutch between the engine and the gearbox. It opens in neutral and while the gearbox shifts, bites as the
    /// engine revs up at a launch (slipping until the wheels catch up) and stays closed once the driveline turns fast
    /// enough. Each step it passes the torque that brings the engine and the driven wheels to the same speed by the
    /// step's end, allowing for both sides' inertia and the tires' pull on the wheels, but no more than its capacity:
    /// closed, the engine turns with the wheels; past its capacity, it slips. The player's clutch control opens it
    /// further.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Clutch : RCCP_Component
    {
        private const float RpmToRadians = 2f * Mathf.PI / 60f;

        [Tooltip("Most torque in N m the fully closed clutch passes before it slips.")]
        [Min(1f)]
        public float clutchCapacity = 550f;

        [Tooltip("Engine (or driveline) speed where the clutch starts to bite.")]
        public float engageRPM = 1000f;

        [Tooltip("Engine (or driveline) speed where the clutch is fully closed.")]
        public float fullyEngagedRPM = 2200f;

        /// <summary>
        /// How far the clutch is pressed this step: 0 closed, 1 open.
        /// </summary>
        [System.NonSerialized] public float clutchInput = 1f;

        /// <summary>
        /// True when the clutch held the engine to the wheels without slip in the last step.
        /// </summary>
        public bool locked { get; private set; }

        /// <summary>
        /// Steps the engine through the clutch and returns the torque passed to the gearbox, in N m on the engine side.
        /// ratio is the whole ratio from the engine to the wheels (gear and final drive, negative in reverse).
        /// </summary>
        internal float Step(RCCP_Engine engine, float netTorque, float ratio, RCCP_Differential differential, float playerClutch, float dt)
        {
            float drivelineRPM = differential ? differential.DrivenWheelRpm * ratio : 0f;
            float engagement = 0f;

            if (ratio != 0f && differential && engine.engineRunning)
            {
                float launch = Mathf.InverseLerp(engageRPM, fullyEngagedRPM, engine.engineRPM);
                float rolling = Mathf.InverseLerp(engageRPM, fullyEngagedRPM, drivelineRPM);
                engagement = Mathf.Max(launch, rolling) * (1f - Mathf.Clamp01(playerClutch));
            }

            clutchInput = 1f - engagement;
            float capacity = engagement * clutchCapacity;
            locked = false;

            if (capacity <= 0f)
            {
                engine.Accelerate(netTorque, dt);
                return 0f;
            }

            // The torque that ends the step with the engine at ratio times the wheels' speed:
            // engine  w' = w + dt (T - c) / Ie,  wheels  v' = v + dt (ratio c - load) / Iw,  w' = ratio v'.
            float engineInertia = engine.engineInertia, wheelInertia = Mathf.Max(0.01f, differential.DrivenInertia);
            float engineSpeed = engine.engineRPM * RpmToRadians, wheelSpeed = differential.DrivenWheelRpm * RpmToRadians;
            float needed = (engineSpeed - ratio * wheelSpeed + dt * (netTorque / engineInertia + ratio * differential.LoadTorque / wheelInertia))
                / (dt * (1f / engineInertia + ratio * ratio / wheelInertia));

            locked = Mathf.Abs(needed) <= capacity;
            float transmitted = Mathf.Clamp(needed, -capacity, capacity);
            engine.Accelerate(netTorque - transmitted, dt);
            return transmitted;
        }
    }
}
