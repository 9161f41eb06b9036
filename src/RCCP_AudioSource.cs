using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Makes the audio sources of the vehicle sounds: each on its own child object, 3D, routed to a mixer group.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_AudioSource
    {
        /// <summary>
        /// A new audio source on a child object of the parent named name, heard from minDistance to maxDistance meters,
        /// at the volume, with the clip. It plays at once when playNow is set; with destroyAfterFinished its object goes
        /// away when the clip has played.
        /// </summary>
        public static AudioSource NewAudioSource(AudioMixerGroup group, GameObject parent, string name, float minDistance, float maxDistance, float volume, AudioClip clip, bool loop, bool playNow, bool destroyAfterFinished, int priority)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent.transform, false);

            AudioSource source = holder.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = group;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.volume = volume;
            source.clip = clip;
            source.loop = loop;
            source.priority = priority;
            source.playOnAwake = false;
            source.spatialBlend = 1f;

            // The clean-up finds the source on its Awake, so it comes after the source.
            if (destroyAfterFinished)
                holder.AddComponent<RCCP_AudioSourceAutoDestroy>();

            if (playNow)
                source.Play();

            return source;
        }
    }
}
