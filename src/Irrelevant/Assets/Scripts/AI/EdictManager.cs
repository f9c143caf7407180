using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI {
    /// <summary>
    /// Picks at most one edict per turn for the computer player and charges its cost and upkeep
    /// against the budgets passed in.
    /// </summary>
    public class EdictManager {
        AIPlayer aiPlayer;

        Player player;

        int PeasantPopInRevoltDanager;
        int PeasantPopInSevereRevoltDanger;
        int NoblePopInRevoltDanager;
        int NoblePopInSevereRevoltDanger;

        public EdictManager(AIPlayer ap) {
            aiPlayer = ap;
            player = ap.Player;
        }

        // For serialisation...
        private EdictManager() {
        }

        /// <summary>
        /// Both budgets are ref so the caller sees the spend; they only drop when an edict is
        /// actually issued.
        /// </summary>
        public void DoTurn(ref int budget, ref int upkeepIncreaseBudget) {
            // Factions whose rules forbid edicts leave both budgets untouched.
            if(player.Faction.Rules.NoEdicts) {
                return;
            }

            List<Edict> edicts = aiPlayer.Player.Edicts.GetAvailableEdicts(false); //we only want the edicts that can be issued now
            // Must run before valuing, since the unrest cases read the danger counts this
            // refreshes.
            EvaluateUnrestDangers();

            // Starting at zero means an edict valued zero or below is never chosen.
            float highestVal = 0f;
            Edict bestEdict = null;

            foreach(Edict ed in edicts) {
                // Dont do don't-afford-it edicts, unless it'll advance us to the next era
                if (ed.Cost > budget && !ed.Effects.Exists(x => x.EffectType == EdictEffectType.AdvanceEra) 
                                     && ed != aiPlayer.CourtManager.EdictRequired ) {
                        continue;
                }


                // The required edict skips both the cost and the upkeep checks, so it can drive
                // either budget below zero.
                if(ed.Upkeep > upkeepIncreaseBudget && ed != aiPlayer.CourtManager.EdictRequired)
                    continue;   // cant afford upkeep, unless we are required to anyway

                float val = ValueEdict(ed);
                if(val > highestVal) {
                    highestVal = val;
                    bestEdict = ed;
                }
            }

            if(bestEdict != null) {
                // Random roll in [0, 1000): issue chance is highestVal / 1000, so a value of 250
                // issues about a quarter of the time and any value of 1000 or more always issues.
                float pitch = aiPlayer.Random.NextFloat() * 1000f;

                if(pitch < highestVal) {
                    Orders.IssueEdict(player, bestEdict);
                    budget -= bestEdict.Cost;
                    upkeepIncreaseBudget -= bestEdict.Upkeep;
                }
            }
        }

        /// <summary>
        /// Sums a score over all effects of the edict, scaled by strategy lookahead where the
        /// effect lasts over turns, then adds the court priority when this is the required edict.
        /// </summary>
        float ValueEdict(Edict ed) {
            int numSettlements = player.Stats.GetValue(Irrelevant.Assets.Scripts.CoreGame.Players.StatsRecorder.Stat.Settlements);
            GlobalDirector.StrategyMode sm = aiPlayer.GlobalDirector.StrategicMode;
            int la = aiPlayer.GlobalDirector.Strategy.Lookahead;

            float val = 0f;
            foreach(Edict.Effect effect in ed.Effects) {
                switch(effect.EffectType) {
                case EdictEffectType.Cost:
                    if(effect.PerTurn) {
                        // Per-turn costs are charged over the whole lookahead; with lookahead 10 a
                        // per-turn cost of 5 scores -50.
                        val -= effect.Value * la;
                    } else {
                        val -= effect.Value;
                    }
                    break;
                case EdictEffectType.AdvanceEra:
                    // Advancing edicts take precedence
                    val += 5000f; //go through the entire lookahead when player attempts to advance to the next era
                    break;
                case EdictEffectType.AddLeader:
                    val += 200 * numSettlements;
                    break;
                case EdictEffectType.Authority:
                    // Authority minus settlements: zero means exactly as much authority as
                    // settlements, a negative value means authority falls short.
                    int missingAuth = player.GetAuthority() - numSettlements;
                    // At -1 or any positive value the effect adds nothing.
                    if(missingAuth == 0) {
                        //want max auth available
                        val += 300 * effect.Value;
                    } else if(missingAuth < -1) {
                        //want only a tiny bit of auth more than our settlements
                        //missingAuth is -ve here
                        val -= 300 * missingAuth * effect.Value;
                    }
                    break;
                case EdictEffectType.BattleMorale:
                    if(sm == GlobalDirector.StrategyMode.AllOutWar || sm == GlobalDirector.StrategyMode.Survival) {
                        val += 300;
                    } else {
                        val += 100;
                    }
                    break;
                case EdictEffectType.CollectAgricultureTax:
                    int farmers = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                    val += effect.Value * farmers * la; //we want to count the farmers over the time it takes to be useful...

                    break;
                case EdictEffectType.Culture:
                    if(aiPlayer.GlobalDirector.ConsiderCultureVP) {
                        val += 10 * effect.Value;
                    }
                    break;
                case EdictEffectType.FoodProduction:
                    // check extra food from pop
                    int pop = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                    val += effect.Value * pop * la; //we want to count the farmers over the time it takes to be useful...
                    break;
                case EdictEffectType.MilitiaAvailability:
                    // A value under 1 lowers availability and is penalised flatly regardless of
                    // strategy.
                    if(effect.Value < 1) {
                        val -= 500;
                    } else if(sm == GlobalDirector.StrategyMode.Survival) {
                        // In Survival, a value of 1.5 with lookahead 10 and 1000 population adds
                        // 0.1 * 10 * 0.5 * 1000 = 500.
                        val += 0.1f * la * (effect.Value - 1f) * player.Stats.GetValue(Irrelevant.Assets.Scripts.CoreGame.Players.StatsRecorder.Stat.OwnPopulation);
                    } else if(sm == GlobalDirector.StrategyMode.Survival) {
                        val += 0.03f * la * (effect.Value - 1f) * player.Stats.GetValue(Irrelevant.Assets.Scripts.CoreGame.Players.StatsRecorder.Stat.OwnPopulation);
                    }
                    break;
                case EdictEffectType.MilitiaSkill:
                    if(sm == GlobalDirector.StrategyMode.Survival) {
                        //effect on existing army is the only thing to count here
                        val += effect.Value * player.Stats.GetValue(StatsRecorder.Stat.NumSoldiers) * la;
                    } else {
                        //effect on existing army is the only thing to count here
                        // make it less valuable that want to produce instead
                        val += 0.3f * effect.Value * player.Stats.GetValue(StatsRecorder.Stat.NumSoldiers) * la;
                    }
                    break;
                case EdictEffectType.SpecialPopulationTax:
                    int allpeeps = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                    val += effect.Value * allpeeps * la;
                    break;
                case EdictEffectType.TaxCollection:
                    int incomeFromTax = player.IncomeLastTurn.GetTotal(IncomeSummary.Source.Tax);
                    val += effect.Value * incomeFromTax * la;
                    break;
                case EdictEffectType.Trade:
                    int incomeFromTrade = player.IncomeLastTurn.GetTotal(IncomeSummary.Source.Trade);
                    val += effect.Value * incomeFromTrade * la;
                    break;
                case EdictEffectType.NobleUnrest:
                    if(effect.NegativeEffect) {
                        // Turns of zero gets full weight on the near-danger population; timed
                        // effects get half. The severe-danger population always counts double.
                        if(effect.Turns == 0) {
                            // count big effect on those already well into danzone, and small effect reduction about to go in the danger zone
                            val -= (effect.Value * NoblePopInRevoltDanager) + (2 * effect.Value * NoblePopInSevereRevoltDanger);
                        } else {
                            val -= (0.5f * effect.Value * NoblePopInRevoltDanager) + (2 * effect.Value * NoblePopInSevereRevoltDanger);
                        }
                    } else {
                        // benefit of reducing unrest
                        if(effect.Turns == 0) {
                            val -= (effect.Value * NoblePopInRevoltDanager) + (2 * effect.Value * NoblePopInSevereRevoltDanger);
                        } else {
                            val -= (0.5f * effect.Value * NoblePopInRevoltDanager) + (2 * effect.Value * NoblePopInSevereRevoltDanger);
                        }
                    }
                    break;
                case EdictEffectType.PeasantUnrest:
                    if(effect.NegativeEffect) {
                        if(effect.Turns == 0) {
                            // count big effect on those already well into danzone, and small effect reduction about to go in the danger zone
                            val -= (effect.Value * PeasantPopInRevoltDanager) + (2 * effect.Value * PeasantPopInSevereRevoltDanger);
                        } else {
                            val -= (0.5f * effect.Value * PeasantPopInRevoltDanager) + (2 * effect.Value * PeasantPopInSevereRevoltDanger);
                        }
                    } else {
                        // benefit of reducing unrest
                        if(effect.Turns == 0) {
                            val -= (effect.Value * PeasantPopInRevoltDanager) + (2 * effect.Value * PeasantPopInSevereRevoltDanger);
                        } else {
                            val -= (0.5f * effect.Value * PeasantPopInRevoltDanager) + (2 * effect.Value * PeasantPopInSevereRevoltDanger);
                        }
                    }
                    break;
                case EdictEffectType.Recruitment:
                    // Flat value regardless of strategy or size of the realm.
                    val += 1500;
                    break;                
                }
            }

            // Only the required edict gets the court priority, added after clamping so the
            // priority is never cancelled by a negative score.
            if(ed == aiPlayer.CourtManager.EdictRequired) {
                if(val < 0) {   // make sure something like settlement defence doesn't have a negative value in this case
                    val = 0;
                }
                val += aiPlayer.CourtManager.EdictPriority;
            }

            return val;
        }

        /// <summary>
        /// Counts population, not settlements, that sits near or past the unrest thresholds; fields
        /// are reset first because they persist between turns.
        /// </summary>
        private void EvaluateUnrestDangers() {
            PeasantPopInRevoltDanager = 0;
            PeasantPopInSevereRevoltDanger = 0;
            NoblePopInRevoltDanager = 0;
            NoblePopInSevereRevoltDanger = 0;

            foreach(Settlement set in Settlement.OfPlayer(player)) {
                // Within 10 of the effect threshold counts as danger; a settlement 10 or more over
                // it is counted in both totals.
                if(set.Unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestWithEffect - 10) {
                    PeasantPopInRevoltDanager += set.PopManager.TotalPopulation;  // they're pretty close to revolting so remove the 10 pop buffer
                }
                if(set.Unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestWithEffect + 10) {
                    PeasantPopInSevereRevoltDanger += set.PopManager.TotalPopulation; // They're likely going to revolt
                }

                if(set.Unrest.NobleUnrest >= SettlementRules.MinNobleUnrestWithEffect - 10) {
                    NoblePopInRevoltDanager += set.PopManager.TotalPopulation;  // they're pretty close to revolting so remove the 10 pop buffer
                }
                if(set.Unrest.NobleUnrest >= SettlementRules.MinNobleUnrestWithEffect + 10) {
                    NoblePopInSevereRevoltDanger += set.PopManager.TotalPopulation; // They're likely going to revolt
                }
            }
        }

        /// <summary>
        /// The serialisation constructor leaves both references unset, so this must run after
        /// loading before DoTurn.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap) {
            aiPlayer = ap;
            player = ap.Player;
        }
    }
}
