/*
 * Picks items at random in proportion to integer weights, walking the weights until the caller's
 * random number falls inside an item's range. Items are appended with AddItem or placed at fixed
 * slots with AddItemAt; weights can later be set, scaled or increased by item or slot.
 */
using System;
using System.Collections.Generic;


namespace Cydato
{
	class RandomList<T> where T : class
	{
		private List<int> weights;
		private List<T> items;
		private bool canAddItem = true;

		public RandomList(int s)
		{
			weights = new List<int>(s);
			items = new List<T>(s);
		}

		public RandomList()
		{
			weights = new List<int>();
			items = new List<T>();
		}

		public int AddItem(T i, int p)
		{
			// After any AddItemAt this always throws, so Merge into such a list fails too.
			if (!canAddItem) throw new ApplicationException("Can't use AddItem after using AddItemAt");

			items.Add(i);
			weights.Add(p);
			return items.Count - 1;
		}

		public void AddItemAt(T i, int p, int index)
		{
			// Gaps are padded with null items of weight 0, which the weighted walk in Pick skips.
			while(index >= items.Count)
			{
				items.Add(null);
				weights.Add(0);
			}

			items[index] = i;
			weights[index] = p;

			canAddItem = false;
		}

		public T Pick(uint randomNumber)
		{
			var sum = 0;
			foreach (int w in weights)
			{
				if (w > 0) sum += w;
			}
			if (sum > 0)
			{
				for (var i = 0; i < items.Count; i++)
				{
					// With weights 3, 0, 5, numbers 0 to 2 pick the first item and 3 to 7 the
					// third; a zero or negative weight is never chosen here.
					if (randomNumber < weights[i]) return items[i];
					if (weights[i] > 0) randomNumber -= (uint)weights[i];
				}
			}
			// Reached when no weight is positive or the number is at least the weight sum; the
			// item is then chosen by the number modulo the item count.
			return items[(int)(randomNumber % items.Count)];
		}

		/// <summary>
		/// Returns one more than the highest number we can return from Pick, used for allocating parameter boxes in editors, etc
		/// </summary>
		public int PickMax
		{
			get
			{
				var res = 0;
				for (var i = 0; i < items.Count; i++)
				{
					if (weights[i] > 0) res += weights[i];
				}
				if (res == 0) res = (items.Count - 1);
				return res;
			}
		}

		public void SetProbability(T item, int newProb)
		{
			var i = items.IndexOf(item);
			weights[i] = newProb;
		}

		public void SetProbabilityAt(int index, int newProb)
		{
			weights[index] = newProb;
		}

		public void MultiplyProbability(T item, double amount)
		{
			var i = items.IndexOf(item);
			weights[i] = (int)(weights[i] * amount);
		}

		public void MultiplyProbabilityAt(int index, double amount)
		{
			weights[index] = (int)(weights[index] * amount);
		}

		public void AddProbability(T item, int amount)
		{
			var i = items.IndexOf(item);
			weights[i] += amount;
		}

		public void AddProbabilityAt(int index, int amount)
		{
			weights[index] += amount;
		}


		public int Length { get { return items.Count; } }

		public int NumSelectable
		{ 
			get
			{
				var res = 0;
				for (var i = 0; i < items.Count; i++)
				{
					if (weights[i] > 0) res++;
				}
				return res;
			}
		}

		public T GetItem(int n)
		{
			return items[n];
		}

		public int GetProbability(int n)
		{
			return weights[n];
		}

		public void Merge(RandomList<T> other)
		{
			for (var i = 0; i < other.Length; i++)
			{
				AddItem(other.items[i], other.weights[i]);
			}
		}
	}	
}
