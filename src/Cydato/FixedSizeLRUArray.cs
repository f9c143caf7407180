/*
 * A fixed-capacity slot array that tracks recency with a doubly linked list stored in a short[n,2]
 * table. Marking a slot used or finding the oldest slot therefore takes constant time and
 * allocates nothing. Items and recency are independent: the indexer only reads and writes items,
 * while Set and SetUsed move a slot to the head.
 */
using System;

namespace Cydato
{
    class FixedSizeLRUArray<T>
    {
        public readonly short Length;

        protected T[] itemList;
        /// <summary>
        /// Column 0 links toward the tail (older slots) and column 1 toward the head (newer slots);
        /// -1 ends a chain.
        /// </summary>
        protected short[,] linkList; //tail, head
        protected short head;
        protected short tail;
        protected object sync = new object();

        /// <summary>
        /// numItems must be from 1 to Int16.MaxValue - 1, because zero fails on the -1 row index.
        /// Slots start ordered from 0 (tail, oldest) to n-1 (head, newest).
        /// </summary>
        public FixedSizeLRUArray(short numItems)
        {
            if (numItems >= Int16.MaxValue)
            { 
                throw new System.ArgumentException("Fixed size must be less than " + Int16.MaxValue);
            }

            this.Length = numItems;
            this.itemList = new T[numItems];
            this.linkList = new short[numItems, 2];

            for (int i = 0; i < numItems; i++)
            {
                linkList[i, 0] = (short)(i - 1);
                linkList[i, 1] = (short)(i + 1);
            }

            linkList[numItems - 1, 1] = -1; //make it a doubly linked list so we can update pointers quickly
            tail = 0;
            head = (short)(numItems - 1);
        }

        public void Set(T item, short index)
        {            
            itemList[index] = item;

            SetUsed(index);
        }

        /// <summary>
        /// Unlinks the slot and relinks it after the current head. before is the newer neighbour
        /// and cannot be -1, since the head case has already returned. If after is -1, the slot was
        /// the tail, so the tail moves to before.
        /// </summary>
        public void SetUsed(short index)
        {
            lock (sync)
            {
                if (head == index)
                    return; // we're done 

                short before = linkList[index, 1];
                short after = linkList[index, 0];

                if (after != -1)
                {
                    linkList[after, 1] = before;
                }
                else
                {
                    tail = before;
                }

                linkList[before, 0] = after;

                linkList[index, 0] = head; //we were one after the head
                linkList[index, 1] = -1;

                linkList[head, 1] = index; //we are now after the head

                head = index;
            }
        }

        /// <summary>
        /// Hands out the oldest slot and marks it newest inside one lock, so back-to-back callers
        /// get different slots. The lock is reentrant, so the nested lock in SetUsed does not
        /// block.
        /// </summary>
        public short GetLeastRecentlyUsed()
        {
            lock (sync)
            {
                short index = tail;

                SetUsed(index);

                return index;
            }
        }

        public T this[short n]
        { 
            get { return itemList[n]; } 
            set { itemList[n] = value; }
        }

        /// <summary>
        /// Walks forward from the tail through column 1 and backward from the head through column
        /// 0. Every slot must be reached by both walks; otherwise it throws, naming the first
        /// missing index.
        /// </summary>
        protected void CheckIntegrity()
        {
            bool[] foundTail = new bool[itemList.Length];
            bool[] foundHead = new bool[itemList.Length];

            lock (sync)
            {
                short check = tail;
                while (check != -1)
                {
                    foundTail[check] = true;
                    check = linkList[check, 1];
                }

                check = head;
                while (check != -1)
                {
                    foundHead[check] = true;
                    check = linkList[check, 0];
                }
            }

            for (int i = 0; i < itemList.Length; i++)
            { 
                if (foundTail[i] == false)
                { 
                    throw new System.Exception("Fixed Size Array Corrupted Forward Chain at index " + i);
                }
                if (foundHead[i] == false)
                { 
                    throw new System.Exception("Fixed Size Array Corrupted Backward Chain at index " + i);
                }
            }
        }
    }
}
