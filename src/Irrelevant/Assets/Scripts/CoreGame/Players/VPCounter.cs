/*
 * Computes each player's victory scores and standings, and decides whether anyone has won. Update
 * first totals settlement population per player index. It then has each player's counter recompute
 * culture, glory and the conquest and Son of Heaven percentages, and sorts a copy of the player
 * list five times to assign 1-based ranks. CheckAnyPlayerHasWon and GetCulturePointsToWin only
 * read these stored ranks and scores, so they reflect the last Update call.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	public class VPCounter
	{
		public int GloryVPs;
		public int CultureVPS;
		/// <summary>
		/// Whole-number percentage of the total population of all players, rounded down by integer
		/// division.
		/// </summary>
		public int ConquestVictoryPercent;
		public int SOHVictoryPercent;
		/// <summary>
		/// Ranks run from 1 upward, where 1 is best. Update rewrites them on every call.
		/// </summary>
		public int AIRank;
		public int ConquestRank;
		public int SOHRank;
		public int GloryRank;
		public int CultureRank;

	    /// <summary>
	    /// Must run before any rank is read. The rank fields are only assigned here.
	    /// </summary>
	    public static void Update()
		{
			int[] popCount = CountPopulation();
			foreach (Player player in Player.Players)
			{
				player.VPCounter.UpdateVPs(player, popCount);
			}
            // Sorting a copy leaves Player.Players in index order, which popCount and UpdateVPs
            // rely on.
            List<Player> copyOfPlayers = new List<Player>(Player.Players);
			// List.Sort is not stable, so players that compare equal on every key may swap ranks
			// between calls.
			copyOfPlayers.Sort((Player x, Player y) => AIRankingFunction(x.VPCounter, y.VPCounter, popCount[x.Index], popCount[y.Index]));
			for (int i = 0; i < copyOfPlayers.Count; i++)
			{
                copyOfPlayers[i].VPCounter.AIRank = i + 1;
			}
			copyOfPlayers.Sort((Player x, Player y) => ConquestRankingFunction(x.VPCounter, y.VPCounter, popCount[x.Index], popCount[y.Index]));
			for (int j = 0; j < copyOfPlayers.Count; j++)
			{
                copyOfPlayers[j].VPCounter.ConquestRank = j + 1;
			}
			copyOfPlayers.Sort((Player x, Player y) => SOHRankingFunction(x.VPCounter, y.VPCounter, popCount[x.Index], popCount[y.Index]));
			for (int k = 0; k < copyOfPlayers.Count; k++)
			{
                copyOfPlayers[k].VPCounter.SOHRank = k + 1;
			}
			copyOfPlayers.Sort((Player x, Player y) => CultureRankingFunction(x.VPCounter, y.VPCounter, popCount[x.Index], popCount[y.Index]));
			for (int l = 0; l < copyOfPlayers.Count; l++)
			{
                copyOfPlayers[l].VPCounter.CultureRank = l + 1;
			}
			copyOfPlayers.Sort((Player x, Player y) => GloryRankingFunction(x.VPCounter, y.VPCounter, popCount[x.Index], popCount[y.Index]));
			for (int m = 0; m < copyOfPlayers.Count; m++)
			{
                copyOfPlayers[m].VPCounter.GloryRank = m + 1;
			}
		}

		/// <summary>
		/// The leader is measured against the second-placed player, and everyone else against the
		/// leader. For example, a rival with 200 culture and a margin of 1.5 gives 300. The result
		/// is then raised to CultureVPSRequired if that is larger.
		/// </summary>
		public static int GetCulturePointsToWin(Player p)
		{
            Player player;
			if (p.VPCounter.CultureRank == 1)
			{
				player = Player.Players.Find((Player x) => x.VPCounter.CultureRank == 2);
			}
			else
			{
				player = Player.Players.Find((Player x) => x.VPCounter.CultureRank == 1);
			}
            int needed = (int)(player.VPCounter.CultureVPS * GeneralRules.CultureVictoryMargin);
			return Math.Max(needed, GeneralRules.CultureVPSRequired);
		}

		public static bool CheckAnyPlayerHasWon(out Player winner, out VictoryType vicType)
		{
            Player player = Player.Players.Find((Player x) => x.VPCounter.ConquestRank == 1);
			// Victory checks run in a fixed order: conquest, then Son of Heaven, then culture. The
			// first one that passes decides the winner.
			if (player != null && AllowedToWin(player) && GameData.Current.CanWinByDomination && player.VPCounter.ConquestVictoryPercent >= GeneralRules.ConquestVictoryPercentRequired)
			{
				winner = player;
				vicType = VictoryType.Conquest;
				return true;
			}

			player = Player.Players.Find((Player x) => x.VPCounter.SOHRank == 1);
			if (player != null && AllowedToWin(player) && GameData.Current.CanWinBySOH && player.VPCounter.SOHVictoryPercent >= GeneralRules.SOHVictoryPercentRequired)
			{
				winner = player;
				vicType = VictoryType.SonOfHeaven;
				return true;
			}

			// A culture win needs the threshold and also a lead over the runner-up. For example,
			// 300 against 200 gives a ratio of 1.5, which must reach CultureVictoryMargin. A
			// missing runner-up, or one with zero culture, counts as the margin being met.
			if (GameController.CultureVictoryAllowed())
			{
                player = Player.Players.Find((Player x) => x.VPCounter.CultureRank == 1);
				if (player != null && AllowedToWin(player) && player.VPCounter.CultureVPS >= GeneralRules.CultureVPSRequired)
				{
					bool marginMet = true;
                    Player runnerUp = Player.Players.Find((Player x) => x.VPCounter.CultureRank == 2);
					if (runnerUp != null && runnerUp.VPCounter.CultureVPS != 0)
					{
						float ratio = player.VPCounter.CultureVPS / (float)runnerUp.VPCounter.CultureVPS;
						if (ratio < GeneralRules.CultureVictoryMargin)
						{
							marginMet = false;
						}
					}
					if (marginMet)
					{
						winner = player;
						vicType = VictoryType.Culture;
						return true;
					}
                }
            }
			// Points is only a filler value here, because the false return means there is no
			// winner.
			winner = null;
			vicType = VictoryType.Points;
			return false;
		}

		/// <summary>
		/// Excludes factions whose rules forbid victory, as well as bandits and peasant rebels.
		/// Noble rebels pass this check.
		/// </summary>
		private static bool AllowedToWin(Player p)
		{
			Faction faction = p.Faction;
			if (faction.Rules.NoVictory)
			{
				return false;
			}
			if (p.Faction.IsBandit || p.Faction.IsPeasantRebel)
			{
				return false;
			}
			return true;
		}

		private void UpdateVPs(Player p, int[] popCount)
		{
			// Skipped factions keep whatever scores they already had, and Update still ranks them.
			if (p.Faction.IsBandit || p.Faction.IsPeasantRebel || p.Faction.IsNobleRebel)
			{
				return;
			}

			CultureVPS = GetCultureVPS(p);
			GloryVPs = GetGloryVPS(p, popCount);
			int realmPop = popCount[p.Index];
			int sohPop = popCount[p.Index];
			// realmPop counts the population of p and its vassals, sohPop also adds emperor recognizers,
			// and totalPop is the population of all players.
			int totalPop = 0;

			for (int i = 0; i < Player.Players.Count; i++)
			{
                Player player = Player.Players[i];
				if (player.Relations.IsDirectOrIndirectVassalOf(p))
				{
					realmPop += popCount[i];
					sohPop += popCount[i];
				}
				else if (player.Relations.RecognizedEmperorIndex == p.Index)
				{
					sohPop += popCount[i];
				}
				totalPop += popCount[i];
			}

			// Guards the percentage divisions below against division by zero when no settlement
			// has population.
			if (totalPop == 0)
			{
				ConquestVictoryPercent = (SOHVictoryPercent = 0);
				return;
			}

			// For example, a realm of 300 out of 1000 total gives 30.
			ConquestVictoryPercent = realmPop * 100 / totalPop;
			SOHVictoryPercent = sohPop * 100 / totalPop;
		}

		/// <summary>
		/// Glory is the sum of four parts: culture, authority, one point per 50 realm population,
		/// and points for buildings. Non-vassal recognizers add half their population, rounded down
		/// each. For example, own 400 + vassal 100 + recognizer 60 / 2 = 530, which gives 10 glory.
		/// </summary>
		private int GetGloryVPS(Player p, int[] population)
		{
			int glory = GetCultureVPS(p);
			glory += p.GetAuthority();

            int realmPop = population[p.Index];
            List<Player> directAndIndirectVassalList = p.Relations.GetDirectAndIndirectVassalList();
            foreach (Player vassal in directAndIndirectVassalList)
            {
                realmPop += population[vassal.Index];
            }
            List<Player> nonVassalRecognizers = p.Relations.GetNonVassalRecognizers();
            foreach (Player recognizer in nonVassalRecognizers)
            {
                realmPop += population[recognizer.Index] / 2;
            }
            glory += realmPop / 50;

            foreach (Settlement settlement in Settlement.OfPlayer(p))
            {
                foreach (Facility facility in settlement.Facilities)
                {
                    BuildingType type = facility.Type;
                    // Each facility that is neither a city-level virtual building nor has the
                    // CultureVP capability adds its level plus one, so a level 0 building adds 1.
                    if (type.VirtualBuilding != BuildingType.VirtualBuildingType.CityLevel && !type.Has(CapabilityType.CultureVP))
                    {
                        glory += type.BuildingLevel + 1;
                    }
                }
            }
			return glory;
		}

		/// <summary>
		/// Culture is the player's own culture, plus the player's CultureVP capability level, plus
		/// that level in each of the player's settlements.
		/// </summary>
		private int GetCultureVPS(Player p)
		{
			int culture = p.GetCulture();
			culture += p.Capabilities.Level(CapabilityType.CultureVP);

			foreach (Settlement settlement in Settlement.OfPlayer(p))
			{
                culture += settlement.Capabilities.Level(CapabilityType.CultureVP);
            }
			return culture;
		}

		/// <summary>
		/// The array is indexed by player index. Each settlement's population goes to its owner's
		/// slot, so players with no settlements stay at 0.
		/// </summary>
		private static int[] CountPopulation()
		{
            int[] popCount = new int[Player.Players.Count];
			foreach (Settlement settlement in Settlement.Settlements)
			{
                popCount[settlement.Owner.Index] += settlement.PopManager.TotalPopulation;
            }
			return popCount;
		}

		/// <summary>
		/// Orders by conquest percentage, highest first, and falls back to the culture ordering on
		/// ties.
		/// </summary>
		private static int AIRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop)
		{
			if (x.ConquestVictoryPercent > y.ConquestVictoryPercent)
			{
				return -1;
			}
			if (y.ConquestVictoryPercent > x.ConquestVictoryPercent)
			{
				return 1;
			}

			return CultureRankingFunction(x, y, xPop, yPop);
		}

		/// <summary>
		/// Same pattern as the conquest ordering, but keyed on glory.
		/// </summary>
		private static int GloryRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop)
		{
			if (x.GloryVPs > y.GloryVPs)
			{
				return -1;
			}
			if (y.GloryVPs > x.GloryVPs)
			{
				return 1;
			}

			return CultureRankingFunction(x, y, xPop, yPop);
		}

		private static int ConquestRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop)
		{
			if (x.ConquestVictoryPercent > y.ConquestVictoryPercent)
			{
				return -1;
			}
			if (y.ConquestVictoryPercent > x.ConquestVictoryPercent)
			{
				return 1;
			}

			return CultureRankingFunction(x, y, xPop, yPop);
		}

		/// <summary>
		/// Keyed on the Son of Heaven percentage, with the culture ordering breaking ties.
		/// </summary>
		private static int SOHRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop)
		{
			if (x.SOHVictoryPercent > y.SOHVictoryPercent)
			{
				return -1;
			}
			if (y.SOHVictoryPercent > x.SOHVictoryPercent)
			{
				return 1;
			}

			return CultureRankingFunction(x, y, xPop, yPop);
		}

		/// <summary>
		/// Higher culture sorts first. On equal culture the smaller population sorts first, so with
		/// 50 culture each, a player with 1000 people ranks behind one with 800.
		/// </summary>
		private static int CultureRankingFunction(VPCounter x, VPCounter y, int xPop, int yPop)
		{
			if (x.CultureVPS > y.CultureVPS)
			{
				return -1;
			}
			if (y.CultureVPS > x.CultureVPS)
			{
				return 1;
			}
			if (xPop > yPop)
			{
				return 1;
			}
			if (yPop > xPop)
			{
				return -1;
			}
            return 0;
		}

		/// <summary>
		/// Domination is an alias that shares Conquest's value, so the two compare equal.
		/// </summary>
		public enum VictoryType
		{
			Conquest,
			SonOfHeaven,
			Culture,
			Points,
			Domination = Conquest
		}
	}
}
