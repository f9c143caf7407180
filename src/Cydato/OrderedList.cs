using System.Collections.Generic;
using System.Collections;

namespace Cydato
{
	/// <summary>
	/// Descend only adds items to the end of its list, so I need to write my own implementation of that. (Doesn't seem to make it faster though.)
	/// </summary>
	public class OrderedList<T> : List<T> where T:IOrderKey
	{
		public OrderedList() : base()
		{
		}

		/// <summary>
		/// Keeps items in ascending OrderKey order. Only a strictly greater key stops the scan, so
		/// a new item goes before existing items with an equal key.
		/// </summary>
		public void Add(T newItem)
		{
			if (Count == 0)
			{
				base.Add(newItem);
			}
			else if (newItem.OrderKey > this[Count - 1].OrderKey)
			{
				base.Add(newItem);
			}
			else
			{
				var i = Count - 1;
				while (i > 0)
				{
					if (newItem.OrderKey > this[i - 1].OrderKey) break;
					i--;
				}
				Insert(i, newItem);
			}
		}

		public void AddRange(IEnumerable<T> range)
		{
			foreach (T obj in range)
				Add(obj);
		}
	}
}
