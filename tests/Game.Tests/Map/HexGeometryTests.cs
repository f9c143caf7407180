using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests.Map
{
	/// <summary>
	/// The hex grid: odd rows sit half a hex east, so which column the north and south neighbours
	/// have depends on the row. Movement, AI and settlements all step and measure through SPos.
	/// </summary>
	public class HexGeometryTests
	{
		[Fact]
		public void DistanceIsTheFewestStepsBetweenHexes()
		{
			var centre = new SPos(7, 6);
			var steps = new Dictionary<SPos, int> { { centre, 0 } };
			var open = new Queue<SPos>();
			open.Enqueue(centre);
			while (open.Count > 0)
			{
				SPos p = open.Dequeue();
				foreach (SPos n in p.Neighbours(15, 13))
				{
					if (!steps.ContainsKey(n))
					{
						steps[n] = steps[p] + 1;
						open.Enqueue(n);
					}
				}
			}
			Assert.Equal(15 * 13, steps.Count);
			foreach (KeyValuePair<SPos, int> kv in steps)
				Assert.Equal(kv.Value, centre.Distance(kv.Key));
		}

		[Fact]
		public void HexesOffTheMapAreLeftOut()
		{
			Assert.Equal(2, new SPos(0, 0).Neighbours(10, 10).Count);
			Assert.Equal(3, new SPos(0, 9).Neighbours(10, 10).Count);
			List<SPos> within = new SPos(0, 0).GetHexesWithin(1, 10, 10);
			Assert.Equal(3, within.Count);
			Assert.Contains(new SPos(0, 0), within);
			Assert.DoesNotContain(new SPos(0, 0), new SPos(0, 0).GetHexesAtRange(1, 10, 10));
		}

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
