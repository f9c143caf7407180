using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// A missile's firing data: the launch velocity FiringHelper works out from the projectile
	/// type's ballistics (Projectile.GetFiringAngleRadians) lands the missile on its aim point.
	/// </summary>
	public class FiringDataTests
	{
		[Fact]
		public void ALaunchedMissileComesDownOnItsTargetAndAnOutOfReachTargetIsNotShotAt()
		{
			ShippedData.Load();
			ProjectileType arrow = ProjectileType.GetFromID("Infantry Arrow");
			Vector3 from = new Vector3(0f, 1.5f, 0f);
			Vector3 target = new Vector3(30f, 0f, 40f);

			Vector3 v;
			Assert.True(FiringHelper.CalculateLaunchVelocity(from, target, arrow, 0.5f, 0.5f, out v));
			Vector2 flat = new Vector2(v.x, v.z);
			float t = 50f / flat.magnitude;
			Assert.Equal(target.y, from.y + v.y * t + Projectile.HalfGravity * t * t, 1);
			Assert.Equal(0.6f, flat.normalized.x, 3);

			Vector3 far = new Vector3(0f, 0f, arrow.LaunchVelocity * arrow.LaunchVelocity);
			Assert.False(FiringHelper.CalculateLaunchVelocity(from, far, arrow, 0.5f, 0.5f, out v));
		}
	}
}
