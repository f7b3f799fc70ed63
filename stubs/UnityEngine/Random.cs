// Stand-in for the Unity engine: Random, seeded at Engine.Reset so runs repeat.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_rng = new System.Random(0);

        public static void InitState(int seed)
        {
            s_rng = new System.Random(seed);
        }

        /// <summary>0..1 inclusive of both ends.</summary>
        public static float value
        {
            get { return (float)(s_rng.Next(0, 16777217) / 16777216.0); }
        }

        /// <summary>min..max, both inclusive.</summary>
        public static float Range(float min, float max)
        {
            return min + (max - min) * value;
        }

        /// <summary>min inclusive, max exclusive (min when they are equal).</summary>
        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            return s_rng.Next(min, max);
        }
    }
}
