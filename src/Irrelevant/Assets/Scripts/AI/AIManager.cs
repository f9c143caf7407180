/*
 * Sequences per-player AI turns through one background worker thread. The main thread starts a
 * phase with BeginAIPhase or BeginAutomanagePhase and then calls Update repeatedly until it
 * returns true. Each BeginProcessingPlayer call hands one player index to the worker through
 * volatile fields and a ManualResetEvent. The worker runs that player's DoAITurn and sets
 * playerProcessingFinished, and Update then moves to the next matching player after the current
 * index. Players are therefore processed one at a time in list order. BeginAIPhase or
 * DoAIWarDeclarations starts the worker on first use through Initialize.
 */
using System;

namespace Irrelevant.Assets.Scripts.AI
{
    using System.Threading;

    using Irrelevant.Assets.Scripts.CoreGame;
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.UI.BattleHUD;

    internal static class AIManager
    {
        /// <summary>
        /// When true, the phase processes human players for automanage instead of AI players, and
        /// Update reads it to choose which kind to look for next.
        /// </summary>
        public static bool DoingAutomanage;

        private static Thread processThread;

        #region Main thread methods

        /// <summary>
        /// Regional stats are gathered even when AI is disabled. Prisoner lists are refreshed for
        /// every player before any turn runs, so each AI's HandlePrisoners sees this turn's
        /// captives.
        /// </summary>
        public static void BeginAIPhase()
        {
            if (!initialized)
            {
                Initialize();
            }

            DoingAutomanage = false;

            // gather regional stats
            AICommonAnalysis.GatherStatsForTurn();

            if (PlayerSettings.Instance.DisableAI)
            {
                return;
            }

            // gather lists of prisoners
            if (GameData.Current.UseRoyalCourt)
            {
                foreach (Player pi in Player.Players)
                {
                    pi.AIPlayer.CourtManager.CheckPrisoners();
                }
            }

            int i;

            // do the first ai in the loop
            for (i = 0; i < Player.Players.Count; ++i)
            {
                if (!Player.Players[i].IsAI)
                {
                    continue;
                }

                if (ShouldDoAITurn(i))
                {
                    break;
                }
            }

            // With no AI to run, index -1 and finished true make the next Update scan from 0, find
            // nothing and return true.
            if (i < Player.Players.Count)
            {
                BeginProcessingPlayer(i);
            }
            else
            {
                // no AIs to handle, mark that we are done
                playerIndexToProcess = -1;
                playerProcessingFinished = true;
            }
        }

        /// <summary>
        /// Eliminated or inactive players get no AI turn.
        /// </summary>
        private static bool ShouldDoAITurn(int playerIndex)
        {
            var player = Player.Players[playerIndex];

            if (player.Eliminated || !player.Active)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Processes only human players, starting with the first one; if there is none, nothing is
        /// started here.
        /// </summary>
        public static void BeginAutomanagePhase()
        {
            DoingAutomanage = true;

            // figure out any player
            int i;
            for (i = 0; i < Player.Players.Count; ++i)
            {
                if(Player.Players[i].IsHuman)
                {
                    break;
                }
            }

            if (i < Player.Players.Count)
            {
                BeginProcessingPlayer(i);
            }
        }

        // returns true if finished
        public static bool Update()
        {
            // The scan resumes at playerIndexToProcess + 1, so each player is handled at most once
            // per phase. While the worker is still busy, the call returns false at once.
            if (PlayerSettings.Instance.DisableAI)
            {
                return true;
            }

            if (playerProcessingFinished)
            {
                // find the next guy to handle
                int i = playerIndexToProcess + 1;
                for (; i < Player.Players.Count; ++i)
                {
                    if (DoingAutomanage)
                    {
                        if (Player.Players[i].IsHuman)
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (Player.Players[i].IsAI)
                        {
                            if (ShouldDoAITurn(i))
                            {
                                break;
                            }
                        }
                    }
                }

                if (i < Player.Players.Count)
                {
                    BeginProcessingPlayer(i);
                    return false;                    
                }
                else
                {
                    // nothing to handle
                    playerIndexToProcess = -1;
                    return true;
                }
            }
            else
            {
                // still processing
                return false;
            }
        }
        

        /// <summary>
        /// Runs on the calling thread, not the worker, for each AI player in list order.
        /// </summary>
        public static void DoAIWarDeclarations()
        {
            if (PlayerSettings.Instance.DisableAI)
            {
                return;
            }

            if (!initialized)
            {
                Initialize();
            }

            foreach (var player in Player.Players)
            {
                if (!player.IsAI)
                {
                    continue; // dead or human
                }

                player.AIPlayer.MakeWarDeclarations();
            }
        }

        public static void EndAIPhase()
        {
            AICommonAnalysis.EndTurn();

            ExecutionPhaseHUD.ShowPlayerTurn(null);
        }

        #endregion

        #region Async methods
        /// <summary>
        /// _Gate wakes the worker. The main thread writes the two volatile fields before Set, and
        /// the worker writes the flag when done. volatile makes each thread read the other's latest
        /// write.
        /// </summary>
        static ManualResetEvent _Gate;
        static bool initialized;
        static volatile int playerIndexToProcess;
        static volatile bool playerProcessingFinished;

        static void Initialize()
        {
            if (processThread == null)
            {
                processThread = new Thread(AsyncWorkerStart) { IsBackground = true };
                _Gate = new ManualResetEvent(false);

                processThread.Start();
            }

            initialized = true;
        }

        /// <summary>
        /// The index and flag are set before _Gate.Set, so the woken worker reads the new player
        /// rather than the previous one.
        /// </summary>
        static void BeginProcessingPlayer(int index)
        {
            ExecutionPhaseHUD.ShowPlayerTurn(Player.Players[index]);

            playerIndexToProcess = index;
            playerProcessingFinished = false;
            _Gate.Set();
        }

        /// <summary>
        /// Loops forever on a background thread, which does not keep the process alive. An
        /// exception during a turn is logged, and the turn still counts as finished, so Update
        /// moves on.
        /// </summary>
        static void AsyncWorkerStart()
        {
            while (true)
            {
                _Gate.WaitOne();
                // Closes the gate as soon as the worker wakes, so a signal from BeginProcessingPlayer
                // that comes before this turn's code has finished is kept for the next wait.
                _Gate.Reset();

                // A wakeup with no pending work is ignored.
                if (playerProcessingFinished == false)
                {
                    try
                    {
                        Player.Players[playerIndexToProcess].DoAITurn();
                    }
                    catch(Exception e)
                    {
                        MyDebug.Error("AI", "Exception throw during turn of " + Player.Players[playerIndexToProcess].Faction.FullName + " " + e.ToString());
                    }
                    playerProcessingFinished = true;
                }

              Thread.Sleep(0);
            }
        }
        #endregion
    }
}
