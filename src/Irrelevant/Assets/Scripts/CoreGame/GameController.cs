/*
 * Runs a single-threaded game loop. Update spends real frame time on unit graphics and on fixed
 * 1/15-second logic frames, and each logic frame first advances a phase state machine. The machine
 * moves between phases through one pending target, phaseToTransitionTo: polling code and UIManager
 * screen events set the target, and the next logic frame applies it. The normal cycle is
 * StartRound, then MPSync (multiplayer only), AITurn, PlayerTurn, WaitForOtherPlayers,
 * PreExecution, OrderExecution and PostExecution, then back to StartRound. Save and load copy the
 * turn counters, the phase, the current player and GameRandom, the generator that save and load
 * carry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.AI;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    public static class GameController
    {
        public enum GamePhase
        {
            None,
            StartRound,
            AITurn,
            PlayerTurn,
            WaitForOtherPlayers,
            PreExecution,
            OrderExecution,
            PostExecution,
            MPSync
        };

        public enum GameType
        {
            SinglePlayer,
            LAN
        };

        /// <summary>
        /// GameRandom is written by SaveGame and replaced by LoadGame. LocalRandom is not saved, so
        /// it starts again from its time-based seed in each session.
        /// </summary>
        public static FastRandom GameRandom = new FastRandom(DateTime.Now.Millisecond);
        public static FastRandom LocalRandom = new FastRandom(DateTime.Now.Second);

        public const int LogicalFramePerSecond = 15;
        /// <summary>
        /// One logic frame covers about 0.0667 seconds of game time. The speed-up in Update
        /// shortens the real time between frames but never changes this step.
        /// </summary>
        public const float LogicalStepTime = 1.0f / LogicalFramePerSecond;

        /// <summary>
        /// Game time that logic frames have simulated and graphics have not yet shown. Update lets
        /// graphics use only this much, so animation never runs ahead of logic.
        /// </summary>
        private static float logicTimeSinceGraphicUpdate = 0.0f;

        public static event Action NotifyPhaseBeginning;
        public static event Action NotifyPhaseEnding;

        public static Player CurrentPlayer { get; private set; }

        public static int CurrentTurn { get; private set; }

        public static int PhaseLogicFrame { get; private set; }

        public static int TotalLogicFrameCount { get; private set; }

        public static GamePhase CurrentPhase { get; private set; }

        /// <summary>
        /// True while a transition has been requested but not applied. The next logic frame applies
        /// it through TestPhaseTransition.
        /// </summary>
        public static bool AboutToTransitionPhase
        {
            get { return CurrentPhase != phaseToTransitionTo; }
        }

        public static float GameSpeed { get; private set; }

        public static bool IsPaused { get; private set; }

        public static float UpdateRateModifier { get; private set; }

        public static GameType MultiplayerType { get; set; }

        public static bool IsMultiPlayer { get { return MultiplayerType != GameType.SinglePlayer;} }

        public static bool InGame { get; private set; }
        public static bool InEditor => !InGame;

        private static bool initialized = false;

        /// <summary>
        /// Clears the per-game statics of stacks, settlements, players, the multiplayer HUD and the
        /// advisor. It also resets the turn counter, the time accumulators and the speed modifier,
        /// and sets the type back to single player.
        /// </summary>
        public static void ResetForNewGame()
        {
            MultiplayerType = GameType.SinglePlayer;

            MPHUD.CLearForNewGame();
            UnitStack.ClearForNewGame();
            Settlement.ClearForNewGame();
            HordeSettlement.ClearForNewGame();
            Player.ClearForNewGame();
            Advisor.ResetForNewGame();

            CurrentTurn = 0;
            CurrentPlayer = null;

            accumulatedLogicTime = logicTimeSinceGraphicUpdate = 0.0f;
            UpdateRateModifier = 1.0f;
        }

        /// <summary>
        /// A lighter reset than ResetForNewGame. It keeps MultiplayerType, CurrentTurn, the
        /// multiplayer HUD and the advisor as they are.
        /// </summary>
        public static void ResetForEditor()
        {
            UnitStack.ClearForNewGame();
            Settlement.ClearForNewGame();
            HordeSettlement.ClearForNewGame();
            Player.ClearForNewGame();

            CurrentPlayer = null;

            accumulatedLogicTime = logicTimeSinceGraphicUpdate = 0.0f;
            UpdateRateModifier = 1.0f;
        }

        /// <summary>
        /// Hooks the UI screen events once, then leaves CurrentPhase at None with StartRound
        /// pending, so the first logic frame runs StartNewTurn and CurrentTurn becomes 1.
        /// </summary>
        public static void BeginGame()
        {
            if (!initialized)
            {
                Initialize();
            }

            Orders.ClearOrders();
            CurrentTurn = 0;
            CreateHUD.UpdateTurnDisplay(CurrentTurn);
            CurrentPhase = GamePhase.None;
            phaseToTransitionTo = GamePhase.StartRound;

            int firstHumanIdx = GetFirstLocalHumanPlayerIndex();
            SetUIPlayer(Player.Players[firstHumanIdx]);

            Achievement.OnNewGameStarted();

            TriggerHelper.StartScenarioTrigger();
        }

        /// <summary>
        /// Sets the current and pending phase to PlayerTurn together, so no transition fires and
        /// PhaseBeginning, and with it NewPlayerTurn, does not run. The display refresh is done
        /// here directly instead.
        /// </summary>
        public static void ResumeGame()
        {
            CurrentPhase = GamePhase.PlayerTurn;
            phaseToTransitionTo = CurrentPhase;

            CreateHUD.UpdateTurnDisplay(CurrentTurn);
            SetUIPlayer(CurrentPlayer);
            UpdateDisplayForPlayer();
            Orders.SetImmediateOrderMode();
            CharacterHelper.InitRandomsForTurn();
        }

        /// <summary>
        /// Switches which player the HUD shows. A null player skips the HUD refresh but still
        /// rebuilds the fog-of-war views.
        /// </summary>
        public static void SetUIPlayer(Player newPlayer)
        {
            CurrentPlayer = newPlayer;
            if (CurrentPlayer != null)
            {
                CreateHUD.UpdateMoneyDisplay(newPlayer);
                CreateHUD.UpdateFactionStatsDisplay(CurrentPlayer);
                ListDisplay.UpdateSettlements();
            }
            // if we want to save idle time when no units are moving but the camera isn't
            // we would just need to call this when the camera moves
            if (PlayerSettings.FogOfWar)
            {
                MapPatch.InvalidateAll();
                HeightMapManager.InvalidateCache();
                VisibilityHelper.CheckAvatarsForPlayerTurn();
                VisibilityHelper.ShowSpriteMarkersForPlayer();
            }
        }

        public static void SetInEditor()
        {
            InGame = false;
        }

        public static void SetInGame()
        {
            InGame = true;
        }

        /// <summary>
        /// Tidies up the local turn and opens the WaitForOtherPlayers screen. Its ScreenOpening
        /// handler turns that into the WaitForOtherPlayers transition while the phase is
        /// PlayerTurn.
        /// </summary>
        public static void EndPlayerTurn()
        {
            CurrentPlayer?.AIPlayer.ResearchManager.SetResearchForPlayerEndTurn();
            StackUIManager.SelectStack(null);
            LeaderDisplay.Close();
            UIHelper.ClearPlayerMessageMarkers();
            ListDisplay.ClearMessages();
            ExecutionPhaseHUD.ShowLetterBox(true);
            UIManager.ChangeScreen(UIManager.Screen.WaitForOtherPlayers, false);
            Advisor.PlayerTurnOver();
            if (CurrentPlayer != null)
            {
                CurrentPlayer.OnEndTurn();
            }
        }

        /// <summary>
        /// Runs once per rendered frame. Graphics and logic use separate budgets: graphics get
        /// deltaTime times the speed modifier, and logic runs as many whole logic frames as the
        /// real time collected so far allows.
        /// </summary>
        public static void Update()
        {
            CreateHUD.UpdateCompass();
            float deltaTime = Time.deltaTime;
            // Example: if logic is 0.02 game seconds ahead and the graphics want 0.03, only 0.02
            // is allowed.
            float allowedTime = deltaTime * UpdateRateModifier;
            if (allowedTime > logicTimeSinceGraphicUpdate)
            {
                allowedTime = logicTimeSinceGraphicUpdate;
            }
            if (!IsPaused)
            {
                logicTimeSinceGraphicUpdate -= allowedTime;

                foreach (UnitStack stack in UnitStack.Stacks )
                {
                    stack.GraphicUpdate(allowedTime);
                }

                // The modifier is refreshed before the step length below is worked out, so a
                // camera move changes the logic rate in this same frame.
                float newSpeedup = CalcSpeedupFromCameraHeight();
                if (newSpeedup != UpdateRateModifier)
                {
                    UpdateRateModifier = newSpeedup;
                }

                accumulatedLogicTime += deltaTime;
                // A higher modifier shortens the real time per logic frame. With modifier 2 the
                // step is 1/30 s, so at 60 fps one logic frame runs about every second rendered
                // frame, and each one still adds 1/15 game seconds for the graphics to use.
                float logicStepTime = LogicalStepTime / UpdateRateModifier;
                int numTimesToRun = Mathf.FloorToInt(accumulatedLogicTime / logicStepTime);

                Stopwatch timer = null;
                if (numTimesToRun > 0)
                {
                    timer = new Stopwatch();
                    timer.Start();
                }

                while (numTimesToRun > 0)
                {
                    DoLogicFrame();
                    --numTimesToRun;
                    accumulatedLogicTime -= logicStepTime;
                    logicTimeSinceGraphicUpdate += LogicalStepTime;
                    // If logic frames take more than 50 ms of wall time, the leftover real time is
                    // thrown away instead of being carried into later frames, and the game slows
                    // rather than falling further behind.
                    if (timer != null && timer.ElapsedMilliseconds > 50)
                    {
                        accumulatedLogicTime = 0.0f;
                        break;
                    }
                }
                if (timer != null)
                {
                    timer.Stop();
                }
            }
            else
            {
                foreach (UnitStack stack in UnitStack.Stacks)
                {
                    stack.GraphicUpdate(0);
                }
                accumulatedLogicTime = 0.0f;
            }
        }

        public static void SetSpeed(float speed)
        {
            GameSpeed = speed;
        }

        public static void SetPaused(bool state)
        {
            IsPaused = state;
        }

        /// <summary>
        /// A null current player is stored as -1, which LoadGame maps back to null.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.GameType = MultiplayerType;
            sg.CurrentTurn = CurrentTurn;
            sg.CurrentPhase = CurrentPhase;
            sg.CurrentPlayerIdx = CurrentPlayer == null ? -1 : CurrentPlayer.Index;
            sg.PhaseLogicFrame = PhaseLogicFrame;
            sg.TotalLogicFrameCount = TotalLogicFrameCount;
            sg.GameRandom = GameRandom;
        }

        /// <summary>
        /// Calls Initialize if it has not run yet, restores the saved counters, generator, phase
        /// and current player, and returns true.
        /// </summary>
        public static bool LoadGame(SavedGame sg)

        {
            if (!initialized)
            {
                Initialize();
            }

            MultiplayerType = sg.GameType;
            PhaseLogicFrame = sg.PhaseLogicFrame;
            TotalLogicFrameCount = sg.TotalLogicFrameCount;
            GameRandom = sg.GameRandom;
            CurrentTurn = sg.CurrentTurn;
            CurrentPhase = CurrentPhase = sg.CurrentPhase;

            // In LAN games the saved index is ignored and the UI player becomes the local human on
            // this machine.
            if (MultiplayerType == GameType.LAN)
            {
                CurrentPlayer = Player.Players.Find(x => x.IsLocalHuman);
            }
            else
            {
                CurrentPlayer = sg.CurrentPlayerIdx == -1 ? null : Player.Players[sg.CurrentPlayerIdx];
            }
            return true;
        }




        // ----- PRIVATE METHODS ------- //


        private static void SetNewPhase(GamePhase newPhase)
        {
            PhaseEnding();
            phaseToTransitionTo = newPhase;
            CurrentPhase = newPhase;
            PhaseBeginning();
        }

        /// <summary>
        /// Runs before CurrentPhase changes, so subscribers still see the phase that is ending.
        /// </summary>
        private static void PhaseEnding()
        {
            if (NotifyPhaseEnding != null)
            {
                NotifyPhaseEnding();
            }
        }

        /// <summary>
        /// Does the entry work for the new phase, then notifies subscribers. Subscribers therefore
        /// see the state after that work, for example after StartNewTurn has raised the turn
        /// counter.
        /// </summary>
        private static void PhaseBeginning()
        {
            switch (CurrentPhase)
            {
                case GamePhase.StartRound:
                    StartNewTurn();
                    break;
                case GamePhase.WaitForOtherPlayers:
                    Player.ClearAllMessages();
                    if (MultiplayerType == GameType.LAN)
                    {
                        NetworkGameHelper.OnPlayerEndsTurn();
                        string str = TextManager.Translate("UI MP Waiting For Players");
                        ConfirmationBox.OpenTempMessageBox(str, str);
                    }
                    break;
                case GamePhase.AITurn:
                    if (MultiplayerType == GameType.LAN)
                    {
                        NetworkGameHelper.EnsureDroppedPlayersAreAI();
                    }
                    AIManager.BeginAIPhase();
                    break;
                case GamePhase.PreExecution:
                    // Queued orders are applied and cleared before the world is set up for
                    // simulated movement.
                    Orders.ExecuteAll();
                    Orders.ClearOrders();
                
                    PrepareForOrderExecution();
                    if (BattleManager.PlayerBattleExpected)
                    {
                        SoundManager.StartSetIfNotPlaying(
                            "BattleTension", 
                            CurrentPlayer.Faction.MusicSet, 
                            false, 
                            true);
                    }
                    break;
                case GamePhase.PostExecution:
                    PostOrderExecution();
                    break;
                case GamePhase.PlayerTurn:
                    NewPlayerTurn();
                    if (CurrentPlayer != null)
                    {
                        SoundManager.StartSetIfNotPlaying(
                            "Ambient", CurrentPlayer.Faction.MusicSet, true, false);
                    }
                    break;
                case GamePhase.MPSync:
                    Player.MPDebugAll();
                    string s = TextManager.Translate("UI MP Waiting For Players");
                    ConfirmationBox.OpenTempMessageBox(s, s);
                    NetworkGameHelper.OnMPSyncPhaseStarted();
                    break;
            }
            if (NotifyPhaseBeginning != null)
            {
                NotifyPhaseBeginning();
            }
        }

        // event triggered type scheme - game logic isn't intrinsically tied to the update loop
        // or frame (graphics) rate
        private static void TestPhaseTransition()
        {
            if (phaseToTransitionTo != CurrentPhase)
            {
                SetNewPhase(phaseToTransitionTo);
            }
            else
            {
                switch (CurrentPhase)
                {
                    // StartRound lasts one logic frame: its work is done in PhaseBeginning, so the
                    // next frame moves on.
                    case GamePhase.StartRound:
                        if (IsMultiPlayer)
                        {
                            SetNewPhase(GamePhase.MPSync);
                        }
                        else
                        {
                            SetNewPhase(GamePhase.AITurn);
                        }
                        break;

                    case GamePhase.AITurn:
                        // This phase makes two passes. When the AI first finishes, the automanage
                        // pass begins in the same phase, and only when that pass finishes does
                        // PlayerTurn become pending.
                        bool AIFinished = AIManager.Update();
                        if (AIFinished)
                        {
                            if (AIManager.DoingAutomanage)
                            {
                                AIManager.EndAIPhase();
                                phaseToTransitionTo = GamePhase.PlayerTurn;
                            }
                            else
                            {
                                AIManager.BeginAutomanagePhase();
                            }
                        }

                        break;
                    case GamePhase.WaitForOtherPlayers:
                        if (MultiplayerType == GameType.LAN)
                        {
                            // In LAN games, nothing moves on until all players' orders have
                            // arrived.
                            if (NetworkGameHelper.WaitingForOrders())
                            {
                                break;
                            }
                            else
                            {
                                ConfirmationBox.CloseTempMessageBox();
                            }
                        }

                        // The NextScreen check stops the screen change from being requested again
                        // on every frame while it is already in progress. Opening the screen is
                        // what makes PreExecution pending, through UIManager_ScreenOpening.
                        if (ExecutionPhaseHUD.LetterboxFinished &&
                            UIManager.NextScreen != UIManager.Screen.OrderExecution)
                        {
                            UIManager.ChangeScreen(UIManager.Screen.OrderExecution);
                            if (MultiplayerType == GameType.LAN)
                            {
                                NetworkGameHelper.ClearOrdersReceived();
                                Sound2D.PlayUI("MP Finished Waiting");

                            }
                        }
                        break;
                    case GamePhase.OrderExecution:
                        // Execution counts as finished only when TestAllOrdersDone is true on two
                        // logic frames in a row. Any false result resets the count, so a stack
                        // that starts moving again one frame later delays the return to the Game
                        // screen.
                        if (TestAllOrdersDone())
                        {
                            doneCount++;
                            if (doneCount > 2 && UIManager.NextScreen == UIManager.Screen.OrderExecution)
                            {
                                MyDebug.Error ("Progress", "doneCount > 2 ");
                            }
                            // Switching to the Game screen triggers the PostExecution transition
                            // in UIManager_ScreenOpening.
                            if (doneCount == 2)
                            {
                                UIManager.ChangeScreen(UIManager.Screen.Game);
                            }
                        }
                        else
                        {
                            doneCount = 0;
                        }
                        break;
                    case GamePhase.PreExecution:
                        // The execution screen opened before pre-execution began (the logic was
                        // paused meanwhile), so its opening asked nothing: order execution follows.
                        if (UIManager.CurrentScreen == UIManager.Screen.OrderExecution)
                        {
                            phaseToTransitionTo = GamePhase.OrderExecution;
                        }
                        break;
                    case GamePhase.PostExecution:
                        // PostExecution also lasts one frame: its work runs in PhaseBeginning, and
                        // the next round then starts at once.
                        SetNewPhase(GamePhase.StartRound);
                        break;
                    case GamePhase.MPSync:
                        if (!NetworkGameHelper.WaitingForOrders() && !NetworkGameHelper.IsResyncingPlayers())
                        {
                            NetworkGameHelper.ClearOrdersReceived();
                            ConfirmationBox.CloseTempMessageBox();
                            Sound2D.PlayUI("MP Finished Waiting");
                            SetNewPhase(GamePhase.AITurn);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Decides whether every stack and battle has settled. Stacks in a battle are judged only
        /// by their battle.
        /// </summary>
        private static bool TestAllOrdersDone()
        {
            int numWaiting = 0;
            foreach (UnitStack stack in UnitStack.Stacks)
            {
                if (stack.CurrentBattle != null)
                {
                    // stacks in battle are covered by the battle check below
                }
                else if (stack.UnfinishedMoves)
                {
                    // A stack that is still moving and not blocked means execution is clearly
                    // still going, so the deadlock count starts over.
                    if (!stack.CurrentlyWaitingForHex)
                    {
                        // it may be that the stack got onto a hex it didn't expect to
                        deadlockCount = 0;
                        return false;
                    }
                    else
                    {
                        ++numWaiting;
                    }
                }
            }
            // If stacks are left only because they wait for hexes, the check reports "not done"
            // for 9 frames in a row. From the 10th frame on, it prints the waiting state and goes
            // on to the battle check, treating those stacks as finished.
            if (numWaiting != 0)
            {
                ++deadlockCount;
                if (deadlockCount < 10)
                {
                    return false;
                }

                HexAccessManager.PrintWaitingDebug();
            }

            foreach (BattleInstance battle in BattleManager.CurrentBattles)
            {
                if (!battle.Over)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs when PreExecution begins. Settlements, stacks and court characters are put in a
        /// consistent order first, so the per-stack loops below go through them in that order.
        /// </summary>
        private static void PrepareForOrderExecution()
        {
            Settlement.MakeSettlementsConsistentlyOrdered();
            UnitStack.MakeStacksConsistentlyOrdered();
            CourtCharacter.MakeCharactersConsistentlyOrdered();
            // PhaseLogicFrame counts only OrderExecution frames, so it starts from zero for each
            // execution phase.
            PhaseLogicFrame = 0;
            Leader.PrepareForOrderExecution();
            StackHelper.CreateStacksFromSplits();
            StackAvatar.UpdateAllViews(0.0f);
            StackHelper.RemoveAnyDeadUnits(false);

            foreach (UnitStack stack in UnitStack.Stacks)
            {
                stack.PrepareForTurnMovement();
            }

            HordeSettlement.RemoveAllMovingHordeSettlements();
            AIManager.DoAIWarDeclarations();
            BattleManager.PrepareForOrderExecution();

            foreach (UnitStack stack in UnitStack.Stacks)
            {
                stack.PrepareElementsForExecution();
            }

            GameWorldController.InitOccupiedHexes(true);
            HexAccessManager.Reset();

            // Both counters start at zero so TestAllOrdersDone starts counting afresh in this
            // execution phase.
            deadlockCount = 0;
            doneCount = 0;
        }

        private static void PostOrderExecution()
        {
            HexAccessManager.ReleaseData();
            // Empty stacks are gathered first and destroyed in a second loop, so the loop over
            // UnitStack.Stacks never has to deal with removals. Garrisoned stacks are kept even
            // when they have no units.
            List<UnitStack> destroyList = new List<UnitStack>();

            foreach (UnitStack stack in UnitStack.Stacks)
            {
                stack.ExecutionPhaseComplete();
                if (stack.NumUnits == 0 && ! stack.InGarrison)
                {
                    destroyList.Add(stack);
                }
            }

            foreach (UnitStack stack in destroyList)
            {
                // The owner is read before Destroy so its active status can be checked after its
                // stack is gone.
                Player destroyedPlayer = stack.Player;
                stack.Destroy();
                destroyedPlayer.CheckStillActive();
            }

            UnitStack.MergeStacksInSameHex();

            StackHelper.UpdateMergeAndDisbandUnitsForAll();
            SettlementHelper.CheckCityCaptures();
            StackHelper.DoAllPillaging();
            StackHelper.RecoverMenAllStacks();
            StackHelper.ReassignArtilleryCrewForAll();
            HordeSettlement.CreateStoppedHordeSettlements();
            HordeSettlement.DoAttritionForPackedHordes();
            VisibilityHelper.CheckAvatarsForPlayerTurn();
            Player.PayExpensesForAll();

            // The stored maximum turn only ever goes up. It is written when the current turn
            // passes the saved value, or when no value has been saved yet.
            int maxTurnReached = 0;
            if (PlayerPrefs.HasKey("MaxTurnReached"))
            {
                maxTurnReached = PlayerPrefs.GetInt("MaxTurnReached");
            }
            if (CurrentTurn > maxTurnReached)
            {
                PlayerPrefs.SetInt("MaxTurnReached", CurrentTurn);
            }
        }

        /// <summary>
        /// Advances the turn and runs the start-of-turn world updates. An exception is logged and
        /// swallowed, so the phase machine goes on even if part of the update did not run.
        /// </summary>
        private static void StartNewTurn()
        {
            try
            {
                CurrentTurn++;
                CreateHUD.UpdateTurnDisplay(CurrentTurn);
                CharacterHelper.InitRandomsForTurn();

                RebellionHelper.AddEarlyTurnBandits();
                // On the first turn the season, the leaders, the court, the players and the
                // settlements are not advanced, because the starting state is used as set up.
                if (CurrentTurn != 1)
                {
                    GameWorldController.MoveSeasonForward();
                    GameWorldController.UpdateForNewTurn();

                    Leader.StartNewTurn();
                    if (GameData.Current.UseRoyalCourt)
                    {
                        CourtCharacter.StartNewTurnAll();
                    }

                    TradeManager.UpdateTrade();

                    Player.StartNewTurnForAll();
                    Settlement.StartTurnUpdateForAll();
                    RebellionHelper.CheckDefectionsToRebels();
                    PlayerMission.UpdateStartOfTurn();
                }
                RandomEvent.DoEventsForTurn();
                GameHelper.TestForEliminatedFactions();

                if (CurrentTurn != 1)
                {
                    GameHelper.CheckAndAddNewLeaders();
                }

                // On every turn after the first, trade is updated a second time, after events and
                // new leaders have been applied, before income is collected.
                TradeManager.UpdateTrade();
                Player.CollectIncomeForAll();
                SettlementHelper.AttempToPayForQueuedItems();
                VPCounter.Update();
                StatsRecorder.StoreStartOfTurn();
                GameHelper.UpdateMapKnowledge();
                DipHelper.UpdateAllKnownPlayers();
                Orders.ClearOrders();
                MapEncounterInstance.Update();

                VisibilityHelper.CheckAvatarsForPlayerTurn();
                VisibilityHelper.ShowSpriteMarkersForPlayer();
                GameWorldController.InitOccupiedHexes(false);

                // No autosave on turn 1, so the first autosave holds turn 2.
                if (CurrentTurn > 1)
                {
                    SaveHelper.DoAutosave();
                }

                if (CurrentPlayer != null)
                {
                    CreateHUD.UpdateMoneyDisplay(CurrentPlayer);
                    CreateHUD.UpdateFactionStatsDisplay(CurrentPlayer);
                }

                Orders.SetImmediateOrderMode();

                foreach (Player player in Player.Players)
                {
                    if (player.IsLocalHuman)
                    {
                        ExplorationHelper.SetAutoExploreTargetsForAll(player);
                    }
                }
            }
            catch (Exception e)
            {
                MyDebug.Error("Exception in start new turn " + e);
            }
        }

        /// <summary>
        /// Runs when PlayerTurn begins. With no local human (index -1), the turn ends at once
        /// unless a victory or elimination screen was shown.
        /// </summary>
        private static void NewPlayerTurn()
        {
            int firstLocalHuman = GetFirstLocalHumanPlayerIndex();
            if (firstLocalHuman == -1)
            {
                if (CheckVictoryAndElimination())
                {
                    return;
                }
                EndPlayerTurn();
                return;
            }

            // The HUD is moved to the first local human if it shows someone else, for example an
            // AI player set earlier.
            if (CurrentPlayer != Player.Players[firstLocalHuman])
            {
                SetUIPlayer(Player.Players[firstLocalHuman]);
            }
            CreateHUD.UpdateMoneyDisplay(CurrentPlayer);

            Orders.SetImmediateOrderMode();
            UpdateDisplayForPlayer();
            TriggerHelper.StartTurnTrigger();
            CheckVictoryAndElimination();
            Achievement.OnStartLocalPlayerTurn();

            // Auto-show messages appear only if the screen is heading to the main Game view.
            if (UIManager.NextScreen == UIManager.Screen.Game)
            {
                ListDisplay.ShowNextAutoShowMessage();
            }
        }


        private static void UpdateDisplayForPlayer()
        {
            ListDisplay.UpdateSettlements();
            ListDisplay.UpdateStacks();
            GameHelper.RemoveInvalidDiplomaticOffers(CurrentPlayer);
            ListDisplay.UpdateMessages();
            ListDisplay.ShowMessagesIfAny();
            UIHelper.ShowPathsForAllPlayersStacks();
            UIHelper.ShowPlayerMessageMarkers();
            MPHUD.StartTurn();
        }

        /// <summary>
        /// Guarded by the initialized flag in BeginGame and LoadGame, so the screen handlers are
        /// added only once.
        /// </summary>
        private static void Initialize()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            UIManager.ScreenOpened += UIManager_ScreenOpened;
            initialized = true;
        }

        /// <summary>
        /// Fires after the order-execution screen has opened. If pre-execution is already running,
        /// execution becomes pending; the PreExecution polling case handles the other order of
        /// events.
        /// </summary>
        private static void UIManager_ScreenOpened(UIManager.Screen next)
        {
            if (next == UIManager.Screen.OrderExecution)
            {
                if (CurrentPhase == GamePhase.PreExecution)
                {
                    phaseToTransitionTo = GamePhase.OrderExecution;
                }
            }
        }

        /// <summary>
        /// Turns screen changes into phase requests. Each branch applies only from one specific
        /// phase, so the same screen opening at another time requests nothing.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.OrderExecution)  // going from pre-execution to order execution
            {
                if (CurrentPhase == GamePhase.WaitForOtherPlayers)
                {
                    phaseToTransitionTo = GamePhase.PreExecution;
                }
            }
            else if (next == UIManager.Screen.Game &&
                     CurrentPhase == GamePhase.OrderExecution) // coming back from order execution
            {
                phaseToTransitionTo = GamePhase.PostExecution;
            }
            else if (next == UIManager.Screen.WaitForOtherPlayers &&
                     CurrentPhase == GamePhase.PlayerTurn)
            {
                phaseToTransitionTo = GamePhase.WaitForOtherPlayers;
            }
            else if (next == UIManager.Screen.Game &&
                     CurrentPhase == GamePhase.PlayerTurn) // possible diplomatic acceptance
            {
                GameHelper.RemoveInvalidDiplomaticOffers(CurrentPlayer);
            }
        }

        /// <summary>
        /// Returns -1 when there is no local human, for example in an all-AI game.
        /// </summary>
        private static int GetFirstLocalHumanPlayerIndex()
        {
            for (int i = 0; i < Player.Players.Count; i++)
            {
                if (Player.Players[i].IsLocalHuman)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns 1 outside OrderExecution. During execution it takes the larger of the
        /// camera-height speed-up and the GameSpeed speed-up.
        /// </summary>
        private static float CalcSpeedupFromCameraHeight()
        {
            float speedup = 1.0f;
            if (CurrentPhase == GamePhase.OrderExecution)
            {
                Camera cam = Camera.main;
                float height = cam.transform.position.y - HeightMapManager.SeaLevel;
                if (height > 50.0f)
                {
                    // Example: a camera 350 units above sea level gives 1 + 300/300 = 2. The cap
                    // of 20 is reached at a height of 5750.
                    speedup = 1.0f + (height - 50.0f)/300.0f;
                    if (speedup > MAXSPEEDFACTOR)
                    {
                        speedup = MAXSPEEDFACTOR;
                    }
                }
                // A GameSpeed of 0.5 gives 1 + 9.5 = 10.5, which wins over the height-based 2 from
                // the example above.
                float speedFromGS = 1.0f + 19.0f*GameSpeed;
                if (speedup < speedFromGS)
                {
                    speedup = speedFromGS; // GameSpeed is [0-1]. Speedup is [1-20].
                }
            }
            return speedup;
        }

        private static void DoLogicFrame()
        {
            // The transition test runs first, so the rest of this frame already runs under any
            // newly entered phase.
            TestPhaseTransition();

            // Stacks get no logic updates during PreExecution, while the execution screen is still
            // opening.
            if (CurrentPhase != GamePhase.PreExecution)
            {
                UnitStack.DoLogicUpdateForAll(LogicalStepTime);
            }
            if (CurrentPhase == GamePhase.OrderExecution)
            {
                PhaseLogicFrame++;

                BattleManager.Update(LogicalStepTime);
                ProjectileManager.LogicalUpdate(LogicalStepTime);
            }
            TotalLogicFrameCount++;
        }

        const float MAXSPEEDFACTOR = 20.0f;
        /// <summary>
        /// Counts consecutive TestAllOrdersDone calls in which moving stacks were all blocked on
        /// hexes.
        /// </summary>
        static int deadlockCount = 0;
        /// <summary>
        /// Counts consecutive logic frames in which execution looked finished.
        /// </summary>
        static int doneCount = 0;
        /// <summary>
        /// The phase requested for the next logic frame. It equals CurrentPhase when no transition
        /// is pending.
        /// </summary>
        private static GamePhase phaseToTransitionTo;
        /// <summary>
        /// Real time not yet used up by logic frames. It is reduced by one real step length for
        /// each logic frame run.
        /// </summary>
        static float accumulatedLogicTime = 0.0f;

        /// <summary>
        /// Returns true only when a defeat or outright-victory screen was shown, which tells
        /// NewPlayerTurn not to end the turn by itself.
        /// </summary>
        private static bool CheckVictoryAndElimination()
        {
            if (CurrentPlayer != null && CurrentPlayer.IsHuman && CurrentTurn > 1 &&
                GameHelper.IsEliminated(CurrentPlayer))
            {
                VictoryDefeatScreen.PlayerEliminated();
                return true;
            }

            // Once any player has won outright, the later checks are skipped, so the victory
            // screen is not shown again on following turns.
            if (GameData.Current.GameHasBeenWonOutright)
            {
                return false;
            }

            Player winner;
            VPCounter.VictoryType type;
            bool isCompleteVictory = VPCounter.CheckAnyPlayerHasWon(out winner, out type);

            if (isCompleteVictory)
            {
                GameData.Current.GameHasBeenWonOutright = true;
                if (winner == CurrentPlayer)
                {
                    VictoryDefeatScreen.PlayerVictory(type);
                    Achievement.OnGameWon(type);
                }
                else
                {
                    VictoryDefeatScreen.OtherPlayerVictory(winner, type);
                }
                Achievement.OnGameCompleted();
                return true;
            }

            // On the turn limit, the player with glory rank 1 is shown as the winner by points.
            // This returns false and does not set GameHasBeenWonOutright.
            if (CurrentTurn == GameData.Current.TurnLimit)
            {
                winner = Player.Players.Find(x => x.VPCounter.GloryRank == 1);
                if (winner == CurrentPlayer)
                {
                    VictoryDefeatScreen.PlayerVictory(VPCounter.VictoryType.Points);
                    Achievement.OnGameWon(VPCounter.VictoryType.Points);
                }
                else
                {
                    VictoryDefeatScreen.OtherPlayerVictory(winner, VPCounter.VictoryType.Points);
                }
                Achievement.OnGameCompleted();
            }
            return false;
        }

        /// <summary>
        /// A game setting alone is enough to allow it. Otherwise the current player needs the
        /// culture-win capability, and the game must be single player.
        /// </summary>
        public static bool CultureVictoryAllowed()
        {
            if (GameData.Current.CanWinByCulturalVictory)
            {
            	
                return true;
               
            }

        	if (CurrentPlayer == null || ! CurrentPlayer.Capabilities.Has(CapabilityType.PlayerWinsByCulture))
            {
                return false;
            }
            if (IsMultiPlayer)
			{
				return false;
        	}	
        	return true;
        }
    }
}
