using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// The hex grid: odd rows sit half a hex east, so which column the north and south neighbours
	/// have depends on the row; a settlement's gates and buildings are placed by such offsets.
	/// </summary>
	public class HexGeometryTests
	{
		[Fact]
		public void AGateOffsetKeepsItsShapeOnOddRows()
		{
			// Offsets are given as seen from an even row; (0, 1) is then the north east neighbour.
			Assert.Equal(Dir6.NorthEast, new SPos(4, 4).GetDirection(new SPos(4, 4).GetOffsetPosition(0, 1)));
			Assert.Equal(Dir6.NorthEast, new SPos(4, 5).GetDirection(new SPos(4, 5).GetOffsetPosition(0, 1)));
		}
	}
}
