/*
 * Measures how much clear frontage lies on each side of a point by testing sample points for map
 * bounds, the battle area and water.
 */
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
	internal static class DeploymentUtils
	{
		public static float[] GetDeploymentWidthAtPosition(Vector2 startPos, float facing, float maxRequired, bool isNaval, bool isCrossingRiver, BattleInstance battle)
		{
			float outToLeft = 0f;
			float outToRight = 0f;
			bool leftOk = true;
			bool rightOk = true;
			Vector2 directionToRight = GameUtils.FacingToRightVec2(facing);
			// Both sides step out by 5 at a time, and each side stops at its first failing point
			// while keeping its last passing distance. The loop ends when both sides are blocked
			// or their sum reaches maxRequired. With maxRequired 20 and nothing blocked, steps 5
			// and 10 give 10 + 10, so the result is {10, 10}. A maxRequired of zero or less still
			// tests one step on each side.
			for (float distToTest = 5; leftOk || rightOk; distToTest += 5)
			{
				if (leftOk)
				{
					Vector2 testPos = startPos - directionToRight * distToTest;
					if (PositionIsOkToDeploy(testPos, isNaval, isCrossingRiver, battle))
					{
						outToLeft = distToTest;
					}
					else
					{
						leftOk = false;
					}
				}
				if (rightOk)
				{
					Vector2 testPos2 = startPos + directionToRight * distToTest;
					if (PositionIsOkToDeploy(testPos2, isNaval, isCrossingRiver, battle))
					{
						outToRight = distToTest;
					}
					else
					{
						rightOk = false;
					}
				}
				if (outToLeft + outToRight >= maxRequired)
				{
					break;
				}
			}
			return new[] { outToLeft, outToRight };
		}

		public static bool PositionIsOkToDeploy(Vector2 testPos, bool isNaval, bool isCrossingRiver, BattleInstance battle)
		{
			SPos squarePos = SMap.WorldToSquare(testPos.x, testPos.y);
			if (!SMap.Current.OnMap(squarePos))
			{
				return false;
			}
			if (battle != null && !battle.Includes(squarePos))
			{
				return false;
			}
			// A point counts as water when its true height is below sea level.
			bool isInWater = (HeightMapManager.GetTrueHeightAtPoint(testPos.x, testPos.y) < HeightMapManager.SeaLevel);
			if (isNaval)
			{
				// Naval units cannot be deployed on land.
				return isInWater;
			}

			// Ground units cannot be deployed in water unless they are explicitly crossing a river.
			if (isInWater && !isCrossingRiver)
			{
				return false;
			}

			// Either ok, or crossing a river.
			return true;
		}
	}
}
