/*
 * Static helpers for rounding division, clamping, parity and bit tests, ARGB color blending,
 * grouping and counting items by a match delegate, quadratic roots, small Roman numerals, list and
 * index conversion, bit array resizing, a stable insertion sort and readable spinner steps. Each
 * method stands alone and keeps no shared state. The only call between them is
 * SmallestPositiveQuadraticRoot using the double QuadraticRoot. Several methods change their
 * arguments in place, either through ref parameters or by mutating the list they are given.
 */
using System.Collections;
using System.Collections.Generic;
using System;

namespace Cydato
{
    public static class Utils
    {
        /// <summary>
        /// Ceiling division for a positive divisor, done by adding divisor-1 before the integer
        /// division truncates: 7 and 2 give 8/2 = 4, while 8 and 2 give 9/2 = 4.
        /// </summary>
        public static int DivideRoundingUp(int numerator, int divisor)
        {
            return (numerator + divisor - 1) / divisor;
        }

        /// <summary>
        /// Ceiling of a floating quotient: 7 / 2.5 = 2.8 truncates to 2, and the positive remainder
        /// 0.8 bumps it to 3. For -2.8, truncation gives -2 and the remainder -0.8 is not positive,
        /// so -2 is kept, which is still the ceiling.
        /// </summary>
        public static int DivideRoundingUp(int numerator, double divisor)
        {
			double d = numerator / divisor;
			int toReturn = (int) System.Math.Truncate(d);

			if (d - toReturn > 0.0)
				++toReturn;

			return toReturn;
        }

		/// <summary>
		/// Same truncate-then-bump ceiling as the overload above, for a double numerator.
		/// </summary>
		public static int DivideRoundingUp(double numerator, double divisor)
		{
			double d = numerator / divisor;
			int toReturn = (int) System.Math.Truncate(d);
			if (d - toReturn > 0.0)
				++toReturn;
			return toReturn;
		}

        /// <summary>
        /// Lazy filter: because of yield, nothing runs and choose is not called until the result is
        /// enumerated, and it runs again on each enumeration.
        /// </summary>
        public static IEnumerable<T> Filter<T>(IEnumerable<T> items, Predicate<T> choose)
        {
            foreach (T item in items)
            {
                if (choose(item))
                    yield return item;
            }
        }

        /// <summary>
        /// Eagerly walks the whole sequence once and calls match on every item.
        /// </summary>
        public static int Count<T>(IEnumerable<T> items, Predicate<T> match)
        {
            int count = 0;
            foreach (T item in items)
            {
                if (match(item))
                    ++count;
            }
            return count;
        }

        /// <summary>
        /// Assumes min &lt;= max; if not, the min test runs first, so Clamp(5, 10, 0) returns 10.
        /// The int and float overloads are extension methods; the rest are plain static calls.
        /// </summary>
        public static int Clamp(this int x, int min, int max)
        {
            if (x < min)
                return min;
            else if (x > max)
                return max;
            else
                return x;
        }

        public static uint Clamp(uint x, uint min, uint max)
        {
            if (x < min)
                return min;
            else if (x > max)
                return max;
            else
                return x;
        }

        public static float Clamp(this float x, float min, float max)
        {
            if (x < min)
                return min;
            else if (x > max)
                return max;
            else
                return x;
        }

        public static double Clamp(double x, double min, double max)
        {
            if (x < min)
                return min;
            else if (x > max)
                return max;
            else
                return x;
        }

        public static short Clamp(short x, short min, short max)
        {
            if (x < min)
                return min;
            else if (x > max)
                return max;
            else
                return x;
        }

        public static ushort Clamp(ushort x, ushort min, ushort max)
        {
            if (x < min)
                return min;
            else if (x > max)
                return max;
            else
                return x;
        }

        public static void Swap<T>(ref T first, ref T second)
        {
            T tmp = first;
            first = second;
            second = tmp;
        }

        /// <summary>
        /// Testing the low bit works for negative ints too under two's complement: -3 &amp; 1 is 1,
        /// so -3 is odd.
        /// </summary>
        public static bool IsOdd(int x) { return ((x & 1) > 0); }
        public static bool IsEven(int x) { return ((x & 1) == 0); }
        public static bool IsOdd(uint x) { return ((x & 1) != 0); }
        public static bool IsEven(uint x) { return ((x & 1) == 0); }

