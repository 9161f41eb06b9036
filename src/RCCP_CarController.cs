using QualeVo;
using UnityEngine;

/// <summary>
/// The root of a vehicle. It owns the Rigidbody, finds the vehicle's parts below it on first use (so other scripts may
/// ask before this one's Awake), publishes the driving state (speed, ground contact, inputs, engine speed, gear) and
/// gates player control. Each physics step it runs the drivetrain in order: inputs, gearbox, engine through the
/// clutch, axles (steering and brakes), differential, assists and air; the wheel solver then applies the result.
/// Declared outside the project's namespace, because some scripts name it from the global one.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class RCCP_CarController : MonoBehaviour
{
    private Rigidbody rigid;
    private RCCP_WheelSolver wheelSolver;
    private RCCP_Input inputs;
    private RCCP_WheelCollider[] allWheelColliders;
    private RCCP_Engine engine;
    private RCCP_Clutch clutch;
    private RCCP_Gearbox gearbox;
    private RCCP_Differential differential;
    private RCCP_Stability stability;
    private RCCP_AeroDynamics aeroDynamics;
    private RCCP_OtherAddons otherAddons;
    private RCCP_Axle[] axles;
    private RCCP_Axle frontAxle, rearAxle;
    private RCCP_Customizer customizer;
    private RCCP_Damage damage;
    private RCCP_DeformationSolver deformationSolver;
    private RCCP_DamageMechanics damageMechanics;
    private RCCP_BrokenPartEffect brokenPartEffect;
    private RCCP_Lights lights;
    private RCCP_Audio audio;

    [Tooltip("Whether the vehicle takes input now. Change it with SetCanControl.")]
    public bool canControl = true;

    /// <summary>
    /// Raw inputs of this step as the player or AI gave them (0 to 1, steer -1 to 1).
    /// </summary>
    [System.NonSerialized] public float throttleInput_P, brakeInput_P, steerInput_P, handbrakeInput_P, clutchInput_P, nosInput_P;

    /// <summary>
    /// Inputs the vehicle applies this step, after its own assists and gates.
    /// </summary>
    [System.NonSerialized] public float throttleInput_V, brakeInput_V, steerInput_V, handbrakeInput_V, clutchInput_V, nosInput_V, gearInput_V, fuelInput_V;

    /// <summary>
    /// Engine speed after the last step.
    /// </summary>
    [System.NonSerialized] public float engineRPM;

    /// <summary>
    /// The gearbox's forward gear, 0 for first.
    /// </summary>
    [System.NonSerialized] public int currentGear;

    /// <summary>
    /// 1 in a forward gear or neutral, -1 in reverse.
    /// </summary>
    [System.NonSerialized] public int direction = 1;

    /// <summary>
    /// True while the gearbox is in neutral or park.
    /// </summary>
    [System.NonSerialized] public bool NGearNow = true;

    /// <summary>
    /// Set while a replay drives the vehicle: its live contacts reach no listener (sounds, damage, effects), they are
    /// only counted in replaySuppressedContacts.
    /// </summary>
    [System.NonSerialized] public bool replaySuppressLiveContacts;

    /// <summary>
    /// How many live contacts a replay has kept from the listeners.
    /// </summary>
    [System.NonSerialized] public int replaySuppressedContacts;

    /// <summary>
    /// The vehicle's body.
    /// </summary>
    public Rigidbody Rigid
    {
        get
        {
            if (rigid == null)
                rigid = GetComponent<Rigidbody>();

            return rigid;
        }
    }

    /// <summary>
    /// The wheel solver below the vehicle, or null.
    /// </summary>
    public RCCP_WheelSolver WheelSolver => Find(ref wheelSolver);

    /// <summary>
    /// The input stage below the vehicle, or null.
    /// </summary>
    public RCCP_Input Inputs => Find(ref inputs);

    public RCCP_Engine Engine => Find(ref engine);

    public RCCP_Clutch Clutch => Find(ref clutch);

    public RCCP_Gearbox Gearbox => Find(ref gearbox);

    public RCCP_Differential Differential => Find(ref differential);

    public RCCP_Stability Stability => Find(ref stability);

    public RCCP_AeroDynamics AeroDynamics => Find(ref aeroDynamics);

    public RCCP_OtherAddons OtherAddonsManager => Find(ref otherAddons);

    /// <summary>
    /// The trailer hitched to the vehicle's trailer attacher, or null.
    /// </summary>
    public RCCP_TrailerController ConnectedTrailer => OtherAddonsManager && OtherAddonsManager.TrailAttacher ? OtherAddonsManager.TrailAttacher.attachedTrailer : null;

    /// <summary>
    /// The engine's maximum RPM, or 0 without an engine.
    /// </summary>
    public float maxEngineRPM => Engine ? Engine.maxEngineRPM : 0f;

    /// <summary>
    /// The foremost axle, or null.
    /// </summary>
    public RCCP_Axle FrontAxle
    {
        get
        {
            FindAxles();
            return frontAxle;
        }
    }

    /// <summary>
    /// The rearmost axle, or null.
    /// </summary>
    internal RCCP_Axle RearAxle
    {
        get
        {
            FindAxles();
            return rearAxle;
        }
    }

    /// <summary>
    /// The customization below the vehicle, or null.
    /// </summary>
    public RCCP_Customizer Customizer => Find(ref customizer);

    /// <summary>
    /// The collision damage below the vehicle, or null.
    /// </summary>
    public RCCP_Damage Damage => Find(ref damage);

    /// <summary>
    /// The deformation solver below the vehicle, or null.
    /// </summary>
    public RCCP_DeformationSolver DeformationSolver => Find(ref deformationSolver);

    /// <summary>
    /// The damage mechanics add-on below the vehicle, or null.
    /// </summary>
    public RCCP_DamageMechanics DamageMechanics => Find(ref damageMechanics);

    /// <summary>
    /// The broken-part effects below the vehicle, or null.
    /// </summary>
    public RCCP_BrokenPartEffect BrokenPartEffect => Find(ref brokenPartEffect);

    /// <summary>
    /// The light switches below the vehicle, or null.
    /// </summary>
    public RCCP_Lights Lights => Find(ref lights);

    /// <summary>
    /// The vehicle sounds below the vehicle, or null.
    /// </summary>
    public RCCP_Audio Audio => Find(ref audio);

    /// <summary>
    /// Every wheel below the vehicle, inactive ones included, in hierarchy order.
    /// </summary>
    public RCCP_WheelCollider[] AllWheelColliders
    {
        get
        {
            if (allWheelColliders == null)
                allWheelColliders = GetComponentsInChildren<RCCP_WheelCollider>(true);

            return allWheelColliders;
        }
    }

    /// <summary>
    /// Speed along the body's forward axis in km/h; negative when rolling backwards.
    /// </summary>
    public float speed => Rigid ? Vector3.Dot(Rigid.linearVelocity, transform.forward) * 3.6f : 0f;

    /// <summary>
    /// Speed in km/h without its sign.
    /// </summary>
    public float absoluteSpeed => Mathf.Abs(speed);

    /// <summary>
    /// True while any live wheel touches the ground.
    /// </summary>
    public bool IsGrounded
    {
        get
        {
            foreach (RCCP_WheelCollider wheel in AllWheelColliders)
            {
                if (wheel && wheel.isActiveAndEnabled && wheel.IsLive && wheel.IsGrounded)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Lets the vehicle take input or holds it.
    /// </summary>
    public void SetCanControl(bool state)
    {
        canControl = state;
    }

    /// <summary>
    /// True when the player drives this vehicle now: it is the scene's player vehicle, takes input, and neither a
    /// script nor a replay has its inputs.
    /// </summary>
    public bool IsControllableByPlayer()
    {
        if (!canControl || !isActiveAndEnabled)
            return false;

        RCCP_Input input = Inputs;

        if (input && (input.overridePlayerInputs || input.ReplayLocked))
            return false;

        return RCCP_SceneManager.Instance.activePlayerVehicle == this;
    }

    public void StartEngine()
    {
        if (Engine)
            Engine.StartEngine();
    }

    public void KillEngine()
    {
        if (Engine)
            Engine.KillEngine();
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        RCCP_Input input = Active(Inputs);

        if (input)
            input.Step(dt);

        throttleInput_P = input ? input.throttleInput : 0f;
        brakeInput_P = input ? input.brakeInput : 0f;
        steerInput_P = input ? input.steerInput : 0f;
        handbrakeInput_P = input ? input.handbrakeInput : 0f;
        clutchInput_P = input ? input.clutchInput : 0f;
        nosInput_P = input ? input.nosInput : 0f;
        float control = canControl ? 1f : 0f;

        RCCP_Gearbox box = Active(Gearbox);
        RCCP_Engine motor = Active(Engine);
        RCCP_Clutch plate = Active(Clutch);
        RCCP_Differential diff = Active(Differential);
        float finalDrive = diff ? diff.finalDriveRatio : 1f;

        if (box)
            box.Step(dt, control * throttleInput_P, control * brakeInput_P, engineRPM, speed);

        float ratio = box ? box.CurrentRatio : 0f;

        // The automatic in reverse drives backwards on the brake control and brakes on the throttle control.
        bool swap = box && box.autoReverse && box.transmissionType == RCCP_Gearbox.TransmissionType.Automatic_DNRP && box.IsInReverseGear;
        throttleInput_V = control * (swap ? brakeInput_P : throttleInput_P);
        brakeInput_V = control * (swap ? throttleInput_P : brakeInput_P);
        steerInput_V = control * steerInput_P;
        handbrakeInput_V = control * handbrakeInput_P;
        nosInput_V = control * nosInput_P;

        // Park holds the car on the handbrake.
        if (box && box.currentGearState.gearState == RCCP_Gearbox.CurrentGearState.GearState.Park)
            handbrakeInput_V = 1f;

        float gearboxTorque = 0f;
        fuelInput_V = 0f;

        if (motor)
        {
            RCCP_OtherAddons addons = Active(OtherAddonsManager);
            RCCP_Nos nos = addons ? addons.Nos : null;
            RCCP_FuelTank tank = addons ? addons.FuelTank : null;
            float boost = nos ? nos.Step(nosInput_V, throttleInput_V, dt) : 1f;
            // The throttle closes while the gearbox shifts, and as far as traction control asks.
            float traction = Active(Stability) ? Stability.TractionControl(dt, throttleInput_V) : 1f;
            float net = motor.NetTorque(dt, box && box.shiftingNow ? 0f : throttleInput_V * traction, boost, absoluteSpeed, !tank || tank.HasFuel);

            // Without a clutch the engine turns free and drives nothing.
            if (plate)
                gearboxTorque = plate.Step(motor, net, ratio * finalDrive, diff, control * clutchInput_P, dt) * ratio;
            else
                motor.Accelerate(net, dt);

            if (tank)
                tank.Step(motor, dt);

            fuelInput_V = motor.fuelInput;
        }

        clutchInput_V = plate ? plate.clutchInput : 1f;
        gearInput_V = ratio != 0f ? 1f : 0f;

        FindAxles();

        foreach (RCCP_Axle axle in axles)
        {
            if (axle.isActiveAndEnabled)
                axle.Step(steerInput_V, brakeInput_V, handbrakeInput_V, speed);
        }

        if (diff)
            diff.Distribute(gearboxTorque);

        if (Active(Stability))
            Stability.Step(dt, brakeInput_V, handbrakeInput_V, frontAxle && frontAxle.leftWheelCollider ? frontAxle.leftWheelCollider.solverSteerDeg : 0f);

        if (Active(AeroDynamics))
            AeroDynamics.Step();

        engineRPM = motor ? motor.engineRPM : 0f;
        currentGear = box ? box.currentGear : 0;
        direction = box && box.IsInReverseGear ? -1 : 1;
        NGearNow = !box || (box.currentGearState.gearState != RCCP_Gearbox.CurrentGearState.GearState.InForwardGear && !box.IsInReverseGear);
    }

    private static T Active<T>(T part) where T : Behaviour => part && part.isActiveAndEnabled ? part : null;

    // The axles, and the foremost and rearmost of them along the vehicle (by their left wheel).
    private void FindAxles()
    {
        if (axles != null)
            return;

        axles = GetComponentsInChildren<RCCP_Axle>(true);

        foreach (RCCP_Axle axle in axles)
        {
            if (frontAxle == null || Along(axle) > Along(frontAxle))
                frontAxle = axle;

            if (rearAxle == null || Along(axle) < Along(rearAxle))
                rearAxle = axle;
        }
    }

    /// <summary>
    /// How far forward of the vehicle's origin the axle's wheels sit, in metres.
    /// </summary>
    internal float Along(RCCP_Axle axle)
    {
        Transform wheel = axle.leftWheelCollider ? axle.leftWheelCollider.transform : axle.transform;
        return transform.InverseTransformPoint(wheel.position).z;
    }

    // A missing part gives null; a destroyed one is looked up again (the cast makes the comparison the engine's).
    private T Find<T>(ref T cached) where T : Component
    {
        if ((Object)cached == null)
            cached = GetComponentInChildren<T>(true);

        return cached;
    }

    private void OnEnable()
    {
        RCCP_Events.Event_OnRCCPSpawned(this);
    }

    private void OnDisable()
    {
        RCCP_Events.Event_OnRCCPDestroyed(this);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (replaySuppressLiveContacts)
        {
            replaySuppressedContacts++;
            return;
        }

        RCCP_Events.Event_OnRCCPCollision(this, collision);
    }
}
