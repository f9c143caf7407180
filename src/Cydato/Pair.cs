/*
 * Holds two public values and compares pairs by those values, not by reference, with a hash built
 * from both.
 */
using System;

namespace Cydato
{
	[Serializable]
	public class Pair<T1, T2>
	{
		public T1 first;
		public T2 second;

		public Pair(T1 a1, T2 a2)
		{
			first = a1;
			second = a2;
		}

		public Pair()
		{
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (GetType() != obj.GetType()) return false;

			var p = obj as Pair<T1, T2>;

			return object.Equals(first, p.first) && object.Equals(second, p.second);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Null members hash as 0: member hashes 2 and 5 give 2*31+5 = 67, and unchecked
				// lets large products wrap without throwing.
				return (first == null ? 0 : first.GetHashCode()) * 31 + (second == null ? 0 : second.GetHashCode());
			}
		}

		public override string ToString()
		{
			return "Pair " + first + " : " + second;
		}
	}	
}
