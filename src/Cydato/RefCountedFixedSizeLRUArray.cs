/*
 * Adds a per-slot use count to the LRU array, so slots still held are skipped when a slot is
 * handed out for reuse.
 */
namespace Cydato
{
    class RefCountedFixedSizeLRUArray<T> : FixedSizeLRUArray<T>
    {
        ushort[] refCounts;

        public RefCountedFixedSizeLRUArray(short numItems)
            : base(numItems)
        {
            this.refCounts = new ushort[numItems];
        }

        /// <summary>
        /// Scans from the oldest slot toward the newest for one with a count of 0. It calls this
        /// class's SetUsed, so the returned slot starts with a count of 1. If every slot is held,
        /// it returns the tail unchanged.
        /// </summary>
        public new short GetLeastRecentlyUsed()
        {
            lock (sync)
            {
                short index = tail;

                while (refCounts[index] != 0)
                {
                    index = linkList[index, 1];

                    if (index == -1)
                        return tail;
                }

                SetUsed(index);

                return index;
            }
        }

        public void Release(short index)
        { 
            lock (sync)
            {
                refCounts[index]--;
            }
        }

        public new void SetUsed(short index)
        { 
            lock (sync)
            {
                refCounts[index]++;
                base.SetUsed(index);
            }
        }

        /// <summary>
        /// Moves the slot to the head without changing its count. The inherited Set also moves a
        /// slot without counting.
        /// </summary>
        public void SetUsedRecently(short index)
        {
            lock (sync)
            {
                base.SetUsed(index);
            }
        }

        public void ResetRefCount(short index)
        {
            lock (sync)
            {
                refCounts[index] = 0;
            }
        }

        public ushort GetRefCount(short idx)
        {
            return refCounts[idx];
        }
    }
}
