using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// The battle's collision grid as missiles and explosions query it (Projectile.TestCollision,
	/// ExplodeOnGround): a wall stops what flies at it below its top until a breach is opened in it.
	/// </summary>
	public class CollisionGridTests
	{
		class Post : CollidableItem
		{
			readonly Vector3 pos;
			readonly float top;
			public Post(Vector3 p, float t) { pos = p; top = t; }
			public override Vector3 Pos3 { get { return pos; } }
			public override float ItemHeight { get { return top; } }
			public override float ItemTop { get { return top; } }
		}

		[Fact]
		public void AMissileStopsAtAWallUntilABreachLetsItThroughToTheSoldierBehind()
		{
			var grid = new SoldierGridManager();
			var wall = new Post(Vector3.zero, 6f);
			var soldier = new Post(new Vector3(0f, 0f, 3f), 2f);
			grid.AddLargeRectangularItem(Vector2.zero, wall, 10f, 2f, 0f);
			grid.AddProxy(soldier, new Vector2(0f, 3f), 0.5f, 0);

			Vector3 from = new Vector3(0f, 1f, -5f), to = new Vector3(0f, 1f, 5f);
			Assert.Same(wall, grid.GetFirstIntersectionOnLine(from, to, null));
			// Over the top of the wall the missile flies on to the soldier only if it is low enough.
			Assert.Null(grid.GetFirstIntersectionOnLine(new Vector3(0f, 7f, -5f), new Vector3(0f, 7f, 5f), null));

			grid.RemoveLargeRectangularItemPart(Vector2.zero, wall, 4f, 2f, 0f);
			Assert.Same(soldier, grid.GetFirstIntersectionOnLine(from, to, null));
			// Beside the breach the wall still stands.
			Assert.Same(wall, grid.GetFirstIntersectionOnLine(new Vector3(4f, 1f, -5f), new Vector3(4f, 1f, 5f), null));

			List<CollidableItem> blast = grid.GetAllInRadius(new Vector2(0f, 3f), 1f);
			Assert.Equal(new CollidableItem[] { soldier }, blast);
			grid.RemoveProxy(soldier, new Vector2(0f, 3f), 0.5f);
			Assert.Empty(grid.GetAllInRadius(new Vector2(0f, 3f), 1f));
		}
	}
}
