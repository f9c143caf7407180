/*
 * A deterministic pseudo-random generator. Each call passes the previous output through a fixed
 * 32-bit mixing function and stores the result as the new state, so equal seeds always give equal
 * sequences. Instance methods keep the state in last. The static overloads take the state by ref,
 * so the caller can hold it elsewhere.
 */
using System;

namespace Cydato
{
    public class FastRandom
    {
        uint last;

        public FastRandom(uint seed)
        {
            last = seed;
        }

        public FastRandom(int seed)
        {
            last = (uint)seed;
        }

        FastRandom()
        {

        }

        public void SetSeed(int seed)
        {
            last = (uint)seed;
        }

        public uint Next()
        {
            uint ret = Hash(last);
            last = ret;
            return ret;
        }

        public int Range(int x)
        {
            uint y = Next();

            return (int)(y % x);
        }

        /// <summary>
        /// Inclusive on both ends: min 2 and max 5 give a range of 4 and results from 2 to 5. The
        /// modulo is done in long arithmetic, so a range of 0 throws DivideByZeroException.
        /// </summary>
        public int Range(int min, int max)
        {
            int range = (max + 1) - min;
            uint Rand = Next();

            long result = (Rand % range) + min;

            return (int)result;
        }

        /// <summary>
        /// Excludes max: min 2 and max 5 give results from 2 to 4.
        /// </summary>
        public int RangeEx(int min, int max)
        {
            int range = max - min;
            uint Rand = Next();

            long result = (Rand % range) + min;

            return (int)result;
        }

        public float NextFloat()
        {
            uint x = Next();
            // Returns multiples of 0.0002 from 0 up to 0.9998; it never returns 1.0.
            return (float)(x % 5000) / 5000.0f;
        }

        /// <summary>
        /// Works in hundredths. For example, min 1.5 and max 2.0 give r = 50 and results from 1.50
        /// to 1.99, so max is excluded. The state advances even when r is 0 and min is returned.
        /// </summary>
        public float Range(float min, float max)
        {
            int r = (int)((max - min) * 100);
            uint randUInt = Next();

            if (r == 0)
                return min;

            float result = ((randUInt % r) / 100.0f) + min;

            return result;
        }



        static uint Hash(uint a)
        {
            a = (a + 0x7ED55D16) + (a << 12);
            a = (a ^ 0xc761c23c) ^ (a >> 19);
            a = (a + 0x165667b1) + (a << 5);
            a = (a + 0xd3a2646c) ^ (a << 9);
            a = (a + 0xfd7046c5) + (a << 3);
            a = (a ^ 0xb55a4f09) ^ (a >> 16);

            return a;
        }
        
        public static uint Next(ref uint seed)
        {
            uint ret = Hash(seed);
            seed = ret;
            return ret;
        }

        public static int Range(int x, ref uint seed)
        {
            uint next = Hash(seed);
            seed = next;

            return (int)(next % x);
        }

        public static int Range(int min, int max, ref uint seed)
        {
            int range = (max + 1) - min;
            uint Rand = Hash(seed);
            seed = Rand;

            long result = (Rand % range) + min;

            return (int)result;
        }

        //For when you want an exclusive max
        public static int RangeEx(int min, int max, ref uint seed)
        {
            int range = max - min;

            seed = Hash(seed);

            long result = (seed % range) + min;

            return (int)result;
        }

        public static float NextFloat(ref uint seed)
        {
            seed = Hash(seed);
            return (float)(seed % 5000) / 5000.0f;
        }

        /// <summary>
        /// Uses and advances only the passed seed; this instance's state is left as it is.
        /// </summary>
        public float Range(float min, float max, ref uint seed)
        {
            int r = (int)((max - min) * 100);

            seed = Hash(seed);

            if (r == 0)
                return min;

            float result = ((seed % r) / 100.0f) + min;

            return result;
        }
    }
}
