/*
 * Moves settlements and armies over to noble or peasant rebel players, rolls per-turn defections
 * to active rebels, and spawns bandit stacks. A new rebellion picks or activates a rebel player
 * and declares war if needed. It then hands the settlement over through
 * MakeSettlementRebelToPlayer, pulls nearby field armies across, and tops up the garrison.
 * CheckDefectionsToRebels runs each active rebel player's defection pass, which scores stacks with
 * the ChanceOfJoining methods. Bandits appear next to a settlement's territory, or early in the
 * game near human capitals. All of it reads and changes shared global state: Player.Players,
 * Leader.Leaders, UnitStack.Map, Settlement.Map and ControlMap.
 */
#region usings

using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

#endregion

namespace Irrelevant.Assets.Scripts.CoreGame.Players {
	/// <summary>
	/// Stateless helper; every method works on the global player, leader, stack and settlement
	/// collections.
	/// </summary>
	static class RebellionHelper {
		#region rebels

		/// <summary>
		/// Reuses any existing player whose faction rebels against the owner's faction, and creates
		/// one only when none exists. The settlement must change hands before armies are pulled and
		/// the garrison is topped up, because both steps depend on the new ownership.
		/// </summary>
		public static void StartNewNobleRebellion(Settlement rebelSet) {
			bool createdNewPlayer = false;
			// Captured first because rebelSet.Owner becomes the rebel player once
			// MakeSettlementRebelToPlayer runs.
			Player originalPlayer = rebelSet.Owner;
			Player p = null;
			// Find returns the first match in Player.Players, or null when no rebel player for
			// this faction exists yet.
			p = Player.Players.Find(x => x.Faction.RebellionAgainst == originalPlayer.Faction);
			if (p == null) {
				createdNewPlayer = true;
				p = Player.MakeNobleRebelPlayer(originalPlayer);
			}
			p.SetActive();
			if (!originalPlayer.Relations.AtWar(p)) {
				p.Relations.DeclareWar(originalPlayer, rebelSet.Square, WarRecord.Reason.NobleRebellion);
			}
			MakeSettlementRebelToPlayer(rebelSet, p);
			MakeArmiesNearSettlementJoinRebellion(p, rebelSet, originalPlayer);
			// Must come after the transfer: AddRebelUnitsToGarrison picks recruitment pools from
			// the current owner's faction.
			AddRebelUnitsToGarrison(rebelSet);
			// A newly made rebel player has no capital, so the rebel settlement becomes it; an
			// existing rebel keeps its capital.
			if (p.Capital == null) {
				p.ChangeCapital(rebelSet);
			}
			if (originalPlayer.IsHuman) {
				var msg = new SettlementNobleRebellionMessage(rebelSet, createdNewPlayer);
				originalPlayer.AddMessage(msg);
			}
		}

