// Stand-in for the Unity engine's Time, Random and Debug: simulated time advanced by EngineLoop.Step,
// a seeded random generator whose state can be read and restored, and a console log.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State s_state = Seed(12345);

        public static State state { get => s_state; set => s_state = value; }

        public static void InitState(int seed) => s_state = Seed(seed);

        private static State Seed(int seed)
        {
            uint x = (uint)seed;
            uint Next() { x = x * 1812433253u + 1u; return x; }
            return new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() | 1u };
        }

        private static uint NextUInt()
        {
            // xorshift128
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        public static float value => (NextUInt() & 0xFFFFFF) / (float)0xFFFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
                return minInclusive;
            return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output behind a bracketed prefix in this stub, while Unity sends
        /// them to its own console and log file.
        /// </summary>
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity:Exception] " + exception);
    }
}
