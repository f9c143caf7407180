using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// SPos steps and measures on the same grid that SMap draws and picks on.
	/// </summary>
	[Collection("Map")]
	public class SMapGeometryTests
	{
		[Theory]
		[InlineData(5, 4)]
		[InlineData(5, 5)]
		public void EachSideThatSMapStepsAcrossIsANeighbourOneAway(int x, int y)
		{
			var p = new SPos(x, y);
			List<SPos> neighbours = p.Neighbours(20, 20);
			for (Direction d = Direction.First; d < Direction.Num; d++)
			{
				SPos n = SMap.GetSquareInDirection(p, d);
				Assert.Contains(n, neighbours);
				Assert.Equal(1, p.Distance(n));
				Assert.Equal(d, SMap.GetDirectionBetweenAdjacent(p, n));
			}
			Assert.Equal(6, neighbours.Count);
		}
	}
}
