/*
 * Runs an AI player's royal-court decisions each turn. It tracks the prisoners that player holds,
 * picks the edict or technology that would best cut an unmanaged budget's costs, and fills empty
 * offices. DoTurn drives one turn in a fixed order: first prisoners are recruited or executed,
 * then edict and tech needs are recomputed into the four public fields, then vacant offices are
 * filled. HandlePrisoners acts only on records already in the prisoner list, so CheckPrisoners has
 * to run first for newly captured characters to be considered.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Rules;

namespace Irrelevant.Assets.Scripts.AI
{
    public class AICourtManager
    {
        /// <summary>
        /// Technology picked by CheckEdictsAndTechNeeded for the costliest budget that has no known
        /// edict, or null when none qualifies; TechPriority holds that budget's last-turn cost.
        /// </summary>
        [NonSerialized]
        public Technology TechRequired;
        [NonSerialized]
        public int TechPriority;

        /// <summary>
        /// Edict picked by CheckEdictsAndTechNeeded for the budget with the highest priority, or
        /// null when no budget scores above zero; EdictPriority holds that score.
        /// </summary>
        [NonSerialized]
        public Edict EdictRequired;
        [NonSerialized]
        public int EdictPriority;

        /// <summary>
        /// These two references are not saved with the object, so after loading they are null until
        /// OnDeserialized sets them.
        /// </summary>
        [NonSerialized]
        private AIPlayer aiPlayer;
        [NonSerialized]
        private Player player;

        /// <summary>
        /// Records of prisoners this player holds. CheckPrisoners adds to it; HandlePrisoners,
        /// CheckPrisoners and OnPrisonerReleased remove from it.
        /// </summary>
        private List<Prisoner> prisoners = new List<Prisoner>();

        /// <summary>
        /// Per-budget caches, indexed like player.GovernmentEffects.Budgets. An entry is looked up
        /// only while it is null, so a found edict or tech is kept for later turns while a failed
        /// lookup is retried each turn.
        /// </summary>
        private Edict[] budgetEdicts = new Edict[OfficeBudget.Budgets.Count];
        private Technology[] budgetTechs = new Technology[OfficeBudget.Budgets.Count];

        /// <summary>
        /// TurnOfferred stays 0 until the prisoner is first offered back, and 0 is read everywhere
        /// as never offered.
        /// </summary>
        private class Prisoner
        {
            public int CharacterID;
            public int OwnerIndex;
            public int TurnCaptured;
            public int TurnOfferred;

            public Prisoner(CourtCharacter cc)
            {
                CharacterID = cc.UniqueID;
                TurnCaptured = GameController.CurrentTurn;
                // OwnerIndex is the character's previous player, the one he would be offered back
                // to.
                OwnerIndex = cc.PreviousPlayerIdx;
            }

            protected Prisoner()
            {
            }
        }

        public AICourtManager(AIPlayer ap)
        {
            aiPlayer = ap;
            player = ap.Player;
        }

        /// <summary>
        /// Leaves aiPlayer and player null; OnDeserialized has to set them before any other method
        /// is used.
        /// </summary>
        protected AICourtManager()
        {
        }

        /// <summary>
        /// budget is spent by prisoner recruitment, and the reduced amount goes back to the caller
        /// through the ref.
        /// </summary>
        public void DoTurn(ref int budget, ref int upkeepIncreaseAllowed)
        {
            // don't do anything with the royal court if we don't want it
            if (!GameData.Current.UseRoyalCourt)
            {
                return;
            }

            HandlePrisoners(ref budget);
            CheckHeir();
            CheckEdictsAndTechNeeded();
            AssignCharactersToOffices();
        }

        /// <summary>
        /// Works in two passes. First it drops records whose character is missing, dead, freed or
        /// no longer ours. Then it adds a record for each of our characters that is a prisoner and
        /// not yet listed. Removals are collected first because removing from the list inside its
        /// foreach would throw.
        /// </summary>
        public void CheckPrisoners()
        {
            // we need to check the status of all the prisoners we have
            List<Prisoner> prisonToRemove = new List<Prisoner>();

            foreach (Prisoner pris in prisoners)
            {
                CourtCharacter cc = CourtCharacter.FindFromID(pris.CharacterID, true);
                if (cc == null || cc.IsAlive == false || cc.IsPrisoner == false || cc.Player != player)
                {
                    prisonToRemove.Add(pris);
                }
            }
            foreach (Prisoner p in prisonToRemove)
            {
                prisoners.Remove(p);
            }

            // check for new prisoners
            foreach (CourtCharacter c in CourtCharacter.OfPlayer(player))
            {
                CourtCharacter cc = c;
                if (cc.IsPrisoner == false)
                {
                    continue;
                }

                // Matching by UniqueID keeps an existing record, with its TurnCaptured and
                // TurnOfferred, instead of restarting it.
                if (prisoners.Exists(x => x.CharacterID == cc.UniqueID) == false)
                {
                    prisoners.Add(new Prisoner(cc));
                }
            }
        }

        public void OnPrisonerReleased(CourtCharacter cc)
        {
            prisoners.RemoveAll(x => x.CharacterID == cc.UniqueID);
        }

        /// <summary>
        /// Only the first offer is recorded, and HandlePrisoners measures the wait from it. For
        /// example, a prisoner offered on turn 5 and again on turn 7 keeps TurnOfferred 5.
        /// </summary>
        public void NotePrisonersOfferred(Player other)
        {
            foreach (Prisoner p in prisoners)
            {
                if (p.OwnerIndex == other.Index)
                {
                    if (p.TurnOfferred == 0)
                    {
                        p.TurnOfferred = GameController.CurrentTurn;
                    }
                }
            }
        }

        public int GetNumPrisoners(Player other)
        {
            int num = 0;
            foreach (Prisoner p in prisoners)
            {
                if (p.OwnerIndex == other.Index)
                {
                    ++num;
                }
            }

            return num;
        }

        /// <summary>
        /// Restores the two references that are not saved, taken from the owning AIPlayer.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap)
        {
            aiPlayer = ap;
            player = ap.Player;
        }

        #region Handling edicts

        /// <summary>
        /// Recomputes the four public fields from scratch on each call. A budget is ignored if an
        /// office's budget effect already covers its source, or if it cost under 10 last turn. A
        /// budget with a known edict competes for EdictRequired. A budget without one competes for
        /// TechRequired instead, and only with a tech not yet started.
        /// </summary>
        private void CheckEdictsAndTechNeeded()
        {
            EdictRequired = null;
            TechRequired = null;
            EdictPriority = 0;
            TechPriority = 0;

            List<BudgetSource> sources = new List<BudgetSource>();
            foreach (OfficeInstance oi in player.Offices)
            {
                foreach (CourtOffice.BudgetEffect be in oi.Office.BudgetEffects)
                {
                    sources.Add(be.Source);
                }
            }

            // i indexes player.GovernmentEffects.Budgets and both cache arrays, which were sized
            // from OfficeBudget.Budgets.Count.
            for (int i = 0; i < OfficeBudget.Budgets.Count; ++i)
            {
                OfficeEffectsManager.Budget budget = player.GovernmentEffects.Budgets[i];
                if (sources.Contains(budget.OfficeBudget.Source))
                {
                    continue;
                }

                int cost = budget.CostsLastTurn;
                if (cost < 10)
                    continue; // we will take a while to have decent corruption problems

                // do we have an edict to counter this problem
                if (budgetEdicts[i] == null)
                {
                    budgetEdicts[i] = GameHelper.GetEdictForOfficeForBudget(player, budget.OfficeBudget.Source);
                }

                if (budgetEdicts[i] == null)
                {
                    if (budgetTechs[i] == null)
                    {
                        budgetTechs[i] = GameHelper.GetTechToControlBudget(player, budget.OfficeBudget.Source);
                    }

                    if (budgetTechs[i] != null)
                    {
                        // we know of no edict for this problem but there's a tech
                        if (cost > TechPriority)
                        {
                            if (player.TechManager.GetAmountCompleted(budgetTechs[i]) == 0)
                            {
                                TechPriority = cost;
                                TechRequired = budgetTechs[i];
                            }
                        }
                    }

                }

                if (budgetEdicts[i] != null)
                {
                    // but we may be able to save money by switching off an edict
                    int otherCostsSaved = 0;

                    // Only a per-turn MinusCorruption effect counts, and its Value is truncated to
                    // int.
                    var corruptionRed =
                        budgetEdicts[i].Effects.Find(x => x.EffectType == Edict.Effect.Types.MinusCorruption && x.PerTurn == true);
                    if (corruptionRed != null)
                    {
                        otherCostsSaved = (int) corruptionRed.Value;
                    }

                    // the current cost minus half of what the edict saves per turn gives the priority
                    int priority = cost - otherCostsSaved/2;

                    // Example: a cost of 40 and a reduction of 30 give 40 - 15 = 25. Integer
                    // halving drops the remainder, so a reduction of 31 also saves 15. A reduction
                    // of at least twice the cost gives a priority of zero or less, which never
                    // beats the starting EdictPriority of 0.
                    if (priority > EdictPriority)
                    {
                        EdictPriority = priority;
                        EdictRequired = budgetEdicts[i];
                    }

                }
            }
        }

        #endregion

        #region Handling characters

        private void CheckHeir()
        {
        }

        /// <summary>
        /// Only vacant offices are filled; current holders are never replaced.
        /// </summary>
        private void AssignCharactersToOffices()
        {
            // now we work with what we have, filling up offices with the most suitable people
            foreach (OfficeInstance oi in player.Offices)
            {
                if (oi.OfficeHolder != null)
                {
                    // don't do a thing, if someone's there, they're fine.
                    continue;
                }

                AppointBestCharacterToOffice(oi);
            }
        }

        /// <summary>
        /// Scores each eligible character of the player who holds no office as 1 minus his target
        /// corruption level plus Energy/20, and appoints the highest scorer. For example,
        /// corruption 0.4 and Energy 6 score 0.6 + 0.3 = 0.9. Starting from float.MinValue, any
        /// eligible character beats the start, and on a tie the earlier one in OfPlayer's order
        /// wins. If no one qualifies, the office stays empty.
        /// </summary>
        private void AppointBestCharacterToOffice(OfficeInstance off)
        {
            string debug;

            // find the best able character we have to assign to this task
            CourtCharacter best = null;
            float bestValue = float.MinValue;
            foreach (CourtCharacter cc in CourtCharacter.OfPlayer(player))
            {
                // we want to check whether the religion thingy allows him
                if (CharacterHelper.CanBeAssignedToOffice(off.Office, cc, out debug) == false)
                {
                    continue;
                }

                // don't move other people from off
                if (cc.Office != null)
                {
                    continue;
                }

                float value = 0;

                // corruption is important, as it obviously solves lots of problems
                float c = OfficeEffectsManager.Budget.GetTargetCorruptioLevel(cc, player);
                value = 1 - c;

                // add a bit of "suitability" for the person uppon thir competence
                value += cc.Energy/20.0f;

                if (value > bestValue)
                {
                    bestValue = value;
                    best = cc;
                }
            }

            if (best != null)
            {
                Orders.AppointToOffice(player, best, off.Office);
            }
        }

        #endregion

        #region Handling prisoners

        /// <summary>
        /// Decides for each held prisoner whether to recruit, execute or keep him. Recruitment is
        /// wanted for an Original or Hero portrait, or for Virtue or Energy of at least 3. It is
        /// vetoed when money is below -1000, the prisoner is unwilling, or he was offered back this
        /// turn. A wanted recruit whose cost is not strictly below the budget is neither recruited
        /// nor executed, so he stays for a later turn.
        /// </summary>
        private void HandlePrisoners(ref int budget)
        {
            List<Prisoner> toRemove = new List<Prisoner>();
            foreach (Prisoner p in prisoners)
            {
                CourtCharacter courtCharacter = CourtCharacter.FindFromID(p.CharacterID, true);

                bool recruit = ((courtCharacter.PortraitType == GraphicsHelpers.PortraitType.Original
                    || courtCharacter.PortraitType == GraphicsHelpers.PortraitType.Hero
                    || courtCharacter.Virtue >= 3
                    || courtCharacter.Energy >= 3));

                if (player.Money < -1000)
                {
                    recruit = false;
                }

                if (recruit)
                {
                    // check we would like him in our team
                    if (CharacterHelper.IsPrisonerWillingToJoinFaction(courtCharacter, player) == false)
                    {
                        recruit = false;
                    }
                }

                if (p.TurnOfferred == GameController.CurrentTurn)
                {
                    recruit = false;
                }

                if (recruit)
                {
                    // recruit him into our service!
                    if (budget > GeneralRules.PrisonerRecruitmentCost)
                    {
                        Orders.TakeIntoService(player, courtCharacter);
                        // Deducting here lowers the budget seen by later prisoners in this loop
                        // and, through the ref, by the caller.
                        budget = budget - GeneralRules.PrisonerRecruitmentCost;
                        toRemove.Add(p);
                    }
                }
                else
                {
                    bool remove = false;

                    // else we decide what we would do with him
                    Player owner = Player.Players[p.OwnerIndex];
                    // A prisoner never offered is executed if his owner cannot be talked to or is
                    // eliminated. He is also executed if the owner holds none of ours and this
                    // AI's stance toward the owner is Crush or its liking is below -0.5.
                    if (p.TurnOfferred == 0)
                    {
                        if (!DipHelper.CanTalkTo(player, owner) || owner.Eliminated)
                        {
                            // if the other player is gone, we need to get rid of the guy
                            remove = true;
                        }
                        if (CharacterHelper.GetNumPrisonersHeld(owner, player) == 0)
                        {
                            // we just do this if the other guy's AI has no reason to accept because he has no prisoners
                            if (aiPlayer.AIRelations.GetStance(owner) == DiplomaticStance.Crush)
                            {
                                remove = true;
                            }
                            if (aiPlayer.AIRelations.GetLiking(owner) < -0.5f)
                            {
                                remove = true;
                            }
                        }
                    }
                    else
                    {
                        // A prisoner offered but not released is executed once three or more turns
                        // have passed. Offered on turn 5, he is kept on turn 7 (difference 2) and
                        // executed on turn 8.
                        if (GameController.CurrentTurn - p.TurnOfferred > 2)
                        {
                            remove = true;
                        }
                    }

                    if (remove)
                    {
                        // execute the poor guy
                        Orders.ExecuteCharacter(player, courtCharacter);
                        toRemove.Add(p);
                    }
                }
            }

            // Removal waits until after the loop because modifying prisoners inside its foreach
            // would throw.
            foreach (Prisoner p in toRemove)
            {
                prisoners.Remove(p);
            }
        }

        #endregion

        #region Word of the ruler

        /// <summary>
        /// Returns true only when money is not negative, last turn's income was at least 1000, it
        /// is past turn 1, and the finance manager is not in Deep or Extreme savings.
        /// </summary>
        public bool CanAffordConcubine()
        {
            // do we have any money?
            if (player.Money < 0)
            {
                return false;
            }

            if (player.IncomeLastTurn.Total < 1000)
            {
                return false;
            }

            // don't do this on the first turn
            if (GameController.CurrentTurn == 1)
            {
                return false;
            }

            if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep ||
                aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Extreme)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
