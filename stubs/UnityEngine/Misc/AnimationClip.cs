// Stand-in for the engine's API: AnimationClip as a named length with no curves, so sampling it changes nothing.
namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }

        /// <summary>For the host: a placeholder clip of the given length.</summary>
        internal AnimationClip(string name, float length, bool looping = false)
        {
            this.name = name;
            this.length = length;
            isLooping = looping;
        }

        public float length { get; internal set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public bool isLooping { get; internal set; }
        public bool empty => true;

        /// <summary>No curves are stored, so the GameObject is left as it is.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }
}
