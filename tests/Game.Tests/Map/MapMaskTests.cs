/*
 * Each test explores around a hex of an SMap and checks the MapMask against SPos hex distances.
 * Only hexes within the given range count as explored, and the inner border holds exactly the
 * hexes at the edge of that range.
 */
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// A player's explored hexes, kept in a MapMask.
	/// </summary>
	[Collection("Map")]
	public class MapMaskTests
	{
		[Fact]
		public void ExploringAroundAHexMarksTheHexesInRange()
		{
			var mask = new MapMask(new SMap(10, 9));
			mask.Update(new SPos(4, 4), 1);
			for (int y = 0; y < 9; ++y)
				for (int x = 0; x < 10; ++x)
					Assert.Equal(new SPos(4, 4).Distance(new SPos(x, y)) <= 1, mask.Set(x, y));
			// A coordinate off the map reads as unexplored instead of failing.
			Assert.False(mask.Set(-1, 0));
			Assert.Equal(new Cydato.Rectangle(3, 3, 3, 3), mask.GetLimits());
		}

		[Fact]
		public void TheInnerBorderIsTheExploredEdgeAroundTheStart()
		{
			var mask = new MapMask(new SMap(10, 10));
			mask.Update(new SPos(4, 4), 2);
			var border = mask.GetInnerBorderOfRegion(new SPos(4, 4));
			Assert.Equal(new SPos(4, 4).GetHexesAtRange(2, 10, 10).Count, border.Count);
			Assert.All(border, p => Assert.Equal(2, new SPos(4, 4).Distance(p)));
			// The hex at (9, 9) lies outside the explored region, so it has no border.
			Assert.Empty(mask.GetInnerBorderOfRegion(new SPos(9, 9)));
		}
	}
}
