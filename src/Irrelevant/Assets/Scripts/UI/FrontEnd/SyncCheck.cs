/*
 * Records a fingerprint of game state and later compares the live game against it. InitFromGame
 * draws the next value from GameController.GameRandom and records CRCs, in list order, for every
 * settlement (whole, pop manager, unrest and production queue), every unit stack and every player.
 * CheckWithGame draws again, recomputes the same CRCs, logs each mismatch and returns false if any
 * differ. Both calls consume a random value, so they agree only when the generator is in the same
 * state at each call. Comparison is by position, so the lists must keep the same order.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    [Serializable]
    public class SyncCheck
    {
        /// <summary>
        /// Expected next output of the game generator at snapshot time.
        /// </summary>
        uint nextGameRandom;

        /// <summary>
        /// Parallel arrays indexed by position in Settlement.Settlements. The IDs confirm that the
        /// order still lines up.
        /// </summary>
        int[] settlementIDs;
        uint[] settlementCRCs;
        uint[] popManagerCRCs;
        uint[] unrestCRCs;
        uint[] prodQueueCRCs;

        /// <summary>
        /// Parallel arrays indexed by position in UnitStack.Stacks.
        /// </summary>
        int[] stackIDs;
        uint[] stackCRCs;

        /// <summary>
        /// Players have no recorded IDs, so only the player count and each position's CRC are
        /// compared.
        /// </summary>
        uint[] playerCRCs;

        /// <summary>
        /// Leaves every array null. InitFromGame, or deserializing a filled instance, must happen
        /// before CheckWithGame.
        /// </summary>
        public SyncCheck()
        {

        }

        public void InitFromGame()
        {
            // Drawing this value advances the shared generator, so taking a snapshot moves the
            // game random sequence on by one.
            nextGameRandom = GameController.GameRandom.Next();

            int numSettlements = Settlement.Settlements.Count;

            settlementIDs = new int[numSettlements];
            settlementCRCs = new uint[numSettlements];
            popManagerCRCs = new uint[numSettlements];
            unrestCRCs = new uint[numSettlements];
            prodQueueCRCs = new uint[numSettlements];

            for (int i = 0; i < numSettlements; i++)
            {
                settlementIDs[i] = Settlement.Settlements[i].UniqueID;
                settlementCRCs[i] = Settlement.Settlements[i].GetCRC();
                popManagerCRCs[i] = Settlement.Settlements[i].PopManager.GetCRC();
                unrestCRCs[i] = Settlement.Settlements[i].Unrest.GetCRC();
                prodQueueCRCs[i] = Settlement.Settlements[i].GetProductionQueueCRC();
            }

            int numStacks = UnitStack.Stacks.Count;

            stackIDs = new int[numStacks];
            stackCRCs = new uint[numStacks];

            for (int i = 0; i < numStacks; i++)
            {
                stackIDs[i] = UnitStack.Stacks[i].UniqueID;
                stackCRCs[i] = UnitStack.Stacks[i].GetCRC();
            }

            int numPlayers = Player.Players.Count;

            playerCRCs = new uint[numPlayers];
            for (int i = 0; i < numPlayers; i++)
            {
                playerCRCs[i] = Player.Players[i].GetCRC();
            }
        }              

        public bool CheckWithGame()
        {
            bool valid = true;

            // random reseed
            uint nextRandomCheck = GameController.GameRandom.Next();
            if (nextRandomCheck != nextGameRandom)
            {
                valid = false;
                MyDebug.Error("MP", "Game Random out of sequence");
            }

            // check settlements, stacks and players
            valid &= CheckSettlements();
            // &= evaluates its right side every time, so the stack and player checks still run and
            // log after an earlier failure.
            valid &= CheckStacks();
            valid &= CheckPlayers();

            return valid;
        }

        private bool CheckSettlements()
        {
            int numSettlements = Settlement.Settlements.Count;

            // lets just asserts and catch more bugs
            if (numSettlements != settlementIDs.Length)
            {
                // A count mismatch returns at once, since a positional comparison would misalign
                // or run past an array end.
                MyDebug.Error("MP", "Number of settlements doesn't match " + numSettlements + " vs " + settlementIDs.Length);
                return false;
            }

            bool allValid = true;

            for (int i = 0; i < numSettlements; i++)
            {
                // An ID out of place means later positions no longer correspond, so the check
                // stops here. The CRC mismatches below only clear allValid, so every one of them
                // is logged.
                if (Settlement.Settlements[i].UniqueID != settlementIDs[i])
                {
                    MyDebug.Error("MP", "Settlement sequence mismatch at " + Settlement.Settlements[i].ToString());
                    return false;
                }

                if (Settlement.Settlements[i].GetCRC() != settlementCRCs[i])
                {
                    MyDebug.Error("MP", "Settlement CRC mismatch at " + Settlement.Settlements[i].ToString());
                    allValid =  false;
                }

                if (Settlement.Settlements[i].PopManager.GetCRC() != popManagerCRCs[i])
                {
                    MyDebug.Error("MP", "Pop Manager CRC mismatch at " + Settlement.Settlements[i].ToString());
                    allValid = false;
                }

                if (Settlement.Settlements[i].Unrest.GetCRC() != unrestCRCs[i])
                {
                    MyDebug.Error("MP", "Unrest CRC mismatch at " + Settlement.Settlements[i].ToString());
                    allValid = false;
                }

                if (Settlement.Settlements[i].GetProductionQueueCRC() != prodQueueCRCs[i])
                {
                    MyDebug.Error("MP", "Production queue CRC mismatch at " + Settlement.Settlements[i].ToString());
                    allValid = false;
                }
            }

            return allValid;
        }

        private bool CheckStacks()
        {
            int numStacks = UnitStack.Stacks.Count;

            // lets just asserts and catch more bugs
            if (numStacks != stackIDs.Length)
            {
                MyDebug.Error("MP", "Number of stacks doesn't match " + numStacks + " vs " + stackIDs.Length);
                return false;
            }

            bool allValid = true;

            for (int i = 0; i < numStacks; i++)
            {
                // Same rule as for settlements: a misplaced ID stops the scan, while CRC
                // mismatches let it continue.
                if (UnitStack.Stacks[i].UniqueID != stackIDs[i])
                {
                    MyDebug.Error("MP", "Stack sequence mismatch at " + UnitStack.Stacks[i].ToString());
                    return false;
                }

                if (UnitStack.Stacks[i].GetCRC() != stackCRCs[i])
                {
                    MyDebug.Error("MP", "Stack CRC mismatch at " + UnitStack.Stacks[i].ToString());
                    allValid = false;
                }
            }

            return allValid;
        }

        private bool CheckPlayers()
        {
            int numPlayers = Player.Players.Count;

            // lets just asserts and catch more bugs
            if (numPlayers != playerCRCs.Length)
            {
                MyDebug.Error("MP", "Number of players doesn't match " + numPlayers + " vs " + playerCRCs.Length);
                return false;
            }

            bool allValid = true;
            for (int i = 0; i < numPlayers; i++)
            {
                if (Player.Players[i].GetCRC() != playerCRCs[i])
                {
                    // A mismatch is logged, and the loop continues so every differing player is
                    // reported.
                    MyDebug.Error("MP", "Player CRC mismatch at " + Player.Players[i].ToString());
                    allValid = false;
                }
            }

            return allValid;
        }
    }
}
