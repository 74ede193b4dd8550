// Stand-in for Unity's Gradient, GradientColorKey and GradientAlphaKey (not Unity): written from the program's callers.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            // The stub accepts any number of keys here and in the alpha setter, unlike Unity,
            // whose Gradient holds at most eight color keys and eight alpha keys.
            set
            {
                m_ColorKeys = (GradientColorKey[])value.Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = (GradientAlphaKey[])value.Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = Segment(Array.ConvertAll(m_ColorKeys, k => k.time), time, out float f);
                c = Color.Lerp(m_ColorKeys[i].color, m_ColorKeys[Math.Min(i + 1, m_ColorKeys.Length - 1)].color, f);
            }

            c.a = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = Segment(Array.ConvertAll(m_AlphaKeys, k => k.time), time, out float f);
                c.a = Mathf.Lerp(m_AlphaKeys[i].alpha, m_AlphaKeys[Math.Min(i + 1, m_AlphaKeys.Length - 1)].alpha, f);
            }

            return c;
        }

        static int Segment(float[] times, float t, out float fraction)
        {
            fraction = 0f;
            if (t <= times[0])
            {
                return 0;
            }

            for (int i = 1; i < times.Length; i++)
            {
                if (t <= times[i])
                {
                    fraction = Mathf.InverseLerp(times[i - 1], times[i], t);
                    return i - 1;
                }
            }

            return times.Length - 1;
        }
    }
}
