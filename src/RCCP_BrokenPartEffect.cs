using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Shows the parts a crash has broken: a headlight on a crushed front flickers, and an exhaust on a crushed rear
    /// hangs loose and swings with the vehicle's speed changes. Both read the side health of RCCP_Damage, so a
    /// repair puts them right.
    /// </summary>
    [DisallowMultipleComponent]
    [MovedFrom(true, "", null, null)]
    public class RCCP_BrokenPartEffect : RCCP_Component
    {
        [Tooltip("The headlight that flickers once the front is crushed.")]
        public Light headLight;

        [Tooltip("The exhaust that hangs loose once the rear is crushed. It swings about its own X axis.")]
        public Transform exhaust;

        [Tooltip("Front health below which the headlight is broken.")]
        [Range(0f, 1f)]
        public float headLightBreakHealth = 0.6f;

        [Tooltip("Rear health below which the exhaust hangs loose.")]
        [Range(0f, 1f)]
        public float exhaustBreakHealth = 0.6f;

        [Tooltip("How often, per second, a broken headlight may flicker.")]
        [Min(0f)]
        public float flickerRate = 12f;

        [Tooltip("The angle, in degrees, a loose exhaust hangs at when the vehicle holds its speed.")]
        [Range(0f, 90f)]
        public float hangAngle = 25f;

        [Tooltip("Degrees of swing per m/s² of the vehicle's forward speed change.")]
        public float swingPerAcceleration = 2f;

        /// <summary>
        /// True while the effect runs live this frame: time runs and at least one of its parts is switched on, following
        /// the vehicle's damage.
        /// </summary>
        public bool isSimulating { get; private set; }

        /// <summary>
        /// True while time stands still, so the broken parts hold their pose.
        /// </summary>
        public bool simulatePause { get; private set; }

        private float headLightIntensity;
        private Quaternion exhaustRotation;
        private float swing, swingVelocity, lastForwardSpeed, flickerTimer;

        private void Awake()
        {
            if (headLight)
                headLightIntensity = headLight.intensity;

            if (exhaust)
                exhaustRotation = exhaust.localRotation;
        }

        private void Update()
        {
            simulatePause = Time.timeScale <= 0f;
            RCCP_Damage damage = CarController ? CarController.Damage : null;

            if (simulatePause || damage == null || Time.deltaTime <= 0f)
            {
                isSimulating = false;
                return;
            }

            bool lightBroken = headLight && damage.GetZoneHealth(RCCP_DamageZone.Front) < headLightBreakHealth;
            bool exhaustLoose = exhaust && damage.GetZoneHealth(RCCP_DamageZone.Rear) < exhaustBreakHealth;
            isSimulating = (headLight && headLight.enabled && headLight.gameObject.activeInHierarchy) || (exhaust && exhaust.gameObject.activeInHierarchy);

            if (headLight)
            {
                flickerTimer -= Time.deltaTime;
                if (!lightBroken)
                    headLight.intensity = headLightIntensity;
                else if (flickerTimer <= 0f)
                {
                    // Mostly lit, with short drop-outs at random moments.
                    flickerTimer = flickerRate > 0f ? 1f / flickerRate : float.MaxValue;
                    headLight.intensity = Random.value < 0.35f ? headLightIntensity * 0.05f : headLightIntensity;
                }
            }

            float forwardSpeed = CarController.Rigid ? Vector3.Dot(CarController.Rigid.linearVelocity, CarController.transform.forward) : 0f;
            float acceleration = (forwardSpeed - lastForwardSpeed) / Time.deltaTime;
            lastForwardSpeed = forwardSpeed;

            if (!exhaust)
                return;

            if (!exhaustLoose)
            {
                swing = swingVelocity = 0f;
                exhaust.localRotation = exhaustRotation;
                return;
            }

            // A damped pendulum toward its hanging angle, pushed back when the vehicle speeds up and forward when it
            // brakes.
            float target = hangAngle - Mathf.Clamp(acceleration * swingPerAcceleration, -hangAngle, hangAngle);
            swingVelocity += (60f * (target - swing) - 6f * swingVelocity) * Time.deltaTime;
            swing += swingVelocity * Time.deltaTime;
            exhaust.localRotation = exhaustRotation * Quaternion.Euler(swing, 0f, 0f);
        }
    }
}