        /// <summary>
        /// True only when every bit of mask is set in val: val 0b1011 with mask 0b0011 is true, and
        /// with mask 0b0110 is false. A mask of 0 is always true.
        /// </summary>
        public static bool BitSet(int val, int mask)
        {
            return ((val & mask) == mask);
        }

        /// <summary>
        /// Treats colors as packed 0xAARRGGBB ints and linearly interpolates each channel; a param
        /// at or outside 0..1 returns one input unchanged. Example: red channels 255 and 0 at param
        /// 0.25 give (int)(255*0.75 + 0) = 191, since the cast truncates.
        /// </summary>
        public static int BlendColors(int c1, int c2, float param)
        {
			if (param <= 0) return c1;
			if (param >= 1) return c2;

            int r1 = (c1 & 0xFF0000) >> 16;
            int g1 = (c1 & 0x00FF00) >> 8;
            int b1 = (c1 & 0x0000FF);
			// Alpha is read with shift-then-mask so that the sign extension of a negative int
			// (alpha 128 and up) is stripped.
			int a1 = (c1 >> 24) & 0xFF;

            int r2 = (c2 & 0xFF0000) >> 16;
            int g2 = (c2 & 0x00FF00) >> 8;
            int b2 = (c2 & 0x0000FF);
			int a2 = (c2 >> 24) & 0xFF;

            int r3 = (int)(r1 * (1 - param) + r2 * param);
            int g3 = (int)(g1 * (1 - param) + g2 * param);
            int b3 = (int)(b1 * (1 - param) + b2 * param);
			int a3 = (int)(a1 * (1 - param) + a2 * param);

			// Shifting alpha into the top byte can set the sign bit, so a blend with alpha of 128
			// or more comes back as a negative int.
			int blend = b3 | (g3 << 8) | (r3 << 16) | (a3 << 24);
			return blend;
        }

        /// <summary>
        /// One-sided clamps that overwrite the caller's variable in place through ref.
        /// </summary>
        public static void ClampMin(ref int val, int min) { if (val < min) { val = min; } }
        public static void ClampMin(ref float val, float min) { if (val < min) { val = min; } }
        public static void ClampMin(ref double val, double min) { if (val < min) { val = min; } }
        public static void ClampMin(ref Int64 val, Int64 min) { if (val < min) { val = min; } }

        public static void ClampMax(ref int val, int max) { if (val > max) { val = max; } }
        public static void ClampMax(ref float val, float max) { if (val > max) { val = max; } }
        public static void ClampMax(ref double val, double max) { if (val > max) { val = max; } }
        public static void ClampMax(ref Int64 val, Int64 max) { if (val > max) { val = max; } }

        /// <summary>
        /// Counts items by equivalence class. Each item is compared as func(item, representative)
        /// against the representatives seen so far, and the first match's count rises; otherwise
        /// the item becomes a new representative with count 1. Result order follows first
        /// appearance, and the cost grows with items times distinct classes.
        /// </summary>
        public static List<Pair<T,Int32>> CountTypes<T>(IEnumerable<T> items, Matches<T> func)
        {
            List<Pair<T, int>> toReturn = new List<Pair<T, int>>();

            foreach (T curr in items)
            {
                bool matchFound = false;

                foreach(Pair<T,int> item in toReturn)
                {
                    if (func(curr, item.first))
                    {
                        ++item.second;
                        matchFound = true;
                        break;
                    }
                }

                if (!matchFound)
                    toReturn.Add(new Pair<T, int>(curr, 1));

            }
            return toReturn;
        }

        // Similar to CountTypes, but groups items into lists instead of just counting
        public static List<List<T>> Group<T>(IEnumerable<T> items, Matches<T> func)
        {
            List<List<T>> toReturn = new List<List<T>>();

            foreach (T curr in items)
            {
				T invar = curr;
				// The representative x[0] is passed first here, the reverse argument order of
				// CountTypes. Each list gets an item as soon as it is created, so x[0] always
				// exists.
				System.Predicate<List<T>> listPred = (x => (func.Invoke(x[0], invar)));

                // Find returns the first group whose representative matches, so an item that
                // matches several groups joins the earliest one.
                List<T> l = toReturn.Find(listPred);

                if (l == null)
                {
                    l = new List<T>();
                    toReturn.Add(l);
                }

                l.Add(curr);

            }

            return toReturn;
        }

