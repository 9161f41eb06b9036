// Stand-in for the engine's API: Gradient, GradientColorKey, GradientAlphaKey and GradientMode; colour and alpha keys over time 0..1.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        /// <summary>A copy of the colour keys, ordered by time.</summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                m_ColorKeys = (GradientColorKey[])(value ?? Array.Empty<GradientColorKey>()).Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        /// <summary>A copy of the alpha keys, ordered by time.</summary>
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = (GradientAlphaKey[])(value ?? Array.Empty<GradientAlphaKey>()).Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>Colour at time (clamped to 0..1): keys blended linearly, or in Fixed mode the first key at or after time.</summary>
        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = Segment(time, m_ColorKeys.Length, k => m_ColorKeys[k].time, out float t);
                Color a = m_ColorKeys[Math.Max(0, i - 1)].color, b = m_ColorKeys[i].color;
                c = Color.LerpUnclamped(a, b, t);
            }
            float alpha = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = Segment(time, m_AlphaKeys.Length, k => m_AlphaKeys[k].time, out float t);
                alpha = Mathf.LerpUnclamped(m_AlphaKeys[Math.Max(0, i - 1)].alpha, m_AlphaKeys[i].alpha, t);
            }
            c.a = alpha;
            return c;
        }

        /// <summary>Index of the first key at or after time (the last key when none), and the blend from the key before it.</summary>
        int Segment(float time, int count, Func<int, float> keyTime, out float t)
        {
            int i = 0;
            while (i < count - 1 && keyTime(i) < time) i++;
            t = 1f;
            if (mode == GradientMode.Blend && i > 0)
            {
                float t0 = keyTime(i - 1), t1 = keyTime(i);
                t = t1 > t0 ? Mathf.Clamp01((time - t0) / (t1 - t0)) : 1f;
            }
            return i;
        }

        public bool Equals(Gradient other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (mode != other.mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++)
                if (!m_ColorKeys[i].color.Equals(other.m_ColorKeys[i].color) || m_ColorKeys[i].time != other.m_ColorKeys[i].time) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++)
                if (m_AlphaKeys[i].alpha != other.m_AlphaKeys[i].alpha || m_AlphaKeys[i].time != other.m_AlphaKeys[i].time) return false;
            return true;
        }
        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length ^ (m_AlphaKeys.Length << 4);
    }
}
