using QualeVo;
using UnityEngine;

/// <summary>
/// The root of a vehicle. It owns the Rigidbody, finds the vehicle's parts below it on first use (so other scripts may
/// ask before this one's Awake), publishes the driving state (speed, ground contact, inputs) and gates player control.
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
        RCCP_Events.Event_OnRCCPCollision(this, collision);
    }
}
