/*
 * Hands out values lowest priority first, in the dictionary's sorted key order, and first-in
 * first-out among equal priorities; each priority keeps its own queue, dropped once emptied so
 * IsEmpty stays accurate.
 */
using System.Collections.Generic;

namespace Cydato
{
	class PriorityQueue<P, V>
	{
		private SortedDictionary<P, Queue<V>> list = new SortedDictionary<P, Queue<V>>();

		public void Enqueue(P priority, V value)
		{
			Queue<V> q;
			if (!list.TryGetValue(priority, out q))
			{
				q = new Queue<V>();
				list.Add(priority, q);
			}
			q.Enqueue(value);
		}

		public V Dequeue()
		{
			var e = list.GetEnumerator();
			e.MoveNext();
			var kvp = e.Current;
			var value = kvp.Value.Dequeue();

			if (kvp.Value.Count == 0) list.Remove(kvp.Key);
			return value;
		}

		public bool IsEmpty
		{
			get { return list.Count == 0; }
		}
	}
}
