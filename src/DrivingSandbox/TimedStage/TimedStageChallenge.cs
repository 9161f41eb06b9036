/*
 * Times one vehicle through an ordered chain of gates: the start, each checkpoint, then the
 * finish. ResetRun packs the gates into one array and, when the setup is valid, arms the shared
 * TimedStageRun to wait for the start gate. Each FixedUpdate converts the Rigidbody's previous and
 * current positions into every gate's local frame and passes these segments to TimedStageRun.Step,
 * which advances the gate count and clock and reports the finish. ResetRun stores any setup
 * problem and FixedUpdate logs it. The HUD reads State, ElapsedSeconds and the checkpoint counts.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.TimedStage
{
    /// <summary>
    /// Times a vehicle through ordered gates. Referenced by the HUD and used at runtime.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Driving Sandbox/Timed Stage/Timed Stage Challenge")]
    public sealed class TimedStageChallenge : MonoBehaviour
    {
        [Header("Vehicle")]
        [SerializeField]
        [Tooltip("The vehicle to time in this scene.")]
        private RCCP_CarController vehicle;

        [Header("Gates")]
        [SerializeField]
        [Tooltip("Gate that starts the clock.")]
        private TimedStageGate startGate;

        [SerializeField]
        [Tooltip("Gates the vehicle must cross in list order after the start.")]
        private TimedStageGate[] checkpoints = new TimedStageGate[0];

        [SerializeField]
        [Tooltip("Gate that stops the clock after the last checkpoint.")]
        private TimedStageGate finishGate;

        [Header("Events")]
        [SerializeField]
        [Tooltip("Called once when the vehicle crosses the finish gate.")]
        private UnityEvent onStageFinished = new UnityEvent();

        /// <summary>
        /// Holds the state, clock and gate count behind every public readout. Only ResetRun arms
        /// it.
        /// </summary>
        private readonly TimedStageRun run = new TimedStageRun();

        // Gates in crossing order, rebuilt by ResetRun.
        private TimedStageGate[] gates;
        /// <summary>
        /// Has one entry per gate and is rewritten every physics step. Its index matches gates, so
        /// Step reads segments[GatesPassed] for the next gate due.
        /// </summary>
        private GateSegment[] segments;
        /// <summary>
        /// Rigidbody position from the last sampled step. It is only meaningful while sampled is
        /// true.
        /// </summary>
        private Vector3 previous;
        /// <summary>
        /// False after Clear or a replay. The next step then passes infinite displacement, so a
        /// jump from a stale position can never count as a crossing.
        /// </summary>
        private bool sampled;
        private string setupProblem;
        /// <summary>
        /// Last problem written to the log. Comparing it with setupProblem logs each distinct
        /// problem once instead of on every step.
        /// </summary>
        private string loggedProblem;

        /// <summary>Assigned vehicle.</summary>
        public RCCP_CarController Vehicle
        {
            get { return vehicle; }
            set
            {
                vehicle = value;
                // Changing the vehicle rearms or disables the run at once and discards any time in
                // progress.
                ResetRun();
            }
        }

        /// <summary>Current stage state.</summary>
        public StageState State { get { return run.State; } }

        /// <summary>Elapsed race seconds.</summary>
        public float ElapsedSeconds { get { return (float)run.ElapsedSeconds; } }

        /// <summary>Checkpoints crossed in the current run.</summary>
        public int CheckpointsPassed
        {
            // Gate 0 is the start, so checkpoints are GatesPassed minus one, clamped. With 3
            // checkpoints, GatesPassed 1 gives 0, 3 gives 2, and 5 (finish crossed) gives 4,
            // clamped to 3.
            get { return Mathf.Clamp(run.GatesPassed - 1, 0, CheckpointCount); }
        }

        /// <summary>Total checkpoint count.</summary>
        public int CheckpointCount
        {
            get { return checkpoints.Length; }
        }

        /// <summary>Finish event.</summary>
        public UnityEvent OnStageFinished
        {
            get { return onStageFinished; }
        }

        private void OnEnable()
        {
            ResetRun();
        }

        /// <summary>
        /// Returns the run to waiting for the start gate.
        /// </summary>
        public void ResetRun()
        {
            Clear();
            // The two extra slots hold the start and finish gates.
            int count = checkpoints.Length + 2;
            // Arrays are reallocated only when the checkpoint count changed. Otherwise the old
            // ones are overwritten in place.
            if (gates == null || gates.Length != count)
            {
                gates = new TimedStageGate[count];
                segments = new GateSegment[count];
            }
            gates[0] = startGate;
            checkpoints.CopyTo(gates, 1);
            gates[count - 1] = finishGate;
            setupProblem = SetupProblem();
            // An invalid setup leaves the run Idle after Clear, so FixedUpdate ignores it until
            // the next ResetRun.
            if (setupProblem != null)
            {
                return;
            }
            run.Arm();
        }

        private string SetupProblem()
        {
            if (!vehicle)
            {
                return "Vehicle is not assigned. Drag the RCCP vehicle from the Hierarchy to Vehicle.";
            }
            if (!vehicle.gameObject.scene.IsValid())
            {
                return "Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.";
            }
            if (!vehicle.Rigid)
            {
                return "Vehicle has no Rigidbody. Assign an RCCP vehicle with a Rigidbody.";
            }
            return GateProblem();
        }

        private string GateProblem()
        {
            for (int index = 0; index < gates.Length; index++)
            {
                if (!gates[index])
                {
                    if (index == 0)
                    {
                        return "Start Gate is not assigned. Assign a Timed Stage Gate to Start Gate.";
                    }
                    return index == gates.Length - 1
                        ? "Finish Gate is not assigned. Assign a Timed Stage Gate to Finish Gate."
                        : "Checkpoints element " + (index - 1) + " is empty. Assign a Timed Stage Gate or remove the element.";
                }
                // Each gate is compared with every earlier slot. A gate used as both start and
                // finish, or twice among the checkpoints, is reported at its second use.
                for (int other = 0; other < index; other++)
                {
                    if (gates[other] == gates[index])
                    {
                        return "Gate '" + gates[index].name + "' is assigned more than once. Use each gate only once across Start Gate, Checkpoints and Finish Gate.";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Clearing on disable means a re-enabled component starts fresh through OnEnable's
        /// ResetRun.
        /// </summary>
        private void OnDisable()
        {
            Clear();
        }

        private void FixedUpdate()
        {
            // This runs even while Idle, so a problem found by ResetRun still gets logged. A null
            // problem only updates the record.
            if (setupProblem != loggedProblem)
            {
                loggedProblem = setupProblem;
                if (setupProblem != null)
                {
                    Debug.LogWarning("Timed Stage Challenge on '" + name + "': " + setupProblem, this);
                }
            }
            if (run.State == StageState.Idle || run.State == StageState.Finished)
            {
                return;
            }
            // References destroyed or cleared mid-run drop the run to Idle. It stays there until
            // ResetRun is called again.
            if (!vehicle || !vehicle.Rigid || !HasGates())
            {
                Clear();
                return;
            }
            if (RCCP.IsReplayActive)
            {
                // During a replay the clock neither advances nor samples, and the first step
                // afterwards gets no crossing check.
                sampled = false;
                return;
            }

            Rigidbody body = vehicle.Rigid;
            Vector3 current = body.position;
            // Without a previous sample, the segments below start at a stale position. Infinite
            // displacement makes Step skip the crossing test, though a running clock still
            // advances.
            double displacement = sampled ? Vector3.Distance(previous, current) : double.PositiveInfinity;
            for (int index = 0; index < gates.Length; index++)
            {
                // Local coordinates include the gate's rotation and scale, matching the frame its
                // gizmo is drawn in. A crossing is a move from local -Z to +Z within the half
                // width and half height.
                Vector3 start = gates[index].transform.InverseTransformPoint(previous);
                Vector3 end = gates[index].transform.InverseTransformPoint(current);
                segments[index] = new GateSegment
                {
                    X0 = start.x,
                    Y0 = start.y,
                    Z0 = start.z,
                    X1 = end.x,
                    Y1 = end.y,
                    Z1 = end.z,
                    HalfWidth = gates[index].Width * 0.5f,
                    HalfHeight = gates[index].Height * 0.5f
                };
            }
            // Step crosses as many consecutive gates as this single segment passes, in order. Its
            // plausibility limit is max(5, 3 × speed × dt), so 100 m/s at 0.02 s allows 6 m.
            bool finished = run.Step(Time.fixedDeltaTime, displacement, body.linearVelocity.magnitude, segments);
            // Stored after Step so the next segment starts exactly where this one ended.
            previous = current;
            sampled = true;

            if (finished)
            {
                onStageFinished.Invoke();
            }
        }

        private void Clear()
        {
            run.Reset();
            sampled = false;
        }

        private bool HasGates()
        {
            return GateProblem() == null;
        }

        private void OnDrawGizmosSelected()
        {
            // Draws the route from the start through each checkpoint to the finish. An empty slot
            // is skipped and the line bridging it is red: start, empty, checkpoint 1 gives one red
            // line from the start to checkpoint 1.
            Transform previousGate = startGate ? startGate.transform : null;
            bool valid = true;
            for (int index = 0; index <= checkpoints.Length; index++)
            {
                TimedStageGate gate = index < checkpoints.Length ? checkpoints[index] : finishGate;
                if (!gate)
                {
                    valid = false;
                    continue;
                }
                if (previousGate)
                {
                    Gizmos.color = valid ? Color.yellow : Color.red;
                    Gizmos.DrawLine(previousGate.position, gate.transform.position);
                }
                previousGate = gate.transform;
                valid = true;
            }
        }
    }
}
