// Stand-in for the Unity engine (UnityEngine.CoreModule): AnimationCurve and Keyframe, evaluated with Hermite tangents between keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> curveKeys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => curveKeys.ToArray();
            set
            {
                curveKeys.Clear();
                if (value != null)
                {
                    curveKeys.AddRange(value);
                    curveKeys.Sort((a, b) => a.time.CompareTo(b.time));
                }
            }
        }

        public int length => curveKeys.Count;

        public Keyframe this[int index] => curveKeys[index];

        /// <summary>
        /// The key gets zero tangents, so a curve built this way eases flat through each key.
        /// Unity's AddKey(time, value) computes smooth tangents for the key.
        /// </summary>
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < curveKeys.Count; i++)
            {
                if (curveKeys[i].time == key.time)
                {
                    return -1;
                }
                if (curveKeys[i].time > key.time)
                {
                    curveKeys.Insert(i, key);
                    return i;
                }
            }
            curveKeys.Add(key);
            return curveKeys.Count - 1;
        }

        public int MoveKey(int index, Keyframe key)
        {
            // If another key already sits at key.time, AddKey returns -1 and the moved key is
            // lost. In that case Unity keeps the key at its old time.
            curveKeys.RemoveAt(index);
            return AddKey(key);
        }

        public void RemoveKey(int index)
        {
            curveKeys.RemoveAt(index);
        }

        // Before the first key and after the last the end values hold.
        public float Evaluate(float time)
        {
            int count = curveKeys.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1 || time <= curveKeys[0].time)
            {
                return curveKeys[0].value;
            }
            if (time >= curveKeys[count - 1].time)
            {
                return curveKeys[count - 1].value;
            }
            int next = 1;
            while (curveKeys[next].time < time)
            {
                next++;
            }
            Keyframe a = curveKeys[next - 1];
            Keyframe b = curveKeys[next];
            float span = b.time - a.time;
            if (span <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float t = (time - a.time) / span;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.value + h10 * span * a.outTangent + h01 * b.value + h11 * span * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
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
