using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace Game.Tests.Battle
{
	/// <summary>
	/// The soldier models as DataHelper reads them at start (animations, anim sets, then models,
	/// and the model data worked out once all is loaded).
	/// </summary>
	public class SoldierModelTests
	{
		[Fact]
		public void AnArcherShootsFromItsWeaponBoneAndPicksItsAnimSetByWhatItHolds()
		{
			ShippedData.Load();
			SoldierModel archer = SoldierModel.FindFromIDExact("Archer");
			SoldierModel spearman = SoldierModel.FindFromIDExact("Spearman");

			// bone_Weapon hangs 0.3, 0.5, 0.2 off the hips, which stand 1 above the root.
			Assert.True((archer.FiringPoint - new Vector3(0.3f, 1.5f, 0.2f)).magnitude < 1e-4f);
			Assert.True(archer.HasMultipleAnimSets);
			Assert.Equal("Missile", archer.GetAnimSet(SoldierModel.Configuration.Reloading).ID);
			Assert.Equal("Infantry", archer.DefaultAnimSet.ID);
			// A model with one set uses it whatever it holds.
			Assert.False(spearman.HasMultipleAnimSets);
			Assert.Equal("Infantry", spearman.GetAnimSet(SoldierModel.Configuration.Firing).ID);
			Assert.Null(SoldierModel.FindFromIDExact("archer"));
			Assert.Same(archer, SoldierModel.GetModelForQuality("Archer"));
		}
	}
}
