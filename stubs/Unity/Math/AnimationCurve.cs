// Stand-in for Unity's AnimationCurve, Keyframe, WrapMode and WeightedMode (not Unity): Hermite/weighted-Bezier evaluation, written from the program's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    [Serializable]
    public struct Keyframe
    {
        float m_Time;
        float m_Value;
        float m_InTangent;
        float m_OutTangent;
        int m_WeightedMode;
        float m_InWeight;
        float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
            m_WeightedMode = 0;
            m_InWeight = 0f;
            m_OutWeight = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
            : this(time, value, inTangent, outTangent)
        {
            m_WeightedMode = (int)WeightedMode.Both;
            m_InWeight = inWeight;
            m_OutWeight = outWeight;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        const float DefaultWeight = 1f / 3f;

        readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value != null)
                {
                    m_Keys.AddRange(value);
                }

                Sort();
            }
        }

        public int length => m_Keys.Count;

        void Sort()
        {
            Keyframe[] sorted = m_Keys.ToArray();
            int[] order = new int[sorted.Length];
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = i;
            }

            Array.Sort(order, (a, b) => sorted[a].time != sorted[b].time ? sorted[a].time.CompareTo(sorted[b].time) : a.CompareTo(b));
            for (int i = 0; i < order.Length; i++)
            {
                m_Keys[i] = sorted[order[i]];
            }
        }

        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time)
            {
                index++;
            }

            if (index < m_Keys.Count && m_Keys[index].time == key.time)
            {
                return -1;
            }

            m_Keys.Insert(index, key);
            return index;
        }

        public int MoveKey(int index, Keyframe key)
        {
            float oldTime = m_Keys[index].time;
            m_Keys.RemoveAt(index);
            int at = AddKey(key);
            if (at >= 0)
            {
                return at;
            }

            key.time = oldTime;
            return AddKey(key);
        }

        public void SmoothTangents(int index, float weight)
        {
            int count = m_Keys.Count;
            if (count < 2 || index < 0 || index >= count)
            {
                return;
            }

            Keyframe key = m_Keys[index];
            float m;
            if (index == 0)
            {
                m = Slope(m_Keys[0], m_Keys[1]);
            }
            else if (index == count - 1)
            {
                m = Slope(m_Keys[count - 2], m_Keys[count - 1]);
            }
            else
            {
                float m1 = Slope(m_Keys[index - 1], key);
                float m2 = Slope(key, m_Keys[index + 1]);
                m = (1f + weight) * 0.5f * m1 + (1f - weight) * 0.5f * m2;
            }

            key.inTangent = m;
            key.outTangent = m;
            key.inWeight = DefaultWeight;
            key.outWeight = DefaultWeight;
            m_Keys[index] = key;
        }

        static float Slope(Keyframe a, Keyframe b)
        {
            float dx = b.time - a.time;
            return Math.Abs(dx) > 1e-12f ? (b.value - a.value) / dx : 0f;
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }

            if (count == 1)
            {
                return m_Keys[0].value;
            }

            float start = m_Keys[0].time;
            float end = m_Keys[count - 1].time;
            float span = end - start;
            if (time < start)
            {
                time = Wrap(preWrapMode, time, start, span);
            }
            else if (time > end)
            {
                time = Wrap(postWrapMode, time, start, span);
            }

            if (time <= start)
            {
                return m_Keys[0].value;
            }

            if (time >= end)
            {
                return m_Keys[count - 1].value;
            }

            int i = 1;
            while (m_Keys[i].time < time)
            {
                i++;
            }

            return EvaluateSegment(m_Keys[i - 1], m_Keys[i], time);
        }

        static float Wrap(WrapMode mode, float time, float start, float span)
        {
            if (span <= 0f)
            {
                return start;
            }

            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, span);
                default:
                    return time;
            }
        }

        static float EvaluateSegment(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }

            bool outWeighted = (k0.weightedMode & WeightedMode.Out) != 0;
            bool inWeighted = (k1.weightedMode & WeightedMode.In) != 0;
            float t = (time - k0.time) / dt;
            if (!outWeighted && !inWeighted)
            {
                float m0 = k0.outTangent * dt;
                float m1 = k1.inTangent * dt;
                float t2 = t * t;
                float t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * m1;
            }

            float w0 = outWeighted ? k0.outWeight : DefaultWeight;
            float w1 = inWeighted ? k1.inWeight : DefaultWeight;
            float x1 = w0;
            float x2 = 1f - w1;
            float y1 = k0.value + w0 * dt * k0.outTangent;
            float y2 = k1.value - w1 * dt * k1.inTangent;

            float lo = 0f, hi = 1f, u = t;
            for (int iter = 0; iter < 40; iter++)
            {
                float x = Bezier(0f, x1, x2, 1f, u);
                if (Math.Abs(x - t) < 1e-7f)
                {
                    break;
                }

                if (x < t)
                {
                    lo = u;
                }
                else
                {
                    hi = u;
                }

                u = (lo + hi) * 0.5f;
            }

            return Bezier(k0.value, y1, y2, k1.value, u);
        }

        static float Bezier(float p0, float p1, float p2, float p3, float u)
        {
            float v = 1f - u;
            return v * v * v * p0 + 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u * p3;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }

            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }

            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }
}
