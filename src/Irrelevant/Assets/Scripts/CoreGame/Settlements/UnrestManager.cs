/*
 * Tracks noble and peasant unrest for one settlement as two arrays of signed factors, one slot per
 * enum entry. The rounded sum of each array, clamped to 0..100, becomes NobleUnrest or
 * PeasantUnrest. Event methods (recruitment, food, labour, buildings, armies, edicts, court,
 * ownership) rewrite only their own slots and mostly re-total at once. The static UpdateAll drives
 * each turn: it resets per-settlement factors, gathers army and leader suppression from every
 * stack and leader, applies culture, authority and court effects per player, totals, adds previous
 * grievances, totals again and, from turn 2 on, rolls for revolts and bandits. Private counters
 * carry recruitment, labour, bonus and previous-total state between turns, and GetCRC hashes them
 * with both factor arrays.
 */
using System;
using System.Linq;
using UnityEngine;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt.Actions;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	public class UnrestManager
	{
		/// <summary>
		/// The settlement being tracked; its Owner supplies the random stream, capabilities,
		/// edicts, culture, authority and capital used throughout.
		/// </summary>
		public readonly Settlement Settlement;

		public UnrestManager(Settlement s)
		{
			Settlement = s;
			// The starting local factors are drawn from the owner's PlayerRandom, so building a
			// manager advances that shared stream and shifts every later draw from it.
			NobleFactors[(int)NobleUnrestFactors.LocalFactors] = s.Owner.PlayerRandom.Next(SettlementRules.NobleUnrestInitialMin, SettlementRules.NobleUnrestInitialMax);
			PeasantFactors[(int)PeasantUnrestFactors.LocalFactors] = s.Owner.PlayerRandom.Next(SettlementRules.PeasantUnrestInitialMin, SettlementRules.PeasantUnrestInitialMax);
			SetNewOwner();
			// float.MaxValue marks the distance as not yet computed; BeginUpdateForNewTurn tests
			// for exactly this value and replaces it with the real distance.
			NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] = float.MaxValue;
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
			// These baselines feed UpdatePreviousGrievances on the first turn update.
			oldNobleUnrest = NobleUnrest;
			oldPeasantUnrest = PeasantUnrest;
		}

		/// <summary>
		/// Leaves Settlement null and both factor arrays all zero; no slot is seeded here.
		/// </summary>
		private UnrestManager() {}

		public int NobleUnrest { get; private set; }
		public int PeasantUnrest { get; private set; }

		/// <summary>
		/// Slots are addressed by casting the enums, so array length must equal Num; OnGameLoaded
		/// restores that length when it differs.
		/// </summary>
		public float[] NobleFactors = new float[(int)NobleUnrestFactors.Num];
		public float[] PeasantFactors = new float[(int)PeasantUnrestFactors.Num];

		#region Settlement Update

		/// <summary>
		/// Fills every slot that depends on the owner's empire once the settlement exists, then
		/// records the result as the baseline for next turn's grievance calculation.
		/// </summary>
		public void UpdateAfterFounding()
		{
			SetEffectsForEdicts();
			SetEffectForOffices();
			SetDistanceToCapitalFactor();

			// distance is not a factor the first turn, but we need to count the settlements in founding
			int numSettlements = 0;
			// Counts the owner's settlements, which already include this new one.
			foreach (Settlement castle in Settlement.OfPlayer(Settlement.Owner))
			{
				numSettlements++;
			}

			// Authority minus settlement count: authority 5 with 3 settlements gives 2 and lowers
			// unrest, while authority 2 with 3 settlements gives -1 and adds the
			// insufficient-authority penalty.
			int extraAuthorityNeeded = Settlement.Owner.GetAuthority() - numSettlements;
			SetAuthorityEffect(extraAuthorityNeeded);
			SetCultureEffect();
			UpdateForArmies();
			UpdateForPopulation();
			UpdateForCourt();
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
			oldNobleUnrest = NobleUnrest;
			oldPeasantUnrest = PeasantUnrest;
		} // UpdateAfterFounding

		public void UpdateBuildingEffects()
		{
			// Both slots restart at zero because the loop below only accumulates.
			NobleFactors[(int)NobleUnrestFactors.Buildings] = 0;
			PeasantFactors[(int)PeasantUnrestFactors.Buildings] = 0;

			foreach (Facility fac in Settlement.Facilities)
			{
				// Damaged facilities contribute nothing until repaired.
				if (fac.IsDamaged)
					continue;
				foreach (Capability cap in fac.Type.Capabilities)
				{
					CapabilityType ability = cap.Ability;
					// Happiness and suppression capabilities subtract their level and unrest
					// capabilities add it. A facility with NobleHappiness 3 and NobleUnrest 1 nets
					// -2.
					if (ability == CapabilityType.NobleHappiness) NobleFactors[(int)NobleUnrestFactors.Buildings] -= cap.Level;
					else if (ability == CapabilityType.SuppressNobles) NobleFactors[(int)NobleUnrestFactors.Buildings] -= cap.Level;
					else if (ability == CapabilityType.NobleUnrest) NobleFactors[(int)NobleUnrestFactors.Buildings] += cap.Level;
					else if (ability == CapabilityType.PeasantHappiness) PeasantFactors[(int)PeasantUnrestFactors.Buildings] -= cap.Level;
					else if (ability == CapabilityType.SuppressPeasants) PeasantFactors[(int)PeasantUnrestFactors.Buildings] -= cap.Level;
					else if (ability == CapabilityType.PeasantUnrest) PeasantFactors[(int)PeasantUnrestFactors.Buildings] += cap.Level;
				}
			}
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
		} // UpdateBuildingEffects

		public void UpdateSuppliedGoods()
		{
			// Each available luxury item lowers the slot by the same fixed amount, so 3 luxury
			// items give -3 times the factor. This method does not re-total, so NobleUnrest
			// reflects the change only after a later total.
			NobleFactors[(int)NobleUnrestFactors.LuxuryItems] = 0;
			foreach (TradeItem item in Settlement.TradeManager.ItemsAvailable)
			{
				if (item.Luxury)
					NobleFactors[(int)NobleUnrestFactors.LuxuryItems] -= SettlementRules.NobleUnrestLuxuryFactor;
			}
		} // UpdateSuppliedGoods

		public void UnitRecruited(int recPoolIndex)
		{
			SettlementRules.RecruitmentPool recPool = SettlementRules.RecruitmentPools[recPoolIndex];
			// A pool can count as both noble and peasant, in which case both counters move.
			if (recPool.IsNoble)
				nobleUnitsRecruitedThisTurn++;
			if (recPool.IsPeasant)
				peasantUnitsRecruitedThisTurn++;
			SetUnrestFromRecruitment();
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
		}

		public void CancelUnitRecruited(int recPoolIndex)
		{
			// Reverses UnitRecruited for the same pool and then recomputes the military-service
			// slots from the adjusted counters.
			SettlementRules.RecruitmentPool recPool = SettlementRules.RecruitmentPools[recPoolIndex];
			if (recPool.IsNoble)
				nobleUnitsRecruitedThisTurn--;
			if (recPool.IsPeasant)
				peasantUnitsRecruitedThisTurn--;

			SetUnrestFromRecruitment();
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
		}

		public void UpdateForLabour()
		{
			// Refreshes the labour count before the labour slot is derived from it.
			GetLabourThisTurn();
			SetUnrestFromLabour();
			TotalPeasantUnrestFactors();
		} // UpdateForLabour

		public void SetEffectForFoodSurplusRatio()
		{
			float needed = Settlement.PopManager.FoodNeeded;
			float avail = Settlement.PopManager.GetProjectedAvailableFood();
			float extra = avail - needed;
			// A zero difference gives ratio 0 without dividing; otherwise the ratio is the surplus
			// or shortage as a fraction of need.
			float ratio = extra == 0 ? 0 : extra / needed;
			int val;
			if (ratio < 0)
			{
				// Shortage raises unrest: needing 100 and having 80 gives ratio -0.2, so the value
				// is round(0.2 × shortage factor), capped at the maximum shortage value.
				val = Mathf.RoundToInt(-ratio * SettlementRules.PeasantUnrestFoodShortageFactor);
				if (val > SettlementRules.PeasantUnrestMaxFoodShortageFactor)
					val = SettlementRules.PeasantUnrestMaxFoodShortageFactor;
			}
			else
			{
				// Surplus gives a negative value, which lowers unrest, floored at minus the
				// maximum surplus value.
				val = Mathf.RoundToInt(-ratio * SettlementRules.PeasantUnrestFoodSurplusFactor);
				if (val < -SettlementRules.PeasantUnrestMaxFoodSurplusFactor)
					val = -SettlementRules.PeasantUnrestMaxFoodSurplusFactor;
			}
			PeasantFactors[(int)PeasantUnrestFactors.FoodSupply] = val;
		}

		public void UpdateForFood()
		{
			SetEffectForFoodSurplusRatio();
			TotalPeasantUnrestFactors();
		} // UpdateForFood

		public void UpdateForArmies()
		{
			//zero
			NobleFactors[(int)NobleUnrestFactors.Armies] = 0;
			PeasantFactors[(int)PeasantUnrestFactors.Armies] = 0;
			NobleFactors[(int)NobleUnrestFactors.Leaders] = 0;
			PeasantFactors[(int)PeasantUnrestFactors.Leaders] = 0;
			//look for armies in this settlement
			foreach (UnitStack st in UnitStack.OfPlayer(Settlement.Owner))
			{
				//armies
				if (ControlMap.ControllingSettlement(st.LastMapPos) == Settlement)
					AddSuppresionFromArmy(st);
				//leaders
				Leader ld = Leader.StackLeader(st);
				// The leader's effect goes to whichever settlement controls the leader's square,
				// which may be a different settlement of the same owner.
				if (ld != null)
					AddLeaderFactors(ld);
			}
			TotalPeasantUnrestFactors();
			TotalNobleUnrestFactors();
		} // UpdateForArmies

		public void UpdateForPopulation()
		{
			SetEffectsFromPopulation();
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
		} // UpdateFoPopulation

		public void UpdateForCourt()
		{
			// Leaves the RoyalCourt slot untouched when the court is disabled.
			if (!GameData.Current.UseRoyalCourt)
				return;
			float unhappinessToNobles = CharacterHelper.GetNobleUnhappinessFromCourt(Settlement.Owner);
			// Court-wide noble unhappiness plus this settlement's own noble value. This method
			// does not re-total; SetNewOwner totals after calling it.
			unhappinessToNobles += CharacterHelper.GetUnhappinessFromSettlementNobles(Settlement); //diffused from other settlements
			NobleFactors[(int)NobleUnrestFactors.RoyalCourt] = unhappinessToNobles;
		} // UpdateForCourt

		public static void UpdateAllForCourt(Player p)
		{
			if (!GameData.Current.UseRoyalCourt)
				return;
			// The court-wide value is computed once per player and then added to each settlement's
			// own value. No totals are recomputed here.
			float unhappinessToNobles = CharacterHelper.GetNobleUnhappinessFromCourt(p);
			foreach (Settlement castle in Settlement.OfPlayer(p))
			{
				int unhToSettlementNobles = CharacterHelper.GetUnhappinessFromSettlementNobles(castle);
				float nobleUnh = unhToSettlementNobles + unhappinessToNobles;
				castle.Unrest.NobleFactors[(int)NobleUnrestFactors.RoyalCourt] = nobleUnh;
			}
		}

		public void UpdateForEvents(bool recalcTotals=true)
		{
			PeasantFactors[(int)PeasantUnrestFactors.Events] = 0;
			NobleFactors[(int)NobleUnrestFactors.Events] = 0;
			foreach (EventEffectRecord rec in Settlement.EventEffects)
			{
				if (rec.Effect == EventEffectType.PeasantUnrest)
					PeasantFactors[(int)PeasantUnrestFactors.Events] += (int)rec.Parameter;
				else if (rec.Effect == EventEffectType.NobleUnrest)
					NobleFactors[(int)NobleUnrestFactors.Events] += (int)rec.Parameter;
			}
			// BeginUpdateForNewTurn passes false because UpdateAll totals every settlement
			// afterwards.
			if (recalcTotals)
			{
				TotalNobleUnrestFactors();
				TotalPeasantUnrestFactors();
			}
		}

		public void SetNewHomeBonus(int bonus)
		{
			// The stored bonus is reapplied at each turn start and then reduced by one. Bonus 5
			// gives -5 now, -5 at the next turn start, then -4, and so on until 0.
			recentFoundationBonus = bonus;
			NobleFactors[(int)NobleUnrestFactors.NewHome] = -recentFoundationBonus;
			PeasantFactors[(int)PeasantUnrestFactors.NewHome] = -recentFoundationBonus;
			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
		}
		public void SetRecentlyCapturedBonus(int bonus)
		{
			// Works like SetNewHomeBonus but affects only nobles.
			recentCaptureBonus = bonus;
			NobleFactors[(int)NobleUnrestFactors.RecentlyCaptured] = -recentCaptureBonus;
			TotalNobleUnrestFactors();
		}

		public void SetNewOwner()
		{
			// Both faction slots restart at zero before the new owner's capabilities are applied.
			PeasantFactors[(int)PeasantUnrestFactors.Faction] = 0;
			NobleFactors[(int)NobleUnrestFactors.Faction] = 0;
			Irrelevant.Assets.Scripts.CoreTypes.CapabilityList caps = Settlement.Owner.Capabilities;
			// Happiness takes precedence: if the owner has both happiness and unrest capabilities,
			// only the happiness level counts, as a negative value.
			if (caps.Has(CapabilityType.PeasantHappiness))
				PeasantFactors[(int)PeasantUnrestFactors.Faction] -= caps.Level(CapabilityType.PeasantHappiness);
			else if (caps.Has(CapabilityType.PeasantUnrest))
				PeasantFactors[(int)PeasantUnrestFactors.Faction] = caps.Level(CapabilityType.PeasantUnrest);

			if (caps.Has(CapabilityType.NobleHappiness))
				NobleFactors[(int)NobleUnrestFactors.Faction] -= caps.Level(CapabilityType.NobleHappiness);
			else if (caps.Has(CapabilityType.NobleUnrest))
				NobleFactors[(int)NobleUnrestFactors.Faction] = caps.Level(CapabilityType.NobleUnrest);

			// The court effect depends on the owner, so it is refreshed before totalling.
			UpdateForCourt();

			TotalNobleUnrestFactors();
			TotalPeasantUnrestFactors();
		}


		public void SetNobleLocalUnrest(int val)
		{
			// Overrides the random-walk local factor; BeginUpdateForNewTurn keeps drifting it from
			// this value.
			NobleFactors[(int)NobleUnrestFactors.LocalFactors] = val;
			TotalNobleUnrestFactors();
		}

		public void SetPeasantLocalUnrest(int val)
		{
			PeasantFactors[(int)PeasantUnrestFactors.LocalFactors] = val;
			TotalPeasantUnrestFactors();
		}

		public void RebelledToNobles()
		{
			// Local and authority slots are cleared, and the capture bonus then offsets unrest for
			// the new rebel owner.
			NobleFactors[(int)NobleUnrestFactors.LocalFactors] = 0;
			NobleFactors[(int)NobleUnrestFactors.Authority] = 0;
			NobleFactors[(int)NobleUnrestFactors.InsufficientAuthority] = 0;
			SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
			// Zeroing both remembered values means the next grievance pass sees no earlier noble
			// level to compare against.
			oldNoblePG = oldNobleUnrest = 0;
			SetDistanceToCapitalFactor();
			TotalNobleUnrestFactors();
		}

		public void RememberLabourForTurn()
		{
			GetLabourThisTurn();
			// With no labour this turn the memory decays by a difficulty-based amount, floored at
			// 0; otherwise it grows. For example, 10 remembered plus 4 this turn gives 14, and a
			// later idle turn with 3 forgotten gives 11.
			if (peasantLabourThisTurn == 0)
			{
				previousPeasantLabour -= Difficulty.PeasantUnrestLaborForgottenPerTurn(Settlement.Owner.IsHuman);
				Utils.ClampMin(ref previousPeasantLabour, 0);
			}
			else
				previousPeasantLabour += peasantLabourThisTurn;
		} // RememberLabourForTurn

		public bool CanCollectIncome()
		{
			Faction f = Settlement.Owner.Faction;
			// Bandit and rebel owners always collect; otherwise collection needs noble unrest
			// below the blocking threshold.
			if (f.IsBandit || f.IsNobleRebel || f.IsPeasantRebel)
				return true;
			return NobleUnrest < SettlementRules.MinNobleUnrestToBlockTaxes;
		}
		/// <summary>Returns a number from 0.0 to 1.0 representing the fraction of entrepreneur PG that the settlement will send this turn.</summary>
		public float GetIncomeModifier()
		{
			Faction f = Settlement.Owner.Faction;
			if (f.IsBandit || f.IsPeasantRebel)
				return 1;
			if (PeasantUnrest < SettlementRules.MinPeaantUnrestToBlockTaxes)
				return 1;
			// Falls linearly from 1 at the threshold to 0 at 100. With a threshold of 50 and
			// unrest 75 this gives 1 - 25/50 = 0.5. Integer unrest is divided by a float, so the
			// division is not truncated.
			float mod = 1 - (PeasantUnrest - SettlementRules.MinPeaantUnrestToBlockTaxes) / (100f - SettlementRules.MinPeaantUnrestToBlockTaxes);
			mod = mod.Clamp(0, 1);
			return mod;
		}

		public bool CanRecruitPeasants()
		{
			Faction f = Settlement.Owner.Faction;
			// Bandit and peasant-rebel owners are never blocked from recruiting peasants.
			if (f.IsBandit || f.IsPeasantRebel)
				return true;
			return PeasantUnrest < SettlementRules.MinPeasantUnrestToBlockRecruitment;
		}
		public bool CanRecruitNobles()
		{
			Faction f = Settlement.Owner.Faction;
			if (f.IsBandit || f.IsNobleRebel || f.IsNobleRebel)
				return true;
			return NobleUnrest < SettlementRules.MinNobleUnrestToBlockRecruitment;
		}
		public bool IsNobleRevoltDanger()
		{
			Faction f = Settlement.Owner.Faction;
			// Bandit and rebel owners are never at risk of a new noble revolt.
			if (f.IsBandit || f.IsNobleRebel || f.IsPeasantRebel)
				return false;
			return NobleUnrest >= SettlementRules.MinNobleUnrestForNewRevolt;
		}
		public bool IsPeasantRevoltDanger()
		{
			Faction f = Settlement.Owner.Faction;
			// Only bandit and peasant-rebel owners are excluded from peasant revolt risk.
			if (f.IsBandit || f.IsPeasantRebel)
				return false;
			return PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewRevolt;
		}

		public bool AnyNobleEffects()
		{
			Faction f = Settlement.Owner.Faction;
			if (f.IsBandit || f.IsNobleRebel || f.IsPeasantRebel)
				return false;
			// Reports whether noble unrest has reached any of the blocking or revolt-joining
			// thresholds.
			return NobleUnrest >= SettlementRules.MinNobleUnrestToBlockRecruitment ||
				NobleUnrest >= SettlementRules.MinNobleUnrestToBlockTaxes ||
					NobleUnrest >= SettlementRules.MinNobleUnrestToJoinRevolt;
		}

		public bool AnyPeasantEffects()
		{
			Faction f = Settlement.Owner.Faction;
			if (f.IsBandit || f.IsPeasantRebel)
				return false;
			// Like AnyNobleEffects, but it also counts the new-bandits threshold.
			return PeasantUnrest >= SettlementRules.MinPeasantUnrestToBlockRecruitment ||
				PeasantUnrest >= SettlementRules.MinPeaantUnrestToBlockTaxes ||
					PeasantUnrest >= SettlementRules.MinPeasantUnrestToJoinRevolt ||
						PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewBandits;
		}

		/// <summary>
		/// The army and leader factors are negative, so subtracting them removes the
		/// suppression. The result is the level before suppression, but it can be above 100 because
		/// the total was clamped.
		/// </summary>
		public float UnsuppressedNobleUnrest()
		{
			float unsuppressedLevel = NobleUnrest;
			// Subtract negative factors to get what unrest would be without suppression.
			unsuppressedLevel -= NobleFactors[(int)NobleUnrestFactors.Armies];
			unsuppressedLevel -= NobleFactors[(int)NobleUnrestFactors.Leaders];
			return unsuppressedLevel;
		}

		public float UnsuppressedPeasantUnrest()
		{
			// Mirrors UnsuppressedNobleUnrest: removing the negative army and leader slots from
			// the clamped total.
			float unsuppressedLevel = PeasantUnrest;
			// Subtract negative factors to get what unrest would be without suppression.
			unsuppressedLevel -= PeasantFactors[(int)PeasantUnrestFactors.Armies];
			unsuppressedLevel -= PeasantFactors[(int)PeasantUnrestFactors.Leaders];
			return unsuppressedLevel;
		}

		public void CheckForNewRebellionsAndBandits()
		{
			// At most one outcome per call, checked in priority order: noble revolt, then peasant
			// revolt, then bandits.
			bool newNobleRevolt = false, newPeasantRevolt = false;
			Player plr = Settlement.Owner;
			if (plr.Faction.IsBandit)
				return;
			// A noble revolt needs unrest at the threshold, no turmoil turns left, a non-rebel
			// owner and a settlement that RebellionHelper allows to rebel.
			if (NobleUnrest >= SettlementRules.MinNobleUnrestForNewRevolt && Settlement.TurmoilTurnsLeft == 0 && !plr.Faction.IsNobleRebel && !plr.Faction.IsPeasantRebel
				&& RebellionHelper.SettlementCanRebel(Settlement))
			{
				// The chance scales from 0 at the threshold to 1 at 100, plus 0.1. With a
				// threshold of 70 and unrest 85 this gives 15/30 + 0.1 = 0.6, which is clamped to
				// the maximum and then scaled by difficulty.
				float chance = (NobleUnrest - SettlementRules.MinNobleUnrestForNewRevolt) /
					(100f - SettlementRules.MinNobleUnrestForNewRevolt);
				chance += 0.1f;
				chance = chance.Clamp(0, SettlementRules.MaxRebellionChance);
				chance *= Difficulty.GetRebellionChanceModifier(plr.IsHuman);
				// Uses the owner's PlayerRandom, so the result depends on that stream's position.
				if (Settlement.Owner.PlayerRandom.NextDouble() <= chance)
				{
					RebellionHelper.StartNewNobleRebellion(Settlement);
					newNobleRevolt = true;
				}
			}
			if (!newNobleRevolt)
			{
				// An AI player's capital is exempt from peasant revolts.
				bool isImportantCapital = plr.IsAI && plr.Capital == Settlement;
				if (PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewRevolt && Settlement.TurmoilTurnsLeft == 0 && !plr.Faction.IsPeasantRebel && !isImportantCapital
					&& RebellionHelper.SettlementCanRebel(Settlement))
				{
					float chance = (PeasantUnrest - SettlementRules.MinPeasantUnrestForNewRevolt) /
						(100f - SettlementRules.MinPeasantUnrestForNewRevolt);
					chance += 0.1f;
					chance = chance.Clamp(0, SettlementRules.MaxRebellionChance);
					chance *= Difficulty.GetRebellionChanceModifier(plr.IsHuman);
					if (Settlement.Owner.PlayerRandom.NextDouble() <= chance)
					{
						RebellionHelper.StartNewPeasantRebellion(Settlement);
						newPeasantRevolt = true;
					}
				}
			}
			// Bandits are checked only when no revolt began this call. Unlike revolts, bandits do
			// not require zero turmoil turns or SettlementCanRebel.
			if (!newNobleRevolt && !newPeasantRevolt && PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewBandits && !plr.Faction.IsPeasantRebel && !plr.Faction.IsBandit)
			{
				float chance = (PeasantUnrest - SettlementRules.MinPeasantUnrestForNewBandits) /
						(100f - SettlementRules.MinPeasantUnrestForNewBandits);
				chance += 0.1f;
				chance = chance.Clamp(0, SettlementRules.MaxBanditChance);
				chance *= Difficulty.GetBanditChanceModifier(Settlement.Owner.IsHuman);
				// For human players on Beginner, the chance is set to zero before turn 50.
				if (GameData.Current.DifficultyLevel == Difficulty.Level.Beginner && Settlement.Owner.IsHuman && GameController.CurrentTurn < 50)
					chance = 0;
				if (Settlement.Owner.PlayerRandom.NextDouble() <= chance)
					RebellionHelper.CreateBandits(Settlement);
			}

		}

		internal void OnGameLoaded()
		{
			// Array.Resize keeps existing slots, zero-fills added ones and drops any beyond Num,
			// so arrays loaded with a different length match the enum again.
			if (PeasantFactors.Length != (int)PeasantUnrestFactors.Num)
				Array.Resize(ref PeasantFactors, (int)PeasantUnrestFactors.Num);
			if (NobleFactors.Length != (int)NobleUnrestFactors.Num)
				Array.Resize(ref NobleFactors, (int)NobleUnrestFactors.Num);
		}

		/// <summary>
		/// Each entry's position is its index into NobleFactors, and Num is the array length rather
		/// than a factor.
		/// </summary>
		public enum NobleUnrestFactors
		{
			LocalFactors,
			DistanceToCapital,
			Edicts,
			InsufficientAuthority,
			MilitaryService,
			Buildings,
			Bandits,
			Culture,
			Authority,
			LuxuryItems,
			Armies, Leaders,
			PreviousGrievances, NewHome, RecentlyCaptured,
			Faction, Events,
			Offices,
			RoyalCourt,
			Num
		}

		/// <summary>
		/// Each entry's position is its index into PeasantFactors, and Num is the array length.
		/// </summary>
		public enum PeasantUnrestFactors
		{
			LocalFactors,
			Edicts, MilitaryService, LaborService, Buildings,
			Bandits, Culture, Authority,
			Armies, Leaders,
			PreviousGrievances, Population, FoodSupply, NewHome,
			Faction, Events,
			Offices,
			Num
		}
		internal uint GetCRC()
		{
			// Hashes every factor slot and private counter in a fixed order. The two public totals
			// are left out because they are derived from the factors. Any state not included here
			// is not covered by the checksum.
			CRC32 crc = new CRC32();
			for (int i = 0; i < (int)NobleUnrestFactors.Num; i++)
				crc.Include(NobleFactors[i]);
			for (int i = 0; i < (int)PeasantUnrestFactors.Num; i++)
				crc.Include(PeasantFactors[i]);
			crc.Include(oldNobleUnrest);
			crc.Include(oldPeasantUnrest);
			crc.Include(nobleUnitsRecruitedThisTurn);
			crc.Include(nobleUnitsRecruitedPreviously);
			crc.Include(peasantUnitsRecruitedThisTurn);
			crc.Include(peasantUnitsRecruitedPreviously);
			crc.Include(oldNoblePG);
			crc.Include(oldPeasantPG);
			crc.Include(peasantLabourThisTurn);
			crc.Include(previousPeasantLabour);
			crc.Include(recentFoundationBonus);
			crc.Include(recentCaptureBonus);
			return crc.CRC;
		}

		public static void UpdateForEdicts(Player p)
		{
			// Culture and authority are refreshed for every player, not just p, before p's edict
			// slots are rebuilt.
			SetCultureAndAuthorityFactors();
			foreach (Settlement castle in Settlement.OfPlayer(p))
			{
				castle.Unrest.SetEffectsForEdicts();
				castle.Unrest.TotalNobleUnrestFactors();
				castle.Unrest.TotalPeasantUnrestFactors();
			}
		} // UpdateForEdicts
		public static void UpdateForOffices(Player p)
		{
			SetCultureAndAuthorityFactors();
			foreach (Settlement castle in Settlement.OfPlayer(p))
			{
				castle.Unrest.SetEffectForOffices();
				castle.Unrest.TotalNobleUnrestFactors();
				castle.Unrest.TotalPeasantUnrestFactors();
			}
		} // UpdateForOffices
		public static void SetCultureAndAuthorityFactors()
		{
			// Refreshes culture and authority for every player in turn.
			foreach (Player p in Player.Players)
				UpdateForCultureAndAuthority(p);
		}
		public static void UpdateForCultureAndAuthority(Player p)
		{
			//culture applies to all, and should capture changes from edicts too
			int countPlayerSettlements = p.GetAuthority();
			// Authority surplus or shortage relative to the settlement count, shared by all of the
			// player's settlements.
			int extraAuthorityNeeded = countPlayerSettlements - Settlement.NumSettlements(p); //possibly differs from the current number of settlements
			foreach (Settlement castle in Settlement.OfPlayer(p))
			{
				castle.Unrest.SetAuthorityEffect(extraAuthorityNeeded);
				castle.Unrest.SetCultureEffect();
				castle.Unrest.TotalNobleUnrestFactors();
				castle.Unrest.TotalPeasantUnrestFactors();
			}
		}

		public static void UpdateAll()
		{
			foreach (Settlement castle in Settlement.Settlements)
				castle.Unrest.BeginUpdateForNewTurn();
			foreach (UnitStack st in UnitStack.Stacks)
				AddArmyFactors(st);
			foreach (Leader ld in Leader.Leaders)
				AddLeaderFactors(ld);
			SetCultureAndAuthorityFactors();
			foreach (Player p in Player.Players)
				UpdateAllForCourt(p);
			foreach (Settlement castle in Settlement.Settlements)
			{
				UnrestManager unrest = castle.Unrest;
				// The first total gives the level without grievances, which
				// UpdatePreviousGrievances compares with last turn's.
				unrest.TotalNobleUnrestFactors();
				unrest.TotalPeasantUnrestFactors();
				unrest.UpdatePreviousGrievances();
				// The second total includes the grievance factor just set.
				unrest.TotalNobleUnrestFactors();
				unrest.TotalPeasantUnrestFactors();
				// The final totals become next turn's baseline.
				unrest.oldNobleUnrest = unrest.NobleUnrest;
				unrest.oldPeasantUnrest = unrest.PeasantUnrest;
			}
			// No revolt or bandit rolls happen before turn 2.
			if (GameController.CurrentTurn >= 2)
			{
				foreach (Settlement castle in Settlement.Settlements)
					castle.Unrest.CheckForNewRebellionsAndBandits();
			}
		} // UpdateAll

		public static void CapitalMoved(Player p)
		{
			// Same counting as UpdateAfterFounding; the distance and authority slots both depend
			// on the capital's position.
			int numSettlements = 0;
			foreach (Settlement castle in Settlement.OfPlayer(p))
			{
				numSettlements++;
			}
			int authority = p.GetAuthority();
			int extraAuthorityNeeded = authority - numSettlements;
			foreach (Settlement castle in Settlement.OfPlayer(p))
			{
				castle.Unrest.SetDistanceToCapitalFactor();
				castle.Unrest.SetAuthorityEffect(extraAuthorityNeeded);
				castle.Unrest.TotalNobleUnrestFactors();
				castle.Unrest.TotalPeasantUnrestFactors();
			}
		} // CapitalMoved

		private void TotalNobleUnrestFactors()
		{
			int val = 0;
			// Each factor is rounded before summing, so three factors of 0.4 total 0, not 1. The
			// sum is then clamped to 0..100.
			for (int i = 0; i < (int)NobleUnrestFactors.Num; i++)
				val += Mathf.RoundToInt(NobleFactors[i]);
			NobleUnrest = val.Clamp(0, 100);
		} // TotalNobleUnrestFactors

		private void TotalPeasantUnrestFactors()
		{
			int val = 0;
			for (int i = 0; i < (int)PeasantUnrestFactors.Num; i++)
				val += Mathf.RoundToInt(PeasantFactors[i]);
			PeasantUnrest = val.Clamp(0, 100);
		} // TotalPeasantUnrestFactors

		private void BeginUpdateForNewTurn()
		{
			float maxUnrestChange = SettlementRules.NobleUnrestRandomChange;
			// Uniform draw in [-max, max]: a draw of 0.75 with max 2 gives 0.75 × 4 - 2 = 1. The
			// bias then shifts it, and the result is clamped between 0 and the difficulty cap.
			float unrestRandomChange = (float)Settlement.Owner.PlayerRandom.NextDouble() * 2 * maxUnrestChange - maxUnrestChange;
			unrestRandomChange += SettlementRules.NobleUnrestBias;
			float val = unrestRandomChange + NobleFactors[(int)NobleUnrestFactors.LocalFactors];
			val = Mathf.Clamp(val, 0, Difficulty.GetMaxNobleLocalUnrest(Settlement.Owner.IsHuman));
			NobleFactors[(int)NobleUnrestFactors.LocalFactors] = val;

			maxUnrestChange = SettlementRules.PeasantUnrestRandomChange;
			unrestRandomChange = (float)Settlement.Owner.PlayerRandom.NextDouble() * 2 * maxUnrestChange - maxUnrestChange;
			unrestRandomChange += SettlementRules.PeasantUnrestBias;
			val = unrestRandomChange + PeasantFactors[(int)PeasantUnrestFactors.LocalFactors];
			val = Mathf.Clamp(val, 0, Difficulty.GetMaxPeasantLocalUnrest(Settlement.Owner.IsHuman));
			PeasantFactors[(int)PeasantUnrestFactors.LocalFactors] = val;

			// Computes the real distance once the placeholder set in the constructor is still
			// present.
			if (NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] == float.MaxValue)
				SetDistanceToCapitalFactor();
			UpdateSuppliedGoods();
			// Rolls this turn's recruit count into memory before the military-service slots are
			// recomputed from it.
			RememberMilitaryUnitsRecruited();
			SetUnrestFromRecruitment();
			SetEffectForFoodSurplusRatio();
			GetLabourThisTurn();
			SetUnrestFromLabour();
			// The bonuses are applied before they are decremented, so each value lasts one full
			// turn.
			NobleFactors[(int)NobleUnrestFactors.NewHome] = -recentFoundationBonus;
			NobleFactors[(int)NobleUnrestFactors.RecentlyCaptured] = -recentCaptureBonus;
			PeasantFactors[(int)PeasantUnrestFactors.NewHome] = -recentFoundationBonus;
			if (recentCaptureBonus > 0)
				recentCaptureBonus--;
			if (recentFoundationBonus > 0)
				recentFoundationBonus--;
			SetEffectsForEdicts();
			SetEffectForOffices();
			SetEffectsFromPopulation();
			UpdateForEvents(false); //delay TotalFactors to next step, to save on processing
			// Clear out numbers that will get counted later
			NobleFactors[(int)NobleUnrestFactors.Armies] = 0;
			NobleFactors[(int)NobleUnrestFactors.Leaders] = 0;
			NobleFactors[(int)NobleUnrestFactors.PreviousGrievances] = 0; //will get set at the end, to get the diffusion after settlement total factors, and rounding
			NobleFactors[(int)NobleUnrestFactors.Bandits] = 0;
			PeasantFactors[(int)PeasantUnrestFactors.Armies] = 0;
			PeasantFactors[(int)PeasantUnrestFactors.Leaders] = 0;
			PeasantFactors[(int)PeasantUnrestFactors.PreviousGrievances] = 0; //will get set at the end, to get the diffusion after settlement total factors, and rounding
		}

		private void SetEffectsForEdicts()
		{
			PlayerEdictSet set = Settlement.Owner.Edicts;
			// Net edict effect: unrest minus happiness.
			NobleFactors[(int)NobleUnrestFactors.Edicts] = set.NobleUnrest - set.NobleHappiness;
			PeasantFactors[(int)PeasantUnrestFactors.Edicts] = set.PeasantUnrest - set.PeasantHappiness;
		}

		private void SetEffectForOffices()
		{
			OfficeEffectsManager effects = Settlement.Owner.GovernmentEffects;
			// When the owner has no government effects, the office slots keep their previous
			// values.
			if (effects != null)
			{
				NobleFactors[(int)NobleUnrestFactors.Offices] = effects.Effects[(int)OfficeEffect.NobleUnhappinessFromCourt];
				PeasantFactors[(int)PeasantUnrestFactors.Offices] = effects.Effects[(int)OfficeEffect.PeasantUnhappinessLocal];
				int corruptionIdx = OfficeBudget.BudgetIdxForEffect[(int)OfficeEffect.Corruption];
				// The corruption level is scaled by 100 and truncated, so 0.257 adds 25 peasant
				// unrest.
				int lvl = (int)(effects.Budgets[corruptionIdx].CorruptionLevel * 100);
				PeasantFactors[(int)PeasantUnrestFactors.Offices] += lvl;
			}
		}

		private void SetDistanceToCapitalFactor()
		{
			Settlement capital = Settlement.Owner.Capital;
			// Distance adds nothing when the owner has no capital, when this settlement is the
			// capital, or when an edict disables the distance effect.
			if (capital == null || capital == Settlement || Settlement.Owner.Edicts.NoDistanceAuthorityEffect)
				NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] = 0;
			else
			{
				int dist = Settlement.Square.Distance(capital.Square);
				float factor = Settlement.Owner.Capabilities.Has(CapabilityType.Nomadism) ? SettlementRules.NomadDistanceToCapitalUnrestFactor : SettlementRules.DistanceToCapitalUnrestFactor;
				// Linear in distance: 12 squares with a factor of 4 gives 3. Nomadic owners use
				// their own factor.
				float val =  dist / factor;
				NobleFactors[(int)NobleUnrestFactors.DistanceToCapital] = val; // no rounding, for more continuous effects
			}
		} // SetDistanceToCapitalFactor

		private void SetUnrestFromRecruitment()
		{
			// This turn's recruits plus the remembered count, scaled and rounded.
			int nobleRecruits = nobleUnitsRecruitedThisTurn + nobleUnitsRecruitedPreviously;
			NobleFactors[(int)NobleUnrestFactors.MilitaryService] = Mathf.RoundToInt(nobleRecruits * SettlementRules.NobleUnrestMilitaryServiceFactor);
			int peasantRecruits = peasantUnitsRecruitedThisTurn + peasantUnitsRecruitedPreviously;
			PeasantFactors[(int)PeasantUnrestFactors.MilitaryService] = Mathf.RoundToInt(peasantRecruits * SettlementRules.PeasantUnrestMilitaryServiceFactor);
		} // SetUnrestFromRecruitment

		private void SetUnrestFromLabour()
		{
			GetLabourThisTurn();
			int totalLabour = peasantLabourThisTurn + previousPeasantLabour;
			// Integer division truncates: 17 labour with a divisor of 5 gives 3.
			int unrest = totalLabour / Difficulty.PeasantUnrestDivisor(Settlement.Owner.IsHuman);
			PeasantFactors[(int)PeasantUnrestFactors.LaborService] = unrest;
		} // SetUnrestFromLabour

		private void GetLabourThisTurn()
		{
			short[] lab = Settlement.PopManager.GetLaborAllocation();
			// Peasant labour is the sum of the craftsmen, builders, both farmer kinds and miners
			// in the current allocation.
			int peasLab = lab[(int)PopulationType.Craftsmen] + lab[(int)PopulationType.Builders] + lab[(int)PopulationType.Farmers] + lab[(int)PopulationType.Farmers2] + lab[(int)PopulationType.Miners];
			peasantLabourThisTurn = peasLab;
		}

		private void RememberMilitaryUnitsRecruited()
		{
			// Memory fades by one per idle turn and never goes below 0; otherwise it absorbs this
			// turn's count. For example, 3 remembered with 2 recruited gives 5, and a following
			// idle turn gives 4.
			if (nobleUnitsRecruitedThisTurn == 0)
			{
				nobleUnitsRecruitedPreviously--;
				Utils.ClampMin(ref nobleUnitsRecruitedPreviously, 0);
			}
			else
				nobleUnitsRecruitedPreviously += nobleUnitsRecruitedThisTurn;
			nobleUnitsRecruitedThisTurn = 0;

			if (peasantUnitsRecruitedThisTurn == 0)
			{
				peasantUnitsRecruitedPreviously--;
				Utils.ClampMin(ref peasantUnitsRecruitedPreviously, 0);
			}
			else
				peasantUnitsRecruitedPreviously += peasantUnitsRecruitedThisTurn;
			peasantUnitsRecruitedThisTurn = 0;

		} // RememberMilitaryUnitsRecruited

		/// <summary>Provide some "inertia" to the change in the unrest levels by taking into account
		/// the change in the perceived unrest factors during the previous turn to determine
		/// the previous grievances factor.
		/// </summary>
		private void UpdatePreviousGrievances()
		{
			int newNobleFactor = 0;
			int newPeasantFactor = 0;
			// Last turn's final total minus its grievance factor is last turn's level without
			// grievances, floored at 0.
			float nobleUnrestChange = oldNobleUnrest - oldNoblePG; // difference between what was perceived the previous turn and what was experienced
			Utils.ClampMin(ref nobleUnrestChange, 0f); // ignore any decreases in the factors
			float nobleAns = NobleUnrest - nobleUnrestChange;
			// Only a fall adds grievances. Last turn 60 and now 40 gives -20, so with a decay of
			// 0.5 the factor is 10. A rise leaves it at 0.
			if (nobleAns < 0)
				newNobleFactor = Mathf.RoundToInt(-nobleAns * SettlementRules.UnrestPreviousGrievencesDecay);
			float peasantUnrestChange = oldPeasantUnrest - oldPeasantPG;
			Utils.ClampMin(ref peasantUnrestChange, 0f);
			float peasantAns = PeasantUnrest - peasantUnrestChange;
			if (peasantAns < 0)
				newPeasantFactor = Mathf.RoundToInt(-peasantAns * SettlementRules.UnrestPreviousGrievencesDecay);
			NobleFactors[(int)NobleUnrestFactors.PreviousGrievances] = newNobleFactor;
			PeasantFactors[(int)PeasantUnrestFactors.PreviousGrievances] = newPeasantFactor;
			// Remembered so the next pass can remove this factor from its baseline.
			oldNoblePG = newNobleFactor;
			oldPeasantPG = newPeasantFactor;
		} // UpdatePreviousGrievances

		private void SetEffectsFromPopulation()
		{
			float val = 0;
			// Crowding adds unrest only above the threshold, rising linearly to the full factor at
			// density 1. With a threshold of 0.8 and density 0.9 it adds half the factor.
			float density = (float)Settlement.PopManager.TotalPopulation / Settlement.PopManager.MaxPopulation;
			if (density > SettlementRules.UnrestOvercrowdingThreshold)
			{
				float unitsOver = (density - SettlementRules.UnrestOvercrowdingThreshold) /
					(1f - SettlementRules.UnrestOvercrowdingThreshold);
				val = unitsOver * SettlementRules.UnrestOvercrowdingFactor;
			}
			PeasantFactors[(int)PeasantUnrestFactors.Population] = val;
		}

		private void SetAuthorityEffect(int excessAuthority)
		{
			if (excessAuthority < 0)
			{
				// A shortage of authority adds a penalty proportional to the deficit and cancels
				// any authority bonus.
				NobleFactors[(int)NobleUnrestFactors.InsufficientAuthority] = -excessAuthority * SettlementRules.NobleUnrestInsufficientAuthorityFactor;
				NobleFactors[(int)NobleUnrestFactors.Authority] = 0;
				PeasantFactors[(int)PeasantUnrestFactors.Authority] = 0;
			}
			else
			{
				NobleFactors[(int)NobleUnrestFactors.InsufficientAuthority] = 0;
				float ratio = 1;
				if (Settlement.Owner.Capital != null)
				{
					int dist = Settlement.Square.Distance(Settlement.Owner.Capital.Square);
					// Beyond the rule distance the bonus shrinks in proportion: a rule distance of
					// 5 and a settlement 10 squares away halves it.
					if (dist > SettlementRules.DistanceToCapitalUAuthorityFactor) // no effect within some distance of the capital
						ratio = (float)SettlementRules.DistanceToCapitalUAuthorityFactor / dist;
				}
				int nobleReduction = Mathf.RoundToInt(excessAuthority * ratio * SettlementRules.NobleUnrestAuthorityFactor);
				int peasantReduction =  Mathf.RoundToInt(excessAuthority * ratio * SettlementRules.PeasantUnrestAuthorityFactor);
				NobleFactors[(int)NobleUnrestFactors.Authority] = -nobleReduction;
				PeasantFactors[(int)PeasantUnrestFactors.Authority] = -peasantReduction;
			}
		} // SetAuthorityEffect

		private void SetCultureEffect()
		{
			int culture = Settlement.Owner.GetCulture();
			// Higher owner culture lowers both kinds of unrest by a scaled, rounded amount.
			int cultureNobleVal = Mathf.RoundToInt(culture * SettlementRules.NobleUnrestCultureFactor);
			int culturePeasantVal = Mathf.RoundToInt(culture * SettlementRules.PeasantUnrestCultureFactor);
			NobleFactors[(int)NobleUnrestFactors.Culture] = -cultureNobleVal;
			PeasantFactors[(int)PeasantUnrestFactors.Culture] = -culturePeasantVal;
		}

		private static void AddArmyFactors(UnitStack st)
		{
			Settlement castle;
			// Garrisoned stacks count for their own settlement; field stacks count for whichever
			// settlement controls their last map position, and none if no settlement controls it.
			if (st.InGarrison)
				castle = st.Settlement;
			else
			{
				castle = ControlMap.ControllingSettlement(st.LastMapPos);
				if (castle == null)
					return;
			}
			// Enemy stacks in the area give no suppression.
			if (castle.Owner == st.Player)
				castle.Unrest.AddSuppresionFromArmy(st);
		}

		internal void AddSuppresionFromArmy(UnitStack st)
		{
			int nobleSuppressionTotal = 0;
			int peasantSuppressionTotal = 0;
			foreach (GameUnit gu in st.Units)
			{
				// Each unit's suppression values are summed across the stack.
				nobleSuppressionTotal += SettlementRules.GetNobleSuppressionValue(gu);
				peasantSuppressionTotal += SettlementRules.GetPeasantSuppressionValue(gu);
			}
			int settlementPop = Settlement.PopManager.TotalPopulation;
			if (settlementPop == 0) // avoid divide-by-zero
				settlementPop = 1;
			// Suppression is divided by population, so the same army suppresses a small town more.
			// Zero population is treated as 1. The result is subtracted from the slot, so several
			// stacks add up.
			float nobleSuppression = (SettlementRules.NobleUnrestArmyFactor * nobleSuppressionTotal) / settlementPop;
			float peasantSuppression = (SettlementRules.PeasantUnrestArmyFactor * peasantSuppressionTotal) / settlementPop;
			NobleFactors[(int)NobleUnrestFactors.Armies] -= nobleSuppression;
			PeasantFactors[(int)PeasantUnrestFactors.Armies] -= peasantSuppression;
		}

		private static void AddLeaderFactors(Leader ld)
		{
			Settlement castle = ControlMap.ControllingSettlement(ld.Square);
			// A leader affects only a settlement of its own player that controls the leader's
			// square.
			if (castle == null || castle.Owner != ld.Player)
				return;
			castle.Unrest.SetLeaderEffects(ld);
		}

		private void SetLeaderEffects(Leader ld)
		{
			float nsv = -SettlementRules.GetNobleSuppressionValue(ld);
			float psv = -SettlementRules.GetPeasantSuppressionValue(ld);
			// Only the strongest leader counts: the slot keeps the most negative value, so leaders
			// worth 3 and 5 give -5, not -8.
			if (nsv < NobleFactors[(int)NobleUnrestFactors.Leaders])
				NobleFactors[(int)NobleUnrestFactors.Leaders] = nsv;
			if (psv < PeasantFactors[(int)PeasantUnrestFactors.Leaders])
				PeasantFactors[(int)PeasantUnrestFactors.Leaders] = psv;
		}

		#endregion

		/// <summary>
		/// Recruit counts for this turn and the fading memory of earlier turns, both used by
		/// SetUnrestFromRecruitment.
		/// </summary>
		private int nobleUnitsRecruitedThisTurn, nobleUnitsRecruitedPreviously;
		private int peasantUnitsRecruitedThisTurn, peasantUnitsRecruitedPreviously;
		/// <summary>
		/// The grievance factors set by the last UpdatePreviousGrievances pass.
		/// </summary>
		private float oldNoblePG, oldPeasantPG;
		/// <summary>
		/// Final totals from the previous turn, or the baseline set at creation or founding.
		/// </summary>
		private float oldNobleUnrest, oldPeasantUnrest;
		/// <summary>
		/// Peasant labour from the current allocation and the accumulated memory kept by
		/// RememberLabourForTurn.
		/// </summary>
		private int peasantLabourThisTurn, previousPeasantLabour;
		/// <summary>
		/// Turns of remaining foundation and capture relief, each reduced by one per turn until 0.
		/// </summary>
		private int recentFoundationBonus, recentCaptureBonus;
	} // class
}
