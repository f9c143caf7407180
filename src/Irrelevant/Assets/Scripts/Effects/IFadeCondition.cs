/*
 * Check takes the camera position and returns an int, the same type as IFadable.fadeDirection.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Effects
{
	public interface IFadeCondition
	{
		int Check(Vector3 cameraPos);
	}
}
