/*
 * Tracks player achievements by turning game events into unlocks and progress updates for a
 * backend achievement service. The static constructor builds the shared list once, and each public
 * On... hook looks up entries by ID with GetFromID. A hook unlocks an entry through
 * UnlockAndNotify only if it is not already achieved. Progress that lasts for one game lives in
 * CurrentGameProgress, which must be created by OnNewGameStarted or LoadGame before the battle,
 * recruit and encounter hooks run, because those hooks dereference it without a null check.
 * Progress that spans games is kept in PlayerPrefs as comma-terminated lists of faction IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;


namespace Irrelevant.Assets.Scripts.CoreGame
{
	/// <summary>
	/// One achievement definition plus its runtime state, where ID is the key the backend service
	/// knows it by.
	/// </summary>
	public class Achievement
	{
		public readonly string ID;
		/// <summary>
		/// Set to true only by UnlockAndNotify, and the hooks check it to skip entries that are
		/// already unlocked.
		/// </summary>
		public bool Achieved;
		/// <summary>
		/// Names the backend stat that receives Progress, and it is set only for entries made with
		/// the three-argument constructor.
		/// </summary>
		public string ProgressStatName;
		public int Progress;
		/// <summary>
		/// Threshold compared with Progress, and it is zero for one-shot achievements that never
		/// use progress.
		/// </summary>
		public int ProgressToUnlock;
		
		/// <summary>
		/// Filled once by the static constructor and searched linearly by GetFromID.
		/// </summary>
		public static List<Achievement> Achievements;
		
		/// <summary>
		/// Counters for the current game only, replaced on each new game and stored in or restored
		/// from saved games.
		/// </summary>
		public static AchievementGameProgress  CurrentGameProgress;
		public class AchievementGameProgress
		{
			public int       NumCavalryUnitsRecruited = 0;
			public int       NumRebelSettlementsTaken = 0;
			public int       LuBuKills = 0;
			/// <summary>
			/// Holds each distinct encounter ID seen this game, and OnEncounterOpened adds each ID
			/// only once.
			/// </summary>
			public List<string> EncounterTypes = new List<string>();
			
			// Need a dummy constructor to workaround Unity's piss-poor serialization
			public AchievementGameProgress(int dummy) {}
			
			/// <summary>
			/// Other code can only construct through the int overload, whose argument is ignored.
			/// </summary>
			private AchievementGameProgress() {}
		}
		
		
		#region Constructors
		private Achievement(string id)
		{
			ID = id;
		}
		
		/// <summary>
		/// Used for achievements that count up to toUnlock, such as 1000 battles won for
		/// GreatGeneral.
		/// </summary>
		private Achievement(string id, string progressStat, int toUnlock)
		{
			ID = id;
			ProgressStatName = progressStat;
			ProgressToUnlock = toUnlock;
		}
		#endregion
		
		
		#region  Initialization
		static Achievement()
		{
			Achievements = new List<Achievement>();
			
			Achievements.Add(new Achievement("ACH_Settler"));
			Achievements.Add(new Achievement("ACH_Colonist"));
			Achievements.Add(new Achievement("ACH_EmpireBuilder"));
			Achievements.Add(new Achievement("ACH_Fighter"));
			Achievements.Add(new Achievement("ACH_Warrior"));
			Achievements.Add(new Achievement("ACH_General"));
			Achievements.Add(new Achievement("ACH_GreatGeneral",   "BattlesWon", 1000));
			Achievements.Add(new Achievement("ACH_Killer"));
			Achievements.Add(new Achievement("ACH_Butcher"));
			Achievements.Add(new Achievement("ACH_Besieger"));
			Achievements.Add(new Achievement("ACH_Trader"));
			Achievements.Add(new Achievement("ACH_Merchant"));
			Achievements.Add(new Achievement("ACH_Centurion"));
			Achievements.Add(new Achievement("ACH_Miner"));
			Achievements.Add(new Achievement("ACH_LawGiver"));
			Achievements.Add(new Achievement("ACH_Sailor"));
			Achievements.Add(new Achievement("ACH_Captain"));
			Achievements.Add(new Achievement("ACH_Admiral"));
			Achievements.Add(new Achievement("ACH_Farmer"));
			Achievements.Add(new Achievement("ACH_Prince"));
			Achievements.Add(new Achievement("ACH_Peacock"));
			Achievements.Add(new Achievement("ACH_Mandarin"));
			Achievements.Add(new Achievement("ACH_Buddhist"));
			Achievements.Add(new Achievement("ACH_Priest"));
			Achievements.Add(new Achievement("ACH_Builder"));
			Achievements.Add(new Achievement("ACH_Traveler"));
			Achievements.Add(new Achievement("ACH_Overlord"));
			Achievements.Add(new Achievement("ACH_Oppressor"));
			Achievements.Add(new Achievement("ACH_Hammer"));
			Achievements.Add(new Achievement("ACH_Explorer"));			
			Achievements.Add(new Achievement("ACH_Phoenix"));
			Achievements.Add(new Achievement("ACH_SonOfHeaven"));
			Achievements.Add(new Achievement("ACH_Dragon"));
			Achievements.Add(new Achievement("ACH_Khan"));
			Achievements.Add(new Achievement("ACH_Tiger",            "GamesWon", 3));
			Achievements.Add(new Achievement("ACH_HorseLord"));
			Achievements.Add(new Achievement("ACH_Master",           "MasterAchievementProgress",15));
			Achievements.Add(new Achievement("ACH_Thinker"));
			Achievements.Add(new Achievement("ACH_Competitor"));
			Achievements.Add(new Achievement("ACH_Warlord407"));
			Achievements.Add(new Achievement("ACH_ConfucianKing"));
			Achievements.Add(new Achievement("ACH_QinShiHuang"));
			Achievements.Add(new Achievement("ACH_Terror"));
			Achievements.Add(new Achievement("ACH_Rover"));
			Achievements.Add(new Achievement("ACH_Kurultai"));			
			Achievements.Add(new Achievement("ACH_GenghisKhan"));
			Achievements.Add(new Achievement("ACH_PresterJohn"));
			Achievements.Add(new Achievement("ACH_HighMightWhite"));
			Achievements.Add(new Achievement("ACH_SwordOfIslam"));
			Achievements.Add(new Achievement("ACH_Faithful"));
			Achievements.Add(new Achievement("ACH_Warlord1200"));
			Achievements.Add(new Achievement("ACH_Minister"));
			Achievements.Add(new Achievement("ACH_Advisor"));
			Achievements.Add(new Achievement("ACH_Cao_Cao"));
			Achievements.Add(new Achievement("ACH_Liu_Bei"));
			Achievements.Add(new Achievement("ACH_Sun_Jian"));
			Achievements.Add(new Achievement("ACH_Bandit_King"));
			Achievements.Add(new Achievement("ACH_Celestial_Master"));
			Achievements.Add(new Achievement("ACH_Lu_Bu"));
			Achievements.Add(new Achievement("ACH_Unifier",         "UnifierAchievementProgress",3));
		}		
		#endregion
		
		public static Achievement GetFromID(string id)
		{
			// Returns null when no entry has that ID. Most hooks dereference the result directly,
			// so a mistyped ID throws, while UnlockAchievement checks for null and logs instead.
			return Achievements.Find(x => x.ID == id);
		}
		
		public static void OnNewGameStarted()
		{
			// Reset this counter for each new game
			CurrentGameProgress = new AchievementGameProgress(0);
		}
		
		public static void OnFoundedSettlement()
		{
			Achievement settler = GetFromID("ACH_Settler");
			if(!settler.Achieved)
			{
				settler.UnlockAndNotify();
			}
			
			// Reads the recorded total, so the thresholds below depend on the stats recorder
			// having counted this settlement already. For example, a value of 5 unlocks Colonist
			// but not EmpireBuilder.
			int totalFoundedSoFar = GameController.CurrentPlayer.Stats.GetLatestValue(StatsRecorder.Stat.SettlementsFounded);
			
			if(totalFoundedSoFar >= 5)
			{
				Achievement colonist = GetFromID("ACH_Colonist");
				if(!colonist.Achieved)
				{
					colonist.UnlockAndNotify();
				}
			}
			
			if(totalFoundedSoFar >= 12)
			{
				Achievement empireBuilder = GetFromID("ACH_EmpireBuilder");
				if(!empireBuilder.Achieved)
				{
					empireBuilder.UnlockAndNotify();
				}
			}
		}
		
		public static void OnBattleOver(BattleInstance b)
		{
			// Everything below concerns only the local current player, so battles between other
			// players still reach the Lu Bu check but unlock nothing in the win block.
			Player p = GameController.CurrentPlayer;
			
			// If P won the battle
			if((b.AttackerWon && b.Attackers.Players.Contains(p)) || (b.DefenderWon && b.Defenders.Players.Contains(p)))
			{
				// Update GreatGeneral progress
				Achievement greatGeneral = GetFromID("ACH_GreatGeneral");
				if(!greatGeneral.Achieved)
				{
					// Adds one win per victorious battle, and the backend compares the stat
					// against the 1000 threshold.
					greatGeneral.IncrementProgressStat();						
				}
				
				Achievement fighter = GetFromID("ACH_Fighter");
				if(!fighter.Achieved)
				{
					fighter.UnlockAndNotify();
				}
				
				// Count the num of units per side, including ships
				int attackerUnits=0,defUnits=0;
				// Without a battle report, both counts stay zero, so Warrior and General cannot
				// unlock from this battle.
				if(b.BattleReport != null)
				{
					foreach(var stack in b.BattleReport.AttackerStacks)
					{
						attackerUnits += stack.Units.Count;
					}
					
					foreach(var stack in b.BattleReport.DefenderStacks)
					{
						defUnits += stack.Units.Count;
					}
				}
				
				// Both sides need at least 8 units each. For example, 10 attackers against 9
				// defenders unlocks Warrior, but General, which needs 16 on each side, does not
				// unlock.
				if(attackerUnits >= 8 && defUnits >= 8)
				{
					Achievement warrior = GetFromID("ACH_Warrior");
					if(!warrior.Achieved)
					{
						warrior.UnlockAndNotify();
					}
				}
				
				if(attackerUnits >= 16 && defUnits >= 16)
				{
					Achievement general = GetFromID("ACH_General");
					if(!general.Achieved)
					{
						general.UnlockAndNotify();
					}
				}
				
				// Requires the player to be an attacker who won against a settlement with wall
				// level 2 or higher.
				if(b.IsAttackOnSettlement && b.Settlement.WallLevel >= 2 && b.Attackers.Players.Contains(p))
				{
					Achievement besieger = GetFromID("ACH_Besieger");
					if(!besieger.Achieved)
					{
						besieger.UnlockAndNotify();
					}
				}
				
				if(b.IsNavalBattle())
				{
					Achievement captain = GetFromID("ACH_Captain");
					if(!captain.Achieved)
					{
						captain.UnlockAndNotify();
					}
					
					Achievement admiral = GetFromID("ACH_Admiral");
                    // Uses the starting naval counts, so ships lost during the battle still count
                    // toward the 4 per side.
                    if (!admiral.Achieved && (b.Attackers.TotalStartingNavalUnits >= 4) && (b.Defenders.TotalStartingNavalUnits >= 4))
					{
						admiral.UnlockAndNotify();
					}
				}
				
				// Defeated peasant rebellion
				if(b.IsAttackOnSettlement && b.Attackers.Players.Contains(p))
				{
					// Earn+display oppressor acheivement
					if(b.Defenders.Primary.Faction.IsPeasantRebel || b.Defenders.Primary.Faction.IsNobleRebel)
					{
						// Only retaking a settlement that this player owned before counts, so
						// rebel towns that were never the player's do not count.
						if(b.Settlement.PreviousOwnerIndex == p.Index)
						{
							Achievement oppressor = GetFromID("ACH_Oppressor");
							if(!oppressor.Achieved)
							{
								oppressor.UnlockAndNotify();
							}
						}
					}
					
					// Hammer
					if(b.Defenders.Primary.Faction.IsPeasantRebel)
					{
						// Counted per game in CurrentGameProgress, so the 10 needed for Hammer
						// must come within one game.
						CurrentGameProgress.NumRebelSettlementsTaken++;
						if(CurrentGameProgress.NumRebelSettlementsTaken >= 10)
						{
							Achievement hammer = GetFromID("ACH_Hammer");
							if(!hammer.Achieved)
							{
								hammer.UnlockAndNotify();
							}
						}
					}
				}
			}
			
			// Lu Bu achievement
			if(ScenarioIs("Three Kingdoms 189"))
			{
				// This block is outside the win check, so Lu Bu's kills add up whether or not the
				// player won the battle.
				GameUnit luBu = null;
				
				// Find a stack of the local player which contains Lu Bu (normal or dismounted)
				foreach(var stack in b.Stacks)
				{
					if(stack.Player != p)
					{
						continue;
					}
					
					// Stops at the first of the player's stacks holding either Lu Bu unit type, so
					// only one Lu Bu's kills are counted per battle.
					luBu = stack.Units.Find(x => x.UnitType.ID == "3K Lu Bu" || x.UnitType.ID == "3K Lu Bu Dismounted");
					if(luBu != null)
					{
						break;
					}
				}
				
				// If we found Lu Bu
				if(luBu != null)
				{
					ushort totalKills = luBu.killedThisBattle;
					// Adds the kills to a per-game int total. For example, 1500 kills in an
					// earlier battle plus 600 now gives 2100, which reaches 2000 and unlocks the
					// achievement.
					CurrentGameProgress.LuBuKills += totalKills;
					if(CurrentGameProgress.LuBuKills >= 2000)
					{	UnlockAchievement("ACH_Lu_Bu");	}
				}
			}
		}
		
		public static void OnStartLocalPlayerTurn()
		{
			StatsRecorder stats = GameController.CurrentPlayer.Stats;
			
			// Compares the raw scenario name only, without the localized lookup that ScenarioIs
			// does.
			if(GameData.Current.ScenarioName == "Custom")
			{
				Achievement explorer = GetFromID("ACH_Explorer");
				if(!explorer.Achieved)
				{
					explorer.UnlockAndNotify();
				}
			}
			
			// The test is strictly greater than, so exactly 1000 kills does not unlock Killer, and
			// the same holds for 3000 and Butcher.
			if(stats.GetValue(StatsRecorder.Stat.EnemySoldiersKilled) > 1000)
			{
				Achievement killer = GetFromID("ACH_Killer");
				if(!killer.Achieved)
				{
					killer.UnlockAndNotify();
				}
			}
			
			if(stats.GetValue(StatsRecorder.Stat.EnemySoldiersKilled) > 3000)
			{
				Achievement butcher = GetFromID("ACH_Butcher");
				if(!butcher.Achieved)
				{
					butcher.UnlockAndNotify();
				}
			}
			
			// Uses the global turn counter, so any game that lasts 100 turns qualifies.
			if(GameController.CurrentTurn >= 100)
			{
				Achievement centurion = GetFromID("ACH_Centurion");
				if(!centurion.Achieved)
				{
					centurion.UnlockAndNotify();
				}
			}
			
			// Per-settlement achievements
			bool trader = false;
			int totalExportValue = 0;
			int totalFarms = 0;
			// One pass over the player's settlements gathers totals for farms and exports and the
			// Trader flag together.
			foreach(var set in Settlement.OfPlayer(GameController.CurrentPlayer))
			{
				totalFarms += set.FarmImprovements.Count;
				
				totalExportValue += set.TradeManager.GetTotalExportValue();
				
				// Trader is either 1 or more outbound domestic caravan
				if(!trader)
				{
					// Once a route is found the flag stays true and later settlements skip the
					// route search, but their farms and exports are still added.
					trader = set.TradeManager.OutgoingRoutes.Exists(x => x.IsDomestic && x.TradeVolume > 0);
				}
			}
			
			if(trader)
			{
				Achievement t = GetFromID("ACH_Trader");
				if(!t.Achieved)
				{
					t.UnlockAndNotify();
				}	
			}
			
			// The 100 is a total across all settlements, so 60 in one town and 40 in another
			// qualifies.
			if(totalExportValue >= 100)
			{
				Achievement merchant = GetFromID("ACH_Merchant");
				if(!merchant.Achieved)
				{
					merchant.UnlockAndNotify();
				}
			}
			
			if(totalFarms >= 100)
			{
				Achievement farmer = GetFromID("ACH_Farmer");
				if(!farmer.Achieved)
				{
					farmer.UnlockAndNotify();
				}
			}
			
			Achievement overlord = GetFromID("ACH_Overlord");
			if(!overlord.Achieved)
			{
				// The vassal list is fetched only while Overlord is locked, and 3 or more direct
				// or indirect vassals unlock it.
				List<Player> vassals = GameController.CurrentPlayer.Relations.GetDirectAndIndirectVassalList();
				if(vassals.Count >= 3)
				{
					overlord.UnlockAndNotify();		
				}				
			}
			
			// Thinker is also checked after each construction, so it can unlock at either point.
			CheckThinkerAchievement();
		}
		
		public static void OnPlayerConstructsBuilding(BuildingType bt)
		{
			// Building IDs are matched as exact strings, and only the first matching branch runs.
			if(bt.ID == "Copper Mine" || bt.ID == "Gold Mine" || bt.ID == "Jade Mine" )
			{
				Achievement miner = GetFromID("ACH_Miner");
				if(!miner.Achieved)	{ miner.UnlockAndNotify(); }
			}
			else if(bt.ID == "Palace III")
			{
				Achievement prince = GetFromID("ACH_Prince");
				if(!prince.Achieved){ prince.UnlockAndNotify();	}
			}
			else if(bt.ID == "Legalist School III")
			{
				Achievement mandarin = GetFromID("ACH_Mandarin");
				if(!mandarin.Achieved){ mandarin.UnlockAndNotify();	}
			}
			else if(bt.ID == "Buddhist Temple III")
			{
				Achievement buddhist = GetFromID("ACH_Buddhist");
				if(!buddhist.Achieved){ buddhist.UnlockAndNotify();	}
			}
			else if(bt.ID == "Pavilion II")
			{
				Achievement peacock = GetFromID("ACH_Peacock");
				if(!peacock.Achieved){ peacock.UnlockAndNotify();	}
			}
			else if(bt.ID == "Shrine III")
			{
				Achievement priest = GetFromID("ACH_Priest");
				if(!priest.Achieved){ priest.UnlockAndNotify();	}
			}
			else if(bt.ID == "Huge City Upgrade")
			{
				Achievement builder = GetFromID("ACH_Builder");
				if(!builder.Achieved){ builder.UnlockAndNotify(); }
			}
			
			// Runs after every construction, whatever the building type.
			CheckThinkerAchievement();
		}
		
		public static void OnPlayerRecruitsUnit(UnitType ut)
		{
			// Naval is tested first, so a naval unit never adds to the cavalry count.
			if(ut.IsNaval)
			{
				Achievement sailor = GetFromID("ACH_Sailor");
				if(!sailor.Achieved){ sailor.UnlockAndNotify(); }
			}
			else if(ut.Category == UnitType.UnitCategory.Cavalry)
			{
				// A per-game count, so 50 cavalry must be recruited in a single game.
				CurrentGameProgress.NumCavalryUnitsRecruited++;
				if(CurrentGameProgress.NumCavalryUnitsRecruited >= 50)
				{
					Achievement horseLord = GetFromID("ACH_HorseLord");
					if(!horseLord.Achieved)
					{
						horseLord.UnlockAndNotify();
					}
				}
			}
		}

		public static void OnPlayerIssuesEdict(Edict ed)
		{
			Achievement lawgiver = GetFromID("ACH_LawGiver");
			if(!lawgiver.Achieved){ lawgiver.UnlockAndNotify(); }			
		}

		public static void OnEncounterOpened(MapEncounter enc)
		{
			// Each ID counts once, so opening the same encounter again does not raise the count.
			if(!CurrentGameProgress.EncounterTypes.Contains(enc.ID))
			{
				CurrentGameProgress.EncounterTypes.Add(enc.ID);
			}
			
			// The list must hold 30 distinct IDs before Traveler unlocks.
			const int totalEncounterTypes = 30;
			if(CurrentGameProgress.EncounterTypes.Count >= totalEncounterTypes)
			{
    			Achievement traveler = GetFromID("ACH_Traveler");
				if(!traveler.Achieved){ traveler.UnlockAndNotify(); }
			}
		}
		
		public static void OnGameWon(VPCounter.VictoryType vt)
		{
			Player p = GameController.CurrentPlayer;
			
			Achievement tiger = GetFromID("ACH_Tiger");
			if(!tiger.Achieved)
			{
				// Counts wins in every scenario, and the backend uses the GamesWon stat with a
				// threshold of 3.
				tiger.IncrementProgressStat();						
			}

			// Detect grand campaign
			if(ScenarioIs("Grand Campaign"))
			{
				// Records the winning faction in the cross-game Master list before the
				// victory-type checks.
				CheckMasterAchievement();
				
				// Detect victory conditions
				if(vt == VPCounter.VictoryType.Culture)
				{
					Achievement phoenix = GetFromID("ACH_Phoenix");
					if(!phoenix.Achieved){phoenix.UnlockAndNotify();}
				}
				else if(vt == VPCounter.VictoryType.SonOfHeaven)
				{
					Achievement sonOfHeaven = GetFromID("ACH_SonOfHeaven");
					if(!sonOfHeaven.Achieved){sonOfHeaven.UnlockAndNotify();}
				}
				else if(vt == VPCounter.VictoryType.Domination)
				{
					// A faction with both tags gets Dragon only, because Farmers is checked first.
					if(p.Faction.Tags.ContainsKey("Farmers"))
					{
						Achievement dragon = GetFromID("ACH_Dragon");
						if(!dragon.Achieved){dragon.UnlockAndNotify();}
					}
					else if(p.Faction.Tags.ContainsKey("Herders"))
					{
						Achievement khan = GetFromID("ACH_Khan");
						if(!khan.Achieved){khan.UnlockAndNotify();}
					}
				}
			}
			else if(ScenarioIs("Warring States 407"))
			{
				// Any victory in this scenario unlocks it, whatever the faction or victory type.
				UnlockAchievement("ACH_Warlord407");
				
				if(vt == VPCounter.VictoryType.Domination)
				{
					if(p.Faction.ID == "Qin")
					{	UnlockAchievement("ACH_QinShiHuang");	}
				}
				else if(vt == VPCounter.VictoryType.Culture && p.Faction.ID == "Lu")
				{
					UnlockAchievement("ACH_ConfucianKing");
				}
			}
			else if(ScenarioIs("Life of Genghis Khan"))
			{
				if(vt == VPCounter.VictoryType.Domination)
				{
					UnlockAchievement("ACH_GenghisKhan");
				}
			}
			else if(ScenarioIs("Time of The Mongols"))
			{
				UnlockAchievement("ACH_Warlord1200");
				
				if(vt == VPCounter.VictoryType.Domination)
				{
					// These two checks are independent, so a faction with both tags earns both
					// achievements.
					if(p.Faction.Tags.ContainsKey("Nestorian Christian"))
					{	UnlockAchievement("ACH_PresterJohn");	}
					
					if(p.Faction.Tags.ContainsKey("Islamic"))
					{	UnlockAchievement("ACH_SwordOfIslam");	}
				}
				else if(vt == VPCounter.VictoryType.Culture)
				{
					// Islamic has 5 mosques
					const int numReq = 5;
					// The count is across all of the player's settlements. CountBuildings returns
					// 0 for an unknown building ID, so the condition then fails.
					if(p.Faction.Tags.ContainsKey("Islamic") && CountBuildings(p, "Mosque III") >= numReq)
					{	UnlockAchievement("ACH_Faithful");	}
					
					// Tanguts have 5 temples
					if(p.Faction.ID == "Xi Xia" && CountBuildings(p, "Buddhist Temple III") >= numReq)
					{	UnlockAchievement("ACH_HighMightWhite");	}
		    	}
			}
			else if(ScenarioIs("Three Kingdoms 189"))
			{
				if(p.Faction.ID == "Cao Cao")
				{
					UnlockAchievement("ACH_Cao_Cao");
				}
				else if(p.Faction.ID == "Liu Bei")
				{
					UnlockAchievement("ACH_Liu_Bei");
				}
				else if(p.Faction.ID == "Sun Jian")
				{
					UnlockAchievement("ACH_Sun_Jian");
				}
				else if(p.Faction.ID == "Heishan Bandits" || p.Faction.ID == "White Wave Bandits")
				{
					UnlockAchievement("ACH_Bandit_King");
				}
				else if(p.Faction.ID == "Five Pecks" && vt == VPCounter.VictoryType.Culture &&
						CountBuildings(p, "Taoist Temple III") >= 5)
				{
					UnlockAchievement("ACH_Celestial_Master");
				}
				
				// Runs for every winning faction in this scenario, including those matched by the
				// branches above.
				CheckUnifierAchievement();
			}
		}
		
		public static void OnGameCompleted()
		{
			// Only multiplayer games qualify, and winning is not required.
			if(GameController.IsMultiPlayer)
			{
				Achievement competitor = GetFromID("ACH_Competitor");
				if(!competitor.Achieved){ competitor.UnlockAndNotify(); }
			}
		}

		/// <summary>
		/// Compares the raw edict ID string, unlike OnPlayerIssuesEdict, which unlocks LawGiver for
		/// any edict.
		/// </summary>
		public static void OnEdictIssued(string ID)
		{
			// Kurultai is a flag for games which start after 1206, or Khwarzim-only.
			if(ID == "Kurultai" || ID == "Great Kurultai")
			{
				UnlockAchievement("ACH_Kurultai");
			}
		}

		public static void OnTerrorLevel4(Settlement set)
		{
         	// Terror only counts against a settlement whose owner is at war with the current
         	// player.
         	if (DipHelper.AtWar (set.Owner, GameController.CurrentPlayer))
			{
				UnlockAchievement("ACH_Terror");
			}
		}

		public static void OnHordeSettlementMoved(Settlement set)
		{
			if(set.Owner == GameController.CurrentPlayer)
			{
				UnlockAchievement("ACH_Rover");
			}
		}
		
		/// <summary>
		/// Every appointment unlocks one of two achievements, depending on whether the office is an
		/// advisor post.
		/// </summary>
		public static void OnOfficeHolderAppointed(CourtOffice office)
		{
         	if (office.IsAdvisor)
			{
				UnlockAchievement("ACH_Advisor");
			}
			else
			{
				UnlockAchievement("ACH_Minister");
			}
		}
		
		internal static void SaveGame(SavedGame savedGame)
		{
			// Stores the same object reference, so the saved game reflects the counters as they
			// are when it is written.
			savedGame.AchievementProgress = CurrentGameProgress;
		}

		internal static void LoadGame(SavedGame savedGame)
		{
			CurrentGameProgress = savedGame.AchievementProgress;
			// Saved games without achievement data fall back to fresh zeroed counters, so the
			// per-game hooks do not hit null.
			if(CurrentGameProgress == null)
			{
				CurrentGameProgress = new AchievementGameProgress(0);
			}
		}
		
		
		#region Private Implementation
		
		void UnlockAndNotify()
		{
			// The local flag is set before the service check, so the entry counts as achieved even
			// when no backend service is available.
			Achieved = true;
			
			IAchievementInterface achService = BackEndManager.GetAchievementInterface();
			if(achService != null)
			{
				achService.UnlockAchievement(ID);
			}

		}
		
		/// <summary>
		/// Adds one to Progress in memory and reports the new total as the named stat.
		/// </summary>
		private void IncrementProgressStat()
		{
			Progress++;
			
			IAchievementInterface achService = BackEndManager.GetAchievementInterface();
			
			if(achService != null)
			{
				achService.UpdateStat(ProgressStatName, Progress);
			}
			
			// On GOG you must unlock achievements manually
			if(Progress >= ProgressToUnlock && !Achieved && BackEndManager.CurrentService == BackEndManager.Service.GOG)
			{
				UnlockAndNotify();
			}
		}
		
		/// <summary>
		/// Same as IncrementProgressStat but sets an absolute value, which suits counts rebuilt
		/// from stored lists.
		/// </summary>
		private void SetProgressAndNotify(int newVal)
		{
			Progress = newVal;
			
			IAchievementInterface achService = BackEndManager.GetAchievementInterface();
			
			if(achService != null)
			{
				achService.UpdateStat(ProgressStatName, Progress);
			}
			
			// On GOG you must unlock achievements manually
			if(Progress >= ProgressToUnlock && !Achieved && BackEndManager.CurrentService == BackEndManager.Service.GOG)
			{
				UnlockAndNotify();
			}
		}
		
		private static void CheckMasterAchievement()
		{
			Achievement mAch = GetFromID("ACH_Master");
			if(mAch.Achieved)
			{
				return;
			}
			
			string allFactions;
			// The distinct-faction list persists in PlayerPrefs across games, not in the saved
			// game.
			if(PlayerPrefs.HasKey("MasterAchievementProgress3"))
			{
				allFactions = PlayerPrefs.GetString("MasterAchievementProgress3");
			}
			else
			{
				allFactions = string.Empty;
			}
			
			Faction f = GameController.CurrentPlayer.Faction;
			
			// Factions are stored with a trailing comma, and a faction already in the list leaves
			// everything unchanged.
			if(!allFactions.Contains(f.ID + ","))
			{
				allFactions += (f.ID + ",");
				PlayerPrefs.SetString("MasterAchievementProgress3", allFactions);
				PlayerPrefs.Save();
				
				string[] factionSplit = allFactions.Split(new char[]{','});
				
				// For example, "Qin,Lu," splits into "Qin", "Lu" and an empty string, giving 3 - 1
				// = 2 factions.
				int newFactions = factionSplit.Length - 1; // -1 for last empty string
				// Progress only goes up and is sent only when the stored count is higher than
				// Progress.
				if(newFactions > mAch.Progress)
				{
					mAch.SetProgressAndNotify(newFactions);
				}
			}
		}
		
		private static void CheckThinkerAchievement()
		{
			Achievement ach = GetFromID("ACH_Thinker");
			if(ach.Achieved)
			{
				return;
			}
			
			bool buddhist = false;
			bool confucian = false;
			bool taoist = false;
			bool mohist = false;
			bool legalist= false;
			
			Player p = GameController.CurrentPlayer;
			// The five buildings may be in different settlements, but all five must exist at the
			// time of this check.
			foreach(Settlement set in Settlement.OfPlayer(p))
			{
				foreach(Facility f in set.Facilities)
				{
					switch(f.Type.ID)
					{
					case "Buddhist Temple III":
						buddhist = true;
						break;
						
					case "Taoist Temple III":
						taoist = true;
						break;					
						
					case "Confucian Temple III":
						confucian = true;
						break;
						
					case "Legalist School III":
						legalist = true;
						break;
						
					case "Mohist School III":
						mohist = true;
						break;
						
					}
				}
			}
			
			// All five flags are required, so four of the five level III buildings are not enough.
			if(mohist && legalist && confucian && taoist && buddhist)
			{
				ach.UnlockAndNotify();
			}
		}
		
		/// <summary>
		/// Same scheme as CheckMasterAchievement but with its own PlayerPrefs key, called only for
		/// Three Kingdoms victories, and the threshold is 3 factions.
		/// </summary>
		private static void CheckUnifierAchievement()
		{
			Achievement ach = GetFromID("ACH_Unifier");
			if(ach.Achieved)
			{
				return;
			}
			
			string allFactions;
			if(PlayerPrefs.HasKey("UnifierAchievementProgress"))
			{
				allFactions = PlayerPrefs.GetString("UnifierAchievementProgress");
			}
			else
			{
				allFactions = string.Empty;
			}
			
			Faction f = GameController.CurrentPlayer.Faction;
			
			if(!allFactions.Contains(f.ID + ","))
			{
				allFactions += (f.ID + ",");
				PlayerPrefs.SetString("UnifierAchievementProgress", allFactions);
				PlayerPrefs.Save();
				
				string[] factionSplit = allFactions.Split(new char[]{','});
				
				int newFactions = factionSplit.Length - 1; // -1 for last empty string
				if(newFactions > ach.Progress)
				{
					ach.SetProgressAndNotify(newFactions);
				}
			}
		}
		
		/// <summary>
		/// Safe lookup used by the newer hooks, which logs an unknown ID instead of throwing and
		/// does nothing for an entry already achieved.
		/// </summary>
		private static void UnlockAchievement(string achievementID)
		{
			Achievement ach = GetFromID(achievementID);
			if(ach!= null)
			{	
				if(!ach.Achieved)
				{	ach.UnlockAndNotify();	}
			}
			else
			{
				MyDebug.Error("Achievements", "Unknown Achievement");
			}			
		}
		
		private static int CountBuildings(Player player, string buildingID)
		{
			// Resolves the ID once so the loops compare building type objects rather than strings.
			BuildingType type = BuildingType.IDToType(buildingID);
			
			if(type == null)
			{
				MyDebug.Error("Achievements", "Unknown building ID " + buildingID);
				return 0;
			}
			
			int count = 0;
			foreach(Settlement set in Settlement.OfPlayer(player))
			{
				foreach(Facility f in set.Facilities)
				{
					// Each matching facility counts, so several in one settlement all add to the
					// total.
					if(f.Type == type)
					{
						count++;
					}
				}
			}
			
			return count;
		}
		
		
		private static bool ScenarioIs(string scenarioID)
		{
			// Checks the stored name first, then its translation.
			if(GameData.Current.ScenarioName == scenarioID)
			{
				return true;
			}
			
			// Some of the scenario names are localized
			string scenario = TextManager.TranslateNoError(scenarioID + " SCName");
			if(scenario == GameData.Current.ScenarioName)
			{
				return true;
			}
			
			return false;
		}
		#endregion		
	}
}
