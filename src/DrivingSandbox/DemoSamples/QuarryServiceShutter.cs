using UnityEngine;
using QualeVo.DrivingSandbox.RockCrawl;

namespace QualeVo.DrivingSandbox.DemoSamples
{
    /// <summary>
    /// Opens and closes the Quarry service entrance shutter.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The animated shutter and its animation-matched solid collider and warning lamp turn on together while the roll-up door moves.
    /// The challenge opens the entrance after its finish banner appears. The vehicle path closes it while the vehicle travels away.
    /// Attach it to the Quarry service entrance shutter and drag the RockCrawlChallenge from the Hierarchy.
    /// It also needs its animated model root, opening clip, solid shutter collider,
    /// chamber lift rail, motor audio source, opening and closing sounds, and warning lamp.
    /// </para>
    /// </remarks>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class QuarryServiceShutter : MonoBehaviour
    {
        /// <summary>
        /// Duration of the opening and closing sound recordings.
        /// </summary>
        private const float SoundStrokeSeconds = 1.5f;

        /// <summary>
        /// Shader property of the emission color on the warning lens.
        /// </summary>
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        [Header("Course")]
        [SerializeField]
        [Tooltip("Provides the vehicle and the completion state of the rock crawl course.")]
        private RockCrawlChallenge challenge;

        [Header("Shutter")]
        [SerializeField]
        [Tooltip("Root of the shutter model with the imported animation hierarchy.")]
        private GameObject shutterModel;

        [SerializeField]
        [Tooltip("The non-looping clip that starts closed and ends fully open.")]
        private AnimationClip openingClip;

        [SerializeField]
        [Tooltip("Optional solid box that fits the closed shutter below the roll-up cassette.")]
        private BoxCollider shutterCollider;

        [SerializeField]
        [Tooltip("The animated rail at the lower edge of the shutter.")]
        private Transform liftRail;

        [Header("Audio")]
        [SerializeField]
        [Tooltip("Spatial audio source at the shutter motor.")]
        private AudioSource motorSound;

        [SerializeField]
        [Tooltip("Motor, slat, and stop sounds for the opening stroke.")]
        private AudioClip openingSound;

        [SerializeField]
        [Tooltip("Motor, slat, and sill sounds for the closing stroke.")]
        private AudioClip closingSound;

        [Header("Warning Lamp")]
        [SerializeField]
        [Tooltip("Amber light that switches on during the shutter stroke.")]
        private Light warningLamp;

        [SerializeField]
        [Tooltip("Emissive lens of the warning lamp.")]
        private Renderer warningLens;

        [Header("Motion")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Distance from this point at which an approaching vehicle opens the shutter.")]
        private float openDistance = 3.25f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Distance from this point at which a departing vehicle closes the shutter.")]
        private float closeDistance = 4.25f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Seconds to open or close the shutter over its full travel.")]
        private float travelSeconds = 1.5f;

        /// <summary>
        /// Fraction of the opening animation that has been played, from 0 closed to 1 open.
        /// </summary>
        public float OpenFraction { get; private set; }

        /// <summary>
        /// Reads the component references and returns the warning lamp to its inactive state.
        /// </summary>
        private void Awake()
        {
            // The property block exists only when a lens is assigned, so SetWarning skips the lens
            // glow when it is null.
            if (warningLens)
            {
                warningProperties = new MaterialPropertyBlock();
            }

            // The lamp is switched off before the reference check, so a disabled shutter never
            // leaves a lit lamp in the scene.
            SetWarning(false);

            if (!challenge || !shutterModel || !openingClip)
            {
                Debug.LogWarning(
                    $"Quarry Service Shutter on '{name}': assign Challenge, Shutter Model and Opening Clip.",
                    this);
                // Disabling stops LateUpdate, so the shutter never samples a missing clip or
                // model.
                enabled = false;
                return;
            }

            // Place the model in its closed pose before other components first sample the hierarchy.
            openingClip.SampleAnimation(shutterModel, 0f);
            // The closed collider size and rail height are the baseline that UpdateShutterCollider
            // shrinks from; without both parts the collider is left untouched.
            if (shutterCollider && liftRail)
            {
                closedColliderCenter = shutterCollider.center;
                closedColliderSize = shutterCollider.size;
                closedRailHeight = RailHeight();
            }
        }

        /// <summary>
        /// Removes the running sound and warning indication from the scene when this shutter is inactive.
        /// </summary>
        private void OnDisable()
        {
            if (motorSound)
            {
                motorSound.Stop();
            }

            motionDirection = 0;
            SetWarning(false);
        }

        /// <summary>
        /// Advances the entrance animation toward open while the finished course's vehicle is in range,
        /// otherwise toward closed.
        /// </summary>
        private void LateUpdate()
        {
            // Pitch is refreshed every frame so a changed time scale keeps the recording matched
            // to the animation.
            if (motorSound && motorSound.isPlaying)
            {
                motorSound.pitch = SoundPitch();
            }

            RCCP_CarController activeVehicle = challenge ? challenge.Vehicle : null;
            // The shutter opens only for a finished, active course; retrying the course or
            // disabling the challenge closes it again.
            openRequested = challenge
                            && challenge.isActiveAndEnabled
                            && challenge.Finished
                            && activeVehicle
                            && IsInRange(activeVehicle.transform.position);
            float target = openRequested ? 1f : 0f;

            // Each second moves the fraction by 1 / travelSeconds; with 1.5 seconds, one 0.02
            // second frame moves it by about 0.0133.
            float next = Mathf.MoveTowards(OpenFraction, target, Time.deltaTime / travelSeconds);
            // At rest no sample, collider fit or sound restart happens, so the pose costs nothing
            // while the shutter stays open or closed.
            if (next == OpenFraction)
            {
                return;
            }

            int nextDirection = next > OpenFraction ? 1 : -1;
            // Sound and lamp start only when the stroke direction changes, so a reversal halfway
            // through restarts the matching recording.
            if (nextDirection != motionDirection)
            {
                StartMotionEffects(nextDirection);
            }

            OpenFraction = next;
            // Sampling at the clip time of the fraction lets the same clip drive both strokes;
            // closing plays it backward.
            openingClip.SampleAnimation(shutterModel, openingClip.length * next);
            UpdateShutterCollider();

            // Exact equality holds because MoveTowards returns the target itself once it is within
            // one step.
            if (next == target)
            {
                motionDirection = 0;
                SetWarning(false);
            }
        }

        /// <summary>
        /// Returns the lift rail height in the shutter collider's own coordinates.
        /// </summary>
        private float RailHeight()
            => shutterCollider.transform.InverseTransformPoint(liftRail.position).y;

        /// <summary>
        /// Fits the animated shutter collider below the roll-up cassette.
        /// </summary>
        private void UpdateShutterCollider()
        {
            if (!shutterCollider || !liftRail)
            {
                return;
            }

            Vector3 size = closedColliderSize;
            // The rail rising by 1.2 m shrinks a 3 m closed box to 1.8 m; the 0.01 floor keeps the
            // box from reaching zero or negative height.
            size.y = Mathf.Max(0.01f,
                closedColliderSize.y - (RailHeight() - closedRailHeight));
            // The center moves up by half the lost height, so the top edge stays fixed under the
            // cassette and only the lower edge rises.
            shutterCollider.center = closedColliderCenter
                                     + Vector3.up * ((closedColliderSize.y - size.y) * 0.5f);
            shutterCollider.size = size;
        }

        /// <summary>
        /// Starts the motor note in the direction of this stroke without restarting for each animation sample.
        /// </summary>
        /// <param name="direction">Positive for opening, negative for closing.</param>
        private void StartMotionEffects(int direction)
        {
            motionDirection = direction;
            SetWarning(true);

            if (!motorSound)
            {
                return;
            }

            // Stopping first prevents the previous stroke's clip from continuing under the new
            // one.
            motorSound.Stop();
            AudioClip recording = direction > 0 ? openingSound : closingSound;
            if (!recording)
            {
                return;
            }

            motorSound.clip = recording;
            motorSound.pitch = SoundPitch();
            // Starting the recording at the stroke's progress keeps sound and motion aligned; half
            // open while closing starts 0.75 s into a 1.5 s recording.
            float strokeFraction = direction > 0 ? OpenFraction : 1f - OpenFraction;
            // Clamping to the last sample keeps timeSamples inside the clip when the recording is
            // shorter than the stroke.
            motorSound.timeSamples = Mathf.Min(recording.samples - 1,
                Mathf.RoundToInt(strokeFraction * SoundStrokeSeconds * recording.frequency));
            motorSound.Play();
        }

        /// <summary>
        /// Keeps the recorded shutter note matched to its animated stroke time.
        /// </summary>
        private float SoundPitch()
            => Mathf.Min(3f, SoundStrokeSeconds / travelSeconds * Time.timeScale);

        /// <summary>
        /// Switches the amber lamp and its matching lens glow.
        /// </summary>
        /// <param name="active">True while the shutter is moving.</param>
        private void SetWarning(bool active)
        {
            if (!warningLamp)
            {
                return;
            }

            warningLamp.enabled = active;
            if (!warningLens || warningProperties == null)
            {
                return;
            }

            warningLens.GetPropertyBlock(warningProperties);
            // The lens glows at 2.6 times the lamp color, so emission follows whatever color the
            // lamp has.
            warningProperties.SetColor(EmissionColor, active ? warningLamp.color * 2.6f : Color.black);
            warningLens.SetPropertyBlock(warningProperties);
        }

        /// <summary>
        /// Checks an opening or closing authorization by horizontal distance.
        /// </summary>
        private bool IsInRange(Vector3 vehiclePosition)
        {
            Vector3 offset = vehiclePosition - transform.position;
            // An open shutter uses the larger close distance; this band between the two distances
            // keeps a vehicle on the boundary from flickering the shutter.
            float threshold = openRequested ? closeDistance : openDistance;
            // Height is ignored so a vehicle above or below the pivot still counts; squared
            // distances avoid a square root.
            return offset.x * offset.x + offset.z * offset.z <= threshold * threshold;
        }

        /// <summary>
        /// Keeps the authorization distances in a physically consistent range.
        /// </summary>
        private void OnValidate()
        {
            openDistance = Mathf.Max(0.1f, openDistance);
            // The close distance is never below the open distance, otherwise the hysteresis band
            // would invert.
            closeDistance = Mathf.Max(openDistance, closeDistance);
            travelSeconds = Mathf.Max(0.1f, travelSeconds);
        }

        /// <summary>
        /// Solid shutter collider center in the closed pose.
        /// </summary>
        private Vector3 closedColliderCenter;

        /// <summary>
        /// Solid shutter collider size in the closed pose.
        /// </summary>
        private Vector3 closedColliderSize;

        /// <summary>
        /// Lift rail height in the shutter collider's coordinates at the closed pose.
        /// </summary>
        private float closedRailHeight;

        /// <summary>
        /// True while the course has authorized the entrance to open.
        /// </summary>
        private bool openRequested;

        /// <summary>
        /// Direction of the stroke currently represented by the sound and lamp; zero when stopped.
        /// </summary>
        private int motionDirection;

        /// <summary>
        /// Reusable per-object state of the lens emissive color.
        /// </summary>
        private MaterialPropertyBlock warningProperties;
    }
}
