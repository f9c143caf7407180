using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// A unit's block formation as GameUnit lays it out (Formation.GetDimension for its width and
	/// depth, the drill's rows and columns for its soldiers), for the Spearmen of the game's data
	/// (4 ranks deep, 1.2 between files and 1.5 between ranks).
	/// </summary>
	public class FormationTests
	{
		static UnitType LoadSpearmen()
		{
			ShippedData.Load();
			return UnitType.GetFromID("Spearmen");
		}

		[Fact]
		public void ABlockUnitStandsInItsRanksWithAShortRearRankCentred()
		{
			UnitType ut = LoadSpearmen();
			int[] counts = { 13 };

			// 13 soldiers 4 deep make 4 files: three full ranks and one man behind.
			Vector3 dims = Formation.GetDimension(ut, counts);
			Assert.Equal(4 * 1.2f, dims.x, 3);
			Assert.Equal(4 * 1.5f, dims.z, 3);

			var block = new BlockFormation(ut, Formation.FormationStyle.Standard, 0f);
			byte[][,] places = block.AllocateRowsAndColumns(counts);
			Assert.Equal(-1.8f, block.GetPosition(0, 0).x, 3);
			Assert.Equal(3, places[0][12, 0]);
			Vector2 last = block.GetPosition(places[0][12, 0], places[0][12, 1]);
			Assert.Equal(0f, last.x, 3);
			Assert.Equal(-4.5f, last.y, 3);
		}

		[Fact]
		public void FewSoldiersStandInOneRankAndAnExtendedLineIsAsWideAsAllowed()
		{
			UnitType ut = LoadSpearmen();
			Assert.Equal(1.5f, Formation.GetDimension(ut, new[] { 1 }).z, 3);

			var wide = new BlockFormation(ut, Formation.FormationStyle.Extended, 20 * 1.2f + 0.1f);
			wide.SetIndexPositions(new[] { 40 });
			Assert.Equal(20, wide.Columns);
			Assert.Equal(2, wide.Rows);
			// For a unit facing east, the soldier at the right end of the front rank stands south of it.
			Vector2 p = wide.CalculatePosition(Vector2.zero, 90f, 0, 19, 0);
			Assert.True(p.y < 0f && Mathf.Abs(p.x) < 1e-3f);
		}
	}
}
