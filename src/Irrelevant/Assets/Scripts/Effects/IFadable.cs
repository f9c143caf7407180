/*
 * A fadable scene object with its GameObject, a read-only fadeRate, a settable fadeAmount and int
 * fadeDirection, an IFadeCondition, and a switch for fadable materials.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Effects
{
	public interface IFadable
	{
		GameObject gameObject
		{
			get;
		}

		float fadeRate
		{
			get;
		}

		float fadeAmount
		{
			get;
			set;
		}

		int fadeDirection
		{
			get;
			set;
		}

		IFadeCondition condition
		{
			get;
		}

		void UseFadableMaterials(bool toggle);
	}
}
