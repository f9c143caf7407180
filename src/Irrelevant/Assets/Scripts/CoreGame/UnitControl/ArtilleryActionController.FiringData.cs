using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	internal partial class ArtilleryActionController
	{
		private partial class Engine
		{
			/// <summary>
			/// Where the loaded missile leaves the engine and the velocity that lands it on the
			/// target at the ammunition's launch angle. False when the target is outside the
			/// firing arc, nearer than the minimum or further than the maximum range, or above the
			/// launch line.
			/// </summary>
			private bool CalculateFiringData(out Vector3 firingPoint, out Vector3 launchVelocity)
			{
				firingPoint = EngineElement.Pos3 + Quaternion.Euler(0f, EngineElement.Facing, 0f)
					* EngineElement.Element.Actors[0].GetProjectileReleasePosition(EngineElement.Element);
				launchVelocity = Vector3.zero;
				Vector3 target = GetTargetPos();
				Vector2 flat = new Vector2(target.x - firingPoint.x, target.z - firingPoint.z);
				float xd = flat.magnitude;
				if (!InArcAndRange(new Vector2(firingPoint.x, firingPoint.z)) || xd < projectileData.MinRange || xd > projectileData.MaxRange || xd <= 0f)
					return false;
				float k;
				float vx = CalcLaunchXVelocity(xd, target.y - firingPoint.y, out k);
				if (float.IsNaN(vx) || float.IsInfinity(vx))
					return false;
				flat /= xd;
				launchVelocity = new Vector3(flat.x * vx, vx * k, flat.y * vx);
				return true;
			}
		}
	}
}
