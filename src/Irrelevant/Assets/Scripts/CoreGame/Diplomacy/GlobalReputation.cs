/*
 * Keeps one global trust score per player, indexed by player index, in a static list that grows on
 * demand. Reductions convert a Feeling into a number through RelationshipManager and subtract it.
 * Reads of players never reduced give 0. The list is written into and restored from SavedGame, and
 * is cleared for a new game or a save with no data.
 */
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    public static class GlobalReputation
    {
        private static List<float> reputations = new List<float>();

        public static void ReduceGlobalTrust(Player p, RelationshipManager.Feeling amount)
        {
            // The list is padded with zeros up to the index. For example, index 3 with two entries
            // adds two zeros before subtracting.
            while (p.Index >= reputations.Count)
                reputations.Add(0);

            reputations[p.Index] -= RelationshipManager.LikesToValue(amount);
        }

        public static float GetTrust(Player p)
        {
            if (p.Index >= reputations.Count)
                return 0;

            return reputations[p.Index];
        }

        public static void SaveGame(SavedGame sg)
        {
            sg.GlobalReputaions = reputations;
        }

        public static void LoadGame(SavedGame sg)
        {
            // Saves without reputation data start from an empty list.
            if (sg.GlobalReputaions != null)
                reputations = sg.GlobalReputaions;
            else
                ClearForNewGame();
        }

        public static void ClearForNewGame()
        {
            reputations.Clear();
        }
    }
}