        /// <summary>
        /// Uses List.Contains, so uniqueness follows the type's default equality and the cost is
        /// quadratic in the number of distinct items.
        /// </summary>
        public static int CountUnique<T>(IEnumerable<T> items)
        {
            List<T> l = new List<T>();
            foreach (T item in items)
            {
                if (!l.Contains(item))
                    l.Add(item);
            }
            return l.Count;
        }
        
        // Finds roots on the quadratic A*x^2+B*x+C
        public static void QuadraticRoot(double a, double b, double c, out double root1, out double root2)
        {
            // A negative discriminant makes Math.Sqrt return NaN, so both roots come back NaN; a =
            // 0 divides by zero and yields infinity or NaN.
            double discriminant = (b * b) - (4 * a * c);
            double t = System.Math.Sqrt(discriminant);

            double r = (2 * a);

            // For a > 0, root1 is the larger root: a=1, b=-3, c=2 gives discriminant 1 and t=1, so
            // root1 = 4/2 = 2 and root2 = 2/2 = 1.
            root1 = (-b + t) / r;

            root2 = (-b - t) / r;
        }

		public static void QuadraticRoot(float a, float b, float c, out float root1, out float root2)
		{
			float discriminant = (b * b) - (4 * a * c);
			// The square root is taken in double precision and narrowed back to float.
			float t = (float)System.Math.Sqrt((double)discriminant);

			float r = (2 * a);

			root1 = (-b + t) / r;

			root2 = (-b - t) / r;
		}

        // Finds the two roots of the quadratic, and returns the smallest non-negative one
		public static double SmallestPositiveQuadraticRoot(double a, double b, double c)
		{
			double smallestArg, otherRoot;
			// smallestArg receives root1, the plus-square-root root, which for a > 0 is the larger
			// one.
			QuadraticRoot(a, b, c, out smallestArg, out otherRoot);

			// Roots 3 and -1 return 3 here. Roots 2 and 1 fail both tests and fall through to
			// otherRoot, giving 1. When both roots are negative or NaN, the final branch returns
			// otherRoot as is, so the result may be negative or NaN.
			if ((smallestArg >= 0) && (otherRoot < 0))
				return smallestArg;
			else if ((smallestArg <= otherRoot) && (smallestArg >= 0))
				return smallestArg;
			else
				return otherRoot;
		}

        public static string IntToRoman(uint n)
        {
            string s = string.Empty;

            // Tens are written only as repeated X, so 14 becomes X then IV and 40 becomes XXXX; 0
            // returns an empty string.
            while (n >= 10)
            {
                s += "X";
                n -= 10;
            }

            switch (n)
            {
                case 0:
                    break;
                case 1:
                    s += "I";
                    break;
                case 2:
                    s += "II";
                    break;
                case 3:
                    s += "III";
                    break;
                case 4:
                    s += "IV";
                    break;
                case 5:
                    s += "V";
                    break;
                case 6:
                    s += "VI";
                    break;
                case 7:
                    s += "VII";
                    break;
                case 8:
                    s += "VIII";
                    break;
                case 9:
                    s += "IX";
                    break;
				// Unreachable, since the loop leaves n below 10.
				default: break;
            }

            return s;
        }

        /// <summary>
        /// Each item is checked against baseList after earlier additions, so duplicates inside
        /// addItems are added only once; Contains makes this quadratic.
        /// </summary>
        public static void AddNonExistingItems<T>(this List<T> baseList, IEnumerable<T> addItems)
        {
            foreach(T item in addItems)
            {
                if(!baseList.Contains(item))
                {
                    baseList.Add(item);
                }
            }
        }

        public static List<int> ListToIndices<T>(List<T> bigList, List<T> itemList)
        {
            List<int> toReturn = new List<int>(itemList.Count);
            foreach (T x in itemList)
            {
                // IndexOf gives the first position of an equal item, or -1 when the item is absent
                // from bigList.
                toReturn.Add(bigList.IndexOf(x));
            }
            return toReturn;
        }

        /// <summary>
        /// Inverse of ListToIndices. An index of -1 or past the end makes the list indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static List<T> IndicesToList<T>(List<T> bigList, List<int> indices)
        {
            List<T> toReturn = new List<T>(indices.Count);
            foreach (int i in indices)
            {
                toReturn.Add(bigList[i]);
            }
            return toReturn;
        }

