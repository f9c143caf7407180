using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame
{
	/// <summary>
	/// Game-wide rules run at the start of a turn (elimination, new leaders, what each player
	/// sees) and look-ups shared by the game, the AI and the screens.
	/// </summary>
	public static class GameHelper
	{
		#region start of turn

		/// <summary>
		/// A player with no settlement and no unit left is out of the game. Bandits come and go
		/// and are never eliminated.
		/// </summary>
		public static bool IsEliminated(Player p)
		{
			if (p.Eliminated) return true;
			if (p.Faction.IsBandit) return false;
			return !Settlement.Settlements.Exists(x => x.Owner == p) && !UnitStack.Stacks.Exists(x => x.Player == p && x.NumUnits > 0);
		}

		public static void TestForEliminatedFactions()
		{
			foreach (Player p in Player.Players)
				if (!p.Eliminated && IsEliminated(p))
					p.SetEliminated();
		}

		/// <summary>
		/// Without a royal court, leaders come from edicts: each player has its faction leader and
		/// one more for each leader that its edicts grant; a missing one joins at the capital, as a
		/// bodyguard like the player's other leaders.
		/// </summary>
		public static void CheckAndAddNewLeaders()
		{
			if (GameData.Current.UseRoyalCourt) return;
			foreach (Player p in Player.Players) {
				if (p.Eliminated || p.Capital == null) continue;
				List<Leader> leaders = Leader.OfPlayer(p).ToList();
				if (leaders.Count == 0 || leaders.Count >= 1 + p.Edicts.NumLeaders) continue;
				UnitType bodyguardType = leaders[0].BodyguardUnit.UnitType;
				for (int i = leaders.Count; i < 1 + p.Edicts.NumLeaders; i++) {
					GameUnit gu = StackHelper.CreateUnit(p, p.Capital.Square, bodyguardType);
					if (gu == null) break;
					string family, given;
					CharacterHelper.GetUnusedRandomName(p, out family, out given, false);
					Leader.CreateLeader(gu, given, family, 1, false, false, Leader.NewLeaderAbilities.General);
					gu.HasLeader = true;
				}
			}
		}

		/// <summary>
		/// A cancelled edict takes back the leaders it granted: the lowest ranked ones beyond what
		/// the remaining edicts allow (never the faction leader or heir).
		/// </summary>
		public static void RemoveLeaderFromEdict(Player p, Edict ed)
		{
			if (GameData.Current.UseRoyalCourt) return;
			List<Leader> leaders = Leader.OfPlayer(p).Where(x => !x.IsFactionLeader && !x.IsFactionHeir).ToList();
			int excess = Leader.OfPlayer(p).Count() - (1 + p.Edicts.NumLeaders);
			while (excess-- > 0 && leaders.Count > 0) {
				Leader lowest = leaders[0];
				foreach (Leader l in leaders)
					if (lowest.Outranks(l)) lowest = l;
				leaders.Remove(lowest);
				lowest.RemoveFromGame();
			}
		}

		/// <summary>
		/// Every player sees around its stacks and settlements, and the whole of its territory.
		/// </summary>
		public static void UpdateMapKnowledge()
		{
			foreach (UnitStack st in UnitStack.Stacks)
				st.Player.Knowledge.SetExploredRegion(st.LastMapPos, st.GetVisionRadius());
			foreach (Settlement set in Settlement.Settlements) {
				Player owner = set.Owner;
				if (owner == null) continue;
				owner.Knowledge.SetExploredRegion(set.Square, SettlementRules.SettlementVisionRadius);
				foreach (SPos pos in set.Territory.hexes)
					owner.Knowledge.SetExploredRegion(pos, 1);
			}
		}

		/// <summary>
		/// Drops the offers to p that can no longer be carried out: the proposer is out of the game
		/// or an item has lapsed.
		/// </summary>
		public static void RemoveInvalidDiplomaticOffers(Player p)
		{
			foreach (EventMessage mes in p.Messages.ToList()) {
				DiplomaticOfferMessage dom = mes as DiplomaticOfferMessage;
				if (dom == null) continue;
				Negotiation neg = dom.negotiation;
				bool valid = !neg.Proposer.Eliminated && DipHelper.OfferStillValid(neg);
				if (!valid)
					p.RemoveMessage(mes);
			}
		}

		#endregion

		#region look-ups

		/// <summary>
		/// The unit belongs to the player's era and, where the faction names a unit set (tag
		/// "UnitSet"), to that set.
		/// </summary>
		public static bool EraAndUnitSetSuitable(UnitType ut, Player p)
		{
			if (p.CurrentEra < ut.MinEra || p.CurrentEra > ut.MaxEra) return false;
			string set;
			if (!string.IsNullOrEmpty(ut.UnitSetName) && p.Faction.Tags.TryGetValue("UnitSet", out set))
				return ut.UnitSetName == set;
			return true;
		}

		/// <summary>
		/// An edict the player has not issued and may issue now that creates an office spending from this budget.
		/// </summary>
		public static Edict GetEdictForOfficeForBudget(Player p, BudgetSource source)
		{
			foreach (Edict ed in GetEdictsCreatingOfficeFor(source))
				if (!p.Edicts.IssuedEdicts.Contains(ed) && ed.StaticRequirements.Met(p) && ed.Requirements.Met(p))
					return ed;
			return null;
		}

		/// <summary>
		/// A technology the player lacks that an edict creating the office for this budget needs.
		/// </summary>
		public static Technology GetTechToControlBudget(Player p, BudgetSource source)
		{
			foreach (Edict ed in GetEdictsCreatingOfficeFor(source)) {
				if (!ed.StaticRequirements.Met(p)) continue;
				foreach (Requirement r in Requirements.AllSimpleRequirements(ed.Requirements)) {
					RequireTechnology rt = r as RequireTechnology;
					if (rt != null && rt.RequireTrue && rt.Item != null && !p.TechManager.HasTechnology(rt.Item))
						return rt.Item;
				}
			}
			return null;
		}

		static IEnumerable<Edict> GetEdictsCreatingOfficeFor(BudgetSource source)
		{
			foreach (Edict ed in Edict.Edicts) {
				foreach (Edict.Effect e in ed.Effects) {
					if (e.EffectType != EdictEffectType.CreateOffice) continue;
					CourtOffice office = CourtOffice.GetFromID(e.Name);
					if (office != null && office.BudgetEffects.Exists(x => x.Source == source)) {
						yield return ed;
						break;
					}
				}
			}
		}

		#endregion
	}
}
