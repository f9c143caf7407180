using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Start-of-turn survey of the AI's army: the units it has and the ones it can build, per
	/// combat role, how good they are, and the standing force it should keep.
	/// </summary>
	public class ArmyAnalyzer
	{
		[NonSerialized]
		AIPlayer aiPlayer;

		public UnitClassification existingUnits = new UnitClassification();
		public UnitClassification standingForceReqiorements = new UnitClassification();
		/// <summary>
		/// Number of distinct unit types per class that the player's settlements can build.
		/// </summary>
		public UnitClassification buildableUnitsTypesPerClass = new UnitClassification();
		/// <summary>
		/// Per UnitClassification.UClass: the lowest value, in the class's own usefulness, of a
		/// buildable type.
		/// </summary>
		public int[] worstBuildableValue = new int[(int)UnitClassification.UClass.Num];
		/// <summary>
		/// Per AIValuer.UnitUsefulness: best and average value of the units we have.
		/// </summary>
		public int[] bestCurrentValue = new int[(int)AIValuer.UnitUsefulness.Num];
		public int[] averageCurrentValue = new int[(int)AIValuer.UnitUsefulness.Num];

		public ArmyAnalyzer(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		private ArmyAnalyzer() { }

		internal void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
		}

		public void DoStartOfTurnAnalysis()
		{
			CountExistingUnits();
			FindBuildableUnits();
			SetStandingForceRequirements();
		}

		void CountExistingUnits()
		{
			existingUnits.Clear();
			int numUses = (int)AIValuer.UnitUsefulness.Num;
			int[] sums = new int[numUses];
			int numCombat = 0;
			Array.Clear(bestCurrentValue, 0, numUses);
			foreach (UnitStack st in UnitStack.OfPlayer(aiPlayer.Player)) {
				foreach (GameUnit gu in st.Units) {
					existingUnits.Add(gu.UnitType);
					if (gu.UnitType.NonCombat) continue;
					numCombat++;
					for (int i = 0; i < numUses; i++) {
						int v = AIValuer.GetUsefulness(gu, (AIValuer.UnitUsefulness)i);
						sums[i] += v;
						bestCurrentValue[i] = Math.Max(bestCurrentValue[i], v);
					}
				}
			}
			for (int i = 0; i < numUses; i++)
				averageCurrentValue[i] = numCombat > 0 ? sums[i] / numCombat : 0;
		}

		void FindBuildableUnits()
		{
			buildableUnitsTypesPerClass.Clear();
			for (int i = 0; i < worstBuildableValue.Length; i++)
				worstBuildableValue[i] = int.MaxValue;
			var seen = new HashSet<UnitType>();
			foreach (Settlement set in Settlement.OfPlayer(aiPlayer.Player)) {
				foreach (UnitType ut in SettlementHelper.GetUnitTypesAvailable(set)) {
					if (!seen.Add(ut)) continue;
					buildableUnitsTypesPerClass.Add(ut);
					UnitClassification.UClass c = UnitClassification.GetClass(ut);
					int v = AIValuer.GetUsefulness(ut, UnitClassification.GetUsefulnessToUse(c));
					worstBuildableValue[(int)c] = Math.Min(worstBuildableValue[(int)c], v);
				}
			}
			for (int i = 0; i < worstBuildableValue.Length; i++)
				if (worstBuildableValue[i] == int.MaxValue) worstBuildableValue[i] = 0;
		}

		/// <summary>
		/// Each settlement wants a core of foot, with missiles and horse beside it; more while war
		/// threatens. Classes that nothing can build are not asked for; ships follow sea trade.
		/// </summary>
		void SetStandingForceRequirements()
		{
			standingForceReqiorements.Clear();
			int numSettlements = 0;
			foreach (Settlement set in Settlement.OfPlayer(aiPlayer.Player)) numSettlements++;
			if (numSettlements == 0) return;

			int factor;
			switch (aiPlayer.GlobalDirector.StrategicMode) {
				case GlobalDirector.StrategyMode.Survival: factor = 3; break;
				case GlobalDirector.StrategyMode.AllOutWar:
				case GlobalDirector.StrategyMode.PreparingForWar: factor = 2; break;
				default: factor = 1; break;
			}
			int n = numSettlements * factor;
			Require(UnitClassification.UClass.ImpactFoot, n);
			Require(UnitClassification.UClass.MissileFoot, (n + 1) / 2);
			Require(UnitClassification.UClass.ImpactMounted, n / 3);
			Require(UnitClassification.UClass.MissileMounted, n / 4);
			Require(UnitClassification.UClass.Artillery, factor > 1 ? numSettlements / 3 : 0);
			// where no good foot can be built, the rest makes up the core
			if (buildableUnitsTypesPerClass.Get(UnitClassification.UClass.ImpactFoot) == 0)
				Require(UnitClassification.UClass.Other, n);
			Require(UnitClassification.UClass.Naval, aiPlayer.NavalPlanner.GetMinumumRequiredNumShips());
		}

		void Require(UnitClassification.UClass c, int num)
		{
			if (buildableUnitsTypesPerClass.Get(c) > 0)
				standingForceReqiorements.Set(c, num);
		}
	}
}
