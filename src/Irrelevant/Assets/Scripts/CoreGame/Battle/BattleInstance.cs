/*
 * Tracks one battle on the hex map: the hexes it covers, the stacks and players in it, and the two
 * sides they are split into. Creating it with a seed hex starts it, AddStack assigns each joining
 * stack's player to defenders or attackers and builds battle units, groups and controller links,
 * and AddSettlement pulls in a nearby settlement with its surrounding hexes and stacks. Each logic
 * frame Update runs the end-of-battle tests (casualties, settlement fall or surrender, timeout,
 * mopping-up countdown) and drives either the quick battle or both side controllers. Once Over is
 * set, PostBattle releases projectiles and the soldier grid, notifies stacks and leaders, records
 * reports and statistics, and sets Finalized.
 */
using System.Collections.Generic;
using System;
using System.Linq;

using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Data_Management;




namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{

    /// <summary>
    /// BattleInstance brings together the stacks and players invoved. It extends to include hexes that next to other battle hexes.
    /// It has a base Side object - normal a single attacker against a defender. But multiple stacks or players can be included on each side.
    /// The BattleController ticks the battle passing back actions to add or remove stacks from the battle.
    /// </summary>
    public class BattleInstance
    {
        /// <summary>
        /// Every hex in the battle, starting with the seed hex; used with the bounding box below
        /// for membership tests and kept free of duplicates by IncludeHex.
        /// </summary>
        public List<SPos> Hexes = new List<SPos>();
        public SPos SeedPoint;

        public List<UnitStack> Stacks = new List<UnitStack>();
        public List<Player> Players = new List<Player>();

        /// <summary>
        /// Inclusive bounding box of Hexes in map coordinates, widened by IncludeHex; Includes and
        /// IsAdjacent use it to reject distant positions before scanning the hex list.
        /// </summary>
        public int Top, Left, Bottom, Right;
        /// <summary>
        /// Only created for a full, non-predicted battle; quick and predicted battles leave it
        /// null, so code that touches it checks IsQuickBattle or null first.
        /// </summary>
        public SoldierGridManager SoldierGrid;

        public string Name = "xxx";

        /// <summary>
        /// When true the battle is a prediction: no soldier grid, hex marking, battle units,
        /// controllers or strength totals are set up, and stacks are only assigned to sides and
        /// listed.
        /// </summary>
        public bool PredictOnly;
        // prediction before battle commencement
        
        public bool Over;
        // means cause of battle has been resolved
        public bool InMoppingUpPhase;
        // means some units can't attack
        public bool Finalized;

        // these are only 1 will be true at end of mopping up phase or
        // if battle won by slaughtering all enemies (not possible for settlements)
        public bool AttackerWon;
        public bool DefenderWon;
        public bool ResultInconclusive;

        /// <summary>
        /// Logic frame at which Over was set by a settlement fall, surrender, timeout or the end of
        /// mopping up.
        /// </summary>
        public int OverFrame;
        /// <summary>
        /// Frames remaining in the mopping-up phase; set to 150 by TestOver and decremented once
        /// per Update until it reaches zero and the battle is over.
        /// </summary>
        public int MoppingUpFramesLeft;
        /// <summary>
        /// Set when a stack joins and cleared at the end of each Update while the battle runs, so
        /// the next update forces a rare update of both controllers.
        /// </summary>
        private bool stackAdded;

        /// <summary>
        /// Elapsed logic frames since the start divided by the maximum battle length expressed in
        /// logic frames.
        /// </summary>
        public float ProportionOver;

        /// <summary>
        /// The first player to enter becomes the Defenders primary; Attackers is created by the
        /// first later player that cannot fight alongside the defenders, so either side can be null
        /// early on.
        /// </summary>
        public Side Attackers { get; private set; }
        public Side Defenders { get; private set; }

        private SMap map;

        public bool SettlementFell;

        public bool SettlementSurrendered;

      

        /// <summary>
        /// True whenever neither side is marked as winner, which covers inconclusive endings and a
        /// mopping-up phase begun because no combatants remained.
        /// </summary>
        public bool ForcedEnd
        {
            get
            {
                return !AttackerWon && !DefenderWon;
            }
        }

        /// <summary>
        /// Set whenever a unit routs or is destroyed, and consumed by the next Update that is not
        /// mopping up, which runs TestOver once.
        /// </summary>
        private bool mustTestOver;

        /// <summary>
        /// Logic frame of the most recent casualty; it stays zero until a first casualty, and
        /// TestTimedOut ignores the no-kill timeout while it is zero.
        /// </summary>
        private int lastKillTime;
        /// <summary>
        /// Logic frame at which the last stack joined; TestTimedOut waits a minimum time after it
        /// before ending the battle.
        /// </summary>
        private int lastJoinerTime;
        private int startTime;

        public BattleIndicator Indicator;
        public BattleReportData BattleReport;

        /// <summary>
        /// Player credited with taking the settlement, chosen by TestSettlementFallen or a
        /// surrender and possibly replaced by an overlord in CheckIfOverlordClaimsCapture.
        /// </summary>
        private Player capturingPlayer;

        public Settlement Settlement;

        /// <summary>
        /// True when the settlement owner fights among the attackers; fall, surrender, terror and
        /// breach checks then do nothing.
        /// </summary>
        public bool AttackerOwnsSettlement;

        public SettlementDefences Defences;

        /// <summary>
        /// True once any attacking stack's turn path passes through a hex of this settlement; only
        /// then can the settlement fall, surrender or suffer terror effects.
        /// </summary>
        public bool IsAttackOnSettlement;

        public QuickBattle QuickBattle;

        /// <summary>
        /// Ensures the timed surrender test in Update runs once, after more than 20 frames have
        /// passed.
        /// </summary>
        private bool initialSurrenderTestDone;
        /// <summary>
        /// Ensures only the first qualifying unit reaching a breach triggers the terror effect and
        /// surrender test.
        /// </summary>
        private bool reachedBreachSurrenderCheckDone;

        

        /// <summary>
        /// Seeds the battle with one hex; the bounding box starts as that single hex, and for a
        /// real battle the hex is marked as a battle hex and the start frame is recorded for the
        /// timeouts.
        /// </summary>
        public BattleInstance(SPos p, bool predict, bool quickBattle)
        {
            PredictOnly = predict;
            SeedPoint = p;
            map = SMap.Current;
            // A real battle is simulated either by a QuickBattle or by a SoldierGridManager, never
            // both; predictions get neither.
            if (!PredictOnly)
            {
                if (quickBattle)
                    QuickBattle = new QuickBattle(this);
                else
                    SoldierGrid = new SoldierGridManager();
            }

            Top = Bottom = p.Y;
            Left = Right = p.X;

            Hexes.Add(p);

            if (!PredictOnly)
            {
                HexAccessManager.MarkBattleHex(p);
                if (!IsQuickBattle)
                    SoldierGrid.AddHex(p);

                startTime = GameController.PhaseLogicFrame;
            }

        }

        public bool IsQuickBattle
        {
            get
            {
                return QuickBattle != null;
            }
        }

       /// <summary>
       /// For example with Top 4 and Bottom 6, a position with Y of 8 returns false without
       /// scanning Hexes; positions inside the box still need an exact match in the list.
       /// </summary>
       public bool Includes(SPos p)
        {
            if (p.Y < Top || p.Y > Bottom)
                return false;

            if (p.X < Left || p.X > Right)
                return false;

            return Hexes.Exists(x => x == p);
        }

        /// <summary>
        /// Uses the bounding box grown by one hex on each side as a quick filter, then returns true
        /// if the position neighbours any battle hex.
        /// </summary>
        public bool IsAdjacent(SPos p)
        {
            if (p.X < Left - 1)
                return false;

            if (p.X > Right + 1)
                return false;

            if (p.Y < Top - 1)
                return false;

            if (p.Y > Bottom + 1)
                return false;

            foreach (SPos s in Hexes)
            {
                if (p.IsAdjacent(s))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Duplicates are ignored; a new hex widens the bounding box and, for real battles, is
        /// marked as a battle hex, added to the soldier grid when one exists, and flagged occupied.
        /// </summary>
        public void IncludeHex(SPos p)
        {
            if (Includes(p))
                return;

            if (p.X < Left)
                Left = p.X;

            if (p.X > Right)
                Right = p.X;

            if (p.Y < Top)
                Top = p.Y;

            if (p.Y > Bottom)
                Bottom = p.Y;

            Hexes.Add(p);

            if (!PredictOnly)
            {
                HexAccessManager.MarkBattleHex(p);
                if (SoldierGrid != null)
                {
                    SoldierGrid.AddHex(p);
                }
                GameWorldController.MarkHexOccupied(p);
            }

        }

        /// <summary>
        /// Logs an error if used on a real battle but still adds the stack.
        /// </summary>
        public void AddStackToPredictedBattle(UnitStack st)
        {
            if (!PredictOnly)
                MyDebug.Error("Battle", "Adding stack for prediction to non predicted battle");

            AddStack(st);
        }

        /// <summary>
        /// This will create a BattleGroup from the new stack.
        /// </summary>
        /// <param name="st"></param>
        public void AddStack(UnitStack st)
        {
            // These checks only log errors and let the stack join, except a stack without elements
            // in a full battle, which is rejected because the soldier grid needs element data.
            if (!PredictOnly)
            {
                if (!Hexes.Contains(st.LastMapPos) && !Hexes.Contains(st.NextMapPos))
                {
                    MyDebug.Error("Battle", "Adding stack but hex not included");
                }
                if (st.UnderBattleController)
                {
                    MyDebug.Error("Battle", "Adding stack to battle when already in battle " + st + " " + st.LastMapPos);
                    Debug.LogError("Adding stack to battle when already in battle " + st + " " + st.LastMapPos);
                }
                if (Over)
                {
                    MyDebug.Error("Battle", "Adding stack to battle that is over");
                    Debug.LogError("Adding stack to battle that is over " + st + " " + st.LastMapPos);
                }
                if (InMoppingUpPhase)
                {
                    MyDebug.Error("Battle", "Adding stack to battle that is mopping up");
                    Debug.LogError("Adding stack to battle that is mopping up " + st + " " + st.LastMapPos);
                }
                if (HexAccessManager.HexOverstacked(st.LastMapPos))
                {
                    MyDebug.Error("Battle", "Overstacked stack included in battle " + st.ToString() + ToString());
                    Debug.LogError("Overstacked stack included in battle " + st.ToString() + ToString());
                }
                if (!IsQuickBattle && !st.ForceUseElements)
                {
                    MyDebug.Error("Battle", "Stack without elements included in non quick battle " + st.ToString() + ToString());
                    Debug.LogError("Stack without elements included in non quick battle " + st.ToString() + ToString());
                    return;
                }
            }
            // otherwise let them through as prediction - will be adjusted afterwards

            bool attributedToAttackers = GetOrAssignSideForPlayer(st.Player);
            // From here prediction and real battles share the side assignment and the stack list;
            // everything after applies only to real battles.
            Stacks.Add(st);

            // Forces a rare controller update on the next Update so the new units are taken into
            // account.
            stackAdded = true;

            if (!PredictOnly)
            {
                st.JoinedBattle(this);

                Side useSide;
                Side otherSide;
                if (!attributedToAttackers)
                {
                    useSide = Defenders;
                    otherSide = Attackers;
                }
                else
                {
                    useSide = Attackers;
                    otherSide = Defenders;
                }
                useSide.AddStack(st);

                // Each game unit becomes a BattleUnit owned by its side's controller and
                // registered as an enemy with the opposing controller when that side exists; when
                // it does not yet exist, the opposing controller copies these units on creation in
                // GetOrAssignSideForPlayer.
                List<BattleUnit> newUnits = new List<BattleUnit>();
                foreach (GameUnit u in st.Units)
                {
                    u.JoinedBattle(this);

                    BattleUnit bu = new BattleUnit(u, st, useSide.Controller, attributedToAttackers);

                    newUnits.Add(bu);

                    useSide.Controller.AddOwnUnit(bu);
                    if (otherSide != null)
                        otherSide.Controller.AddEnemyUnit(bu);
                }

                // The new units form one new battle group, after which all groups of the side are
                // updated together.
                if (newUnits.Count > 0)
                {
                    BattleGroup newBattleGroup = new BattleGroup(newUnits, this);
                    useSide.Battlegroups.Add(newBattleGroup);

                    BattleGroup.UpdateGroups(useSide.Battlegroups);
                }

                if (BattleReport != null)
                {
                    BattleReport.AddStack(st, useSide == Attackers);
                }
                if (Indicator != null)
                {
                    Indicator.StrengthChanged();
                }
                ExecutionPhaseHUD.NotifyBattleStrengthChanged(this);

                // Restarts the joiner grace period checked by TestTimedOut.
                lastJoinerTime = GameController.PhaseLogicFrame;

                // A stack joining the attackers of a battle that has a settlement can turn it into
                // a settlement assault if its turn path enters that settlement.
                if (Settlement != null && !AttackerOwnsSettlement && ! IsAttackOnSettlement && useSide == Attackers)
                {
                    IsAttackOnSettlement = IsAttackingSettlement(st);
                }

                CheckStackAvatars();
            }
        }

        public bool IncludesStack(UnitStack st)
        {
            return Stacks.Contains(st);
        }

        /// <summary>
        /// In real battles, stacks without elements may only join quick battles, human players
        /// cannot join quick battles, and no one joins once the battle is over or mopping up; then
        /// the stack must be attackable, not fighting elsewhere, and its player must fit a side.
        /// </summary>
        public bool CanJoinBattle(UnitStack st)
        {
            if (!PredictOnly)
            {
                if (!st.ForceUseElements && !IsQuickBattle)
                    return false;

                if (IsQuickBattle && st.Player.IsHuman)
                    return false;

                if (Over || InMoppingUpPhase)
                    return false;
            }

            if (!st.CanBeAttacked())
                return false;

            if (st.UnderBattleController && st.CurrentBattle != this)
                return false;

            return CanJoinBattle(st.Player);

        }

        /// <summary>
        /// Decides by diplomacy whether a player can be placed on one side: it must be able to
        /// fight together with every player of one side and able to fight every player of the
        /// other.
        /// </summary>
        public bool CanJoinBattle(Player joiningPlayer)
        {
            // A player already present always fits, and so does anyone while either side is still
            // missing, since GetOrAssignSideForPlayer can still create that side.
            if (Stacks.Exists(x => x.Player == joiningPlayer))
                return true;

            if (Attackers == null || Defenders == null)
                return true;

            // Each flag starts true and turns false as soon as one player on that side fails the
            // test, so each means the test holds for all of that side's players.
            bool matchDef = true;
            bool matchAtt = true;
            bool matchEnemDef = true;
            bool matchEnemAtt = true;

            if (Attackers != null)
            {
                foreach (Player att in Attackers.Players)
                {
                    if (!DipHelper.CanFightTogether(joiningPlayer, att))
                    {
                        matchAtt = false;
                    }
                    if (!DipHelper.CanFight(joiningPlayer, att))
                        matchEnemAtt = false;
                }
            }
            if (Defenders != null)
            {
                foreach (Player def in Defenders.Players)
                {
                    if (!DipHelper.CanFightTogether(joiningPlayer, def))
                    {
                        matchDef = false;
                    }
                    if (!DipHelper.CanFight(joiningPlayer, def))
                        matchEnemDef = false;
                }
            }

            // A player able to fight both sides would be a third party, so it is refused; for
            // example, if it can fight the attackers and defenders alike, this returns false
            // before the alliance checks.
            if (matchEnemAtt && matchEnemDef)
                return false;

            if (matchAtt && matchEnemDef)
                return true;

            if (matchDef && matchEnemAtt)
                return true;


            return false;
        }

        /// <summary>
        /// Does nothing once a settlement is attached; otherwise attaches the first settlement
        /// found on a battle hex whose owner can take a side in this battle.
        /// </summary>
        public void CheckAndIncludeSettlement()
        {
            if (Settlement != null)
                return;

            Settlement inSettlement = null;

            foreach (SPos p in Hexes)
            {
                if (Settlement.Map[p])
                {
                    Settlement s = Settlement.GetSettlementAt(p);

                    if (!CanJoinBattle(s.Owner))
                        continue;

                    inSettlement = s;
                    break;
                }
            }

            if (inSettlement != null)
            {
                AddSettlement(inSettlement);
            }
        }

        /// <summary>
        /// Runs one logic frame: the end-of-battle tests first, then, if still running, the quick
        /// battle or both controllers and the settlement defences.
        /// </summary>
        public void Update(float time)
        {
            int currentFrame = GameController.PhaseLogicFrame;

            // Recomputed every frame from the start frame, so it grows steadily until the battle
            // ends.
            ProportionOver = (currentFrame - startTime) / (CombatRules.BattleMaxTime / GameController.LogicalStepTime);

            // During mopping up no end tests run; the countdown alone ends the battle.
            if (InMoppingUpPhase)
            {
                MoppingUpFramesLeft--;

                if (MoppingUpFramesLeft <= 0)
                {
                    Over = true;
                    OverFrame = GameController.PhaseLogicFrame;
                }
            }
            else
            {
                // After a rout or death only TestOver runs this frame, and the timeout test waits
                // for the next frame.
                if (mustTestOver)
                {
                    TestOver();
                    mustTestOver = false;
                }
                else
                {
                    // The fall test runs on frames 10, 30, 50 and so on; on other frames the
                    // one-off surrender test fires the first time more than 20 frames have passed
                    // since the start.
                    if ((GameController.PhaseLogicFrame + 10) % 20 == 0)
                        TestOverAsSettlementFallen();
                    else
                    {
                        if (GameController.PhaseLogicFrame - startTime > 20 && !initialSurrenderTestDone)
                        {
                            TestIfSettlementSurrenders();
                            initialSurrenderTestDone = true;
                        }
                    }

                    // Any of the tests above may already have ended the battle, so the timeout is
                    // only checked if it is still running.
                    if (!Over && !InMoppingUpPhase)
                        TestTimedOut();
                }
            }

            if (!Over)
            {
                if (IsQuickBattle)
                {
                    // The quick battle advances only on frames divisible by 15, such as 0, 15 and
                    // 30.
                    if (currentFrame % 15 == 0)
                        QuickBattle.Update();
                }
                else
                {
                    // UpdateForPlayer is called once per player, and each call updates both side
                    // controllers.
                    for (int i = 0; i < Players.Count; i++)
                    {
                        UpdateForPlayer(i);
                    }

                    if (Defences != null)
                        Defences.Update(time);
                }

                stackAdded = false;
            }
        }

        /// <summary>
        /// Tears the battle down in order: projectiles are freed while the soldier grid still
        /// exists, stacks and leaders receive the result, then the grid is freed and reports,
        /// statistics and achievements are recorded before Finalized is set.
        /// </summary>
        public void PostBattle()
        {
            if (Indicator != null)

                ExecutionPhaseHUD.BattleOver(Indicator);

            Indicator = null;

            if (!IsQuickBattle)
                ProjectileManager.FreeAllInBattle(SoldierGrid);

            OnEndBattleForAllStacks();

            if (SoldierGrid != null)
            {
                SoldierGrid.FreeAll();
            }

            if (BattleReport != null)
            {
                BattleReport.AttackerWon = AttackerWon;
                BattleReport.DefenderWon = DefenderWon;

                // Each primary player's war record against the other records the report, the
                // attacker's with true and the defender's with false.
                WarRecord warRecord = Attackers.Primary.Relations.GetWarRecord(Defenders.Primary);

                if (warRecord != null)
                    warRecord.RecordBattleResults(BattleReport, true);

                WarRecord counterRecord = Defenders.Primary.Relations.GetWarRecord(Attackers.Primary);

                if (counterRecord != null)
                    counterRecord.RecordBattleResults(BattleReport, false);
            }

            // Both primaries count a battle fought; wins and losses are only recorded when one
            // side was marked winner, so inconclusive battles add no win or loss.
            Attackers.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesFought, 1);
            Defenders.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesFought, 1);

            if (AttackerWon)
            {
                Attackers.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesWon, 1);
                Defenders.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesLost, 1);
            }
            else if (DefenderWon)
            {
                Attackers.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesLost, 1);
                Defenders.Primary.Stats.AddToValue(StatsRecorder.Stat.BattlesWon, 1);
            }

            if (BattleReport != null)
            {
                // Kill and loss counts are credited from the attacker and defender stacks in the
                // report, each stack to its own player.
                foreach (BattleReportData.StackData sd in BattleReport.AttackerStacks.Concat(BattleReport.DefenderStacks))
                {
                    // Player IDs stored in the report are used directly as indices into the global
                    // player list.
                    StatsRecorder stats = Player.Players[sd.PlayerID].Stats;

                    foreach (BattleReportData.UnitData ud in sd.Units)
                    {
                        stats.AddToValue(StatsRecorder.Stat.EnemySoldiersKilled, ud.Kills);

                        stats.AddToValue(StatsRecorder.Stat.OwnSoldiersKilled, ud.Losses);
                    }
                }
            }

            if (Players.Contains(GameController.CurrentPlayer))
                Achievement.OnBattleOver(this);

            // After this NotifyCassualty logs an error and ignores further hits.
            Finalized = true;
        }

        /// <summary>
        /// Defenders are alliance 0 and anyone else alliance 1, matching the BattleAlliance values
        /// used by the casualty and rout notifications.
        /// </summary>
        internal int GetAllianceID(Player player)
        {
            if (Defenders.Players.Contains(player))
                return 0;

            return 1;
        }


        

        /// <summary>
        /// Builds a fresh report from the current stacks of both sides and replaces any previous
        /// one; later joiners are added to it by AddStack.
        /// </summary>
        public void CreateBattleReport()
        {
            BattleReportData report = new BattleReportData(Name, SeedPoint);
            report.PrimaryAttackerIndex = Attackers.Primary.Index;
            report.PrimaryDefenderIndex = Defenders.Primary.Index;
            

            foreach (UnitStack s in Attackers.Stacks)
            {
                report.AddStack(s, true);
            }
            foreach (UnitStack s in Defenders.Stacks)
            {
                report.AddStack(s, false);
            }
            BattleReport = report;
        }

        /// <summary>
        /// A settlement assault is never naval; otherwise both sides need a strict majority of
        /// naval units among their starting units.
        /// </summary>
        public bool IsNavalBattle()
        {
            if (IsAttackOnSettlement)
                return false;

            if (Attackers.TotalStartingNavalUnits == 0 || Defenders.TotalStartingUnits == 0)
                return false;

            // For example 5 attacking units with 3 naval gives 3 greater than 2, which counts as
            // naval if the defenders also have a naval majority.
            if (Attackers.TotalStartingNavalUnits > Attackers.TotalStartingUnits - Attackers.TotalStartingNavalUnits
                && Defenders.TotalStartingNavalUnits > Defenders.TotalStartingUnits - Defenders.TotalStartingNavalUnits)
                return true;

            return false;
        }

        /// <summary>
        /// Looks for hidden garrison units that are combat units and not static in battle, meaning
        /// defenders still inside the settlement who are not deployed on the field.
        /// </summary>
        public bool SettlementHasUnallocatedDefenders()
        {
            return Settlement.GarrisonStack.Units.Exists(x => x.Hidden && !x.UnitType.NonCombat && !x.UnitType.IsStaticInBattle);
        }

        /// <summary>
        /// Both controllers are told so each can update its own and enemy lists; the end test is
        /// deferred to the next Update through mustTestOver.
        /// </summary>
        public void NotifyUnitRoutedOrDestroyed(GameUnit gu)
        {
            Defenders.Controller.NotifyUnitRoutedOrDestroyed(gu);
            Attackers.Controller.NotifyUnitRoutedOrDestroyed(gu);

            mustTestOver = true;

            // Alliance 0 is the defenders, so their strength is recomputed; any other value
            // recomputes the attackers.
            if (gu.BattleAlliance == 0)
            {
                Defenders.UpdateStrength(this);
            }
            else
            {
                Attackers.UpdateStrength(this);
            }

            if (Indicator != null)
            {
                Indicator.StrengthChanged();
            }

            ExecutionPhaseHUD.NotifyBattleStrengthChanged(this);
        }

        public void NotifyCassualty(GameUnit gu)
        {
            // Casualties reported after PostBattle are logged and ignored so strengths and the
            // indicator are not touched.
            if (Finalized)
            {
                MyDebug.Error("Battle", "Hit made after battle finished");

                return;
            }

            if (gu.BattleAlliance == 0)
            {
                Defenders.UpdateStrength(this);
            }
            else
            {
                Attackers.UpdateStrength(this);
            }

            if (Indicator != null)
            {
                Indicator.Hit(gu.BattleAlliance);
            }

            ExecutionPhaseHUD.NotifyBattleStrengthChanged(this);

            // Resets the no-kill timeout used by TestTimedOut.
            lastKillTime = GameController.PhaseLogicFrame;
        }

        public void BuildingOrWallDestroyed(BuildingCollisionObject bco)
        {
            if (Defences != null)
            {
                Defences.BuildingOrWallDestroyed(bco);
            }
        }

        /// <summary>
        /// Only applies during an assault on a settlement the attackers do not own.
        /// </summary>
        internal void SettlementHitByProjectile(ElementController FiringElement, ProjectileType Ammo)
        {
            if (Settlement == null)
                return;

            if (AttackerOwnsSettlement)
                return;

            if (!IsAttackOnSettlement)
                return;

            bool isTerror = false;

            // The firing element counts as a terror weapon if any of its ammo choices has a terror
            // factor and either needs no technology or its owner has the required technology.
            List<ProjectileType> types = FiringElement.Element.Projectile.AmmoChoices;

            if (types.Exists(x => x.TerrorFactor > 0))
            {
                foreach (ProjectileType type in types)
                {
                    if (type.TerrorFactor > 0)
                    {
                        if (type.RequiredTechName != null)
                        {
                            TechManager tm = FiringElement.Unit.OwningPlayer.TechManager;

                            if (!tm.HasTechnology(CoreTypes.Technology.GetItem(type.RequiredTechName)))
                                continue;
                        }

                        isTerror = true;
                        break;
                    }
                }
            }
           

            if (isTerror)
            {


                // AffectedByFactor is read before the effect is started, and the garrison avatar's
                // terror level is only refreshed when that call returned false.
                bool firstTerror = Settlement.TerrorTracker.AffectedByFactor(TerrorTracker.TerrorEffects.TerrorProjectiles);

                Settlement.TerrorTracker.StartTerrorEffect(Settlement, TerrorTracker.TerrorEffects.TerrorProjectiles, 2);

                if (!firstTerror)
                {
                    if (Settlement.GarrisonStack.Avatar != null)
                    {
                        int level = Settlement.TerrorTracker.GetTerrorLevel();

                        Settlement.GarrisonStack.Avatar.SetTerrorLevel(level);
                    }
                }
            }
        }

        /// <summary>
        /// Called when an attacking unit reaches a breach or gate; it applies the unit terror
        /// effect and a surrender test, at most once per battle.
        /// </summary>
        internal void UnitReachedBreach(BattleUnit bu, bool gate)
        {

            if (Settlement == null)
                return;

            if (AttackerOwnsSettlement)
                return;

            if (!IsAttackOnSettlement)
                return;

            if (reachedBreachSurrenderCheckDone)
                return;


            // Only units with the SurrenderCheck capability qualify, and at a gate a capability
            // level of 1 is not enough.
            if (!bu.Unit.UnitType.Has(CapabilityType.SurrenderCheck))
                return;

            if (gate && bu.Unit.UnitType.Level(CapabilityType.SurrenderCheck) == 1)
                return;

            bool firstTerror = Settlement.TerrorTracker.AffectedByFactor(TerrorTracker.TerrorEffects.TerrorUnits);

            Settlement.TerrorTracker.StartTerrorEffect(Settlement, TerrorTracker.TerrorEffects.TerrorUnits, 2);

            if (!firstTerror)
            {
                if (Settlement.GarrisonStack.Avatar != null)
                {
                    int level = Settlement.TerrorTracker.GetTerrorLevel();

                    Settlement.GarrisonStack.Avatar.SetTerrorLevel(level);
                }
            }


            // The surrender test runs right after terror is raised, so the new terror level feeds
            // into the surrender chance.
            TestIfSettlementSurrenders();

            reachedBreachSurrenderCheckDone = true;

        }

        /// <summary>
        /// Sets a plan on AI-controlled battle units that have a leader: sides with fewer than 3
        /// starting units attack, larger sides hold them in reserve; full real battles only.
        /// </summary>
        public void HackAIOrders()
        {
            if (IsQuickBattle || PredictOnly)
                return;

            for (int i = 0; i < 2; i++)
            {
                Side s = i == 0 ? Attackers : Defenders;
                foreach (BattleUnit bu in s.BattleUnits())
                {
                    if (!bu.Unit.Stack.Player.IsAI)
                        continue;

                    if (!bu.Unit.HasLeader)
                        continue;

                    if (s.TotalStartingUnits < 3)
                        bu.CurrentPlan = UnitBattlePlan.Attack;

                    else bu.CurrentPlan = UnitBattlePlan.Reserve;
                }
            }
        }

        /// <summary>
        /// A player not among the attackers is treated as a defender, including one not in the
        /// battle at all.
        /// </summary>
        public IEnumerable<GameUnit> EnemyUnits(Player p)
        {
            Side s;
            if (Attackers.Players.Contains(p))
                s = Attackers;
            else
                s = Defenders;

            var ene = s.Controller.EnemyUnits;

            for (int i = 0; i < ene.Count; i++)
                yield return ene[i].Unit;

        }

        /// <summary>
        /// Unlike AlliedUnits, this keeps only units currently controlled by the given player.
        /// </summary>
        public IEnumerable<GameUnit> OwnUnits(Player p)
        {
            Side s;
            if (Attackers.Players.Contains(p))
                s = Attackers;
            else
                s = Defenders;

            var own = s.Controller.OwnUnits;

            

            for (int i = 0; i < own.Count; i++)
                if (own[i].Unit.ControllingPlayer == p)
                    yield return own[i].Unit;

        }

        /// <summary>
        /// Returns every unit on the player's side, whoever controls it.
        /// </summary>
        public IEnumerable<GameUnit> AlliedUnits(Player p)
        {
            Side s;
            if (Attackers.Players.Contains(p))
                s = Attackers;
            else
                s = Defenders;

            var own = s.Controller.OwnUnits;

            for (int i = 0; i < own.Count; i++)
                yield return own[i].Unit;

        }

        /// <summary>
        /// Same selection as OwnUnits but yields the BattleUnit wrappers.
        /// </summary>
        public IEnumerable<BattleUnit> OwnBattleUnits(Player p)
        {
            Side s;
            if (Attackers.Players.Contains(p))
                s = Attackers;
            else
                s = Defenders;

            var own = s.Controller.OwnUnits;

            

            for (int i = 0; i < own.Count; i++)
            {
                if (own[i].Unit.ControllingPlayer == p)
                    yield return own[i];
            }
        }

        public override string ToString()
        {
            return "Battle at " + SeedPoint + " Players " + Players.Count + " Stacks " + Stacks.Count;
        }

        /// <summary>
        /// Tests whether player is a friend of the side, if so include. Otherwise is the other side, or is third party and will create a new side
        /// Will arbitrarily make new attacker if both are new
        /// </summary>
        /// <param name="p"></param>
        /// <returns>True if assigned to attackers, else defenders</returns>
        private bool GetOrAssignSideForPlayer(Player p)
        {
            // Adds the player to the battle's player list once, then places it on a side, creating
            // that side if needed.
            if (!Players.Contains(p))
                Players.Add(p);

            Side useSide;
            Side otherSide;

            // The first player always becomes the defender, and later players join the defenders
            // when they can fight alongside the defenders' primary player.
            if (Defenders == null || DipHelper.CanFightTogether(p, Defenders.Primary))
            {
                if (Defenders == null)
                {
                    BattlePlayerController bp = new BattlePlayerController(this);
                    bp.IsAttacker = false;
                    Defenders = new Side(p, bp, this);
                }
                else
                {
                    Defenders.AddPlayer(p);
                }
                useSide = Defenders;
                otherSide = Attackers;
            }
            else if (Attackers == null)
            {

                // The first player not allied with the defenders creates the attacker side; its
                // controller sets IsAttacker before the Side is built.
                BattlePlayerController bp = new BattlePlayerController(this);
                bp.IsAttacker = true;

                Attackers = new Side(p, bp, this);
                useSide = Attackers;
                otherSide = Defenders;

                // Units already on the defender side were added before any attacker controller
                // existed, so they are registered as its enemies here.
                foreach (BattleUnit bu in otherSide.Controller.OwnUnits)
                {
                    bp.AddEnemyUnit(bu);
                }
            }
            else
            {
                // Any further player goes to the attackers; an error is logged if it cannot fight
                // alongside their primary, but it is still added.
                if (!DipHelper.CanFightTogether(p, Attackers.Primary))
                    MyDebug.Error("Battle", "Player wrongly entering battle as attacker ally " + p + " at " + ToString());

                useSide = Attackers;
                otherSide = Defenders;

                useSide.AddPlayer(p);
               
            }



            return useSide == Attackers;
        }

        /// <summary>
        /// For example with players 0 and 1 at frame 79, player 1 gives (1 + 79) % 40 == 0 and
        /// triggers the rare updates that frame; a newly added stack triggers them on every call.
        /// </summary>
        private void UpdateForPlayer(int p)
        {
            bool rarePlayerDetails = (p + GameController.PhaseLogicFrame) % 40 == 0;

            if (rarePlayerDetails || stackAdded)
            {
                Defenders.Controller.RareUpdate();

                Attackers.Controller.RareUpdate();
            }

            Defenders.Controller.FrequentUpdate();

            Attackers.Controller.FrequentUpdate();
        }

        /// <summary>
        /// Starts mopping up when a side is out of units or no combatants remain, and ends
        /// non-assault settlement battles inconclusively when the owner's side has no units outside
        /// the garrison.
        /// </summary>
        private void TestOver()
        {
            // critieria for battle over are that either side has no units left - or in the case of a settlement with regular units 
            // but no defenders

            bool noAttackersLeft = !Attackers.HasUnitsLeft(true);

            bool noDefendersLeft = !Defenders.HasUnitsLeft(IsAttackOnSettlement);

            bool noCombatantsLeft = !Attackers.HasCombatUnitsLeft(true) && !Defenders.HasUnitsLeft(IsAttackOnSettlement);

            // While the owner defends a walled settlement under assault, running out of defenders
            // does not end the battle; the fall test decides it instead.
            if (Settlement != null && Settlement.WallLevel > 0 && IsAttackOnSettlement && Defenders.Players.Contains(Settlement.Owner))
            {
                noDefendersLeft = false;
            }

            // Mopping up lasts 150 logic frames; the winner flags are only set when combatants
            // remain, the attackers winning if they still have units and the defenders otherwise.
            if (noAttackersLeft || noDefendersLeft || noCombatantsLeft)
            {
                InMoppingUpPhase = true;
                MoppingUpFramesLeft = 150;

                if (!noCombatantsLeft)
                {
                    if (!noAttackersLeft)
                    {
                        AttackerWon = true;
                    }
                    else
                    {
                        DefenderWon = true;
                    }
                }
            }

            if (InMoppingUpPhase)
            {
                // always conclusive if mopping up
                ResultInconclusive = false;
            }
            else if (Settlement != null && !IsAttackOnSettlement)
            {
                bool anyOnField = false;

                // Uses the side holding the settlement owner; if every one of its units belongs to
                // a garrison stack, the field fight is over.
                Side useS = Attackers.Players.Contains(Settlement.Owner) ? Attackers : Defenders;
                foreach (BattleUnit bu in useS.Controller.OwnUnits)
                {
                    if (!bu.Unit.Stack.InGarrison)
                    {
                        anyOnField = true;
                        break;
                    }
                }

                // e.g. if all combattast in a settlement battle have died, but garrison remains, battle over with
                // Inconclusive result and no one wins
                if (!anyOnField)
                {
                    // Ends at once without mopping up and with neither side winning.
                    Over = true;
                    AttackerWon = DefenderWon = false;
                    ResultInconclusive = true;
                    MoppingUpFramesLeft = 0;
                }
            }
            
        }

        /// <summary>
        /// Ends the battle as an attacker win and records the capturing player on the settlement
        /// when TestSettlementFallen reports a fall.
        /// </summary>
        private void TestOverAsSettlementFallen()
        {
            if (Settlement == null)
                return;

            if (TestSettlementFallen())
            {
                Over = true;
                OverFrame = GameController.PhaseLogicFrame;
                ResultInconclusive = false;
                AttackerWon = true;
                SettlementFell = true;
                Settlement.CapturedBy = capturingPlayer;

                InformHumanPlayer("UI Settlement Falls");
                
            }
        }

        /// <summary>
        /// Quick battles report the fall directly; full battles need at least one breach and then
        /// either no defenders left against attacking combatants, or an attacker inside its
        /// assigned breach that no defender covers.
        /// </summary>
        private bool TestSettlementFallen()
        {
            if (Settlement == null)
                return false;

            if (IsQuickBattle)
                return QuickBattle.SettlementHasFallen;

            // to check: are all breaches covered by defenders or dead attackers - then can we get into settlement?
            if (Defences.breaches.Count == 0)
                return false;

            // Workers and static units alone cannot take the settlement, so a combat unit must
            // remain among the attackers.
            if (Defenders.HasUnitsLeft(true) == false)
            {
                // ignore if attackers have no units other than workers
                bool combatants = false;
                foreach (BattleUnit bu in Attackers.BattleUnits())
                {
                    var type = bu.Unit.UnitType;
                    if (!type.NonCombat && !type.IsStaticInBattle)
                        combatants = true;
                }

                if (combatants)
                {

                    capturingPlayer = Attackers.Primary;
                    CheckIfOverlordClaimsCapture();

                    return true;
                }
            }

            // An attacker assigned to a breach that has entered it captures the settlement only if
            // no defender is assigned to that same breach and no hidden garrison combatants
            // remain.
            foreach (BattleUnit bu in Attackers.BattleUnits())
            {
                if (bu.AssignedTo != null && bu.AssignedTo is PlayOptionAttackBreach)
                {
                    PlayOptionAttackBreach pats = bu.AssignedTo as PlayOptionAttackBreach;

                    if (Defences.UnitHasEnteredBreach(bu.Unit, pats.Breach))
                    {
                        // see if any defenders assigned to that breach
                        bool found = false;

                        foreach (BattleUnit def in Defenders.BattleUnits())
                        {
                            if (def.AssignedTo != null && def.AssignedTo is PlayOptionDefendBreach)
                            {
                                PlayOptionDefendBreach defDef = def.AssignedTo as PlayOptionDefendBreach;

                                if (defDef.Breach == pats.Breach)
                                {
                                    found = true;
                                    break;
                                }
                            }

                        }

                        // other check that there are not defenders in the settlement

                        if (!found && !SettlementHasUnallocatedDefenders())
                        {
                            capturingPlayer = bu.Unit.ControllingPlayer; 
                            CheckIfOverlordClaimsCapture();

                            return true;
                        }
                    }
                }
            }

            // if no attackers inside and no defenders allocated to battle breaches

            return false;
        }
        
        /// <summary>
        /// With a single attacking player there is nobody to claim the capture; otherwise the
        /// capture passes to an attacker who is a direct or indirect overlord of the current captor
        /// and has a combat unit present.
        /// </summary>
        private void CheckIfOverlordClaimsCapture()
        {
            // Settlement can only have been captured by one party present - but if another player has captured settlement
            // then the overlord should be able to claim it

            if (Attackers.Players.Count == 1)
                return;

            bool change = false;

            // Repeats until no change so chains resolve, for example a vassal's capture passing to
            // its overlord and then to that overlord's own overlord.
            do
            {
                change = false;
                foreach (Player p in Attackers.Players)
                {
                    if (p.Relations.IsDirectOrIndirectOverlordOf(capturingPlayer))
                    {
                        // check that player actually has a soldier present

                        foreach (BattleUnit bu in Attackers.Controller.OwnUnits)
                        {
                            if (bu.Unit.ControllingPlayer == p && !bu.Unit.UnitType.NonCombat && !bu.Unit.UnitType.IsStaticInBattle)
                            {
                                capturingPlayer = p;
                                change = true;
                                break;
                            }
                        }
                    }
                }
            }
            while (change);

            // bit of a hack to stop AIs taking over the human's captures
            if (capturingPlayer.Faction.Rules.StateFrozen)
            {
                // When the chosen captor's faction state is frozen, a human attacker takes the
                // capture instead, if one is present.
                Player human = Attackers.Players.Find(x => x.IsHuman);

                if (human != null)
                {
                    capturingPlayer = human;
                }
            }
        }


        /// <summary>
        /// Ends the battle inconclusively when the maximum duration has passed or no casualty has
        /// occurred for the no-kill timeout, both converted to logic frames, but only once the
        /// minimum time since the last joiner has elapsed.
        /// </summary>
        private void TestTimedOut()
        {
            int curFrame = GameController.PhaseLogicFrame;

            bool noKills = lastKillTime != 0 && curFrame - lastKillTime > CombatRules.BattleNoKillTimeout / GameController.LogicalStepTime;

            bool maxTime = curFrame - startTime > CombatRules.BattleMaxTime / GameController.LogicalStepTime;

            if (maxTime || noKills)
            {
                // extra check - make sure no more people join - thus avoiding tickering

                if (curFrame - lastJoinerTime >= CombatRules.BattleMinTimeAfterJoiner / GameController.LogicalStepTime)
                {
                    Over = true;
                    AttackerWon = DefenderWon = false;
                    ResultInconclusive = true;
                    OverFrame = GameController.PhaseLogicFrame;
                }
            }
        }

        /// <summary>
        /// Rolls once against the settlement's surrender chance; needs an assault on a settlement
        /// not owned by the attackers and a terror level above zero.
        /// </summary>
        private void TestIfSettlementSurrenders()
        {
            if (Settlement == null)
                return;

            if (AttackerOwnsSettlement)
                return;

            if (!IsAttackOnSettlement)
                return;

            if (Settlement.TerrorTracker.GetTerrorLevel() == 0)
                return;

            float surrenderChance = TerrorTracker.GetSurrendorChance(Settlement);

            if (surrenderChance == 0)
                return;

            // test against chance
            float random = GameController.GameRandom.NextFloat();

            // For example with a chance of 0.3, a roll of 0.25 surrenders and a roll of 0.4 does
            // not.
            if (random > surrenderChance)
                return;

            

            Over = true;
            OverFrame = GameController.PhaseLogicFrame;
            ResultInconclusive = false;
            AttackerWon = true;
            SettlementFell = true;
            SettlementSurrendered = true;

            // Marks the settlement's terror tracker as surrendered in addition to the battle's own
            // flags.
            Settlement.TerrorTracker.Surrendered = true;

            // A surrender is credited to the primary attacker, or to an overlord present who
            // claims the capture.
            capturingPlayer = Attackers.Primary;
            // The primary attacker is credited first so an overlord present can take the capture
            // over.
            CheckIfOverlordClaimsCapture();
            Settlement.CapturedBy = capturingPlayer;

            InformHumanPlayer("UI Settlement Surrenders");
        }

        /// <summary>
        /// Needs a settlement, since its owner is read; only shows the translated announcement if
        /// the owner or an attacking player is a local human.
        /// </summary>
        private void InformHumanPlayer(string untranslatedMessage)
        {
            if (Settlement.Owner.IsLocalHuman || Attackers.Players.Exists(x => x.IsLocalHuman))
            {
                ExecutionPhaseHUD.BrushStrokeAnnouncement(TextManager.Translate(untranslatedMessage));
            }
        }



        /// <summary>
        /// Leaders are told their side's result first; stacks then receive won and lost flags, both
        /// false when the result is inconclusive.
        /// </summary>
        private void OnEndBattleForAllStacks()
        {
            Attackers.PostBattleForLeaders(AttackerWon, DefenderWon);
            Defenders.PostBattleForLeaders(DefenderWon, AttackerWon);

            if (ResultInconclusive)
            {
                foreach (UnitStack st in Defenders.Stacks)
                {
                    st.PostBattle(false, false);
                }
                foreach (UnitStack st in Attackers.Stacks)
                {
                    st.PostBattle(false, false);
                }

                return;
            }
            else
            {
                // Reached only for a conclusive result; if neither flag is set the defenders count
                // as winners here.
                Side winners = AttackerWon ? Attackers : Defenders;
                Side losers = AttackerWon ? Defenders : Attackers;

                foreach (UnitStack st in losers.Stacks)
                {
                    st.PostBattle(false, true);
                }
                foreach (UnitStack st in winners.Stacks)
                {
                    st.PostBattle(true, false);
                }
            }
        }

        /// <summary>
        /// Adds settlement and adds all enemies of settlement within two hex path - including garrison defenders.
        /// </summary>
        /// <param name="set"></param>
        private void AddSettlement(Settlement set)
        {
            // Ownership is judged against the attackers, so a defending owner leaves
            // AttackerOwnsSettlement false.
            Settlement = set;

            AttackerOwnsSettlement = Attackers.Players.Contains(set.Owner);

            // New hexes from the assault area are added to the battle and collected so only their
            // stacks are examined below.
            List<SPos> includeHexes = BattleManager.GetHexesToIncludedInSettlementAssault(set, PredictOnly);

            List<SPos> newHexes = new List<SPos>();
            // winder around edge hexes

            foreach (SPos p in includeHexes)
            {
                if (!Hexes.Contains(p))
                {
                    IncludeHex(p);

                    newHexes.Add(p);
                }
            }

            foreach (SPos p in newHexes)
            {
                List<UnitStack> added;

                // Predictions look at stacks moving through the hex, while real battles use the
                // stacks currently in it and skip hexes with none.
                if (PredictOnly)
                {
                    added = new List<UnitStack>(HexAccessManager.GetAllMovingThrough(p));
                }
                else
                {
                    var toAdd = HexAccessManager.StacksInHex(p);

                    if (toAdd == null)
                        continue;

                    added = new List<UnitStack>(toAdd);
                }
                
                foreach (UnitStack st in added)
                {
                    if (Stacks.Contains(st))
                        continue;

                    if (!CanJoinBattle(st))
                        continue;

                    // Stacks on overstacked hexes are left out of real battles because AddStack
                    // reports them as errors.
                    if (!PredictOnly)
                        if (HexAccessManager.HexOverstacked(st.LastMapPos))
                            continue;

                    // check that stack is close - e.g. could get to settlement at this stage
                    if (st.IsMovingAwayFrom(Settlement.Square))
                    {
                        // A stack moving away joins only if its next hex, or the next hex of its
                        // turn path when it has not yet moved, is within two hexes of the
                        // settlement.
                        SPos avgM = (st.NextMapPos != st.LastMapPos) ? st.NextMapPos : st.NextHexInTurnPath();
                 
                        // has not been committed to turn path yet

                        if (SettlementHelper.DistanceToSettlement(Settlement, avgM) > 2)
                            continue;
                    }

                    AddStack(st);
                }
            }

            // For real battles the settlement defences are built once stacks are in, and the
            // battle becomes an assault if any attacking stack's turn path enters the settlement.
            if (!PredictOnly)
            {
                Defences = new SettlementDefences(this, set);

                foreach (UnitStack st in Stacks)
                {
                    if (Attackers.Players.Contains(st.Player))
                        if (IsAttackingSettlement(st))
                            IsAttackOnSettlement = true;
                }
            }
        }

        /// <summary>
        /// A stack without a turn path never counts as attacking; otherwise any path hex belonging
        /// to this settlement makes it an attack.
        /// </summary>
        private bool IsAttackingSettlement(UnitStack st)
        {

            if (st.TurnPath == null)
                return false;

            foreach (SPos position in st.TurnPath)
            {
                if (Settlement.Map[position] && Settlement.Map.Get(position) == Settlement)
                    return true;
            }

            return false;
        }
     
        /// <summary>
        /// This method gets called after a stack is added. If the current player is part of the battle, create an avatar
        /// for stacks inside the battle that don't have one beforehand.
        /// </summary>
        private void CheckStackAvatars()
        {
            if (IsQuickBattle)
                return;

            // Avatars are only created when the current player has a stack here; each new avatar
            // also marks its hex occupied.
            bool currentPlayerIncluded = Stacks.Exists(x => x.Player == GameController.CurrentPlayer);

            if (!currentPlayerIncluded)
                return;

            foreach (UnitStack us in Stacks)
            {
                if (us.Avatar == null)
                {
                    us.CreateAvatar();

                    GameWorldController.MarkHexOccupied(us.LastMapPos);
                }
            }
        }

        /// <summary>
        /// One side of the battle: its players with the first as primary, its stacks and battle
        /// groups, the controller that owns its battle units, and strength figures.
        /// </summary>
        public class Side
        {
            public Player Primary;

            // these are derived stats gathered from the player(s) it represents

            public BattlePlayerController Controller;

            /// <summary>
            /// Initial strength and starting unit counts only ever grow as stacks join;
            /// CurrentStrength and TotalNumber are recomputed from the controller's live units by
            /// UpdateStrength.
            /// </summary>
            public float InitialStrength;

            public float CurrentStrength;

            public int TotalNumber;


            public List<Player> Players = new List<Player>();

            public List<UnitStack> Stacks = new List<UnitStack>();

            public List<BattleGroup> Battlegroups = new List<BattleGroup>();

            public int TotalStartingUnits;

            public int TotalStartingNavalUnits;

            BattleInstance battle;

            /// <summary>
            /// The caller creates the controller and sets IsAttacker; the side links itself as that
            /// controller's own side.
            /// </summary>
            public Side(Player p, BattlePlayerController bp, BattleInstance bi)
            {
                battle = bi;
                Primary = p;
                Players.Add(p);
                Controller = bp;
                bp.OwnSide = this;
                if (this == bi.Attackers)
                    bp.IsAttacker = true;
            }

            /// <summary>
            /// Adds each unit's battle strength to both initial and current strength and its live
            /// elements to the total, so a fresh stack raises both strengths by the same amount.
            /// </summary>
            public void AddStack(UnitStack st)
            {
                Stacks.Add(st);

                foreach (GameUnit u in st.Units)
                {
                    float strength = StackHelper.GetBattleStrength(u);

                    InitialStrength += strength;

                    CurrentStrength += strength;

                    TotalNumber += u.NumLiveElements;
                }

                // Naval stacks add their whole unit count to both totals, which IsNavalBattle
                // compares.
                TotalStartingUnits += st.NumUnits;

                if (st.IsNaval)
                    TotalStartingNavalUnits += st.NumUnits;
            }

            /// <summary>
            /// Recomputes from the controller's own units rather than the stack list, so routed or
            /// destroyed units drop out once the controller removes them.
            /// </summary>
            public void UpdateStrength(BattleInstance bi)
            {
                // just do all units
                float strength = 0;
                int number = 0;

                foreach (BattleUnit u in Controller.OwnUnits)
                {
                    strength += StackHelper.GetBattleStrength(u.Unit);

                    number += u.Unit.NumLiveElements;
                }

                CurrentStrength = strength;
                TotalNumber = number;
            }

            public IEnumerable<BattleUnit> BattleUnits()
            {
                return Controller.OwnUnits;
            }

            /// <summary>
            /// Passes the hidden-garrison flag straight to the controller, which decides whether
            /// hidden garrison units count.
            /// </summary>
            public bool HasUnitsLeft(bool includeHiddenGarrison)
            {
                return Controller.HasAnyUnitsLeft(includeHiddenGarrison);
            }

            public bool HasCombatUnitsLeft(bool includeHiddenGarrison)
            {
                return Controller.HasCombatUnitsLeft(includeHiddenGarrison);
            }

            /// <summary>
            /// Counts combat units inside the settlement, leaving out non-combat and static units.
            /// </summary>
            public int GetNumRemainingUnitsInSettlement()
            {
                int i = 0;

                foreach (BattleUnit bu in Controller.OwnUnits)
                {
                    if (bu.Unit.InsideSettlement)
                    {
                        var type = bu.Unit.UnitType;

                        if (!type.IsStaticInBattle && !type.NonCombat)
                            i++;
                    }
                }

                return i;
            }

            internal void AddPlayer(Player p)
            {
                if (!Players.Contains(p))
                    Players.Add(p);
            }

            /// <summary>
            /// Passes the result to the leader of each led unit across this side's stacks, logging
            /// an error when a unit marked as led has no leader found.
            /// </summary>
            internal void PostBattleForLeaders(bool won, bool lost)
            {
                foreach (UnitStack st in Stacks)
                {
                    foreach (GameUnit gu in st.Units)
                    {
                        if (gu.HasLeader)
                        {
                            Leader lead = Leader.GetLeader(gu);
                            if (lead != null)
                            {
                                lead.PostBattle(battle, won, lost);
                            }
                            else
                            {
                                MyDebug.Error("Units", "Leader not found for unit " + gu.ToString());
                            }
                        }
                    }
                }
            }
        }
    }
}
