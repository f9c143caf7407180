/*
 * Holds player objectives and two static lists that track them. CreateMission adds a mission to
 * CurrentMissions, and OnDestoyedSettlement flags settlement-destruction missions as events
 * happen. Once per turn, UpdateStartOfTurn tests each current mission and completes, fails,
 * cancels or reminds about it. Finished missions are appended to CompletedMissions and then pruned
 * from CurrentMissions, and the static ID queries read those two lists. LoadGame adopts the saved
 * lists and re-links each mission to its player by stored index, because the player reference is
 * not serialised.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// Class to represent a mission for a player - this is some objective that has to be complated by the player
    /// </summary>
    public class PlayerMission
    {
        /// <summary>
        /// Key for the static lookups such as HasBeenCompleted; duplicates are not rejected, so any
        /// matching entry answers them.
        /// </summary>
        public string ID;
        /// <summary>
        /// Selects the test TestCompleted runs and which parameter field it reads.
        /// </summary>
        public SuccessCondition Condition;
        /// <summary>
        /// A resource ID, faction ID or character name, depending on Condition.
        /// </summary>
        public string ConditionStringParam;
        /// <summary>
        /// An X of -1 marks the hex as unset; GetMesageHex relies on this.
        /// </summary>
        public SPos TargetHex = new SPos(-1,-1);
        /// <summary>
        /// A value of 0 or less means there is no turn limit.
        /// </summary>
        public int TurnToCompleteBy;
        public string MissionName;
        public string MissionText;
        public string PictureName;
        /// <summary>
        /// Any of these flags makes the RemoveAll in UpdateStartOfTurn drop the mission from
        /// CurrentMissions.
        /// </summary>
        bool completed;
        bool failed;
        bool cancelled;

        [NonSerialized]
        private Player _player;

        /// <summary>
        /// Serialised in place of _player and used by OnGameLoaded to restore it.
        /// </summary>
        private int playerIndex;

        /// <summary>
        /// Shared by every mission of every player; ClearForNewGame empties both.
        /// </summary>
        public static List<PlayerMission> CurrentMissions = new List<PlayerMission>();
        public static List<PlayerMission> CompletedMissions = new List<PlayerMission>();

        /// <summary>
        /// The private setter also caches the player's index for saving, so it needs a non-null
        /// player.
        /// </summary>
        public Player IssuedToPlayer
        {
            get { return _player;}
            private set
            {
                _player = value;
                playerIndex = _player.Index;
            } 
        }

        /// <summary>
        /// Leaves TargetHex as it was.
        /// </summary>
        public void SetCompletionCondition(SuccessCondition suc, string s)
        {
            Condition = suc;
            ConditionStringParam = s;
        }

        /// <summary>
        /// Leaves ConditionStringParam as it was.
        /// </summary>
        public void SetCompletionCondition(SuccessCondition suc, SPos pos)
        {
            Condition = suc;
            TargetHex = pos;
        }

        public void SetTurnLimit(int turnToCompleteBy)
        {
            TurnToCompleteBy = turnToCompleteBy;
        }

        /// <summary>
        /// The reminder is anchored on GetMesageHex. With a turn limit, MissionText is a format
        /// string whose {0} becomes the limit, e.g. "before turn {0}" with 30 gives "before turn
        /// 30"; without one, it is shown unformatted.
        /// </summary>
        public void CreateMessage(bool showImmediate)
        {
            var messageHex = GetMesageHex();

            var title = TextManager.Translate("UI Player Mission Reminder Title");

            var text = MissionText;
            if (TurnToCompleteBy > 0)
            {
                text = String.Format(MissionText, TurnToCompleteBy);
            }

            var msg = new PlayerMissionReminderMessage(title, MissionName, text, PictureName, messageHex);
            IssuedToPlayer.AddMessage(msg);

            if (showImmediate)
            {
                msg.AutoShow = true;
            }
            
        }

        /// <summary>
        /// FactionLeaderOnResource, AnyStackOnResource, DestroyFaction, AttackFaction,
        /// MoveFactionLeaderAdjacent and DestorySettlement read ConditionStringParam.
        /// FactionLeaderOnHex, AnyStackOnHex and CityClearOfRebels read TargetHex. None never
        /// completes.
        /// </summary>
        public enum SuccessCondition
        {
            None,
            FactionLeaderOnResource,
            FactionLeaderOnHex,

            AnyStackOnResource,
            AnyStackOnHex,

            DestroyFaction,

            CityClearOfRebels,
            AttackFaction,
            MoveFactionLeaderAdjacent,
            DestorySettlement,
        }



        /// <summary>
        /// Flags, without finishing, every current DestorySettlement mission whose faction ID maps
        /// to the settlement's previous owner. The next UpdateStartOfTurn sees the flag through
        /// TestCompleted and runs OnCompleted.
        /// </summary>
        public static void OnDestoyedSettlement(Settlement set, Player prevOwner)
        {
            foreach (PlayerMission mission in CurrentMissions)
            {
                if (mission.Condition == SuccessCondition.DestorySettlement)
                {
                    Player p = Player.GetFromFactionID(mission.ConditionStringParam);
                    if (p == prevOwner)
                    {
                        mission.completed = true;
                    }
                }
            }
        }

        /// <summary>
        /// The new mission has condition None and no turn limit until the setters are called, and
        /// it is active at once.
        /// </summary>
        public static PlayerMission CreateMission(Player p, string ID, string name, string text, string picName)
        {
            PlayerMission res = new PlayerMission();
            res.IssuedToPlayer = p;
            res.ID = ID;
            res.MissionName = name;
            res.MissionText = text;
            res.PictureName = picName;

            PlayerMission.CurrentMissions.Add(res);
            return res;
        }

        /// <summary>
        /// Success is checked before the deadline, so a mission met on its last turn still
        /// completes. With TurnToCompleteBy 20, a mission fails at the start of turn 21, not 20.
        /// Iterating a copy lets CurrentMissions change during the loop without breaking
        /// enumeration.
        /// </summary>
        public static void UpdateStartOfTurn()
        {
            List<PlayerMission> tempList = new List<PlayerMission>(CurrentMissions);
            foreach (PlayerMission m in tempList)
            {

                if (m.TestCompleted())
                {
                    m.OnCompleted();
                }
                else if (m.TurnToCompleteBy > 0 && GameController.CurrentTurn > m.TurnToCompleteBy)
                {
                    m.OnTimeLimitExpired();
                }
                else if (m.StillValid())
                {
                    m.AddReminderMessage();
                }
else
                {
                    m.NoLongerValid();
                }


            }
            //Remove finished missions from current
            CurrentMissions.RemoveAll(x => x.completed || x.failed || x.cancelled);
        }

        public static bool HasBeenCompleted(string id)
        {
            return CompletedMissions.Exists(x => x.ID == id && x.completed == true);
        }

        /// <summary>
        /// True for any finished mission, whether completed, failed or cancelled.
        /// </summary>
        public static bool IsOver(string id)
        {
            return CompletedMissions.Exists(x => x.ID == id);
        }

        public static bool HasFailed(string id)
        {
            return CompletedMissions.Exists(x => x.ID == id && x.failed == true);
        }

        public static bool IsActive(string id)
        {
            return CurrentMissions.Exists(x => x.ID == id);
        }

        public static bool HasBeenIssued(string id)
        {
            return IsActive(id) || IsOver(id);
        }

        public static void ClearForNewGame()
        {
            CurrentMissions.Clear();
            CompletedMissions.Clear();
        }

        public static void SaveGame(SavedGame sg)
        {
            sg.currentMissions = PlayerMission.CurrentMissions;
            sg.completedMissions = PlayerMission.CompletedMissions;
        }

        /// <summary>
        /// A save without a current-mission list leaves both lists empty. Otherwise, every
        /// mission's player is looked up by index, so Player.Players must already be loaded in the
        /// saved order.
        /// </summary>
        public static void LoadGame(SavedGame sg)
        {
            if (sg.currentMissions == null)
            {
                ClearForNewGame();
                return;
            }

            CurrentMissions = sg.currentMissions;
            CompletedMissions = sg.completedMissions;
            foreach (PlayerMission m in CurrentMissions)
            {
                m.OnGameLoaded();
            }
            foreach (PlayerMission m in CompletedMissions)
            {
                m.OnGameLoaded();
            }
        }

        #region Private methods
        /// <summary>
        /// Returns whether the mission is met this turn. Most cases set res and break, but
        /// CityClearOfRebels, AttackFaction, MoveFactionLeaderAdjacent and DestorySettlement return
        /// directly. DestorySettlement only reports the flag set by OnDestoyedSettlement. An
        /// unknown condition logs an error and counts as not met.
        /// </summary>
        bool TestCompleted()
        {
            bool res = false;
            switch (Condition)
            {
                case SuccessCondition.None:
                    return false;

                case SuccessCondition.FactionLeaderOnResource:
                    var leader = Leader.GetFactionLeader(IssuedToPlayer);
                    if (leader != null)
                    {
                        var res0 = MapResourceInstance.GetResourceInHex(leader.Square);
                        if (res0 != null && res0.Resource.ID == this.ConditionStringParam)
                        {
                            res = true;
                        }
                    }
                    break;

                case SuccessCondition.FactionLeaderOnHex:
                    var leader1 = Leader.GetFactionLeader(IssuedToPlayer);
                    if (leader1 != null)
                    {
                        if (leader1.Square == this.TargetHex)
                        {
                            res = true;
                        }
                    }
                    break;

                // Checks the hex each of the player's stacks was last at, stopping at the first
                // stack on the named resource.
                case SuccessCondition.AnyStackOnResource:
                    foreach (UnitStack us in UnitStack.OfPlayer(IssuedToPlayer))
                    {
                        var res1 = MapResourceInstance.GetResourceInHex(us.LastMapPos);
                        if (res1 != null && res1.Resource.ID == this.ConditionStringParam)
                        {
                            res = true;
                            break;
                        }
                    }
                    break;

                // Only the first stack at the hex is looked at.
                case SuccessCondition.AnyStackOnHex:
                    UnitStack stack = UnitStack.Map.GetFirst(TargetHex);
                    if (stack != null && stack.Player == IssuedToPlayer)
                    {
                        res = true;
                    }
                    break;

                // A faction that has no player also counts as destroyed.
                case SuccessCondition.DestroyFaction:
                    Player target = Player.Players.Find(x => x.Faction.ID == ConditionStringParam);
                    if (target == null || target.Eliminated)
                    {
                        res = true;
                    }
                    break;

                // Not met when TargetHex has no settlement, when its owner is rebel or bandit, or
                // when any stack in its territory belongs to a rebel or bandit faction.
                case SuccessCondition.CityClearOfRebels:
                    bool clear = true;
                    Settlement sett = Settlement.Map.Get(TargetHex);
                    if (sett != null)
                    {
                        if (sett.Owner.Faction.IsRebelOrBandit)
                        {
                            clear = false;
                        }
                        else
                        {
                            foreach (SPos p in sett.Territory.hexes)
                            {
                                UnitStack s = UnitStack.GetStackAt(p);
                                if (s != null && s.Player.Faction.IsRebelOrBandit)
                                {
                                    clear = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        clear = false;
                    }
                    return clear;
                // This runs at the start of a turn, so the battle or colony capture must be
                // recorded for the previous turn; e.g. during turn 12 the record must say 11.
                case SuccessCondition.AttackFaction:
                    Player opp = Player.Players.Find(x => x.Faction.ID == ConditionStringParam);
                    if (opp == null)
                    {
                        return false;
                    }
                    WarRecord rec = IssuedToPlayer.Relations.GetWarRecord(opp);
                    if (rec == null)
                    {
                        return false;
                    }
                    if (rec.LastBattleTurn == GameController.CurrentTurn - 1)
                    {
                        return true;
                    }
                    if (rec.TurnLastColonyTaken == GameController.CurrentTurn - 1)
                    {
                        return true;
                    }
                    return false;

                case SuccessCondition.MoveFactionLeaderAdjacent:
                    return CheckFactionLeaderAdjacent();

                case SuccessCondition.DestorySettlement:
                    return completed;

                default:
                    MyDebug.Error("Missions", "Unhandled mission conditions " + Condition);
                    break;
            }

            return res;
        }

        /// <summary>
        /// Only MoveFactionLeaderAdjacent and DestorySettlement can become invalid. The named
        /// character must still be found, and the target faction's player must exist and not be
        /// eliminated. Every other condition stays valid.
        /// </summary>
        bool StillValid()
        {
            switch (Condition)
            {
                case SuccessCondition.MoveFactionLeaderAdjacent:
                    Leader leader = GetCharacter(ConditionStringParam);
                    if (leader == null)
                    {
                        return false;
                    }
                    return true;
                case SuccessCondition.DestorySettlement:
                    Player p = Player.GetFromFactionID(ConditionStringParam);
                    if (p == null || p.Eliminated)
                    {
                        return false;
                    }
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// If the target character stands in a settlement, the faction leader may be anywhere
        /// within distance 1 of that settlement; otherwise the two must be on adjacent hexes.
        /// </summary>
        bool CheckFactionLeaderAdjacent()
        {
            Leader leader = GetCharacter(ConditionStringParam);
            if (leader == null)
            {
                return false;
            }
            Leader fl = Leader.GetFactionLeader(IssuedToPlayer);
            if (fl == null)
            {
                return false;
            }
            Settlement sett = Settlement.GetSettlementAt(leader.Square);
            if (sett != null)
            {
                if (SettlementHelper.DistanceToSettlement(sett, fl.Square) <= 1)
                {
                    return true;
                }
            }
            else
            {
                return leader.Square.IsAdjacent(fl.Square);
            }
            return false;
        }

        //nameStr can be either the property value of the leader OR their characer name in the form "FACTION_ID:NAME".

        Leader GetCharacter(string nameStr)
        {
            string property = null;
            string fac = null;
            // Splits at the first colon; text before it is the faction and text after it the
            // name, looked up among that faction's leaders.
            int sep = nameStr.IndexOf(":");
            // With no colon, the whole string goes to the two-argument FindLeaderWithName with a
            // null faction. With a colon and an unknown faction, the result is null, so StillValid
            // cancels the mission.
            if (sep == -1)
            {
                property = nameStr;
            }
            else
            {
                fac = nameStr.Substring(0, sep);
                property = nameStr.Substring(sep + 1);
                Player player = Player.GetFromFactionID(fac);
                return player != null ? Leader.FindLeaderWithName(player, property, null) : null;
            }

            return Leader.FindLeaderWithName(property, fac);
        }

        /// <summary>
        /// Each end handler sets one flag and appends to CompletedMissions, and UpdateStartOfTurn
        /// removes the mission from CurrentMissions afterwards. Completion and failure fire
        /// triggers; cancellation does not.
        /// </summary>
        void OnCompleted()
        {
            completed = true;
            CompletedMissions.Add(this);
            TriggerHelper.MissionCompleted(this);
        }

        void OnTimeLimitExpired()
        {
            failed = true;
            CompletedMissions.Add(this);
            TriggerHelper.MissionFailed(this);
        }

        void NoLongerValid()
        {
            cancelled = true;
            CompletedMissions.Add(this);
        }


        void AddReminderMessage()
        {
            CreateMessage(false);
        }

        /// <summary>
        /// Falls back in order from TargetHex to the capital's square, then the faction leader's
        /// square, and finally (0,0).
        /// </summary>
        SPos GetMesageHex()
        {
            SPos res = this.TargetHex;
            if (res.X == -1) //not set
            {
                if (IssuedToPlayer.Capital != null)
                    res = IssuedToPlayer.Capital.Square;
                else
                {
                    Leader leader = Leader.GetFactionLeader(IssuedToPlayer);
                    if (leader != null)
                    {
                        res = leader.Square;
                    }
                    else
                    {
                        res = new SPos(0, 0);
                    }
                }
            }
            return res;
        }
        #endregion

        /// <summary>
        /// Re-links the non-serialised player from the saved index; LoadGame calls this for
        /// missions in both lists.
        /// </summary>
        private void OnGameLoaded()
        {
            _player = Player.Players[playerIndex];
        }
    }
}