		/// <summary>
		/// Prefers the peasant rebel player with the army nearest the settlement, unless a nearby
		/// player that accepts peasant rebels takes the settlement instead. Falls back to an
		/// inactive peasant rebel player when no rebel army is near enough.
		/// </summary>
		public static void StartNewPeasantRebellion(Settlement rebelSet) {
			bool createdNewPlayer = false;
			Player originalPlayer = rebelSet.Owner;
			Player rebelPlayer = null;
			int closest = int.MaxValue;
			foreach (Player p in Player.Players) {
				if (!p.Faction.IsPeasantRebel) {
					continue;
				}
				// Players with no stacks score int.MaxValue, which is never below the starting
				// value, so they are not picked here.
				var arm = GetClosestArmyDistance(p, rebelSet.Square);
				if (arm < closest) {
					closest = arm;
					rebelPlayer = p;
				}
			}
			// Passing rebelPlayer as the default means the alternate is dropped when a rebelPlayer
			// stack is at least as close; with a null rebelPlayer that check is skipped.
			Player alternatePlayer = GetAlternatePlayerToJoin(rebelSet.Square,
															  CapabilityType.AcceptsPeasantRebels, rebelPlayer);
			if (alternatePlayer == rebelSet.Owner) {
				alternatePlayer = null;
			}
			if ((alternatePlayer != null) && rebelSet.Owner.Relations.IsDirectOrIndirectOverlordOf(alternatePlayer)) {
				// No point rebelling to something we're already directly or indirectly overlord of.
				alternatePlayer = null;
			}
			if (alternatePlayer == null) {
				// Example: if the nearest peasant rebel army is 60 hexes away, the first inactive
				// peasant rebel player is used instead; if none is inactive, the distant one is
				// kept.
				if ((rebelPlayer == null) || (closest > 50)) {
					foreach (Player p in Player.Players) {
						if (!p.Faction.IsPeasantRebel) {
							continue;
						}
						if (p.Active) {
							continue;
						}
						rebelPlayer = p;
						break;
					}
				}
			}
			Player dest = rebelPlayer;
			// With an alternate player, no war is declared and no rebel player is activated; the
			// settlement simply joins that player.
			if (alternatePlayer == null) {
				if (dest == null) {
					return;
						// Possible if we're unable to activate any more peasant rebels.
				}
				if (!originalPlayer.Relations.AtWar(dest)) {
					dest.Relations.DeclareWar(originalPlayer, rebelSet.Square, WarRecord.Reason.Attack);
				}
				// Here dest and rebelPlayer are the same player.
				rebelPlayer.SetActive();
			}
			else {
				dest = alternatePlayer;
			}
			// A zero chance means the owner is friendly to rebels or too few garrison units come
			// from pools that join peasants. The units that would not join are killed; the rest
			// stay and follow the settlement.
			if (ChanceOfJoiningPeasantRebels(rebelSet.GarrisonStack) == 0) {
				// kill off all the garrison, because they won't be joining any rebellions and will just recruit that same force
				var toRemove = new List<GameUnit>(rebelSet.GarrisonStack.Units);
				foreach (GameUnit u in toRemove) {
					if (!u.UnitType.RecruitmentPool.WillJoinPeasentRebels) {
						StackHelper.KillUnit(u);
					}
				}
			}
			MakeSettlementRebelToPlayer(rebelSet, dest);
			MakeArmiesNearSettlementJoinRebellion(dest, rebelSet, originalPlayer);
			AddRebelUnitsToGarrison(rebelSet);
			if (originalPlayer.IsHuman) {
				var msg = new SettlementPeasantRebellionMessage(rebelSet, createdNewPlayer);
				originalPlayer.AddMessage(msg);
			}
			// Tells a local human receiver, typically an alternate player, that it has gained the
			// city.
			if (dest.IsLocalHuman) {
				string title = TextManager.Translate("EV Rebel City Joins Title");
				string msgText = TextManager.TranslateFormatted("EV Rebels City Joins Msg", rebelSet.Name);
				var msg = new PlayerLocationEventMessage(rebelSet.Name, title, msgText, "OE_Event_RebellionPeasant_01",
														 rebelSet.Square, true);
				dest.AddMessage(msg);
			}
		}

		/// <summary>
		/// Empties the garrison, changes the owner, then re-adds each unit after switching its
		/// control, so the units end up owned by the rebel player. Afterwards it moves leaders on
		/// the square, replaces the old owner's capital if needed, and reveals the territory to the
		/// new owner.
		/// </summary>
		public static void MakeSettlementRebelToPlayer(Settlement rebelSet, Player rebelPlayer) {
			Player oldOwner = rebelSet.Owner;
			// Clear the garrison first
			var oldGarison = new List<GameUnit>(rebelSet.GarrisonStack.Units);
			foreach (GameUnit u in oldGarison) {
				rebelSet.GarrisonStack.RemoveUnit(u, false, false);
			}
			// Now change the settlement over
			rebelSet.ChangeOwner(rebelPlayer, false);
			// Applies the same recent-capture unrest bonus that a conquest would give.
			rebelSet.Unrest.SetRecentlyCapturedBonus(SettlementRules.UnrestCaptureBonus);
			// Put the units back
			foreach (GameUnit u in oldGarison) {
				StackHelper.ChangeUnitControl(u, rebelPlayer);
				rebelSet.GarrisonStack.AddUnit(u);
			}
			rebelSet.GarrisonStack.ArrangeUnits();
			// Sort out leaders
			MakeLeadersRebel(oldOwner, rebelPlayer, rebelSet.Square);
			// Done after the transfer so FindNewCapital no longer sees this settlement as the old
			// owner's.
			if (oldOwner.Capital == rebelSet) {
				oldOwner.FindNewCapital();
			}
			rebelSet.Unrest.RebelledToNobles();
			// Update knowledge
			foreach (SPos s in rebelSet.Territory.hexes) {
				rebelPlayer.Knowledge.SetExploredRegion(s, 0);
			}
			foreach (SPos s in rebelSet.Territory.adjacentHexes) {
				rebelPlayer.Knowledge.SetExploredRegion(s, 0);
			}
			// Make sure we're active
			oldOwner.CheckStillActive();
			rebelPlayer.SetActive();
		}

