// Stand-in for the engine's API: AudioSource, AudioClip, AudioListener and AudioSettings, storing their values
// and advancing play time (unscaled frame time × pitch, held while the listener is paused) at the end of each frame.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    /// <summary>
    /// In Unity, dspTime is the audio system's own clock, driven by the samples it processes. This
    /// stub reads the frame loop's unscaled time instead.
    /// </summary>
    public static class AudioSettings
    {
        /// <summary>The audio clock: the unscaled time of the frame loop.</summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] data;

        public int samples { get; internal set; }
        public int channels { get; internal set; } = 1;
        public int frequency { get; internal set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioClipLoadType loadType { get; internal set; }
        /// <summary>Loaded for made clips; the host may set Unloaded to stand for an asset not yet loaded.</summary>
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
            clip.loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
            // Unity also calls the reader on streamed clips while they play. Here a streamed clip
            // calls neither callback, and a non-streamed one calls each once with the whole
            // buffer.
            if (!stream && pcmreadercallback != null)
            {
                pcmsetpositioncallback?.Invoke(0);
                var buffer = new float[lengthSamples * channels];
                pcmreadercallback(buffer);
                clip.data = buffer;
            }
            return clip;
        }

        /// <summary>
        /// Marks the clip Loaded at once. In Unity, a clip loading in the background passes through
        /// Loading first.
        /// </summary>
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static float volumeValue = 1f;

        /// <summary>Pauses every source's progress except those with ignoreListenerPause.</summary>
        public static bool pause { get; set; }
        public static float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }

        internal static void ResetStatics()
        {
            pause = false;
            volumeValue = 1f;
        }
    }

    /// <summary>
    /// Unlike Unity's AudioSource, this stub makes no sound: only play state and position change,
    /// and the volume, spatial, priority and mixer settings are stored without effect.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> active = new List<AudioSource>();

        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f;
        [NonSerialized] bool playing, paused, listed;
        [NonSerialized] double position;
        [NonSerialized] double scheduledStart = double.NegativeInfinity;

        public bool loop, playOnAwake = true;
        public bool ignoreListenerPause;
        public float spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public int priority = 128;
        public AudioMixerGroup outputAudioMixerGroup;

        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (ReferenceEquals(clipValue, value)) return;
                if (playing) StopMain();
                clipValue = value;
                position = 0;
            }
        }

        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }

        /// <summary>True while the clip plays or waits for its scheduled start.</summary>
        public bool isPlaying => playing;

        public int timeSamples
        {
            get => clipValue ? (int)(position * clipValue.frequency) : 0;
            set => position = clipValue ? Mathf.Clamp(value, 0, clipValue.samples) / (double)clipValue.frequency : 0;
        }

        public void Play() => PlayAt(double.NegativeInfinity);
        public void Play(ulong delay) => PlayAt(AudioSettings.dspTime + delay / 44100.0);

        public void Stop() => StopMain();

        /// <summary>
        /// The argument is ignored. In Unity, true also stops sounds from PlayOneShot, which this
        /// stub does not define.
        /// </summary>
        public void Stop(bool stopOneShots) => StopMain();

        void PlayAt(double start)
        {
            if (!Playable()) return;
            if (playing && !paused) position = 0;
            paused = false;
            playing = clipValue;
            scheduledStart = start;
            if (playing) List();
        }

        bool Playable()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        void StopMain()
        {
            playing = paused = false;
            position = 0;
            scheduledStart = double.NegativeInfinity;
        }

        void List()
        {
            if (listed) return;
            listed = true;
            active.Add(this);
        }

        void OnEnable()
        {
            if (playOnAwake && clipValue) Play();
        }

        void OnDisable() => Stop();

        /// <summary>Advances every playing source by the frame's unscaled time × pitch; run at the end of each frame.</summary>
        internal static void Advance()
        {
            double now = AudioSettings.dspTime;
            float dt = Time.unscaledDeltaTime;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                AudioSource s = active[i];
                if (s.destroyed || !s.isPlaying)
                {
                    s.listed = false;
                    active.RemoveAt(i);
                    continue;
                }
                if (AudioListener.pause && !s.ignoreListenerPause) continue;
                s.Step(dt, now);
            }
        }

        void Step(float dt, double now)
        {
            float rate = dt * pitchValue;
            if (!playing) return;
            if (!clipValue) { StopMain(); return; }
            if (now < scheduledStart) return;
            double length = clipValue.length;
            position += rate;
            if (position >= 0 && position < length) return;
            if (loop && length > 0) position = ((position % length) + length) % length;
            else StopMain();
        }

        internal static void ResetStatics() => active.Clear();
    }
}
