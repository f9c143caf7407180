/*
 * Tracks, for one player, the numeric office effects and the corruption of each spending budget.
 * Effects is rebuilt by resetting it and letting every held office add or multiply in its share.
 * OnNewTurn snapshots Effects, moves each budget's corruption level a step toward a target set by
 * the office managing it, and rolls this turn's recorded costs into last turn's. Corruption costs
 * money in two ways: a per-budget charge on the part of the budget's trigger amount above its
 * immune amount, and a markup on land upkeep and recruitment prices. OfficeInstance connects
 * offices to budgets by setting each Budget's ManagingOffice.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.CoreTypes;
using static Irrelevant.Assets.Scripts.CoreTypes.Faction;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.CoreGame.RoyalCourt
{
    /// <summary>
    /// Holds the twelve-slot effect arrays and one Budget per OfficeBudget definition for the
    /// player given at construction.
    /// </summary>
    public class OfficeEffectsManager : Government.GovernmentEffects
    {
        public readonly Player Player;
        
        /// <summary>
        /// Copy of Effects taken in OnNewTurn, so start-of-turn values stay available after offices
        /// change during the turn.
        /// </summary>
        public float[] StartOfTurnEffects;
        
        public OfficeEffectsManager(Player p)
        {
            this.Player = p;
            // Both arrays hold twelve slots indexed by OfficeEffectType; OnDeserialized resizes
            // saved arrays back to this length.
            Effects = new float[12];
             StartOfTurnEffects = new float[12];
            
            // Budgets are created in the order of OfficeBudget.Budgets, which is what lets
            // BudgetIdxForEffect positions be used as indexes into Budgets.
            foreach (OfficeBudget budget in OfficeBudget.Budgets)
            {
                this.Budgets.Add(new Budget(budget));
            }
            // Fills Effects and the start-of-turn snapshot and runs a first corruption update
            // straight away.
            OnNewTurn();
        }
        
        /// <summary>
        /// Creates an empty instance with no arrays or budgets set up; OnDeserialized patches the
        /// arrays afterwards.
        /// </summary>
        protected OfficeEffectsManager() { }
      
        public void UpdateEffects()
        {
            // Resets every slot to its starting amount before offices add or multiply into it, so
            // repeated calls don't stack.
            CourtOffice.InitOfficeEffectAmounts(Effects);
            foreach (OfficeInstance oi in Player.Offices)
            {
                oi.IncludeEffects(Player, Effects);
            }
        }
        
        /// <summary>
        /// Order matters: effects are refreshed before the snapshot so StartOfTurnEffects reflects
        /// the offices as they stand now, and costs are rolled over last so CostsThisTurn starts
        /// each turn at zero.
        /// </summary>
        public void OnNewTurn()
        {
            UpdateEffects();
            for (int i = 0; i < Effects.Length; i++)
            {
                StartOfTurnEffects[i] = Effects[i];
            }
            
            // Corruption moves one step per call, so calling OnNewTurn more than once in a turn
            // moves it further.
            UpdateCorruption();
            
            foreach (Budget budget in Budgets)
            {
                budget.CostsLastTurn = budget.CostsThisTurn;
                budget.CostsThisTurn = 0;
            }
        }

        /// <summary>
        /// State for one spending budget: the OfficeBudget it follows, the office that oversees it,
        /// how corrupt it is, and the money recorded against it this turn and last turn.
        /// </summary>
        public class Budget
        {
            public OfficeBudget OfficeBudget;
            /// <summary>
            /// Office whose holder sets the corruption target; null means no office covers the
            /// budget, and the target becomes the difficulty maximum.
            /// </summary>
            public OfficeInstance ManagingOffice;
            
            /// <summary>
            /// Fraction added on top of costs, kept between zero and Difficulty.GetMaxCorruption by
            /// UpdateCorruptionLevel.
            /// </summary>
            public float CorruptionLevel;
            public int CostsThisTurn;
            public int CostsLastTurn;
            
            public Budget(OfficeBudget ob)
            {
                this.OfficeBudget = ob;
            }

            protected Budget()
            {
            }
            
            public bool IsActive(Player player)
            {
                float triggerAmount = GetTriggerAmount(player);
                // A budget is active only when its trigger amount is strictly above the immune
                // amount; an amount equal to it counts as inactive.
                return triggerAmount > OfficeBudget.ImmuneAmount;
            }
            
            /// <summary>
            /// Measures how much the player spends or holds in the area this budget covers; the
            /// Government and Tribute sources always give zero.
            /// </summary>
            private int GetTriggerAmount(Player player)
            {
                int triggerAmount = 0;
                
                switch (OfficeBudget.Source)
                {
                    case BudgetSource.AllIncome:
                        triggerAmount = player.ExpectedIncome();
                        break;
                    case BudgetSource.Justice:
                        // Justice is measured by total population across the player's settlements,
                        // not by money.
                        foreach (Settlement sett in Settlement.OfPlayer(player))
                        {
                            triggerAmount += sett.PopManager.TotalPopulation;
                        }
                        break;
                    case BudgetSource.LandUpkeepCost:
                        int dummy;
                        // Only the first out value, the land upkeep total, is used; the second is
                        // discarded.
                        player.GetArmyUpkeep(out triggerAmount, out dummy, true);
                        break;
                    case BudgetSource.RecruitmentCost:
                        // Sums the land and naval production spending recorded so far this turn.
                        triggerAmount = player.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.LandUnitProduction) + 
                            player.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.NavalProduction);
                        break;
                    case BudgetSource.SecularBuildingUpkeep:
                    case BudgetSource.ReligiousBuildingUpkeep:
                        int secularBuildingUpkeep = 0;
                        int religiousBuildingUpkeep = 0;
                        // Both building sources compute the secular and religious totals together
                        // and keep the one this budget follows.
                        CalcBuildingUpkeep(player, out secularBuildingUpkeep, out religiousBuildingUpkeep);
                        if (OfficeBudget.Source == BudgetSource.SecularBuildingUpkeep)
                        {
                            triggerAmount = secularBuildingUpkeep;
                        }
                        else
                        {
                            triggerAmount = religiousBuildingUpkeep;
                        }
                        break;
                    case BudgetSource.Government:
                        break;
                    case BudgetSource.Tribute:
                        break;
                }
                
                return triggerAmount;
            }
            
            /// <summary>
            /// Walks every facility in every settlement of the player and adds the Upkeep of its
            /// type to the religious or secular total according to IsReligious.
            /// </summary>
            private static void CalcBuildingUpkeep(Player p, out int secularBuildingUpkeep, out int religiousBuildingUpkeep)
            {
                 secularBuildingUpkeep = religiousBuildingUpkeep = 0;
                
                foreach (Settlement sett in Settlement.OfPlayer(p))
                {
                    foreach (Facility fac in sett.Facilities)
                    {
                        if (fac.Type.IsReligious == true)
                        {
                            religiousBuildingUpkeep += fac.Type.Upkeep;
                        }
                        else
                        {
                            secularBuildingUpkeep += fac.Type.Upkeep;
                        }
                    }
                }
            }
            
            
            //(amount - immuneAmount) * corruptionLvl == cost
            public int GetCorruptionCost(Player p)
            {
                if (OfficeBudget.Source == BudgetSource.Justice)
                {
                    return 0; //not vulnerable to corruption
                }

                int amount = GetTriggerAmount(p);
                
                // Example: trigger 500, immune 100 and corruption 0.1 give 400 * 0.1 = 40; a
                // trigger at or below the immune amount costs nothing.
                amount -= OfficeBudget.ImmuneAmount;
                if (amount <= 0)
                {
                    return 0;
                }
                float f = amount * CorruptionLevel;
                // The cast truncates toward zero, so 95 * 0.1 = 9.5 becomes 9.
                int cost = (int) f;
                
                return cost;
            }
            
            public void UpdateCorruptionLevel(Player p)
            {
                float change = 0;
                // An inactive budget that is already at zero stays there; an inactive budget with
                // some corruption has DefaultCorruptionIncrease added instead of moving toward the
                // office's target.
                if (IsActive(p) == false)
                {
                    if (CorruptionLevel == 0f)
                    {
                        return; //nochange
                    }
                    else
                    {
                        change = GeneralRules.DefaultCorruptionIncrease;
                    }
                }
                else
                {
                    change = GetPerTurnCorruptionChange(p);
                }
                
                // The result is clamped to zero at the bottom and to the difficulty's maximum for
                // human or computer players at the top.
                CorruptionLevel += change;
                
                if (CorruptionLevel < 0)
                {
                    CorruptionLevel = 0f;
                }
                float max = Difficulty.GetMaxCorruption(p.IsHuman);
                if (CorruptionLevel > max)
                {
                    CorruptionLevel = max;
                }
            }
            
            /// <summary>
            /// Returns a step that moves CorruptionLevel toward the target by at most
            /// DefaultCorruptionIncrease, landing exactly on the target when it is nearer than one
            /// step. Example with a step of 0.05: level 0.10 and target 0.12 give +0.02; level 0.10
            /// and target 0.30 give +0.05; level 0.30 and target 0.10 give -0.05.
            /// </summary>
            public float GetPerTurnCorruptionChange(Player player)
            {
                float defaultIncrease = GeneralRules.DefaultCorruptionIncrease;
                
                float targetCorruptionLevel = 0f;
                if (ManagingOffice != null)
                {
                    targetCorruptionLevel = GetTargetCorruptioLevel(ManagingOffice.OfficeHolder, player);
                }
                else
                {
                    targetCorruptionLevel = Difficulty.GetMaxCorruption(player.IsHuman);
                }
                
                // With a positive step, a level equal to the target falls to the else branch,
                // where the near-target case returns zero.
                if (CorruptionLevel < targetCorruptionLevel)
                {
                    if (CorruptionLevel > targetCorruptionLevel - defaultIncrease)
                    {
                        // This is positive here, matching the direction of the step below.
                        return targetCorruptionLevel - CorruptionLevel;
                    }
                    
                    return defaultIncrease;
                }
                else //cur corruption is above target
                {
                    if (CorruptionLevel < targetCorruptionLevel + defaultIncrease)
                    {
                        // This is negative here, matching the direction of the step below.
                        return targetCorruptionLevel - CorruptionLevel;
                    }
                    
                    return -defaultIncrease;
                }
            }
            
            /// <summary>
            /// The target is the difficulty maximum times a multiplier. The holder's Authority plus
            /// Virtue plus five times the whole-number relationship with the faction leader, capped
            /// at 12, lowers the multiplier by sum / 12, and the player's ReduceCorruption effect
            /// then scales what remains. Example: Authority 2, Virtue 4 and relationship 0.9
            /// (truncated to 0) give 6 and a multiplier of 0.5; with ReduceCorruption 0.2 it
            /// becomes 0.4. A sum of 12 or more gives a target of 0, a negative sum raises the
            /// multiplier above 1, and a null holder skips the first factor.
            /// </summary>
            public static float GetTargetCorruptioLevel(CourtCharacter officeHolder, Player player)
            {
                float mult = 1f;
                
                if (officeHolder != null)
                {
                    int virtueAndAuth = officeHolder.Authority + officeHolder.Virtue;
                    CourtCharacter faction = CourtCharacter.GetFactionLeader(officeHolder.Player);
                    if (faction != null)
                    {
                        // The cast applies to the relationship value before the multiplication, so
                        // fractions are dropped: 1.7 contributes 5, not 8.5.
                        virtueAndAuth += (int) officeHolder.GetRelationshipValue(faction) * 5;
                    }
                    
                    if (virtueAndAuth > 12)
                    {
                        virtueAndAuth = 12;
                    }
                    mult -= (virtueAndAuth / 12f);
                }
                
                // Reads the ReduceCorruption slot from player.GovernmentEffects; IncludeEffects
                // caps additions to that slot at 0.67.
                mult *= (1 - player.GovernmentEffects.Effects[(int)OfficeEffectType.ReduceCorruption]);
                
                float max = Difficulty.GetMaxCorruption(player.IsHuman);
                float target = max * mult;
                
                return target;
            }
        }
        
        /// <summary>
        /// Indexed through OfficeBudget.BudgetIdxForEffect, with one entry per OfficeBudget.
        /// </summary>
        public List<Budget> Budgets = new List<Budget>();
        
        /// <summary>
        /// Sums the current corruption cost of every budget without recording anything;
        /// StoreCorruptionCost computes the same sum but also adds each share to that budget's
        /// CostsThisTurn.
        /// </summary>
        public int GetTotalCorruptionCost()
        {
            int cost = 0;
            foreach (Budget budget in Budgets)
            {
                cost += budget.GetCorruptionCost(Player);
            }
            return cost;
        }
        
        /// <summary>
        /// Each call adds every budget's cost to CostsThisTurn again, so calling it twice in a turn
        /// records the costs twice.
        /// </summary>
        public int StoreCorruptionCost()
        {
            int cost = 0;
            foreach (Budget budget in Budgets)
            {
                int budgetCost = budget.GetCorruptionCost(Player);
                budget.CostsThisTurn += budgetCost;
                cost += budgetCost;
            }
            return cost;
        }
        
        public void UpdateCorruption()
        {
            foreach (Budget budget in Budgets)
            {
                budget.UpdateCorruptionLevel(Player);
            }
        }
        
        
        /// <summary>
        /// Checks office definitions only, so an office counts even when nobody holds it.
        /// </summary>
        public bool ExistsOfficeAffecting(OfficeEffectType et)
        {
            return Player.Offices.Exists(x => x.Office.Effects.Exists(
                y => y.EffectType == et));
        }
        
        /// <summary>
        /// Applies the land-upkeep budget's corruption as a markup. Example: upkeep 10 with
        /// corruption 0.25 gives 12.5, which is truncated to 12.
        /// </summary>
        public int GetUpkeepIncludingCorruption(int upkeep)
        {
            int idx = OfficeBudget.BudgetIdxForEffect[(int)BudgetSource.LandUpkeepCost];
            float corrupt = Budgets[idx].CorruptionLevel;
            return (int) (upkeep * (1f + corrupt));
        }
        
        public float GetModifiedRecoveryRate(float rate)
        {
            // The effect slot acts as a multiplier here: it scales the rate rather than being
            // added to it.
            return Effects[(int)OfficeEffectType.ReduceRecoveryTime] * rate;
        }
        
        public int GetModifiedRecruitmentCost(int cost)
        {
            int idx = OfficeBudget.BudgetIdxForEffect[(int)BudgetSource.RecruitmentCost];
            Budget b = Budgets[idx];
            // Same markup and truncation as land upkeep, using the recruitment budget's corruption
            // level.
            int modCost = (int) (cost * (1f + b.CorruptionLevel));           
            return modCost;
        }
        
        /// <summary>
        /// Adds the amount to the budget's CostsThisTurn and charges it. A positive amount is spent
        /// under the Corruption category. A zero or negative amount goes to SpendMoney under
        /// ArmyUpkeep or LandUnitProduction for those two sources and is not charged at all for any
        /// other source.
        /// </summary>
        public void RecordCost(BudgetSource bs, int amount)
        {
            int idx = OfficeBudget.BudgetIdxForEffect[(int)bs];
            Budget budget = Budgets[idx];
            budget.CostsThisTurn += amount;
            if (amount > 0)
            {
                Player.SpendMoney(ExpenseSummary.Category.Corruption, amount);
            }
            else //refunds!
            {
                if (bs == BudgetSource.LandUpkeepCost)
                {
                    Player.SpendMoney(ExpenseSummary.Category.ArmyUpkeep, amount);
                }
                else if (bs == BudgetSource.RecruitmentCost)
                {
                    Player.SpendMoney(ExpenseSummary.Category.LandUnitProduction, amount);
                }
            }
        }
        
        /// <summary>
        /// Reverses RecordCost: subtracts the amount from CostsThisTurn and calls SpendMoney with
        /// -amount in the category RecordCost would have used.
        /// </summary>
        public void RefundCost(BudgetSource bs, int amount)
        {
            int i = OfficeBudget.BudgetIdxForEffect[(int)bs];
            Budget b = Budgets[i];
            b.CostsThisTurn -= amount;
            if (amount > 0)
            {
                Player.SpendMoney(ExpenseSummary.Category.Corruption, -amount);
            }
            else //refunds!
            {
                if (bs == BudgetSource.LandUpkeepCost)
                {
                    Player.SpendMoney(ExpenseSummary.Category.ArmyUpkeep, -amount);
                }
                else if (bs == BudgetSource.RecruitmentCost)
                {
                    Player.SpendMoney(ExpenseSummary.Category.LandUnitProduction, -amount);
                }
            }
        }
        
        /// <summary>
        /// Repairs saved data: creates a missing snapshot array and, when the saved Effects length
        /// differs, resizes both arrays to twelve slots, keeping existing values and zero-filling
        /// any new slots.
        /// </summary>
        public void OnDeserialized()
        {
            if (StartOfTurnEffects == null)
            {
                StartOfTurnEffects = new float[12];
            }
            
            if (Effects.Length != 12)
            {
                Array.Resize(ref Effects, 12);
                Array.Resize(ref StartOfTurnEffects, 12);
            }
        }
        
        
        /// <summary>
        /// Static entry point for a unit type: naval units, and players with no GovernmentEffects,
        /// pay the plain UpkeepCost, while land units get the land-upkeep corruption markup.
        /// </summary>
        public static int GetUpkeepIncludingCorruption(UnitType ut, Player player)
        {
            if (player.GovernmentEffects == null)
            {
                return ut.UpkeepCost;
            }
            
            if (ut.IsNaval)
            {
                return ut.UpkeepCost;
            }
            else
            {
                return player.GovernmentEffects.GetUpkeepIncludingCorruption(ut.UpkeepCost);
            }
        }
        /// <summary>
        /// Leaves the cost unchanged for players without GovernmentEffects.
        /// </summary>
        public static int GetModifiedRecruitmentCost(int cost, Player player)
        {
            if (player.GovernmentEffects == null)
            {
                return cost;
            }
            return player.GovernmentEffects.GetModifiedRecruitmentCost(cost);
        }
        
        
        /// <summary>
        /// Scores a character from 0 to 1. The score is Virtue, plus half of any positive Authority
        /// capped at 2.5 (Authority above 5 counts as 5), plus twice the relationship with the
        /// faction leader, clamped to 0..8 and divided by 8. Example: Virtue 3, Authority 4 and
        /// relationship 0.5 give 3 + 2 + 1 = 6, so 0.75.
        /// </summary>
        public static float GetAntiCorruptionEffectiveness(CourtCharacter cc)
        {
            float val = cc.Virtue;
            if (cc.Authority > 0)
            {
                if (cc.Authority > 5)
                {
                    val += 2.5f;
                }
                else
                {
                    val += cc.Authority * 0.5f;
                }
            }
            CourtCharacter leader = CourtCharacter.GetFactionLeader(cc.Player);
            if (leader != null)
            {
                float rel = cc.GetRelationshipValue(leader);
                val += rel * 2;
            }
            
            if (val < 0)
            {
                val = 0;
            }
            if (val > 8)
            {
                val = 8;
            }
            val /= 8;
            return val;
        }
    }
}
