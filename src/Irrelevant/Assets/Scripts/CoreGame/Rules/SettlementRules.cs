/*
 * Holds the tuning numbers for settlements as constants and static fields, covering labour caps,
 * growth, trade, unrest, sacking and new settlements. It also keeps a registry of recruitment
 * pools read from XML and provides formulas for food growth, overcrowding, and how much a unit or
 * leader suppresses peasant or noble unrest. ReadRecruitmentPool appends each parsed pool, using
 * the list's current length as its Index, and GetPoolFromID looks pools up again by ID. Each
 * suppression formula has a public overload for a live unit, which counts its surviving elements,
 * and one for a unit type, which counts its full complement; both share one private calculation.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Rules {
	public static class SettlementRules {
		public const int MaxInternalBuildingLabour = 4;
		public const int MaxExternalBuildingLabour = 4;
		public const int MaxFarmImprovementLabour = 2;
		public const int MaxRoadLabour = 2;
		public const int MaxClearanceLabour = 2;
		public const int RoadConstructionLabour = 2;
		public const int MaxConstructionDistance = 10;

		public const float PopulationTaxMultiplier = 2f;

		public const float FoodGrowthMultiplier = 0.4f;
		public const float MaxFoodGrowth = 0.2f;
		public const float StarvationGrowthModifier = 0.25f;

		public const float TradeMultiplier = 0.0016f;
		public const float InternalTradeMultiplier = 0.002f;

		public const float CultureTradeModifier = 1.5f;
		public const float OnwardTradeModifier = 0.5f;
		public const float RoadTradeModifier = 1.2f;

		/// <summary>
		/// Unlike the const values above, these static fields can be reassigned at runtime, for
		/// example by loaded rules data.
		/// </summary>
		public static int CityFood = 2;
		public static float FoodPerFlock = 0.5f;
		public static float LaborNeededPerGrazedHex = 0.5f;
		public static float FlockGrowthRate = 0.1f;
		public static float FLockDeclineRate = 0.5f;

		public static float NobleUnrestRandomChange = 2f;
		public static float NobleUnrestBias = 0.07f;
		public static int NobleUnrestInitialMin = 15;
		public static int NobleUnrestInitialMax = 40;

		public static float PeasantUnrestRandomChange = 3f;
		public static float PeasantUnrestBias = 0.08f;
		public static int PeasantUnrestInitialMin = 5;
		public static int PeasantUnrestInitialMax = 30;

		public static float DistanceToCapitalUnrestFactor = 5f;
		public static float NomadDistanceToCapitalUnrestFactor = 12f;

		public static float NobleUnrestArmyFactor = 2.5f;
		public static float PeasantUnrestArmyFactor = 5f;

		public static float NobleUnrestLeaderFactor = 10f;
		public static float PeasantUnrestLeaderFactor = 10f;

		public static float NobleUnrestLuxuryFactor = 7f;

		public static float NobleUnrestInsufficientAuthorityFactor = 10;
		public static float DistanceToCapitalUAuthorityFactor = 20f;
		public static float NobleUnrestAuthorityFactor = 3f;
		public static float PeasantUnrestAuthorityFactor = 2f;

		public static float NobleUnrestCultureFactor = 2f;
		public static float PeasantUnrestCultureFactor = 1f;

		public static float NobleUnrestMilitaryServiceFactor = 2f;
		public static float PeasantUnrestMilitaryServiceFactor = 1f;

		public static float UnrestPreviousGrievencesDecay = 0.75f;

		// Unrest bonus gained when regions found, or are captured.
		public static int UnrestFoundationBonus = 20;
		public static int UnrestCaptureBonus = 20;

		public static float PeasantUnrestFoodShortageFactor = 150f;
		public static float PeasantUnrestFoodSurplusFactor = 50f;
		public static int PeasantUnrestMaxFoodSurplusFactor = 20;
		public static int PeasantUnrestMaxFoodShortageFactor = 40;

		public static float UnrestOvercrowdingThreshold = 0.6f;
		public static float UnrestOvercrowdingFactor = 50f;

		public static int MaxBanditUnitsToGenerate = 3;

		public static int MinPeasantUnrestToBlockRecruitment = 80;
		public static int MinNobleUnrestToBlockRecruitment = 80;
		public static int MinNobleUnrestToBlockTaxes = 80;
		public static int MinPeaantUnrestToBlockTaxes = 70;

		public static int MinNobleUnrestForNewRevolt = 90;
		public static int MinPeasantUnrestForNewRevolt = 90;
		public static int MinPeasantUnrestForNewBandits = 60;
		public static int MinNobleUnrestToJoinRevolt = 60;
		public static int MinPeasantUnrestToJoinRevolt = 60;
		public static float MaxRebellionChance = 0.4f;
		public static float MaxBanditChance = 0.2f;
		public static int JoinRebelRange = 4;
		public static float MinPeasantProportionToRebel = 0.5f;
		public static float JoinPeasantRebellionChance = 0.33f;
		public static float MinNobleProportionToRebel = 0.33f;
		public static float JoinNobleRebellionChance = 0.5f;

		public static int MinPeasantUnrestWithEffect = 60;
		public static int MinNobleUnrestWithEffect = 60;

		public static float MenNeededToSackBuilding = 25f;
		public static float MenNeededToSackPerPopulation = 2f;
		public static int SackLootPerPopulation = 4;
		public static float PopKilledPerSoldierSacking = 0.1f;
		public static float MaxProportionKilledInSack = 0.33f;
		public static float ValuableBuildingSackDamageChance = 0.75f;
		public static float WorthlessBuildingSackDamageChance = 0.25f;
		public static float MenNeededToDestroyBuilding = 15f;
		public static float MenNeededToDestroyPerPopulation = 2f;

		public static int TurnsTurmoilFromSacking = 4;
		public static int TurnsTurmoilFromDestruction = 10;
		public static int TurnsTurmoilFromOccupation = 2;

		public static int MaxPopForDisbandedSettlement = 15;
		public static int DefaultPopPerSettlerWhenDisbanding = 5;
		public static int DefaultNumSettlersFromDisbanding = 2;

		// Used for pillaging and farms giving loot
		public static int PillageFarmLootAmount = 50;

		/// <summary>
		/// Recruitment pool definition built from the attributes of one XML node; any attribute
		/// left out keeps its default of 0, false or null, and an unknown attribute is reported and
		/// skipped.
		/// </summary>
		public class RecruitmentPool {
			public string ID;
			public int Index;
			public string ScreenName;
			public string PopulationType;
			public int RegenTime;
			public float AmountPerPop;
			public int Min;
			public int Max;
			public bool IsNoble;
			public bool IsPeasant;
			public bool IsTribal;
			public bool SplitWithTribal;
			public bool DisbandedUnitsReturn;
			public bool ReplenishAnywhere;
			public bool IsNaval;
			public CapabilityType Capability;

			/// <summary>
			/// int.Parse, bool.Parse and ParseFloat are given the raw attribute text, so a
			/// malformed value throws and stops the pool from loading; note that the attribute read
			/// into DisbandedUnitsReturn is spelled "DisbandedUnitReturn".
			/// </summary>
			public RecruitmentPool(IXMLNode xr, int idx) {
				Index = idx;
				foreach (XMLAttribute xa in xr.Attributes) {
					switch (xa.name) {
						case ("ID"):
							ID = xa.value;
							// The screen name is looked up under the key "RP " plus the ID, so an
							// ID of "Levy" is translated from "RP Levy".
							ScreenName = TextManager.Translate("RP " + ID);
							break;
						case ("Population"):
							PopulationType = xa.value;
							break;
						case ("AmountPerPop"):
							AmountPerPop = XmlHelper.ParseFloat(xa.value);
							break;
						case ("Min"):
							Min = int.Parse(xa.value);
							break;
						case ("Max"):
							Max = int.Parse(xa.value);
							break;
						case ("RegenTime"):
							RegenTime = int.Parse(xa.value);
							break;
						case ("IsNoble"):
							IsNoble = bool.Parse(xa.value);
							break;
						case ("IsPeasant"):
							IsPeasant = bool.Parse(xa.value);
							break;
						case ("IsTribal"):
							IsTribal = bool.Parse(xa.value);
							break;
						case ("SplitWithTribal"):
							SplitWithTribal = bool.Parse(xa.value);
							break;
						case ("DisbandedUnitReturn"):
							DisbandedUnitsReturn = bool.Parse(xa.value);
							break;
						case ("ReplenishAnywhere"):
							ReplenishAnywhere = bool.Parse(xa.value);
							break;
						case ("Naval"):
							IsNaval = bool.Parse(xa.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(xa, "Recruitment Pool");
							break;
					}
				}

				// This runs after the loop, so the ID is known whatever order the attributes come
				// in. With no ID attribute, the capability is named "Recruit " alone. A capability
				// of that name already registered (the rules read again in one process) is the one
				// that buildings name, so it is kept.
				Capability = CapabilityType.StringToType("Recruit " + ID) ?? new CapabilityType("Recruit " + ID, CapabilityType.SuitableFor.Building, 99);
			}

			/// <summary>
			/// A pool flagged both peasant and noble answers true to both properties, so its units
			/// count as possible rebels on both sides.
			/// </summary>
			public bool WillJoinPeasentRebels { get { return IsPeasant || IsTribal; } }
			public bool WillJoinNobleRebels { get { return IsNoble; } }
		}

		/// <summary>
		/// Each pool's Index matches its position here, because ReadRecruitmentPool passes Count as
		/// the index just before adding.
		/// </summary>
		public static List<RecruitmentPool> RecruitmentPools = new List<RecruitmentPool>();

		// Changes the amount of damage that occurs when the roof is burnt relative to the amount that occurs when the walls are damaged (before calculating leader bonuses etc.)
		public static float RoofTileFlameDamageModifier = 1.5f;

		// Settlement creation and deletion
		public static int MinSettlementSeparation = 5;
		public static int NewSettlementTerriotirySize = 2;
		public static int MinDistanceFromMapEdge = 2;
		public static int SettlementVisionRadius = 9;
		/// <summary>
		/// Always returns true; a malformed pool throws from the constructor instead of returning
		/// false.
		/// </summary>
		public static bool ReadRecruitmentPool(IXMLNode node) {
			var r = new RecruitmentPool(node, RecruitmentPools.Count);
			RecruitmentPools.Add(r);
			return true;
		}

		/// <summary>
		/// Returns the first pool with a matching ID, so with duplicate IDs the earlier-read pool
		/// wins; returns null when none matches.
		/// </summary>
		public static RecruitmentPool GetPoolFromID(string ID) {
			return RecruitmentPools.Find(x => x.ID == ID);
		}

		/// <summary>
		/// The position and settlement are not used; the labour comes straight from the improvement
		/// potential.
		/// </summary>
		internal static float GetLabourNeeded(TerrainType.ImprovementPotential im, SPos pos, Settlement Settlement) {
			return im.Labour;
		}

		/// <summary>
		/// diff is the surplus or shortfall as a fraction of need. Producing 12 against a need of
		/// 10 gives diff 0.2, res 0.08, ratio 0.4, curve 0.64 and growth 0.128 (before the scenario
		/// rate). A surplus of 50% or more hits the 0.2 cap. Producing 8 against 10 gives diff -0.2
		/// and growth -0.04 * 0.25 = -0.01, and an exact match gives zero.
		/// </summary>
		public static float GetGrowthModifierForFood(float foodProduction, float foodNeeded) {
			float res = 0;

			float diff = foodProduction - foodNeeded;
			diff = diff / foodNeeded;

			if (diff > 0) {
				// +ve growth
				res = diff * FoodGrowthMultiplier;

				if (res > MaxFoodGrowth) {
					res = MaxFoodGrowth;
				}

				// scale via function x(2 - x) so that we decay as we reach the maxium...

				float MaximumBasicGrowth = MaxFoodGrowth;
				// Because res was capped at MaxFoodGrowth, ratio is at most 1, and 2x - x squared
				// rises to exactly 1 there, so gains flatten as the cap nears but never exceed it.
				float ratio = res / MaximumBasicGrowth;
				float f = (2 * ratio) - ratio * ratio;
				res = MaximumBasicGrowth * f;

				// Scale via scenario game rule...
				if (GameData.Current.GrowthRate != 0) {
					res *= GameData.Current.GrowthRate;
				}
			} else {
				// -ve
				float f = diff;
				// Squaring makes the penalty grow quadratically with the shortfall while the sign
				// keeps it negative; producing no food at all gives diff -1 and a modifier of
				// -0.25.
				f = -f * f;

				res = f * StarvationGrowthModifier;
			}

			return res;
		}

		/// <summary>
		/// Returns 1 minus the squared fill ratio: 60 of 100 gives 0.64, a full settlement gives 0,
		/// and a population above the maximum gives a negative value.
		/// </summary>
		public static float GetOvercrowdingGrowthFactor(int totalPopulation, int maxPopulation) {
			float ratio = totalPopulation / (float)maxPopulation;

			// Degradation with overcrowding is on a curve when we approach the maximum population (since people cooperate less as it becomes very overcrowded).
			float value = ratio * ratio;

			// We focus on the value remaining, since we want to scale all modifiers equally for different map sizes.
			float remaining = 1 - value;
			return remaining;
		}

		/// <summary>
		/// A unit in play contributes only its surviving elements.
		/// </summary>
		public static int GetPeasantSuppressionValue(GameUnit gu) {
			return GetPeasantSuppressionValue(gu.UnitType, gu.NumLiveElements);
		}

		/// <summary>
		/// A unit type is valued at its full element count.
		/// </summary>
		public static int GetPeasantSuppressionValue(UnitType ut) {
			return GetPeasantSuppressionValue(ut, ut.NumElements);
		}

		/// <summary>
		/// Base value is one point per element. Cavalry gets +50% by integer halving (5 riders give
		/// 5 + 2 = 7) and chariots ×10 (4 give 40). Noble-pool units get +50% only when they are
		/// neither cavalry nor chariot, because the category checks come first. Settlers and
		/// peasant or tribal pool units give 0.
		/// </summary>
		private static int GetPeasantSuppressionValue(UnitType ut, int numElements) {
			if (ut.Has(CapabilityType.FoundSettlement)) {
				// Settlers will never suppress unrest since they always have low unrest...
				return 0;
			}

			if (ut.RecruitmentPool.WillJoinPeasentRebels) {
				// Peasant units on our side will incite trouble...
				return 0;
			}

			int total = numElements;

			if (ut.Category == UnitType.UnitCategory.Cavalry) {
				total += (total / 2);
			} else if (ut.Category == UnitType.UnitCategory.Chariot) {
				total *= 10;
			} else if (ut.RecruitmentPool.WillJoinNobleRebels) {
				// Noble units will incite trouble...
				total += (total / 2);
			}

			return total;
		}

		/// <summary>
		/// Leader virtue times 10, truncated to an int, so a virtue of 3 gives 30.
		/// </summary>
		public static int GetPeasantSuppressionValue(Leader ldr) {
			return (int)(ldr.Virtue * PeasantUnrestLeaderFactor);
		}

		public static int GetNobleSuppressionValue(GameUnit gu) {
			return GetNobleSuppressionValue(gu.UnitType, gu.NumLiveElements);
		}

		public static int GetNobleSuppressionValue(UnitType ut) {
			return GetNobleSuppressionValue(ut, ut.NumElements);
		}

		/// <summary>
		/// Noble-pool units and settlers give 0. Others get the same cavalry and chariot bonus as
		/// for peasants, then peasant or tribal pool units are halved by integer division: 20
		/// peasant cavalry give 30, then 15, and 7 give 10, then 5.
		/// </summary>
		private static int GetNobleSuppressionValue(UnitType ut, int numElements) {
			if (ut.Has(CapabilityType.FoundSettlement)) {
				// Settlers will never suppress unrest since they always have low unrest...
				return 0;
			}

			if (ut.RecruitmentPool.WillJoinNobleRebels) {
				// Noble units on our side will incite trouble...
				return 0;
			}

			int total = numElements;

			if (ut.Category == UnitType.UnitCategory.Cavalry) {
				total += (total / 2);
			} else if (ut.Category == UnitType.UnitCategory.Chariot) {
				total *= 10;
			}

			if (ut.RecruitmentPool.WillJoinPeasentRebels) {
				// Units that will join peasant rebels will incite trouble...
				total /= 2;
			}

			return total;
		}

		/// <summary>
		/// Same as the peasant version but using the noble leader factor, which is also 10.
		/// </summary>
		public static int GetNobleSuppressionValue(Leader ldr) {
			return (int)(ldr.Virtue * NobleUnrestLeaderFactor);
		}
	}
}
