using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// The hex grid: odd rows sit half a hex east, so which column the north and south neighbours
	/// have depends on the row; a trade route's steps and a settlement's gates are placed by them.
	/// Movement keys hexes by their hash.
	/// </summary>
	public class HexGeometryTests
	{
		[Fact]
		public void AHashedPositionComesBackWhole()
		{
			Assert.Equal(new SPos(-1, -1), SPos.FromHash(new SPos(-1, -1).GetHashCode()));
			Assert.Equal(new SPos(300, 17), SPos.FromHash(new SPos(300, 17).GetHashCode()));
		}

		[Theory]
		[InlineData(4)]
		[InlineData(5)]
		public void AGridStepCrossesTheSideItsRowLeansTo(int y)
		{
			var p = new SPos(3, y);
			Assert.Equal(new SPos(3, y + 1), p.GetAdjacent(SPos.Dir8ToDir6(Dir8.North, y)));
			Assert.Equal(new SPos(3, y - 1), p.GetAdjacent(SPos.Dir8ToDir6(Dir8.South, y)));
			Assert.Equal(Dir6.SouthWest, SPos.GetOppositeDir(Dir6.NorthEast));
			Assert.Equal(Dir6.NorthWest, SPos.GetNextCW(Dir6.West));
		}

		[Fact]
		public void AGateOffsetKeepsItsShapeOnOddRows()
		{
			// Offsets are given as seen from an even row; (0, 1) is then the north east neighbour.
			Assert.Equal(Dir6.NorthEast, new SPos(4, 4).GetDirection(new SPos(4, 4).GetOffsetPosition(0, 1)));
			Assert.Equal(Dir6.NorthEast, new SPos(4, 5).GetDirection(new SPos(4, 5).GetOffsetPosition(0, 1)));
		}
	}
}
