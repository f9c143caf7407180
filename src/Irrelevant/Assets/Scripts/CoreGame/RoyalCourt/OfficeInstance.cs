/*
 * Represents one court office held by a player, linking a CourtOffice definition to the character
 * who holds it. Holders are kept both as object references and as UniqueIDs; only the IDs persist,
 * and OnGameLoaded turns them back into characters. Create and RemoveOffice add an office to the
 * player's list or drop it, hand each affected budget to a managing office in
 * OfficeEffectsManager, and then refresh effects and unrest. Each turn, StartTurn tracks how long
 * the holder has served and raises seniority on set anniversaries, while IncludeEffects folds the
 * holder's contribution into the shared effect array.
 */
using System;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.RoyalCourt
{
    public class OfficeInstance
    {
        public readonly CourtOffice Office;
        
        /// <summary>
        /// Turn from which tenure is counted for seniority.
        /// </summary>
        public int TurnAssigned = 0;
        
        /// <summary>
        /// Character references are not serialized; the ID field beside each one carries the holder
        /// across save and load.
        /// </summary>
        [NonSerialized]
        private CourtCharacter _officeHolder = null;
        private int _officeHolderID;
        
        [NonSerialized]
        private CourtCharacter _startOfTurnOfficeHolder = null;
        private int _startOfTurnOfficeHolderID;
        
        
        protected OfficeInstance () {}
        
        private OfficeInstance(CourtOffice off)
        {
            Office = off;
        }
        
        public CourtCharacter OfficeHolder
        {
            get { return _officeHolder; }
            // Setting the holder keeps the ID in step; null stores 0, which OnGameLoaded treats as
            // no holder.
            set { 
                _officeHolder = value;
                if (value != null)
                {
                    _officeHolderID = _officeHolder.UniqueID;
                }
                else
                {
                    _officeHolderID = 0;
                }
            }
        }
        public CourtCharacter StartOfTurnOfficeHolder
        {
            get { return _startOfTurnOfficeHolder; }
            set { 
                _startOfTurnOfficeHolder = value;
                if (value != null)
                {
                    _startOfTurnOfficeHolderID = _startOfTurnOfficeHolder.UniqueID;
                }
                else
                {
                    _startOfTurnOfficeHolderID = 0;
                }
            }
        }
        
        /// <summary>
        /// Runs after characters are loaded so FindFromID can resolve the IDs; an ID that resolves
        /// to nothing is logged and reset to 0, which leaves the office empty.
        /// </summary>
        public void OnGameLoaded(Player p)
        {
            if (_officeHolderID != 0)
            {
                _officeHolder = CourtCharacter.FindFromID(_officeHolderID, false);
                if (_officeHolder == null)
                {
                    MyDebug.Error("Serialization", "Unable to find character who holds office " + Office.ID + " " + p.Faction.ShortName + 
                                  " " + _officeHolderID);
                    _officeHolderID = 0;
                }
            }
            
            if (_startOfTurnOfficeHolderID != 0)
            {
                _startOfTurnOfficeHolder = CourtCharacter.FindFromID(_startOfTurnOfficeHolderID, false);
                if (_startOfTurnOfficeHolder == null)
                {
                    MyDebug.Error("Serialization", "Unable to find character who started turn in office " + Office.ID + " " + p.Faction.ShortName + 
                                  " " + _startOfTurnOfficeHolderID);
                    _startOfTurnOfficeHolderID = 0;
                }
            }
        }
        
        public void StartTurn()
        {
            // A holder who changed since the last turn start is dated to the previous turn, so the
            // new tenure's age is 1 on this turn.
            if (StartOfTurnOfficeHolder != OfficeHolder)
            {
                TurnAssigned = GameController.CurrentTurn - 1; //didnt hold office properly at start
                StartOfTurnOfficeHolder = OfficeHolder;
            }
            
            if (OfficeHolder != null)
            {
                int age = GameController.CurrentTurn - TurnAssigned; 
                int yrs = Leader.AgeInTurnsToAgeInYears(age);
                
                // Seniority is only considered on a turn that falls exactly on a whole-year
                // anniversary of the tenure, so each anniversary is counted once.
                if (yrs != 0 && age == Leader.AgeInYearsToAgeInTurns(yrs))
                {
                    // Example: with NumYearsToIncreaseSeniority 2 and MaxSeniority 3, seniority
                    // rises at 2, 4 and 6 years; at 8 years the computed level 4 exceeds the
                    // maximum and nothing changes.
                    if (yrs % Office.NumYearsToIncreaseSeniority == 0)
                    {
                        int seniority = yrs / Office.NumYearsToIncreaseSeniority;
                        if (seniority <= Office.MaxSeniority )
                        {
                            _officeHolder.AdjustSeniority(1);
                        }
                    }
                }
            }
        }
             
        /// <summary>
        /// The result is the base value plus each of the character's Effectiveness ratings times
        /// its modifier, with the second rating used only when the office defines one. It is
        /// clamped Max first, then Min, so Min wins if the two overlap. Example: base 0.1,
        /// efficiency 0.5 and modifier 0.2 give 0.2; with Max 0.15 the result is 0.15.
        /// </summary>
        internal float CalculateEffect(CourtCharacter cc, CourtOffice.OfficeEffect effect)
        {
            float mod = effect.BaseValue;
            if (effect.EffectModifier != 0f)
            {
                mod += (Office.Effectiveness[0].CalculateEfficiency(cc)) * effect.EffectModifier;
            }

            if (effect.EffectModifier2 != 0f && Office.Effectiveness[1] != null)
            {
                mod += (Office.Effectiveness[1].CalculateEfficiency(cc)) * effect.EffectModifier2;
            }

            if (mod > effect.Max)
            {
                mod = effect.Max;
            }
            if (mod < effect.Min)
            {
                mod = effect.Min;
            }

            return mod;
        }
        
        /// <summary>
        /// Logs and returns null if the ID is unknown. Otherwise the new office becomes the
        /// managing office of every budget its BudgetEffects name, replacing whichever office
        /// managed it before.
        /// </summary>
        public static OfficeInstance Create(string OfficeID, Player player)
        {
            CourtOffice co = CourtOffice.GetFromID(OfficeID);
            if (co == null)
            {
                MyDebug.Error("RoyalCourt", "Unable to create offices as none found for ID " + OfficeID);
                return null;
            }
            OfficeInstance os = new OfficeInstance(co);
            player.Offices.Add(os);
            
            foreach (CourtOffice.BudgetEffect be in co.BudgetEffects)
            {
                int i = OfficeBudget.BudgetIdxForEffect[(int)be.Source];
                player.GovernmentEffects.Budgets[i].ManagingOffice = os;
            }
            
            player.GovernmentEffects.UpdateEffects();
            UnrestManager.UpdateForOffices(player);
            
            return os;
        }
        
        public static void RemoveOffice(string officeID, Player player)
        {
            OfficeInstance office = player.Offices.Find(x => x.Office.ID == officeID);
            if (office == null)
            {
                MyDebug.Error("RoyalCourt", "Unable to find office to remove: " + officeID);
                return;
            }
            
            if (office.OfficeHolder != null)
            {
                // The holder is released before the office leaves the list.
                CharacterHelper.RemoveFromOffice(office.OfficeHolder, office.Office, true);
            }
            player.Offices.Remove(office);

            // Each budget this office covered is handed to the last remaining office in the list
            // that covers the same source, or set to null when none does, which sends its
            // corruption target to the maximum.
            foreach (CourtOffice.BudgetEffect be in office.Office.BudgetEffects)
            {
                OfficeInstance managingOffice = null;
                for (int i = player.Offices.Count-1; i >= 0 ;i--)
                {
                    if (player.Offices[i].Office.BudgetEffects.Exists(x => x.Source == be.Source))
                    {
                        //still affects 
                        managingOffice = player.Offices[i];
                        break;
                    }
                }
                int idx = OfficeBudget.BudgetIdxForEffect[(int)be.Source];
                player.GovernmentEffects.Budgets[idx].ManagingOffice = managingOffice;
            }
            
            player.GovernmentEffects.UpdateEffects();
            UnrestManager.UpdateForOffices(player);
        }
        
        
        
        /// <summary>
        /// Additive effects are summed, with ReduceCorruption capped at 0.67 after each addition;
        /// other effects multiply into their slot. OfficeHolder may be null here and is passed to
        /// CalculateEffect as it is.
        /// </summary>
        public void IncludeEffects(Player player, float[] officeEffectAmounts)
        {
            foreach (CourtOffice.OfficeEffect effect in Office.Effects)
            {
                float val = CalculateEffect(OfficeHolder, effect);
                if (CourtOffice.IsAdditiveEffect(effect.EffectType))
                {
                    officeEffectAmounts[(int)effect.EffectType] += val;
                    if (effect.EffectType == OfficeEffectType.ReduceCorruption && 
                        officeEffectAmounts[(int)effect.EffectType] > 0.67f)
                    {
                        officeEffectAmounts[(int)effect.EffectType] = 0.67f;
                    }
                }
                else //multiple
                {
                    officeEffectAmounts[(int)effect.EffectType] *= val;
                }
            }
        }
        
        
        /// <summary>
        /// Sums facility upkeep across the player's settlements, split by whether the facility type
        /// is religious.
        /// </summary>
        private static void CalculateBuildingUpkeep(Player player, out int secBuildingUpkeep, out int religousBuildingUpkeep)
        {
            secBuildingUpkeep = 0;
            religousBuildingUpkeep = 0;
            foreach (Settlement sett in Settlement.OfPlayer(player))
            {
                foreach (Facility fatyp in sett.Facilities)
                {
                    if (fatyp.Type.IsReligious == true)
                    {
                        religousBuildingUpkeep += fatyp.Type.Upkeep;
                    }
                    else
                    {
                        secBuildingUpkeep += fatyp.Type.Upkeep;
                    }
                }
            }
        }
    }
}
