/*
 * Keeps the pool of predefined faction characters that can be recruited into a court, grouped by
 * player index in one static dictionary. Key -1 is reserved for characters already used, and
 * MarkAsUsed moves them there from every other list. GetSuitableReserveCharacters filters the
 * player's own pool and the pools of eliminated players. AddRelationships links a newly created
 * court character with those already used, and SaveGame and LoadGame pass the dictionary to and
 * from the saved game.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using static Irrelevant.Assets.Scripts.CoreTypes.Faction;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame.RoyalCourt
{
    static class ReserveCharacterManager
    {
        /// <summary>
        /// Maps a player index to that player's reserve characters; -1 holds characters that have
        /// been placed in a court.
        /// </summary>
        static Dictionary<int, List<FacCourtCharacter>> playerCharacters = new Dictionary<int, List<FacCourtCharacter>>();
        
        public static void ClearForNewGame()
        {
            playerCharacters.Clear();
        }
        public static void AddReserveCharacter(Player player, FacCourtCharacter rc)
        {
            List<FacCourtCharacter> list;
            // Lists are created on first use, so a player with no reserve characters has no key at
            // all.
            if (!playerCharacters.TryGetValue(player.Index, out list))
            {
                list = new List<FacCourtCharacter>();
                playerCharacters.Add(player.Index, list);
            }
            list.Add(rc);
        }
        /// <summary>
        /// Returns a new list and leaves the pools unchanged, so a character offered here stays in
        /// its pool until MarkAsUsed is called.
        /// </summary>
        public static List<FacCourtCharacter> GetSuitableReserveCharacters(Player player, PortraitType type)
        {
            List<FacCourtCharacter> ret = new List<FacCourtCharacter>();
            
            List<FacCourtCharacter> owndList;
            if (playerCharacters.TryGetValue(player.Index, out owndList))
            {
                AddSuitableCharactersToList(owndList, type, ret);
            }
            
            // Characters of eliminated players are offered to any player who qualifies, under the
            // stricter checks in AddEliminatedPlayerCharactersToList.
            foreach (int i in playerCharacters.Keys)
            {
                if (i == -1)
                {
                    continue;
                }
                List<FacCourtCharacter> epList = playerCharacters[i];
                if (epList.Count > 0)
                {
                    if (Player.Players[i].Eliminated)
                    {
                        AddEliminatedPlayerCharactersToList(player, epList, type, ret);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Moves the character to the used list and removes it from every player's pool, so it
        /// can't be offered again.
        /// </summary>
        public static void MarkAsUsed(FacCourtCharacter cc)
        {
            List<FacCourtCharacter> usedList;
            if (!playerCharacters.TryGetValue(-1, out usedList))
            {
                usedList = new List<FacCourtCharacter>();
                playerCharacters.Add(-1, usedList);
            }
            usedList.Add(cc);
            
            foreach (int i in playerCharacters.Keys)
            {
                if (i == -1)
                {
                    continue;
                }
                List<FacCourtCharacter> epList = playerCharacters[i];
                epList.Remove(cc);
            }
        }
        
        /// <summary>
        /// Searches the pools of players whose faction has the given ID, skipping used characters,
        /// and returns the first match or null. The first name must match exactly, and a missing
        /// last name only matches an empty or null one.
        /// </summary>
        public static FacCourtCharacter Find(string factionID, string firstName, string lastName)
        {
            foreach (int i in playerCharacters.Keys)
            {
                if (i == -1)
                {
                    continue;
                }
                if (Player.Players[i].Faction.ID != factionID)
                {
                    continue;
                }
                List<FacCourtCharacter> epList = playerCharacters[i];
                foreach (FacCourtCharacter rc in epList)
                {
                    if (rc.FirstName != firstName)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(rc.LastName) != string.IsNullOrEmpty(lastName))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(lastName) && rc.LastName != lastName)
                    {
                        continue;
                    }
                    return rc;
                }
            }
            return null;
        }
        
        /// <summary>
        /// First applies the new character's own relationships. Then, for each used character whose
        /// relationship names the new one, it adds a mutual relationship; when that relationship is
        /// marked Reciprical, the new character's side is changed by the same value again.
        /// </summary>
        public static void AddRelationships(CourtCharacter cc, FacCourtCharacter fc)
        {
            foreach (FacRelationship fcrel in fc.Relationships)
            {
                fcrel.AddRelationship(cc);
            }
            
            //existing characters
            
            List<FacCourtCharacter> usedList;
            // With no characters used yet, there is nobody else to link to.
            if (!playerCharacters.TryGetValue(-1, out usedList))
            {
                return;
            }
            foreach (FacCourtCharacter otherChar in usedList)
            {
                foreach (FacRelationship rel in otherChar.Relationships)
                {
                    if (TranslatedTargetNameMatches(rel.TargetFirstName, rel.TargetLastName, cc))
                    {
                        CourtCharacter thisChar = FacRelationship.FindCourCharacer(otherChar.FirstName, otherChar.LastName);
                        // Used characters that can't be found in the court are skipped.
                        if (thisChar == null)
                        {
                            continue;
                        }
                        CharacterHelper.AddMutualRelationship(thisChar, cc, rel.Type, rel.Value);

                        if (rel.Reciprical)
                        {
                            cc.ChangeRelationship(thisChar, rel.Value);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Translates the stored target name for the character's gender, then compares. An empty
        /// translated first name matches only characters with no first name, an empty translated
        /// last name matches only characters with no last name, and otherwise both names must be
        /// equal.
        /// </summary>
        private static bool TranslatedTargetNameMatches(string untransFirstName, string untransLastName, CourtCharacter cc)
        {
            string fName;
            string lName;
            FacRelationship.GetTranslatedName(untransFirstName, untransLastName, 
                                              (cc.Gender == CourtCharacter.CharacterGender.Female), 
                                              out fName, out lName);
            if (string.IsNullOrEmpty(fName))
            {
                return string.IsNullOrEmpty(cc.FirstName) && (cc.LastName == lName);
            }
            else if (string.IsNullOrEmpty(lName))
            {
                return string.IsNullOrEmpty(cc.LastName) && (cc.FirstName == fName);
            }
            else
            {
                return cc.LastName == lName && (cc.FirstName == fName);
            }
        }
        
        public static void SaveGame(SavedGame sg)
        {
            // Stores the live dictionary itself, not a copy.
            sg.ReserveCharacters = playerCharacters;
        }
        
        public static void LoadGame(SavedGame sg)
        {
            // Clearing first means a save without the royal court, or without reserve characters,
            // loads with empty pools.
            ClearForNewGame();
            if (!sg.GameData.UseRoyalCourt)
            {
                return;
            }
            if (sg.ReserveCharacters == null)
            {
                return;
            }
            playerCharacters = sg.ReserveCharacters;
        }
        
        
        /// <summary>
        /// An eliminated player's character qualifies only if it is transferable, past both its
        /// available turn and any event-only period, of age, of a matching portrait type, and
        /// recruited within 10 tiles of a settlement the player owns.
        /// </summary>
        private static void AddEliminatedPlayerCharactersToList(Player player, List<FacCourtCharacter> epList, PortraitType type, List<FacCourtCharacter> retList)
        {
            foreach (FacCourtCharacter rc in epList)
            {
                if (!rc.Transferable)
                {
                    continue;
                }
                if (rc.AvailableTurn > GameController.CurrentTurn)
                {
                    continue;
                }
                if (rc.EventOnlyUntilTurn > GameController.CurrentTurn)
                {
                    continue;
                }
                if (rc.AgeInYears < GeneralRules.AgeOfMajorityInYears)
                {
                    continue;
                }
                // A Common request also accepts Hero portraits; any other type must match exactly.
                if (type == PortraitType.Common)
                {
                    if (rc.PortraitType != PortraitType.Common && rc.PortraitType != PortraitType.Hero)
                    {
                        continue;
                    }
                }
                else if (type != rc.PortraitType)
                {
                    continue;
                }
                
                //must be within 10 tiles of the player
                List<Settlement> validSettlements = Settlement.Map.GetAllInRange(rc.RecruitmentLocation, 10);
                if (!validSettlements.Exists(x => x.Owner == player))
                {
                    continue;
                }
                
                retList.Add(rc);
            }
        }
        
        /// <summary>
        /// Checks for the player's own pool: any EventOnlyUntilTurn above zero excludes the
        /// character whatever the current turn is, and no transfer or range check applies.
        /// </summary>
        private static void AddSuitableCharactersToList(List<FacCourtCharacter> pList, PortraitType type, List<FacCourtCharacter> retList)
        {
            foreach (FacCourtCharacter rc in pList)
            {
                if (rc.AvailableTurn > GameController.CurrentTurn)
                {
                    continue;
                }
                if (rc.EventOnlyUntilTurn > 0)
                {
                    continue;
                }
                if (rc.AgeInYears < GeneralRules.AgeOfMajorityInYears)
                {
                    continue;
                }
                if (type == PortraitType.Common)
                {
                    if (rc.PortraitType != PortraitType.Common && rc.PortraitType != PortraitType.Hero)
                    {
                        continue;
                    }
                }
                else if (type != rc.PortraitType)
                {
                    continue;
                }
                retList.Add(rc);
            }
        }
    }
}
