using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's input stage. Each physics step it takes the controls from one source: nothing while a replay
    /// drives the vehicle, scripted inputs (OverrideInputs, or the holder of a ControlHandle), or the player through
    /// RCCP_InputManager when this is the player's vehicle. Its steering limiter settings are read by the wheel solver.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Input : RCCP_Component
    {
        [Tooltip("Limits the steering of grounded steering wheels to the tires' peak slip angle at speed, so the front does not wash out.")]
        public bool steeringLimiter = true;

        [Tooltip("How much of the limit applies, from 0 (none) to 1 (all).")]
        [Range(0f, 1f)]
        public float steeringLimiterMultiplier = 1f;

        [Tooltip("How fast the player's steering follows the keys, in full steer per second. Scripted inputs apply at once.")]
        [Min(0.1f)]
        public float steeringSpeed = 4f;

        /// <summary>
        /// The controls this step, as the vehicle receives them.
        /// </summary>
        [System.NonSerialized] public float throttleInput, brakeInput, steerInput, clutchInput, nosInput;

        /// <summary>
        /// The handbrake this step. A script may set it between steps to hold the vehicle (the winch challenge parks its
        /// truck so, every frame): what it set is applied in the next step too, with the source's handbrake.
        /// </summary>
        public float handbrakeInput
        {
            get => handbrake;
            set => handbrake = heldHandbrake = value;
        }

        private float handbrake, heldHandbrake;

        /// <summary>
        /// True while a replay drives the vehicle. Only the replay's recorded controls reach the vehicle then; the
        /// player's and scripted inputs are ignored.
        /// </summary>
        public bool ReplayLocked { get; internal set; }

        /// <summary>
        /// The recorded controls a replay feeds the vehicle while it is locked.
        /// </summary>
        internal readonly RCCP_Inputs replayInputs = new RCCP_Inputs();

        /// <summary>
        /// True while scripted inputs replace the player's: OverrideInputs, or a handle acquired to override them.
        /// </summary>
        public bool overridePlayerInputs => overriding || (handle != null && handle.overridePlayer);

        private bool overriding;
        private readonly RCCP_Inputs overrideInputs = new RCCP_Inputs();
        private ControlHandle handle;

        /// <summary>
        /// Scripted control of a vehicle, given by AcquireControl. Set feeds the inputs; Release gives control back. A
        /// handle that was replaced by a later AcquireControl does nothing.
        /// </summary>
        public class ControlHandle
        {
            internal readonly RCCP_Input input;
            internal readonly bool overridePlayer;
            internal readonly RCCP_Inputs inputs = new RCCP_Inputs();

            internal ControlHandle(RCCP_Input input, bool overridePlayer)
            {
                this.input = input;
                this.overridePlayer = overridePlayer;
            }

            public void Set(RCCP_Inputs values)
            {
                if (values != null && input.handle == this && !input.ReplayLocked)
                    inputs.CopyFrom(values);
            }

            public void Release()
            {
                if (input.handle == this)
                    input.handle = null;
            }
        }

        /// <summary>
        /// Gives the owner scripted control of the vehicle, replacing an earlier holder. With overridePlayer the handle's
        /// inputs replace the player's; without it they drive the vehicle only while the player does not.
        /// </summary>
        public ControlHandle AcquireControl(Object owner, bool overridePlayer)
        {
            handle = new ControlHandle(this, overridePlayer);
            return handle;
        }

        /// <summary>
        /// Replaces the player's inputs with the given ones until DisableOverrideInputs.
        /// </summary>
        public void OverrideInputs(RCCP_Inputs values)
        {
            if (values == null || ReplayLocked)
                return;

            overrideInputs.CopyFrom(values);
            overriding = true;
        }

        public void DisableOverrideInputs()
        {
            overriding = false;
            overrideInputs.Reset();
        }

        public override void OnEnable()
        {
            base.OnEnable();
            RCCP_InputManager.OnStartStopEngine += StartStopEngine;
            RCCP_InputManager.OnGearShiftedUp += ShiftUp;
            RCCP_InputManager.OnGearShiftedDown += ShiftDown;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            RCCP_InputManager.OnStartStopEngine -= StartStopEngine;
            RCCP_InputManager.OnGearShiftedUp -= ShiftUp;
            RCCP_InputManager.OnGearShiftedDown -= ShiftDown;
        }

        /// <summary>
        /// Takes this step's controls from their source. The vehicle calls it first in its physics step.
        /// </summary>
        internal void Step(float dt)
        {
            RCCP_Inputs source = null;
            bool player = false;

            // A replay drives the vehicle with the controls it recorded.
            if (ReplayLocked)
                source = replayInputs;
            else if (overriding)
                source = overrideInputs;
            else if (handle != null && (handle.overridePlayer || !CarController.IsControllableByPlayer()))
                source = handle.inputs;
            else if (CarController.IsControllableByPlayer())
            {
                source = RCCP_InputManager.Instance.GetInputs();
                player = true;
            }

            if (source == null)
            {
                throttleInput = brakeInput = steerInput = handbrake = heldHandbrake = clutchInput = nosInput = 0f;
                return;
            }

            throttleInput = Mathf.Clamp01(source.throttleInput);
            brakeInput = Mathf.Clamp01(source.brakeInput);
            handbrake = Mathf.Max(Mathf.Clamp01(source.handbrakeInput), Mathf.Clamp01(heldHandbrake));
            heldHandbrake = 0f;
            clutchInput = Mathf.Clamp01(source.clutchInput);
            nosInput = Mathf.Clamp01(source.nosInput);

            // Keys steer fully or not at all; the wheel turns toward them over a moment, as hands would.
            float steer = Mathf.Clamp(source.steerInput, -1f, 1f);
            steerInput = player ? Mathf.MoveTowards(steerInput, steer, steeringSpeed * dt) : steer;
        }

        private void StartStopEngine()
        {
            RCCP_Engine engine = CarController.Engine;

            if (!engine || !CarController.IsControllableByPlayer())
                return;

            if (engine.engineRunning)
                CarController.KillEngine();
            else
                CarController.StartEngine();
        }

        private void ShiftUp()
        {
            if (CarController.Gearbox && CarController.IsControllableByPlayer())
                CarController.Gearbox.ShiftUp();
        }

        private void ShiftDown()
        {
            if (CarController.Gearbox && CarController.IsControllableByPlayer())
                CarController.Gearbox.ShiftDown();
        }
    }
}