        internal static System.Collections.BitArray ResizeBitArray(System.Collections.BitArray oldArray, int newSize)
        {
            System.Collections.BitArray newArray = new System.Collections.BitArray(newSize);
            // Copies the overlapping prefix: shrinking drops trailing bits, and growing leaves the
            // new bits false.
            int retainSize = newSize < oldArray.Length ? newSize : oldArray.Length;
            for (int i = 0; i < retainSize; ++i)
            {
                newArray[i] = oldArray[i];
            }
            return newArray;
        }

        /// <summary>
        /// Sorts in place. It shifts only while the comparison is strictly greater, which keeps
        /// equal elements in their original order, so the sort is stable.
        /// </summary>
        public static void InsertionSort<T>(IList<T> list, Comparison<T> comparison)
        {
            if (list == null)
                throw new ArgumentNullException("list");
            if (comparison == null)
                throw new ArgumentNullException("comparison");

            int count = list.Count;
            for (int j = 1; j < count; j++)
            {
                T key = list[j];

                int i = j - 1;
                // Example: for [3, 1, 2], at j = 1 it shifts 3 right and writes 1 at index 0. At j
                // = 2 it shifts 3 again and writes 2 at index 1, giving [1, 2, 3].
                for (; i >= 0 && comparison(list[i], key) > 0; i--)
                {
                    list[i + 1] = list[i];
                }
                list[i + 1] = key;
            }
        }

        /// <summary>
        /// Given a particular number, tries to guess a readable and good-looking number to increment it by. E.g. 97 -> 100, 100 -> 200 ...
        /// </summary>
        public static int SmartSpinnerIncrement(int current, int max, int smartDivisor)
        {
            // Zero steps to 1, or stays 0 when max is not positive.
            if (current == 0)
            {
                return max > 0 ? 1 : 0;
            }

            string s = current.ToString();

            char first = s[0];

            int length = s.Length;
            int smartMultiplier;

            // The leading digit picks the scale. A leading 1 gives 2 x 10^(digits-1), 2 to 4 gives
            // 5 x 10^(digits-1), and 5 to 9 gives 10^digits. With smartDivisor 1, 97 gives 100 and
            // 100 gives 200; with smartDivisor 10, 100 gets a step of 20.
            if (first == '1')
                smartMultiplier = (int)(2 * Math.Pow(10, (length - 1)));
            else if (first < '5')
                smartMultiplier = (int)(5 * Math.Pow(10, (length - 1)));
            else
                smartMultiplier = (int)(1 * Math.Pow(10, (length)));
            // smartDivisor must be non-zero for this integer division; a step that rounds to 0 is
            // raised to 1.
            int smartAmount = smartMultiplier / smartDivisor;

            if (smartAmount == 0)
                smartAmount = 1;

            int newVal;
            // A value already on the grid moves a full step; otherwise it snaps up to the next
            // multiple, so step 20 takes 130 to 140. The result is then held at max.
            if ((current % smartAmount) == 0)
                newVal = current + smartAmount;
            else
                newVal = (current / smartAmount) * smartAmount + smartAmount;

            if (newVal > max)
                newVal = max;

            return newVal;
        }

        public static int SmartSpinnerDecrement(int current, int min, int smartDivisor)
        {
            if (current <= min)
            {
                return min;
            }

            // The scale comes from current - 1, so a round value steps down at the finer scale
            // below it. With smartDivisor 10, 100 reads 99, gets step 10 and goes to 90, while 120
            // reads 119, gets step 20 and goes to 100.
            string s = (current - 1).ToString();

            char first = s[0];

            int length = s.Length;
            int smartMultiplier;

            if (first == '1')
                smartMultiplier = (int)(2 * Math.Pow(10, (length - 1)));
            else if (first < '5')
                smartMultiplier = (int)(5 * Math.Pow(10, (length - 1)));
            else
                smartMultiplier = (int)(1 * Math.Pow(10, (length)));
            int smartAmount = smartMultiplier / smartDivisor;

            if (smartAmount == 0)
                smartAmount = 1;

            int newVal;
            // Off-grid values snap down to the multiple below, so step 20 takes 130 to 120. The
            // result is then held at min.
            if ((current % smartAmount) == 0)
                newVal = current - smartAmount;
            else
                newVal = (current / smartAmount) * smartAmount;

            if (newVal < min)
                newVal = min;

            return newVal;
        }

    }
    
}
