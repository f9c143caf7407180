/*
 * Chooses the AI player's strategic mode and active strategy each turn, and derives the settings
 * other AI code reads from them. DoTurn runs, in order: one-time setup, mode detection from war
 * strength with hysteresis, mode-dependent flags, strategy selection or carry-over into a new
 * mode, the army upkeep cap, the defensive culture check and ArmyBelowMinimumStrength. The upkeep
 * cap reads Strategy in the default mode, so it must follow strategy selection.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Logging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using System;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame;

namespace Irrelevant.Assets.Scripts.AI
{
	public class GlobalDirector
	{
		public enum StrategyMode {
			First,
			/// <summary>
			/// Normal shares First's value, so DetectMode's final return of First means Normal.
			/// </summary>
			Normal = First, 
			Opening,
			Survival,
			AllOutWar,
			PreparingForWar,
			Num
		};

		public StrategyMode StrategicMode { get; set; }

		/// <summary>
		/// The share of income allowed for army upkeep, set per mode by SetMaxArmyUpkeepAllowed.
		/// </summary>
		public float MaxArmyUpkeepProportion;

        /// <summary>
        /// True when last turn's army upkeep was below Strategy.MinArmyUpkeep as a share of steady
        /// income. GatherUnusedUnitsPlanner stops its optional disbanding while this is set.
        /// </summary>
        public bool ArmyBelowMinimumStrength;

		public AIStrategy Strategy { get; private set; }
		// List so we can select a different one for each mode.
		private List<AIStrategy> previousStrategies = new List<AIStrategy>();
		/// <summary>
		/// MakeCurrentStrategy expects exactly one entry here. previousStrategies keeps every
		/// strategy that was ever active, and that history doubles a strategy's score in later
		/// selections.
		/// </summary>
		private List<AIStrategy> currentStrategies;

		public bool ScoutWithLeaders;

		public bool ConsiderCultureVP { get; private set; }
		public bool BuildCultureVPToPreventOtherWin { get; private set; }

		private bool firstTurnInitializationDone;

		private AIPlayer aiPlayer;
		private Player player;

		public GlobalDirector(AIPlayer ap)
		{
			this.aiPlayer = ap;
			player = ap.Player;

			StrategicMode = StrategyMode.Opening;
			currentStrategies = new List<AIStrategy>();
			Strategy = AIStrategy.Default;
		}

		//Used only by serializer
		private GlobalDirector() {
		}

		public void DoTurn()
		{
            if (!firstTurnInitializationDone)
            {
                DoFirstTurnInitialization();
            }
			StrategyMode origMode = StrategicMode;
			StrategicMode = DetectMode();

			DoSettingsForMode();

			// An empty list means no strategy is active yet. On a mode change, each strategy is
			// kept if it supports the new mode. Otherwise it is swapped for a variant whose
			// BaseType is that strategy, or falls back to its own non-default BaseType, or is
			// dropped.
			if (currentStrategies.Count == 0)
			{
				SelectNewStrategy();
				MakeCurrentStrategy();
			}
			else if (StrategicMode != origMode)
			{
				// Mode changed
				// The strategy should not change, but we shouldn't use the same AIStrategy object
				// as some variables in it are mode dependent. We should also save previous strategies by
				// identity. This will find the base strategy for the new mode if it exists
				List<AIStrategy> newCurr = new List<AIStrategy>();
				foreach (AIStrategy st in currentStrategies)
				{
					if (st.Modes.Contains(StrategicMode))
					{
						newCurr.Add(st);
					}
					else
					{
						AIStrategy newSt = null;
						if (st != AIStrategy.Default)
						{
                            newSt = AIStrategy.Strategies.Find(x => x.BaseType == st && x.Modes.Contains(StrategicMode));
						}
						if (newSt != null)
						{
							newCurr.Add(newSt);
						}
						else if (st.BaseType != null && st.BaseType.Modes.Contains(StrategicMode) && st.BaseType != AIStrategy.Default)
						{
							newCurr.Add(st.BaseType);
						}
					}
				}

				currentStrategies = newCurr;

				// If every strategy was dropped, a new one is chosen by score.
				if (currentStrategies.Count == 0)
				{
					SelectNewStrategy();
				}
				MakeCurrentStrategy();
			}

			// See how much we can devote to army upkeep
			SetMaxArmyUpkeepAllowed();

			BuildCultureVPToPreventOtherWin = BuildDefensiveCulturePoints();

            // Check if army is below the minimum strength (before the strategy is implemented)
            // Don't divide by zero
            int income = player.IncomeLastTurn.SteadyTotal;
            // For example, income 100, army upkeep 15 and MinArmyUpkeep 0.2 give 0.15 < 0.2, so
            // the flag is set. With zero or negative income the flag stays false.
            int armyExp = player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ArmyUpkeep);
            ArmyBelowMinimumStrength = false;
            if (income > 0 && ((float)armyExp / income) < Strategy.MinArmyUpkeep)
            {
                ArmyBelowMinimumStrength = true;
            }
        }

        private void DoFirstTurnInitialization()
        {
            // Leaders scout only when there are no more settlements than players.
            if (Settlement.Settlements.Count > Player.Players.Count)
            {
                ScoutWithLeaders = false;
            }
            else
            {
                ScoutWithLeaders = true;
            }
            firstTurnInitializationDone = true;
        }

        public bool ShouldRaid()
		{
			return Strategy.RaidActions;
		}

		internal void OnDeserialized(AIPlayer ap)
		{
			aiPlayer = ap;
			player = ap.Player;
		}

		/// <summary>
		/// Each ratio compares enemy strength with ours plus 1, which avoids division by zero; 300
		/// enemy against 99 ours gives 3.0. Each mode is entered at one threshold and kept at a
		/// lower one, so small swings do not flip it. Survival needs both ratios above 2.0 to enter
		/// and 1.5 to stay. AllOutWar needs both above 1.2, or military above 1.5, to enter, and
		/// either above 1.4 or both above 0.8 to stay. PreparingForWar needs both above 0.5 to
		/// enter, then 0.4 to stay.
		/// </summary>
		private StrategyMode DetectMode()
		{
            bool atWar = player.Relations.NumActiveEnemies() > 0;
            if (atWar)
			{
				RelationshipManager.WarStrength ws = new RelationshipManager.WarStrength(player);
				float ratioEc = (float)ws.enemyTotalAgainstUsEc / (float)(ws.ourStrengthEc + 1);
				float ratioMil = (float)ws.enemyTotalAgainstUsMil / (float)(ws.ourStrengthMil + 1);

				// Ratio hysteresis.
				if (StrategicMode == StrategyMode.Survival)
				{
					if (ratioEc > 1.5f && ratioMil > 1.5f)
					{
						return StrategyMode.Survival;
					}
				}
				else
				{
					if (ratioEc > 2.0f && ratioMil > 2.0f)
					{
						return StrategyMode.Survival;
					}
				}

				if(StrategicMode == StrategyMode.AllOutWar)
				{
					if (ratioEc > 1.4f || ratioMil > 1.4f)
					{
                        return StrategyMode.AllOutWar;
                    }
					if (ratioEc > 0.8f && ratioMil > 0.8f)
					{
						return StrategyMode.AllOutWar;
					}
				}
				else
				{
					if (ratioEc > 1.2f && ratioMil > 1.2f)
					{
						return StrategyMode.AllOutWar;
					}
					if (ratioMil > 1.5f)
					{
						return StrategyMode.AllOutWar;
					}
				}

				if(StrategicMode == StrategyMode.PreparingForWar)
				{
					if (ratioEc > 0.4f && ratioMil > 0.4f)
					{
                        return StrategyMode.PreparingForWar;
                    }
				}
				else if(ratioEc > 0.5f && ratioMil > 0.5f)
				{
                    return StrategyMode.PreparingForWar;
                }
			}
			// A player at war whose ratios fall below every threshold drops through to these
			// peacetime checks.
			if (GameController.CurrentTurn < 25)
			{
				return StrategyMode.Opening;
			}

			// If we planned an attack but are at peace, we must be waiting for allies or until winter or something.
			if (aiPlayer.AIRelations.PrepareToAttack.Count > 0 || aiPlayer.AIRelations.AttackThisTurn.Count > 0)
			{
				return StrategyMode.PreparingForWar;
			}

			return StrategyMode.First;
		}

		private void DoSettingsForMode()
		{
			switch (StrategicMode)
			{
				case StrategyMode.Opening:
				case StrategyMode.Survival:
				case StrategyMode.AllOutWar:
					ConsiderCultureVP = false;
					break;						
				default:
					ConsiderCultureVP = true;
					break;
			}
		}

		/// <summary>
		/// Scores each strategy suitable for the mode. The score starts at 1, doubles if the
		/// faction lists its ID, and doubles again if it was active before, so a listed and reused
		/// strategy scores 4. Ties for the top score are broken with the AI's random source. If
		/// nothing is suitable, the first defined strategy is used.
		/// </summary>
		private void SelectNewStrategy()
		{
			// Active strategies are archived first, so they count as previously used in the
			// scoring below.
			foreach (AIStrategy st in currentStrategies)
			{
				if (!previousStrategies.Contains(st))
				{
					previousStrategies.Add(st);
				}
			}
			List<AIStrategy> suitable = new List<AIStrategy>();
			foreach (AIStrategy st in AIStrategy.Strategies)
			{
				if (st.SuitableFor(StrategicMode, true))
				{
					suitable.Add(st);
				}
			}
			// Every suitable one starts at score 1, doubled if the faction suggests it and doubled
			// again if it was used before, then we randomly pick from the best ones
			float bestScore = 0;

			List<AIStrategy> bests = new List<AIStrategy>();
			foreach (AIStrategy st in suitable)
			{
				float ptr = 1.0f;
				if (player.Faction.AIStrategies.Contains(st.ID))
                {
					ptr *= 2;
                }

				if (previousStrategies.Contains(st))
				{
					ptr *= 2;
				}

				if (ptr > bestScore)
				{
					bestScore = ptr;
					bests.Clear();
					bests.Add(st);
				}
				else if (ptr == bestScore)
				{
					bests.Add(st);
				}
			}
			AIStrategy result;
			if (bests.Count == 1)
			{
				result = bests[0];
			}
			else if (bests.Count == 0)
			{
				// Fall back to the first strategy
				result = AIStrategy.Strategies[0];
			}
			else
			{
				int rand = aiPlayer.Random.Range(bests.Count);
				result = bests[rand];
			}

			currentStrategies.Clear();
			currentStrategies.Add(result);
		}

		private void MakeCurrentStrategy()
		{
            MyDebug.Assert(currentStrategies.Count == 1, "AI", "More than one strategy. NEED TO FIX");
            Strategy = currentStrategies[0];
		}

		/// <summary>
		/// Opening and PreparingForWar cap upkeep at half of income, AllOutWar at 0.7 and Survival
		/// at all of it; Normal uses the strategy's own MaxArmyUpkeep.
		/// </summary>
		private void SetMaxArmyUpkeepAllowed()
		{
			switch (StrategicMode)
			{
				case StrategyMode.Opening:
					MaxArmyUpkeepProportion = 0.5f;
					break;
				case StrategyMode.Survival:
					MaxArmyUpkeepProportion = 1.0f;
					break;
				case StrategyMode.PreparingForWar:
					MaxArmyUpkeepProportion = 0.5f;
					break;
				case StrategyMode.AllOutWar:
					MaxArmyUpkeepProportion = 0.7f;
					break;
				default:
					MaxArmyUpkeepProportion = Strategy.MaxArmyUpkeep;
					break;
			}
		}

		/// <summary>
		/// Returns true only when all of these hold: this player ranks in the top two for at least
		/// one of conquest, SOH or glory; the culture leader is another player who is not a rebel
		/// or bandit and holds at least half the required culture VPs; the leader's lead over
		/// second place is large enough; and this player is not too far behind.
		/// </summary>
		private bool BuildDefensiveCulturePoints()
		{
			if (aiPlayer.Player.VPCounter.ConquestRank > 2 && aiPlayer.Player.VPCounter.SOHRank > 2 && aiPlayer.Player.VPCounter.GloryRank > 2)
		    {
		        return false;
            }
            // Don't do it if we lead, or against rebels or bandits.
            Player target = Player.Players.Find(x => x.VPCounter.CultureRank == 1);
		    if (target == aiPlayer.Player ||
                target.Faction.IsNobleRebel || target.Faction.IsPeasantRebel || target.Faction.IsBandit)
            {
		        return false;
            }

		    if (target.VPCounter.CultureVPS < GeneralRules.CultureVPSRequired * 0.5f)
		    {
		        return false;
            }
            Player second = Player.Players.Find(x => x.VPCounter.CultureRank == 2);
            if (second == null)
		    {
		        return false;
		    }

            // Leader's margin over the second
		    float trule = second.VPCounter.CultureVPS != 0 ? (float) target.VPCounter.CultureVPS / (float) second.VPCounter.CultureVPS : 1000f;
		    
		    // With CultureVictoryMargin 1.5 the lead threshold is 0.25, so a leader on 130 against
		    // 100 gives 0.3, enough to continue. A second place with 0 VPs counts as a ratio of
		    // 1000.
		    if (trule - 1 < (GeneralRules.CultureVictoryMargin - 1) * 0.5f)
		    {
		        return false;
            }

            float mirule = aiPlayer.Player.VPCounter.CultureVPS != 0 ? (float)target.VPCounter.CultureVPS / (float)aiPlayer.Player.VPCounter.CultureVPS : 1000f;
		    // A leader with more than twice the margin times our VPs, such as over 300 against our
		    // 100 at margin 1.5, means this player is too far behind to act.
		    if (mirule > 2 * GeneralRules.CultureVictoryMargin)
		    {
		        return false;
		    }
            return true;
		}
    }
}
