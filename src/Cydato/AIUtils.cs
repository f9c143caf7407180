/*
 * Helpers that scan a sequence with a caller-supplied scoring delegate and return either the
 * best-scoring item or the extreme score itself. One more routine picks, from several parallel
 * lists of demand values, the column where one list leads the others by the widest margin. Each
 * method is a single pass with no shared state, and it calls the delegate once per element.
 */
using System;
using System.Collections.Generic;

namespace Cydato
{
    static class AIUtils
    {
        #region min/max finders
        public delegate float PriorityDelegate<T>(T item);
        public delegate int IntDelegate<T>(T item);
        #endregion

        #region Special Functions

        /// <summary>
        /// Returns the item with the largest score. Ties keep the earliest item because the
        /// comparison is strict. The running best starts at 0, so only scores above zero can win.
        /// An empty sequence, or one where every score is zero or negative, gives null.
        /// </summary>
        public static T FindBestMax<T>(this IEnumerable<T> data, AIUtils.PriorityDelegate<T> func)
            where T : class
        {
            T bestItem = null;
            float bestScore = 0;

            foreach (T item in data)
            {
                float itemPriority = func(item);

                if (itemPriority > bestScore)
                {
                    bestScore = itemPriority;
                    bestItem = item;
                }
            }

            return bestItem;
        }

        /// <summary>
        /// Mirror of FindBestMax. The running best starts at float.MaxValue, so any finite score
        /// wins, an empty sequence gives null, and ties keep the earliest item.
        /// </summary>
        public static T FindBestMin<T>(this IEnumerable<T> data, AIUtils.PriorityDelegate<T> func)
            where T : class
        {
            T bestItem = null;
            float bestScore = float.MaxValue;

            foreach (T item in data)
            {
                float itemPriority = func(item);

                if (itemPriority < bestScore)
                {
                    bestScore = itemPriority;
                    bestItem = item;
                }
            }

            return bestItem;
        }

        /// <summary>
        /// demandLists must not be empty, and every list needs at least as many entries as
        /// demandLists[0], which sets the column count. For each column it finds the list with the
        /// highest value and that value's gap to the runner-up, then keeps the column with the
        /// widest gap. Example: lists [5,1] and [3,4] give a gap of 2 in column 0 (list 0) and a
        /// gap of 3 in column 1 (list 1). It returns 1 and sets desiredItemIndex to 1.
        /// </summary>
        public static int GetMostObviousAllocation(List<float>[] demandLists, out int desiredItemIndex)
        {
            desiredItemIndex = -1;
            int numCat = demandLists[0].Count;

            if (numCat == 0)
            {
                return -1;
            }

            float bestAmountOver = float.MinValue;
            int bestIndex = -1;
            int bestCatIndex = -1;

            for (int ci = 0; ci < numCat; ci++)
            {
                // Both trackers start at 0. A column whose values are all zero or negative
                // therefore leaves highestIndex at -1 with a gap of 0. A value equal to the top
                // falls to the second branch, which also gives a gap of 0.
                float highest = 0.0f;
                float highest2 = 0.0f;
                int highestIndex = -1;

                for (int i = 0; i < demandLists.Length; i++)
                {
                    float val = demandLists[i][ci];

                    if (val > highest)
                    {
                        highest2 = highest;
                        highest = val;
                        highestIndex = i;
                    }
                    else if (val > highest2)
                    {
                        highest2 = val;
                    }
                }

                float amountOver = highest - highest2;
                if (amountOver > bestAmountOver)
                {
                    bestAmountOver = amountOver;
                    bestIndex = ci;
                    bestCatIndex = highestIndex;
                }
            }

            if (bestIndex == -1)
            {
                return -1;
            }
            else
            {
                desiredItemIndex = bestIndex;
            }

            return bestCatIndex;
        }

        #endregion

        #region Min Value/Index
        /// <summary>
        /// Returns the lowest score, not the item. An empty sequence returns the float.MaxValue
        /// start value, and the int overload below returns Int32.MaxValue.
        /// </summary>
        public static float FindMinimum<T>(IEnumerable<T> items, AIUtils.PriorityDelegate<T> func)
        {
            float lowestScore = float.MaxValue;

            foreach (T item in items)
            {
                float itemPriority = func(item);

                if (itemPriority < lowestScore)
                    lowestScore = itemPriority;
            }

            return lowestScore;
        }

        public static int FindMinimum<T>(IEnumerable<T> items, AIUtils.IntDelegate<T> func)
        {
            int lowestScore = Int32.MaxValue;

            foreach (T item in items)
            {
                int itemPriority = func(item);

                if (itemPriority < lowestScore)
                    lowestScore = itemPriority;
            }

            return lowestScore;
        }

        #endregion

        #region Max Values/Indices

        /// <summary>
        /// Returns the highest score. With no items, the float.MinValue or Int32.MinValue start
        /// value comes back.
        /// </summary>
        public static float FindMaximum<T>(IEnumerable<T> items, AIUtils.PriorityDelegate<T> func)
        {
            float biggestValue = float.MinValue;

            foreach (T item in items)
            {
                float itemPriority = func(item);

                if (itemPriority > biggestValue)
                    biggestValue = itemPriority;
            }

            return biggestValue;
        }

        public static int FindMaximum<T>(IEnumerable<T> items, AIUtils.IntDelegate<T> func)
        {
            int biggestValue = Int32.MinValue;

            foreach (T item in items)
            {
                int itemPriority = func(item);

                if (itemPriority > biggestValue)
                    biggestValue = itemPriority;
            }

            return biggestValue;
        }

        #endregion
    }

}