		/// <summary>
		/// A settlement can rebel exactly when its garrison stack can.
		/// </summary>
		public static bool SettlementCanRebel(Settlement set) {
			if (!StackCanRebel(set.GarrisonStack)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Blocks rebellion when any faction leader or heir, of whatever player, stands on the
		/// stack's last map position. Scans every leader each call.
		/// </summary>
		public static bool StackCanRebel(UnitStack st) {
			foreach (Leader l in Leader.Leaders) {
				// Note that important leaders don't ride with garrisons
				if (l.Square != st.LastMapPos) {
					continue;
				}
				if (l.IsFactionHeir || l.IsFactionLeader) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Moves only originalPlayer's leaders standing on the hex. A leader or heir is logged as
		/// an error but still changes sides.
		/// </summary>
		public static void MakeLeadersRebel(Player originalPlayer, Player newPlayer, SPos hex) {
			foreach (Leader l in Leader.Leaders) {
				if (l.Square != hex) {
					continue;
				}
				if (l.Player != originalPlayer) {
					continue;
				}
				if (l.IsFactionHeir || l.IsFactionLeader) {
					MyDebug.Error("Units", "Faction leader or heir changing sides " + l.ToString());
				}

				// Make the leader rebel
				if (GameData.Current.UseRoyalCourt) {
					l.CourtCharacter.ChangePlayer(newPlayer);
				}
				else {
					l.ChangePlayer(newPlayer);
				}
			}
		}

		// ==========
		// Bandits
		// ==========

		public static void CreateBandits(Settlement set) {
			// Get all bandit faction players (should only be one)
			Player banditPlayer = Player.Players.Find(x => x.Faction.IsBandit);
			// Find returns the first bandit player; with none, no bandits can spawn.
			if (banditPlayer == null) {
				return;
			}
			// Work out which unit types they might spawn
			var possibleTypes = GetPossibleBanditUnitTypes(set);
			// if the player's using only modern units, just give up
			if (possibleTypes.Count == 0) {
				return;
			}
			// Work out where to spawn
			var movecap = new HexMoveCaps(possibleTypes, banditPlayer.Capabilities);
			var posOptions = new List<SPos>();
			// Candidate hexes lie just outside the settlement's territory, allow at least the
			// possible types to end there, and hold no stack or settlement.
			foreach (SPos s in set.Territory.adjacentHexes) {
				if (!movecap.CanEndIn(s)) {
					continue;
				}
				if (UnitStack.Map[s]) {
					continue;
				}
				if (Settlement.Map[s]) {
					continue;
				}
				posOptions.Add(s);
			}
			if (posOptions.Count == 0) {
				// Must not be any suitable hexes
				return;
			}
			// Draws from the settlement owner's random stream, not the global game random.
			int optPos = set.Owner.PlayerRandom.Next(posOptions.Count);
			SPos possPos = posOptions[optPos];
			// Check nothing else nearby
			if (UnitStack.Map.ExistsInRange(possPos, 6, x => x.Player == banditPlayer)) {
				return;
			}
			if (UnitStack.Map.ExistsInRange(possPos, 2, x => x.Player != banditPlayer)) {
				return;
			}
			// Work out the number of units
			int numUnits = set.Owner.PlayerRandom.Next(1, SettlementRules.MaxBanditUnitsToGenerate + 1);
			// Work out which units
			List<UnitType> whichOptions = PickBanditTypes(possibleTypes, set.Owner.PlayerRandom, numUnits);
			// Make sure they can go where we chose
			var movecap2 = new HexMoveCaps(whichOptions, banditPlayer.Capabilities);
			// Rechecked with the actual picks, since the chosen subset's move caps can differ from
			// those of all possible types.
			if (!movecap2.CanEndIn(possPos)) {
				return;
			}
			// Check for allies in the region
			Player alternatePlayer = GetAlternatePlayerToJoin(
				possPos, CapabilityType.AcceptsBandits, banditPlayer);
			if (alternatePlayer == null) {
				alternatePlayer = banditPlayer;
			}
			// Create the bandits
			var newUnits = new List<GameUnit>();
			foreach (UnitType u in whichOptions) {
				// Created with settlement id -1, unlike garrison recruits, which take the
				// settlement's UniqueID.
				var gu = new GameUnit(alternatePlayer, u, possPos, -1);
				newUnits.Add(gu);
			}
			var newstack = StackHelper.CreateStack(newUnits, alternatePlayer, possPos, null);
			// Only the bandit player needs activating; an alternate player is already playing.
			if (alternatePlayer == banditPlayer) {
				banditPlayer.SetActive();
			}
			else if (alternatePlayer.IsLocalHuman) {
				string msgText = TextManager.Translate("EV Bandits Join Msg");
				string title = TextManager.Translate("EV Bandits Join Title");
				var msg = new PlayerLocationEventMessage(title, title, msgText, "OE_Event_PillagedFarm_01", possPos, true);
				alternatePlayer.AddMessage(msg);
			}
			if (set.Owner.IsHuman) {
				var msg = new NewBanditsnMessage(set, possPos);
				set.Owner.AddMessage(msg);
			}
		}

		/// <summary>
		/// Each player's capability level is its search radius, and zero means no interest. The
		/// radius is cut below the best distance so far, so a later player wins only if strictly
		/// closer. Example: A's level 5 finds a stack at 3, so B's level 10 is cut to 2 and B wins
		/// only with a stack within 2. The search stops early at distance 1.
		/// </summary>
		private static Player GetAlternatePlayerToJoin(SPos hex, CapabilityType capabilityType, Player defaultFaction) {
			Player alternatePlayer = null;
			int alternateDist = int.MaxValue;
			foreach (Player p in Player.Players) {
				int cap = p.Capabilities.Level(capabilityType);
				if (cap == 0) {
					continue;
				}
				if (cap >= alternateDist) {
					cap = alternateDist - 1;
				}
				if (!UnitStack.Map.ExistsInRange(hex, cap, x => x.Player == p)) {
					continue;
				}
				foreach (UnitStack st in UnitStack.Map.EnumerateAllInRange(hex, cap)) {
					if (st.Player != p) {
						continue;
					}
					if ((hex.Distance(st.LastMapPos) < alternateDist)) {
						alternateDist = hex.Distance(st.LastMapPos);
						alternatePlayer = p;
						if (alternateDist == 1) {
							break;
						}
					}
				}
				if (alternateDist == 1) {
					break;
				}
			}
			// Returns null when the default player has a stack within the winning distance, so the
			// default wins ties.
			if (alternatePlayer != null && defaultFaction != null) {
				// check if there are any bandit armies in range, in this case we want the bandit player to take it over
				// rather than anyone else (hence the alternate distance for the default faction is one less that the
				// alternate)
				if (UnitStack.Map.ExistsInRange(hex, alternateDist, x => x.Player == defaultFaction)) {
					alternatePlayer = null;
				}
			}
			return alternatePlayer;
		}

		/// <summary>
		/// Picks with replacement, so the same type can appear several times; callers ensure
		/// unitTypes is non-empty.
		/// </summary>
		private static List<UnitType> PickBanditTypes(List<UnitType> unitTypes, Random random, int numUnits) {
			var ret = new List<UnitType>();
			for (int i = 0; i < numUnits; ++i) {
				UnitType u = unitTypes[random.Next(unitTypes.Count)];
				ret.Add(u);
			}
			return ret;
		}

		/// <summary>
		/// Builds a 0/1 mask over recruitment pools, set for pools whose units join peasant rebels,
		/// and asks the settlement which types those pools give.
		/// </summary>
		public static List<UnitType> GetPossibleBanditUnitTypes(Settlement set) {
			var which = new int[SettlementRules.RecruitmentPools.Count];
			for (int i = 0; i < which.Length; i++) {
				which[i] = SettlementRules.RecruitmentPools[i].WillJoinPeasentRebels ? 1 : 0;
			}
			var possibleTypes = SettlementHelper.GetUnitTypesAvailable(set, which);
			return possibleTypes;
		}

		/// <summary>
		/// Takes originalOwner's field stacks within JoinRebelRange that have no faction leader or
		/// heir on their hex. They must stand where no settlement, or the rebel settlement,
		/// controls the hex. For peasant rebels the stack's chance must be nonzero, but no roll is
		/// made.
		/// </summary>
		public static void MakeArmiesNearSettlementJoinRebellion(Player rebelPlayer, Settlement rebelSet, Player originalOwner) {
			// Find the armies
			var armies = new List<UnitStack>();
			foreach (UnitStack st in UnitStack.OfPlayer(originalOwner)) {
				if (st.InGarrison) {
					continue;
				}
				if (st.LastMapPos.Distance(rebelSet.Square) > SettlementRules.JoinRebelRange) {
					continue;
				}
				if (!StackCanRebel(st)) {
					continue;
				}
				if (rebelPlayer.Faction.IsPeasantRebel) {
					float chance = ChanceOfJoiningPeasantRebels(st);
					if (chance == 0) {
						continue;
					}
				}
				// Stacks inside another settlement's control stay loyal, so the rebellion only
				// spreads over its own area.
				Settlement controllingSet = ControlMap.ControllingSettlement(st.LastMapPos);
				if ((controllingSet == null) || (controllingSet == rebelSet)) {
					armies.Add(st);
				}
			}
			// Make them join
			foreach (UnitStack st in armies) {
				StackHelper.MakeStackChangeSides(st, rebelPlayer);
			}
			// Have any stray ones join the bandits
			if (rebelPlayer.Faction.IsPeasantRebel && !originalOwner.Faction.IsBandit) {
				Player banditPlayer = Player.Players.Find(x => x.Faction.IsBandit);
				// because we are using it to also clean up strays from rebellions to bandits we need to make sure
				// there is a bandit faction and we don't recurse in here with it
				if (banditPlayer != null) {
					MakeArmiesNearSettlementJoinRebellion(rebelPlayer, rebelSet, banditPlayer);
				}
			}
		}

		/// <summary>
		/// Includes garrison stacks; returns int.MaxValue when the player has no stacks.
		/// </summary>
		private static int GetClosestArmyDistance(Player p, SPos pos) {
			int ret = int.MaxValue;
			foreach (UnitStack st in UnitStack.OfPlayer(p)) {
				int d = pos.Distance(st.LastMapPos);
				if (d < ret) {
					ret = d;
				}
			}
			return ret;
		}

		/// <summary>
		/// Pools matching the owner's rebellion type count at least one unit, other pools are
		/// zeroed, and the total is clamped to free garrison space. Example: counts [0,3,2] with
		/// pools 0 and 1 matching give [1,3,0], so 4 units; a garrison at 7 of 8 takes only 1.
		/// </summary>
		private static void AddRebelUnitsToGarrison(Settlement set) {
			if (set.GarrisonStack.IsFull) {
				return;
			}
			int numToAdd = 0;
			bool nobleRebellion = (set.Owner.Faction.IsNobleRebel);
			// Holds the settlement's current unit counts per pool; the loop rewrites it into a
			// mask and count for GetUnitTypesAvailable.
			int[] which = set.PopManager.GetUnitsInRecruitmentPools();
			for (int i = 0; i < SettlementRules.RecruitmentPools.Count; i++) {
				bool willRecruit = false;
				if (SettlementRules.RecruitmentPools[i].WillJoinNobleRebels && nobleRebellion) {
					willRecruit = true;
				}
				if (SettlementRules.RecruitmentPools[i].WillJoinPeasentRebels && !nobleRebellion) {
					willRecruit = true;
				}
				if (willRecruit) {
					if (which[i] == 0) {
						which[i] = 1;
					}
					numToAdd += which[i];
				}
				else {
					which[i] = 0;
				}
			}
			var unitTypes = SettlementHelper.GetUnitTypesAvailable(set, which);
			if (unitTypes.Count == 0) {
				return;
			}
			if (set.GarrisonStack.NumUnits + numToAdd > set.GarrisonStack.GetMaxUnitsAllowed()) {
				numToAdd = set.GarrisonStack.GetMaxUnitsAllowed() - set.GarrisonStack.NumUnits;
			}
			for (int i = 0; i < numToAdd; i++) {
				// Each added unit is an independent random pick, so numbers per type do not follow
				// the pool counts.
				UnitType ut = unitTypes[set.Owner.PlayerRandom.Next(unitTypes.Count)];
				GameUnit u = new GameUnit(set.Owner, ut, set.Square, set.UniqueID);
				set.GarrisonStack.AddUnit(u);
			}
			set.GarrisonStack.ArrangeUnits();
		}

		/// <summary>
		/// Frozen or inactive players get no defection pass; other factions are ignored.
		/// </summary>
		public static void CheckDefectionsToRebels() {
			foreach (Player p in Player.Players) {
				if (!p.Active) {
					continue;
				}
				if (p.StateFrozen) {
					continue;
				}
				if (p.Faction.IsPeasantRebel) {
					CheckForDefectionsToPeasantRebels(p);
				}
				else if (p.Faction.IsNobleRebel) {
					CheckForDefectionsToNobleRebels(p);
				}
			}
		}

		#endregion

		/// <summary>
		/// Both turn bounds are inclusive. Each human player rolls once against the difficulty's
		/// bandit chance and gets at most one stack per turn.
		/// </summary>
		public static void AddEarlyTurnBandits() {
			if (GameController.CurrentTurn < GameData.Current.MinTurnForRandomBandits) {
				return;
			}
			if (GameController.CurrentTurn > GameData.Current.MaxTurnForRandomBandits) {
				return;
			}
			float chanceOfNewBandits = Difficulty.RandomBanditChance[(int)GameData.Current.DifficultyLevel];
			foreach (Player p in Player.Players) {
				if (!p.IsHuman) continue;
				if (GameController.GameRandom.NextFloat() >= chanceOfNewBandits)
					continue;
				AddEarlyBanditsForPlayer(p, 1);
			}
		}

		/// <summary>
		/// Spawns only with fog of war, in hexes the player knows around the capital, so bandits
		/// seem to come from the unknown edge.
		/// </summary>
		private static void AddEarlyBanditsForPlayer(Player p, int numToAdd) {
			if (!PlayerSettings.FogOfWar) {
				return;
			}
			// Check a few things we need (we'll spawn at capital)
			if (p.Capital == null) {
				return;
			}
			Player banditPlayer = Player.Players.Find(x => x.Faction.IsBandit);
			if (banditPlayer == null) {
				return;
			}
			var possibleTypes = GetPossibleBanditUnitTypes(p.Capital);
			// if the player's using only modern units, just give up
			if (possibleTypes.Count == 0) {
				return;
			}
			// Work out what we know around the capital
			var region = p.Knowledge.GetInnerBorderRegion(p.Capital.Square);
			if (region.Count == 0) {
				return;
			}
			List<Player> otherPlayers = null;
			if (GameController.IsMultiPlayer) {
				otherPlayers = new List<Player>();
				foreach (Player p2 in Player.Players) {
					if (p2.IsHuman && (p2 != p)) {
						otherPlayers.Add(p2);
					}
				}
			}
			// One try per five known hexes, capped at 5, so 18 hexes give 3 tries; fewer than 5
			// hexes gives no tries at all.
			int tries = (region.Count / 5);
			if (tries > 5) {
				tries = 5;
			}
			if (GameData.Current.DifficultyLevel == Difficulty.Level.VeryEasy) {
				tries = 1;
			}
			// Very easy keeps other bandit stacks twice as far away.
			int minBanditRange = (GameData.Current.DifficultyLevel == Difficulty.Level.VeryEasy) ? 12 : 6;
			for (int i = 0; i < numToAdd; ++i) {
				SPos hexForBandits = new SPos(-1, -1);
				for (int j = 0; j < tries; ++j) {
					hexForBandits = region[GameController.GameRandom.Range(region.Count - 1)];
					if (!SMap.Current.OnMap(hexForBandits)) {
						MyDebug.Error("Events", "Trying to place early turn bandits off map");
						continue;
					}
					// Check there aren't other stacks very close
					if (UnitStack.Map.ExistsInRange(hexForBandits, minBanditRange, x => x.Player == banditPlayer)) {
						continue;
					}
					if (UnitStack.Map.ExistsInRange(hexForBandits, 2, x => x.Player != banditPlayer)) {
						continue;
					}
					// Not already owned
					if (ControlMap.OwnerIndex(hexForBandits) != -1) {
						continue;
					}
					// Not near an AI city
					if (Settlement.Map.InRange(hexForBandits, 8)) {
						var cities = Settlement.Map.GetAllInRange(hexForBandits, 8);
						if (cities.Exists(x => !x.Owner.IsHuman)) {
							continue;
						}
					}
					// Not in other human's regions
					if (otherPlayers != null) {
						// In multiplayer, hexes any other human has explored are excluded.
						if (otherPlayers.Exists(x => x.Knowledge.Explored(hexForBandits))) {
							continue;
						}
					}
					// Not on map edge
					if ((hexForBandits.X == 0) || (hexForBandits.Y == 0)) {
						continue;
					}
					if ((hexForBandits.X == SMap.CurWidth - 1) || (hexForBandits.Y == SMap.CurHeight - 1)) {
						continue;
					}
					// Work out how many units they can have
					int numUnitsForPlayer = p.PlayerRandom.Next(1,
						Difficulty.RandomBanditNumbers[(int)GameData.Current.DifficultyLevel] + 1);
					// Work out which units
					List<UnitType> whichOptions = PickBanditTypes(possibleTypes, p.PlayerRandom, numUnitsForPlayer);
					// Make sure they can go where we chose
					var movecap = new HexMoveCaps(whichOptions, banditPlayer.Capabilities);
					if (!movecap.CanEndIn(hexForBandits)) {
						continue;
					}
					// Create the bandits
					var newUnits = new List<GameUnit>();
					foreach (UnitType u in whichOptions) {
						var gu = new GameUnit(banditPlayer, u, hexForBandits, -1);
						newUnits.Add(gu);
					}
					var newstack = StackHelper.CreateStack(newUnits, banditPlayer, hexForBandits, null);
					banditPlayer.SetActive();
					// Stop us from chosing the same hex again
					region.Remove(hexForBandits);
					break;
				}
				if (region.Count == 0) {
					break;
				}
			}
		}

		/// <summary>
		/// Gathers stacks of the faction this rebel rebels against that are within JoinRebelRange
		/// of any rebel stack, each only once. Every gathered stack then rolls its noble chance on
		/// its owner's random stream. A garrison hands over its whole settlement; a field army just
		/// switches sides. No war is declared here.
		/// </summary>
		static void CheckForDefectionsToNobleRebels(Player rebelPlayer) {
			Faction oppFaction = rebelPlayer.Faction.RebellionAgainst;
			// Find stacks near the rebellion
			var sts = new List<UnitStack>();
			foreach (UnitStack st in UnitStack.OfPlayer(rebelPlayer)) {
				var nearSts =
					UnitStack.Map.GetAllInRange(st.LastMapPos, SettlementRules.JoinRebelRange);
				foreach (UnitStack nearSt in nearSts) {
					if (nearSt.Player.Faction != oppFaction) {
						continue;
					}
					if (nearSt.Player.StateFrozen) {
						continue;
					}
					if (!sts.Contains(nearSt)) {
						sts.Add(nearSt);
					}
				}
			}
			// Make them join
			foreach (UnitStack st in sts) {
				Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);
				// Settlements with low unrest don't revolt
				if ((set != null) && (set.Owner == st.Player) && (set.Unrest.NobleUnrest <
																  SettlementRules.MinNobleUnrestToJoinRevolt)) {
					continue;
				}
				if (!StackCanRebel(st)) {
					continue;
				}
				float chance = ChanceOfJoiningNobleRebels(st);
				if (chance == 0) {
					continue;
				}
				if (st.Player.PlayerRandom.NextDouble() < chance) {
					Player oldOwner = st.Player;
					if (st.InGarrison) {
						MakeSettlementRebelToPlayer(st.Settlement, rebelPlayer);
						if (oldOwner.IsHuman) {
							var msg = new SettlementNobleRebellionMessage(st.Settlement, false);
							oldOwner.AddMessage(msg);
						}
					}
					else {
						StackHelper.MakeStackChangeSides(st, rebelPlayer);
						if (oldOwner.IsHuman) {
							var msg = new ArmyNobleRebellionMessage(st);
							oldOwner.AddMessage(msg);
						}
					}
				}
			}
		}

		/// <summary>
		/// Targets any unfrozen stack near the rebels whose owner is not a peasant rebel, not a
		/// bandit, and lacks FriendlyToRebels. War is declared before a successful switch, and
		/// capital garrisons never defect.
		/// </summary>
		static void CheckForDefectionsToPeasantRebels(Player rebelPlayer) {
			// Find stacks near the rebellion
			var sts = new List<UnitStack>();
			foreach (UnitStack st in UnitStack.OfPlayer(rebelPlayer)) {
				var nearSts =
					UnitStack.Map.GetAllInRange(st.LastMapPos, SettlementRules.JoinRebelRange);
				foreach (UnitStack nearSt in nearSts) {
					if (nearSt.Player.Faction.IsPeasantRebel) {
						continue;
					}
					if (nearSt.Player.Faction.IsBandit) {
						continue; // Peasant rebels and bandits don't like each other much
					}
					if (nearSt.Player.StateFrozen) {
						continue;
					}
					if (rebelPlayer.Faction.IsPeasantRebel && nearSt.Player.Capabilities.Has(CapabilityType.FriendlyToRebels)) {
						continue;
					}
					if (!sts.Contains(nearSt)) {
						sts.Add(nearSt);
					}
				}
			}
			// Make them join
			foreach (UnitStack st in sts) {
				Settlement set = ControlMap.ControllingSettlement(st.LastMapPos);
				// Settlements with low unrest don't revolt
				if ((set != null) && (set.Owner == st.Player) && (set.Unrest.PeasantUnrest <
																  SettlementRules.MinPeasantUnrestToJoinRevolt)) {
					continue;
				}
				if (!StackCanRebel(st)) {
					continue;
				}
				if (st.InGarrison && (st.Settlement == st.Player.Capital)) {
					continue;
				}
				float chance = ChanceOfJoiningPeasantRebels(st);
				if (chance == 0) {
					continue;
				}
				if (st.Player.PlayerRandom.NextDouble() < chance) {
					if (!rebelPlayer.Relations.AtWar(st.Player)) {
						rebelPlayer.Relations.DeclareWar(st.Player, st.LastMapPos, WarRecord.Reason.Attack);
					}
					Player oldOwner = st.Player;
					if (st.InGarrison) {
						MakeSettlementRebelToPlayer(st.Settlement, rebelPlayer);
						if (oldOwner.IsHuman) {
							var msg = new SettlementPeasantRebellionMessage(st.Settlement, false);
							oldOwner.AddMessage(msg);
						}
					}
					else {
						StackHelper.MakeStackChangeSides(st, rebelPlayer);
						if (oldOwner.IsHuman) {
							var msg = new ArmyPeasantRebellionMessage(st);
							oldOwner.AddMessage(msg);
						}
					}
				}
			}
		}

		#region Rebellion chances for stacks

		/// <summary>
		/// Returns (as a score between 0 and 1) how likely a group of units are to switch sides to a peasant rebellion.
		/// </summary>
		internal static float ChanceOfJoiningPeasantRebels(UnitStack st) {
			// Such owners never lose stacks or garrisons to peasant rebels.
			if (st.Player.Capabilities.Has(CapabilityType.FriendlyToRebels)) {
				return 0;
			}
			int canJoin = 0;
			foreach (GameUnit gu in st.Units) {
				if (gu.UnitType.RecruitmentPool.WillJoinPeasentRebels) {
					++canJoin;
				}
			}
			// Example: 6 of 8 units from joining pools give 0.75; at or above the minimum, a base
			// chance of 0.2 becomes 0.15 before the difficulty modifier.
			float prop = canJoin/(float)st.NumUnits;
			if (prop < SettlementRules.MinPeasantProportionToRebel) {
				return 0;
			}
			float chance = SettlementRules.JoinPeasantRebellionChance*prop;
			// The difficulty modifier depends on whether the stack's owner is human.
			chance *= Difficulty.GetRebellionChanceModifier(st.Player.IsHuman);
			return chance;
		}

		/// <summary>
		/// Returns (as a score between 0 and 1) how likely a group of units are to switch sides to a noble rebellion.
		/// </summary>
		internal static float ChanceOfJoiningNobleRebels(UnitStack st) {
			int canJoin = 0;
			foreach (GameUnit gu in st.Units) {
				if (gu.UnitType.RecruitmentPool.WillJoinNobleRebels) {
					++canJoin;
				}
			}
			// Same proportion rule as the peasant case, using noble pools; there is no
			// FriendlyToRebels exemption here.
			float prop = canJoin/(float)st.NumUnits;
			if (prop < SettlementRules.MinNobleProportionToRebel) {
				return 0;
			}
			float chance = SettlementRules.JoinNobleRebellionChance*prop;
			// Human opponents are much harder to rebel
			chance *= Difficulty.GetRebellionChanceModifier(st.Player.IsHuman);
			return chance;
		}

		#endregion
	}
}
