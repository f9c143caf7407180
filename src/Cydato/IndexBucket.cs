using UnityEngine;

namespace Cydato
{
	/// <summary>
	/// Keeps a sorted list of item indices grouped into buckets, which are adjusted as you change the bucket of items.
	/// </summary>
	public class IndexBucket
	{
		/// <summary>
		/// bucketRanges[bucket, 0] is the first index in the indices list for a bucket, 
		/// bucketRanges[bucket, 1] is the last index in the indices list for a bucket.
		/// </summary>
		public short[,] bucketRanges;

		/// <summary>
		/// bucketPos[index, 0] is the bucket number that a given index in in, 
		/// bucketPos[index, 1] is the position in the index array that the given index is in.
		/// </summary>
		public short[,] bucketPos;
		
		/// <summary>
		/// The indices, sorted in order of bucket number
		/// </summary>
		public short[] indices;

		public int NumBuckets;


		/// <summary>
		/// All items start in bucket 0, at the position equal to their own index. Every other
		/// bucket starts empty, with first set to itemCount and last one below it. For itemCount 5
		/// that gives first 5 and last 4.
		/// </summary>
		public IndexBucket(int numBuckets, short itemCount)
		{
			NumBuckets = numBuckets;
			bucketRanges = new short[numBuckets, 2];

			var numItems = itemCount;

			for (var i = 0; i < numBuckets; i++)
			{
				bucketRanges[i, 0] = numItems;
				bucketRanges[i, 1] = (short)(numItems - 1);
			}

			bucketRanges[0, 0] = 0;
			bucketRanges[0, 1] = (short)(numItems - 1);

			bucketPos = new short[numItems, 2];
			indices = new short[numItems];
			for (short i = 0; i < numItems; i++)
			{
				bucketPos[i, 0] = 0;
				bucketPos[i, 1] = i;
				indices[i] = i;
			}
		}

		/// <summary>
		/// Moves an item into a different bucket
		/// </summary>
		/// <param name='itemIndex'>
		/// The index of the item to be moved
		/// </param>
		/// <param name='newBucket'>
		/// The target bucket
		/// </param>
		public void ChangeBucket(short itemIndex, short newBucket)
		{
			var curBucket = bucketPos[itemIndex, 0];
			if (curBucket == newBucket) return;
			var curPos = bucketPos[itemIndex, 1];

			// The item moves one bucket at a time. It swaps with the first entry of its current
			// bucket, and that slot then becomes the last slot of the bucket below. The cost grows
			// with the bucket distance, not with the item count.
			if (newBucket < curBucket)
			{
				var bucket = curBucket - 1;
				while (bucket >= newBucket)
				{
					var firstIndexInBucketPos = bucketRanges[curBucket, 0];
					var item = indices[firstIndexInBucketPos];
					indices[curPos] = item;
					bucketPos[item, 1] = curPos;
					indices[firstIndexInBucketPos] = itemIndex;
					curPos = firstIndexInBucketPos;

					bucketRanges[curBucket, 0]++;
					bucketRanges[bucket, 1]++;

					bucket--;
					curBucket--;
				}
				bucketPos[itemIndex, 0] = newBucket;
				bucketPos[itemIndex, 1] = curPos;
			}
			else
			{
				// This mirrors the downward case. The item swaps with the last entry of its
				// current bucket, and that slot then becomes the first slot of the next bucket.
				var bucket = curBucket + 1;
				while (bucket <= newBucket)
				{
					var lastIndexInBucketPos = bucketRanges[curBucket, 1];
					var item = indices[lastIndexInBucketPos];
					indices[curPos] = item;
					bucketPos[item, 1] = curPos;
					indices[lastIndexInBucketPos] = itemIndex;
					curPos = lastIndexInBucketPos;

					bucketRanges[curBucket, 1]--;
					bucketRanges[bucket, 0]--;

					bucket++;
					curBucket++;
				}
				bucketPos[itemIndex, 0] = newBucket;
				bucketPos[itemIndex, 1] = curPos;
			}
		}

		/// <summary>
		/// Returns the number of items that are currently in a specified bucket.
		/// </summary>
		public int NumItemsInBucket(int bucket)
		{
			var n = bucketRanges[bucket, 1] - bucketRanges[bucket, 0] + 1;
			// An empty bucket keeps last one below first, which gives zero here.
			return (n < 0) ? 0 : n;
		}
		
		/// <summary>
		/// Returns the index of the first item in a given bucket, or zero if the bucket is empty
		/// If it returns zero it doesn't always mean the bucket is empty, it could be one of the items,
		/// you should use NumItemsInBucket to ensure that you don't access an item that isn't really in the bucket.
		/// </summary>
		public short GetFirstItemInBucket(int bucket)
		{
			return indices[bucketRanges[bucket, 0]];
		}
	}	
}
