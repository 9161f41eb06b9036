using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The sounds of a vehicle, each on its own 3D audio source routed to the mixer group of its category: the engine
    /// (pitch follows the engine speed, volume the throttle), gear changes, tire skids (the surface's skid sound, as
    /// loud as the wheels skid) and crashes (one-shots as loud as the hit is hard).
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Audio : RCCP_Component
    {
        /// <summary>
        /// The engine loop: its pitch follows the engine speed and its volume the throttle.
        /// </summary>
        [Serializable]
        public class EngineSound
        {
            [Tooltip("The engine loop.")]
            public AudioClip audioClip;

            [Tooltip("Sets the pitch at the engine's idle speed.")]
            [Range(0.1f, 3f)]
            public float minPitch = 0.8f;

            [Tooltip("Sets the pitch at the engine's maximum speed.")]
            [Range(0.1f, 3f)]
            public float maxPitch = 2f;

            [Tooltip("Sets the volume with the throttle released.")]
            [Range(0f, 1f)]
            public float minVolume = 0.4f;

            [Tooltip("Sets the volume at full throttle.")]
            [Range(0f, 1f)]
            public float maxVolume = 1f;
        }

        /// <summary>
        /// The clunk of a gear change.
        /// </summary>
        [Serializable]
        public class GearSound
        {
            [Tooltip("The gear change clips. A change plays one at random.")]
            public AudioClip[] audioClips = new AudioClip[0];

            [Tooltip("Sets the volume of a gear change.")]
            [Range(0f, 1f)]
            public float volume = 0.5f;
        }

        /// <summary>
        /// A set of crash clips; a hit plays one of them.
        /// </summary>
        [Serializable]
        public class CrashSound
        {
            [Tooltip("The crash clips. A hit plays one at random.")]
            public AudioClip[] audioClips = new AudioClip[0];

            [Tooltip("Sets the speed loss in one hit, in m/s, that plays a crash at full volume.")]
            [Min(0.1f)]
            public float fullVolumeDeltaV = 8f;

            [Tooltip("Sets the lowest volume that plays; softer hits are silent.")]
            [Range(0f, 1f)]
            public float minimumVolume = 0.05f;
        }

        /// <summary>
        /// The tires' skid loop.
        /// </summary>
        [Serializable]
        public class SkidSound
        {
            [Tooltip("The skid loop for surfaces without their own skid sound.")]
            public AudioClip audioClip;

            [Tooltip("Sets the volume of the loudest skid.")]
            [Range(0f, 1f)]
            public float maxVolume = 1f;
        }

        [Tooltip("The master group of the mixer for this vehicle's sounds. If empty, the code uses the audio mixer of RCCP_Settings.")]
        public AudioMixerGroup audioMixer;

        [Tooltip("The engine loop.")]
        public EngineSound engineSound = new EngineSound();

        [Tooltip("The gear change one-shots.")]
        public GearSound gearShiftingSound = new GearSound();

        [Tooltip("The crash one-shots.")]
        public CrashSound crashSound = new CrashSound();

        [Tooltip("The tires' skid loop.")]
        public SkidSound skidSound = new SkidSound();

        private AudioSource engineSource, skidSource;
        private int lastGear;
        private bool hasGear;

        /// <summary>
        /// The mixer group of the category under this vehicle's mixer.
        /// </summary>
        public AudioMixerGroup GroupFor(RCCP_AudioCategory category)
        {
            return GroupFor(audioMixer ? audioMixer : RCCP_Settings.Instance ? RCCP_Settings.Instance.audioMixer : null, category);
        }

        /// <summary>
        /// The child group named after the category under the mixer's master group; the master group itself when the
        /// mixer has no such group, and null without a mixer.
        /// </summary>
        public static AudioMixerGroup GroupFor(AudioMixerGroup mixer, RCCP_AudioCategory category)
        {
            if (!mixer || !mixer.audioMixer)
                return mixer;

            AudioMixerGroup[] groups = mixer.audioMixer.FindMatchingGroups(category.ToString());
            return groups.Length > 0 ? groups[0] : mixer;
        }

        public override void OnEnable()
        {
            base.OnEnable();
            RCCP_Events.OnRCCPCollision += OnCollision;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            RCCP_Events.OnRCCPCollision -= OnCollision;
        }

        private void Start()
        {
            engineSource = RCCP_AudioSource.NewAudioSource(GroupFor(RCCP_AudioCategory.Engine), gameObject, "Engine_Sound", 5f, 100f, 0f, engineSound.audioClip, true, false, false, 128);
            skidSource = RCCP_AudioSource.NewAudioSource(GroupFor(RCCP_AudioCategory.Tires), gameObject, "Skid Sound", 2f, 50f, 0f, skidSound.audioClip, true, false, false, 128);
        }

        private void Update()
        {
            UpdateEngine();
            UpdateGear();
            UpdateSkid();
        }

        // The loop plays while the engine runs, pitched by the engine speed between idle and maximum.
        private void UpdateEngine()
        {
            RCCP_Engine engine = CarController ? CarController.Engine : null;
            if (!engine || !engineSource)
                return;

            if (!engine.engineRunning)
            {
                if (engineSource.isPlaying)
                    engineSource.Stop();
                return;
            }

            float rpm01 = Mathf.InverseLerp(engine.minEngineRPM, engine.maxEngineRPM, engine.engineRPM);
            engineSource.pitch = Mathf.Lerp(engineSound.minPitch, engineSound.maxPitch, rpm01);
            engineSource.volume = Mathf.Lerp(engineSound.minVolume, engineSound.maxVolume, CarController.throttleInput_V);
            if (engineSound.audioClip && !engineSource.isPlaying)
                engineSource.Play();
        }

        // A one-shot on every change of gear, reverse included.
        private void UpdateGear()
        {
            RCCP_Gearbox gearbox = CarController ? CarController.Gearbox : null;
            if (!gearbox)
                return;

            int gear = gearbox.IsInReverseGear ? -1 : gearbox.currentGear;
            if (hasGear && gear != lastGear && gearShiftingSound.audioClips.Length > 0)
            {
                AudioClip clip = gearShiftingSound.audioClips[UnityEngine.Random.Range(0, gearShiftingSound.audioClips.Length)];
                RCCP_AudioSource.NewAudioSource(GroupFor(RCCP_AudioCategory.Other), gameObject, "Gear Shifting Sound", 1f, 10f, gearShiftingSound.volume, clip, false, true, true, 128);
            }

            lastGear = gear;
            hasGear = true;
        }

        // The loop follows the wheel that skids most, with its surface's sound and volume.
        private void UpdateSkid()
        {
            RCCP_CarController car = CarController;
            RCCP_GroundMaterials ground = RCCP_GroundMaterials.Instance;
            if (!car || !skidSource)
                return;

            RCCP_WheelCollider skidding = null;
            foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
            {
                if (wheel.groundIndex >= 0 && wheel.skidAmount > 0f && (!skidding || wheel.skidAmount > skidding.skidAmount))
                    skidding = wheel;
            }

            if (!skidding || !ground)
            {
                skidSource.volume = 0f;
                if (skidSource.isPlaying)
                    skidSource.Stop();
                return;
            }

            RCCP_GroundMaterials.GroundMaterialFrictions surface = ground.frictions[skidding.groundIndex];
            AudioClip clip = surface.groundSound ? surface.groundSound : skidSound.audioClip;
            if (skidSource.clip != clip)
                skidSource.clip = clip;

            skidSource.volume = Mathf.Clamp01(skidding.skidAmount) * surface.volume * skidSound.maxVolume;
            if (clip && !skidSource.isPlaying)
                skidSource.Play();
        }

        private void OnCollision(RCCP_CarController car, Collision collision)
        {
            if (car == CarController)
                PlayCrash(collision.impulse.magnitude, collision.contactCount > 0 ? collision.GetContact(0).point : transform.position);
        }

        /// <summary>
        /// Plays a crash one-shot for a hit of the impulse (N s) at the point, as loud as the hit is hard; a replay
        /// plays its recorded hits through it.
        /// </summary>
        internal void PlayCrash(float impulse, Vector3 point)
        {
            if (!CarController || !CarController.Rigid || CarController.Rigid.mass <= 0f || crashSound.audioClips.Length == 0)
                return;

            float volume = Mathf.Clamp01(impulse / CarController.Rigid.mass / crashSound.fullVolumeDeltaV);
            if (volume < crashSound.minimumVolume)
                return;

            AudioClip clip = crashSound.audioClips[UnityEngine.Random.Range(0, crashSound.audioClips.Length)];
            AudioSource source = RCCP_AudioSource.NewAudioSource(GroupFor(RCCP_AudioCategory.Impacts), gameObject, "Crash Sound", 5f, 100f, volume, clip, false, true, true, 128);
            source.transform.position = point;
        }
    }
}
