// Stand-in for Unity's Gradient, GradientColorKey, GradientAlphaKey and GradientMode (not Unity): written from the program's callers.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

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

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            T[] copy = (T[])(keys ?? new T[0]).Clone();
            float[] times = Array.ConvertAll(copy, k => time(k));
            Array.Sort(times, copy);
            return copy;
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(m_ColorKeys, k => k.time, k => (Vector4)k.color, time);
            c.a = Sample(m_AlphaKeys, k => k.time, k => new Vector4(k.alpha, 0f, 0f, 0f), time).x;
            return c;
        }

        Vector4 Sample<T>(T[] keys, Func<T, float> time, Func<T, Vector4> value, float t)
        {
            if (keys.Length == 0)
            {
                return Vector4.one;
            }

            if (t <= time(keys[0]))
            {
                return value(keys[0]);
            }

            for (int i = 1; i < keys.Length; i++)
            {
                float t1 = time(keys[i]);
                if (t <= t1)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return value(keys[i]);
                    }

                    float t0 = time(keys[i - 1]);
                    float f = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
                    return Vector4.LerpUnclamped(value(keys[i - 1]), value(keys[i]), f);
                }
            }

            return value(keys[keys.Length - 1]);
        }
    }
}
