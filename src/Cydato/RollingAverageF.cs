using System;

namespace Cydato
{
	/// <summary>
	/// Doesn't use GC.
	/// </summary>
	[Serializable]
	internal class RollingAverageF
	{
		/// <summary>
		/// Holds the sum of the samples still in the buffer, not of every value ever added.
		/// </summary>
		float _total;
		int _numSamples;

		protected float[] samples;
		int current = 0;

		public RollingAverageF(int size)
		{
			samples = new float[size];
		}

		/// <summary>
		/// samples.Length isn't quite accurate, usable as an ArrayList.Count property
		/// </summary>
		public int Length { get { return samples.Length; } }

		/// <summary>
		/// The sum of all the numbers added to the RollingAverage
		/// </summary>
		public float Total { get { return _total; } }
		
		/// <summary>
		/// The currently used number of samples out of the number maintained
		/// </summary>
		public int NumSamples { get { return _numSamples; } }
		
		/// <summary>
		/// The current average of all the non-empty samples in the RollingAverage
		/// </summary>
		public float Average { get { return ((_numSamples == 0) ? 0 : (_total/_numSamples)); } }
		
		/// <summary>
		/// Provided for debugging purposes. 
		/// Returns the last value added to the rolling average.
		/// </summary>
		public float LastValue
		{
			get { return samples[current]; }
		}

		public void AddValue(float val)
		{
			// Advancing first keeps current on the newest sample. The reused slot is the oldest,
			// and its value leaves the total. Unfilled slots hold 0, so early subtractions change
			// nothing.
			current = ((current + 1) % samples.Length);
			_total -= samples[current];
			samples[current] = val;
			_total += val;
			if (_numSamples < samples.Length) _numSamples++;
		}

		public float GetPreviosValue(int n)
		{
			// n 0 is the newest sample. With Length 4, current 1 and n 2 this reads slot 3.
			var ind = (current + Length - n) % Length;
			return samples[ind];
		}
	}
}
