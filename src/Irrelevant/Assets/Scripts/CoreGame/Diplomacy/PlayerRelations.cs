using UnityEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Cydato;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
    /// <summary>
    /// Information about a game player's relationships with all other, as well as some structures governing their behavior
    /// </summary>
    public class PlayerRelations
    {
        /// <summary>
        /// the index of the game player whose player this is
        /// </summary>
        public readonly int PlayerIndex;

        /// <summary>
        /// cached player this belongs to
        /// </summary>
        [NonSerialized]
        Player _player;

        /// <summary>
        /// To access a particular relationship with a particular player, the moment I wrote this I didn't know how many players there would be... maybe more?
        /// </summary>
        ushort[] relations;

        /// <summary>
        /// The turn when the players met
        /// </summary>
        ushort[] turnMet;

        /// <summary>
        /// The player we are the vassal of, will be -1 otherwise
        /// </summary>
        public int OverlordIndex = -1;

        /// <summary>
        /// The player we recognized as emperor, ideally is the same as our overlord, or -1 if we don't respect anyone 
        /// </summary>
        public int RecognizedEmperorIndex = -1;

        /// <summary>
        /// The players we are at war with
        /// </summary>
        public List<int> EnemyIndices = new List<int>();

        /// <summary>
        /// The players we have engaged in offensive operations with
        /// </summary>
        public List<int> ActiveEnemyIndices = new List<int>();

        /// <summary>
        /// Our direct vassals
        /// </summary>
        List<int> VassalIndices = new List<int>();

        /// <summary>
        /// Wars currently being fought
        /// </summary>
        List<WarRecord> activeWarRecords = new List<WarRecord>();

        /// <summary>
        /// Wars that have ended
        /// </summary>
        List<WarRecord> previousWarRecords = new List<WarRecord>();

        /// <summary>
        /// Sizes the per-player arrays to the player count at construction; players added later
        /// need OnPlayerAdded to grow them, or indexing by their Index goes out of range.
        /// </summary>
        public PlayerRelations(Player p)
        {
            PlayerIndex = p.Index;
            _player = p;
            relations = new ushort[Player.Players.Count];
            turnMet = new ushort[Player.Players.Count];
        }

        /// <summary>
        /// Parameterless constructor for the deserializer; relations and turnMet are filled from
        /// saved data, and OnDeserialized repairs turnMet and the emperor count afterwards.
        /// </summary>
        private PlayerRelations()
        {
        }

        /// <summary>
        /// The player these relations belong to
        /// </summary>
        public Player Player
        {
            get
            {
                // _player is not serialized, so after loading it is null and is looked up again by
                // PlayerIndex on first use.
                if (_player == null)
                {
                    _player = Player.Players[PlayerIndex];
                }
                return _player;
            }
        }

        /// <summary>
        /// Whether we are anyone's vassal
        /// </summary>
        public bool IsVassal
        {
            get { return OverlordIndex != -1; }
        }
        
        /// <summary>
        /// How many players, who aren't our vassals are recognzing us as emperor
        /// </summary>
        public int NumRecognizingUsAsEmperor { get; private set; }

        /// <summary>
        /// Whether we've met someone or not
        /// </summary>
        public bool Known(Player other)
        {
            // Each entry of relations is a bit set of DipRelations flags for one other player,
            // indexed by that player's Index.
            return (relations[other.Index] & (ushort)DipRelations.Known) != 0;
        }

        /// <summary>
        /// Mark us as having met this power
        /// </summary>
        public void SetKnown(Player other, bool showMessage = true)
        {
            ushort rel = relations[other.Index];
            rel |= (ushort)DipRelations.Known;
            relations[other.Index] = rel;
            // The turn is truncated to ushort, so turn numbers above 65535 wrap around.
            turnMet[other.Index] = (ushort)GameController.CurrentTurn;
			// Bandit factions are marked known silently so human players get no encounter news for
			// them.
			if (showMessage && Player.IsHuman && !other.Faction.IsBandit)
			{
				FactionNewsMessage mes = new FactionNewsMessage(TextManager.Translate("DIP3P New Player Encountered Title"),TextManager.Translate("DIP3P New Player Encountered Message"), other, "OE_Event_NewPower_01");
				Player.AddMessage(mes);
			}
        }

        /// <summary>
        /// Sets all player known.  Used in the case of a gift at the start of the game, or an initial alliance towards the start of the game
        /// </summary>
        public void MakeAllPlayersKnown()
        {
            for (int i = 0; i < Player.Players.Count; i++)
            {
                SetRelationBit(i, DipRelations.Known);
                turnMet[i] = (ushort)GameController.CurrentTurn;
                // Other players' Relations may still be null while players are being created, so
                // the reverse side is only set when it exists.
                if (Player.Players[i].Relations != null)
                {
                    Player.Players[i].Relations.SetRelationBit(PlayerIndex, DipRelations.Known);
                    Player.Players[i].Relations.turnMet[PlayerIndex] = (ushort)GameController.CurrentTurn;
                }
            }
        }

        /// <summary>
        /// called initially, so that we don't have marriage requests, etc pop up at the start
        /// </summary>
        /// <param name="other">The other player that we've contacted</param>
        public bool WeHaveEverContacted(Player other)
        {
            return TestAllRelationBits(other.Index, DipRelations.EverContacted);
        }

        /// <summary>
        /// Memorize that we've contacted this player [should only be called once the other player is contacted, and not before]
        /// </summary>
        public void RememberWeHaveContacted(Player other)
        {
            SetRelationBit(other.Index, DipRelations.EverContacted);
        }

        /// <summary>
        /// Return when we met the other player
        /// </summary>
        public int GetTurnMet(Player other)
        {
            // A player added after this array was sized returns 0 instead of throwing.
            if (other.Index >= turnMet.Length)
                return 0;
            return (int)turnMet[other.Index];
        }

        /// <summary>
        /// Returns true if we are at war with that player
        /// </summary>
        public bool AtWar(Player other)
        {
            return (relations[other.Index] & (ushort)DipRelations.AtWar) != 0;
        }

        /// <summary>
        /// Returns true if we are at peace with that player
        /// </summary>
        public bool AtPeace(Player other)
        {
            // Peace here only means the AtWar bit is clear; it holds for players never met as
            // well.
            return ((relations[other.Index] & (ushort)DipRelations.AtWar) == 0);
        }

        /// <summary>
        /// Declare war on *that* player
        /// </summary>
        public void DeclareWar(Player target, SPos? location, WarRecord.Reason cause)
        {
            DeclareWar(target, location, cause, true);
        }

        /// <summary>
        /// includeOwnVassals is false when this call is itself cascading onto the target's vassals,
        /// so our vassals are not summoned again for each of them. primaryWar links secondary wars
        /// back to the war that caused them.
        /// </summary>
        private void DeclareWar(Player target, SPos? location, WarRecord.Reason cause, bool includeOwnVassals, WarRecord primaryWar = null)
        {
            // Attacking an overlord anywhere up our chain ends our vassalage before the war bits
            // are set, since SetAtWar would otherwise leave VassalIndices and OverlordIndex out of
            // step with the bits.
            if (IsDirectOrIndirectVassalOf(target))
            {
                RebelAgainstOverlord();
            }
            else
            {
                if (RecognizedEmperorIndex == target.Index)
                {
                    //if for some reason, we are declaring war on our recognized Emperor, stop that unless we are his vassal
                    RecognizeNewEmperor(null, true);
                }
            }


            // Mirror check on the target's side: if the target is our vassal it is freed first, so
            // the war does not leave it listed as our vassal.
            if (target.Relations.IsDirectOrIndirectVassalOf(Player))
            {
                MyDebug.Error("Diplomacy", "Declaring war on own vassal " + Player + " vs " + target);
                //This should never happen, since we prevent aggression against one's own vassal, but I've decided to add this just in case
                target.Relations.RebelAgainstOverlord();
            }
            else
            {
                if (target.Relations.RecognizedEmperorIndex == PlayerIndex)
                {
                    //if the target recognizes us as emperor, that recognition ends
                    target.Relations.RecognizeNewEmperor(null, false);
                }
            }

            // Both sides get their own WarRecord; ours marks us as the aggressor and theirs does
            // not.
            WarRecord war = new WarRecord(Player, target, true, cause);
            war.SetPrimaryWar(primaryWar);
            activeWarRecords.Add(war);
            WarRecord enemyWar = new WarRecord(target, Player, false, cause);
            // For a cascaded war, the target's record is tied to the matching record on the
            // primary war's opponent side, so both sides of a coalition share a primary war.
            if (primaryWar != null)
            {
                Player primWarAttacker = Player.Players[primaryWar.OpponentIndex];
                WarRecord primWarOppoenntRec = primWarAttacker.Relations.GetWarRecord(Player.Players[primaryWar.PlayerIndex]);
                enemyWar.SetPrimaryWar(primWarOppoenntRec);
            }
            target.Relations.activeWarRecords.Add(enemyWar);
            //we reduce the target's opinion of us, since we broke that player's trust
            bool keepPeace = this.TurnsToKeepPeace(target) > 0;
            if (keepPeace)
            {
                // Example: a keep-peace treaty signed on turn 40 and war declared on turn 42 gives
                // 2, which is under 3 and counts as a recent betrayal.
                int turnsSinceLast = this.TurnsSinceLastKeepPeaceTreaty(target);
                //if we've established a marriage alliance, or if we've recently signed a keep peace / defensive alliance / marriage coalition with this player, make cancelling it that much worse!
                if (this.HasMarriageAllianceWith(target))
                {
                    target.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Huge);
                    target.AIPlayer.AIRelations.ReduceTrust(Player, RelationshipManager.Feeling.Huge);
                    GlobalReputation.ReduceGlobalTrust(Player, RelationshipManager.Feeling.Large);
                }
                else if (turnsSinceLast < 3)
                {
                    target.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Huge);
                    target.AIPlayer.AIRelations.ReduceTrust(Player, RelationshipManager.Feeling.Huge);
                    GlobalReputation.ReduceGlobalTrust(Player, RelationshipManager.Feeling.Large);
                }
                else
                {
                    target.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Large);
                    target.AIPlayer.AIRelations.ReduceTrust(Player, RelationshipManager.Feeling.Large);
                    GlobalReputation.ReduceGlobalTrust(Player, RelationshipManager.Feeling.Medium);
                }
            }
            else
            {
                target.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Medium);
                target.AIPlayer.AIRelations.ReduceTrust(Player, RelationshipManager.Feeling.Small);
            }

            // SetAtWar also clears alliance, peace, vassal, overlord and military-support bits for
            // this pair on both sides.
            SetAtWar(target);
            target.Relations.SetAtWar(Player);
            CancelObligationsForWar(target);
            target.Relations.CancelObligationsForWar(Player);

            // Turn 0 is game setup, so no speeches or news are sent for wars that exist from the
            // start.
            if (target.IsHuman && cause != WarRecord.Reason.NobleRebellion &&  GameController.CurrentTurn != 0)
            {
                string s = DipSpeech.DeclareWarSpeech(Player, target);
                DiplomaticMessage mes = new DiplomaticMessage(Player, TextManager.Translate("UI Declare War Title"), TextManager.Translate("UI Declare War Text"), s);
                target.AddMessage(mes);
            }

            if (GameController.CurrentTurn != 0)
            {
                DipHelper.SendFactionNews("DIP3D War Title", "DIP3D War Message", Player, target, "OE_Event_War_01");
            }


            //declare war on their vassals
            foreach (int vassalIndex in target.Relations.VassalIndices)
            {
                Player vassal = Player.Players[vassalIndex];
                
                // Skips vassals we are already fighting; this also stops the recursion from
                // revisiting players.
                if (AtWar(vassal))
                    continue;
    
                if (Player.IsHuman && GameController.CurrentTurn != 0)
                {
                    FactionNewsMessage mess = new FactionNewsMessage(TextManager.Translate("DIP3D War With Vassal Title"), TextManager.Translate("DIP3D War With Vassal Message"), vassal);
                    Player.AddMessage(mess);
                }

                // Every cascaded war points at the first war of the chain, never at an
                // intermediate one.
                WarRecord pw = primaryWar == null ? war : primaryWar;
                DeclareWar(vassal, location, cause, false, pw);
            }

            if (includeOwnVassals)
            {
				//vassals join their overlord's war
				foreach (int vassalIndex in VassalIndices)
				{
					Player vassal = Player.Players[vassalIndex];

					if (vassal.Relations.AtWar(target))
						continue;
					WarRecord pw = primaryWar == null ? war : primaryWar;
					// includeOwnVassals is true here so sub-vassals of our vassal are summoned as
					// well.
					vassal.Relations.DeclareWar(target, null, WarRecord.Reason.VassalSupportsLord, true, pw);
				
					if (vassal.IsHuman && GameController.CurrentTurn != 0)
					{
						string title = TextManager.Translate("DIP Summoned To War Title");
						string msg = TextManager.Translate("DIP Summoned To War Msg");
						string spch = TextManager.Translate("DIP Summoned To War Speech");
						DiplomaticMessage mes = new DiplomaticMessage(Player, title, msg, spch, target);
						vassal.AddMessage(mes);
					}
				}
			}



            // Noble rebellions do not call in the target's defensive allies.
            if (cause != WarRecord.Reason.NobleRebellion)
            {
                //allies backing us up
                target.Relations.TriggerDeclarationsOfWarByAllies(Player);
            }

            // Trade is suspended only after all cascaded wars have been declared.
            TradeManager.OnTradeSuspended(Player, target, true);
        }

        /// <summary>
        /// call this in very rare circumstances that war gets declared without either the AI or the human player knowing (e.g. an eclipse war) [i.e. only in a random event], so that it doesn't crash
        /// </summary>
        public void SetAutoWar(Player other)
        {
            // Sets the war bits and suspends trade only; no WarRecord is made, so a later
            // SetAtPeace between these players logs the missing-record error.
            SetAtWar(other);
            other.Relations.SetAtWar(Player);
            TradeManager.OnTradeSuspended(Player, other, true);
            //We don't do anything hence, since it's supposed to happen without anyone knowing, and without conquests this is minorly useful.
        }



        /// <summary>
        /// Declare peace
        /// </summary>
        /// <param name="other"></param>
        /// <param name="includeVassals">make our own vassals make peace with them as well</param>
        public void SetAtPeace(Player other, bool includeVassals)
        {
            // Peace is applied symmetrically: bits, enemy lists and war records on both sides.
            ResetRelationBit(other, DipRelations.AtWar);
            other.Relations.ResetRelationBit(Player, DipRelations.AtWar);
            EnemyIndices.Remove(other.Index);
            other.Relations.EnemyIndices.Remove(this.PlayerIndex);
            ActiveEnemyIndices.Remove(other.Index);
            other.Relations.ActiveEnemyIndices.Remove(this.PlayerIndex);

            //stop war record
            WarRecord war = GetWarRecord(other);
            if (war != null)
            {
                war.TurnFinished = GameController.CurrentTurn;
                // Removes every active record against this opponent, not just the one that was
                // found and archived.
                activeWarRecords.RemoveAll(new System.Predicate<WarRecord>(x => x.OpponentIndex == other.Index));
                previousWarRecords.Add(war);
            }
            else
            {
                MyDebug.Error("Diplomacy", "Making peace, but no war record " + Player + " and " + other);
            }

            WarRecord otherWar = other.Relations.GetWarRecord(Player);
            if (otherWar != null)
            {
                otherWar.TurnFinished = GameController.CurrentTurn;
                other.Relations.activeWarRecords.RemoveAll(new System.Predicate<WarRecord>(x => x.OpponentIndex == this.PlayerIndex));
                other.Relations.previousWarRecords.Add(otherWar);
            }
            else
            {
                MyDebug.Error("Diplomacy", "Making peace, but no war record " + other + " and " + Player);
            }

            DipHelper.SendFactionNews("DIP3P Peace Title", "DIP3P Peace Message", Player, other, "OE_Event_Peace_01");

            //resume trade for settlements
            if (DipHelper.CanTrade(Player, other))
            {
                TradeManager.OnTradeResumed(Player, other);
            }
            if (DipHelper.CanTrade(other, Player))
            {
                TradeManager.OnTradeResumed(other, Player);
            }
            

            //the peace treaty also kicks off any of their vassals who tag along in the peace
            foreach (int vassalIndex in other.Relations.VassalIndices)
            {
                Player vassal = Player.Players[vassalIndex];

                if (AtWar(vassal))
                {
                    SetAtPeace(vassal, true);
                }
            }

            if (includeVassals)
            {
                //our own vassals make peace too
                foreach (int vassalIndex in VassalIndices)
                {
                    Player vassal = Player.Players[vassalIndex];
                    if (vassal.Relations.AtWar(other))
                    {
                        vassal.Relations.SetAtPeace(other, true);
                    }

                    // The forced-peace notice is sent to every human vassal, including one that
                    // was not at war with the other player.
                    if (vassal.IsHuman)
                    {
                        string title = TextManager.Translate("DIP Forced Peace Title");
                        string msg = TextManager.Translate("DIP Forced Peace Msg");
                        string spch = TextManager.Translate("DIP Forced Peace Speech");
                        vassal.AddMessage(new DiplomaticMessage(Player, title, msg, spch, other));
                    }

                }
            }
        }

        /// <summary>
        /// does our faction have any enemies?
        /// </summary>
        public bool AtWarWithAny()
        {
            // Counts every listed enemy, including eliminated ones, unlike GetEnemyList.
            return (EnemyIndices.Count > 0);
        }

        /// <summary>
        /// How many enemies do we have
        /// </summary>
        /// <returns></returns>
        public int NumEnemies()
        {
            return EnemyIndices.Count;
        }

        /// <summary>
        /// How many enemies do we have
        /// </summary>
        /// <returns></returns>
        public int NumActiveEnemies()
        {
            return ActiveEnemyIndices.Count;
        }

        /// <summary>
        /// Called when an ally does not join a defensive war; all defensive alliances between the
        /// two are dropped in both directions.
        /// </summary>
        public void DefensiveAllianceNotHonored(Player ally)
        {
            //we cancel all defensive alliances on both sides
            CancelObligationsOfType(typeof(ObligationDefensiveAlliance), ally);
            ally.Relations.CancelObligationsOfType(typeof(ObligationDefensiveAlliance), Player);

        }

        /// <summary>
        /// are we currently under a trade embargo by that player
        /// </summary>
        public bool IsTradeEmbargoed(Player other)
        {
            // The embargo bit is only set on the imposer's side, so this must be asked of the
            // player who imposed it.
            return TestAnyRelationBits(other.Index, DipRelations.TradeEmbargo);
        }

        /// <summary>
        /// Impose a trade embargo between us
        /// </summary>
        /// <param name="target"></param>
        public void StartTradeEmbargo(Player target)
        {
            SetRelationBit(target.Index, DipRelations.TradeEmbargo);
            // Assumes target.AIPlayer exists for human players too, since the liking is reduced
            // without checking.
            target.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Medium);

            if (target.IsHuman)
            {
                string title = TextManager.Translate("DIP MES Trade Embargo Title");
                string msg = TextManager.Translate("DIP MES Trade Embargo Text");
                string spch = TextManager.Translate("DIP MES Trade Embargo Speech");
                DiplomaticMessage mes = new DiplomaticMessage(Player, title, msg, spch);
                target.AddMessage(mes);
            }
			
			DipHelper.SendFactionNews("DIP3P Embargo Title", "DIP3P Embargo Text", Player, target, null);
            TradeManager.OnTradeSuspended(Player, target, true);
        }

        /// <summary>
        /// remove a trade embargo
        /// </summary>
        /// <param name="target"></param>
        public void LiftTradeEmbargo(Player target)
        {
            // Trade only resumes where DipHelper.CanTrade allows it, so war or other blocks still
            // keep it suspended.
            ResetRelationBit(target.Index, DipRelations.TradeEmbargo);
            if (DipHelper.CanTrade(Player, target))
            {
                TradeManager.OnTradeResumed(Player, target);
            }
            if (DipHelper.CanTrade(target, Player))
            {
                TradeManager.OnTradeResumed(target, Player);
            }
        }

        #region Obligations

        /// <summary>
        /// Obligations we give; Receiver is the other player. Expired ones remain until
        /// UpdateForTurn removes them.
        /// </summary>
        List<ObligationBase> obligations = new List<ObligationBase>();


        /// <summary>
        /// Add an obligation so that the relationships update accordingly
        /// </summary>
        /// <param name="ob"></param>
        public void AddObligation(ObligationBase ob)
        {
            obligations.Add(ob);
            // A new peace pact sets KeepPeace for both players, then retires our older keep-peace
            // pacts to the same receiver that have no more turns left than the new one.
            if (ob is ObligationKeepPeace || ob is ObligationNonAggression)
            {
                SetRelationBit(ob.Receiver, DipRelations.KeepPeace);
                ob.Receiver.Relations.SetRelationBit(PlayerIndex, DipRelations.KeepPeace);
                //we check for all pacts with a higher number of turns, and get rid of all
                //base peace treaties in favor of the higher ones
                ObligationKeepPeace kp = ob as ObligationKeepPeace;
                // Retracted pacts stay in the obligations list; ObligationFinished only recomputes
                // bits and payments, and the new pact keeps the KeepPeace bit set.
                List<ObligationBase> toRetract = obligations.FindAll(x => (x != ob) && (x.Receiver == ob.Receiver &&
                    x.Giver == ob.Giver && x is ObligationKeepPeace &&
                    (x as ObligationKeepPeace).TurnsLeft <= kp.TurnsLeft));
                foreach (ObligationBase tr in toRetract)
                {
                    ObligationFinished(tr);
                }
            }
            else if (ob is ObligationAttack)
            {
                SetRelationBit(ob.Receiver, DipRelations.OffensiveAlliance);
            }
            else if (ob is ObligationDefensiveAlliance)
            {
                SetRelationBit(ob.Receiver, DipRelations.DefensiveAlliance);
                //we check for all pacts with a higher number of turns, and get rid of all
                //base alliances in favor of the higher ones
                ObligationDefensiveAlliance da = ob as ObligationDefensiveAlliance;
                List<ObligationBase> toRetract = obligations.FindAll(x => (x != ob) && (x.Receiver == ob.Receiver &&
                    x.Giver == ob.Giver && x is ObligationDefensiveAlliance &&
                    (x as ObligationDefensiveAlliance).TurnsLeft <= da.TurnsLeft));
                foreach (ObligationBase tr in toRetract)
                {
                    ObligationFinished(tr);
                }
            }
            else if (ob is ObligationMarriageAlliance)
            {
                // A marriage alliance sets both the defensive and keep-peace bits, and only on our
                // side.
                SetRelationBit(ob.Receiver, DipRelations.DefensiveAlliance);
                SetRelationBit(ob.Receiver, DipRelations.KeepPeace);
            }
            else if (ob is ObligationMilitarySupport)
            {
                // Military support is recorded only by the giver.
                if (ob.Giver == Player)
                {
                    SetRelationBit(ob.Receiver, DipRelations.MilitarySupport);
                }
            }
        }

        /// <summary>
        /// How many turns are we obliged to keep the peace with that player
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public int TurnsToKeepPeace(Player p)
        {
            // Returns the longest remaining keep-peace or non-aggression term, or 999 as soon as a
            // marriage alliance is found, which means indefinite.
            int best = 0;
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Receiver != p)
                    continue;
                if (ob is ObligationKeepPeace)
                {
                    ObligationKeepPeace kp = ob as ObligationKeepPeace;
                    if (kp.TurnsLeft > best)
                        best = kp.TurnsLeft;
                }
                else if (ob is ObligationNonAggression)
                {
                    ObligationNonAggression na = ob as ObligationNonAggression;
                    if (na.TurnsLeft > best)
                        best = na.TurnsLeft;
                }
                else if (ob is ObligationMarriageAlliance)
                {
                    // Marriage alliances have no term, so 999 stands for "indefinitely".
                    return 999;
                }
            }
            return best;
        }

        /// <summary>
        /// How many turns we have left with the defensive alliance with this player
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public int DefensiveAllianceTurnsLeft(Player p)
        {
            // Find returns the first match only; if several defensive alliances exist, their turns
            // are not compared.
            ObligationBase ob = obligations.Find(x => !x.Expired && x.Receiver == p && x is ObligationDefensiveAlliance);
            if (ob == null)
                return 0;
            return (ob as ObligationDefensiveAlliance).TurnsLeft;
        }

        /// <summary>
        /// How many turns we have left with the non-aggression pact with this player
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public int NonAggressionTurnsLeft(Player p)
        {
            ObligationBase ob = obligations.Find(x => !x.Expired && x.Receiver == p && x is ObligationNonAggression);
            if (ob == null)
                return 0;
            return (ob as ObligationNonAggression).TurnsLeft;
        }

        public ObligationAttack GetObligationToAttack(Player p)
        {
            ObligationBase ob = obligations.Find(x => !x.Expired && x is ObligationAttack && (x as ObligationAttack).TargetIndex == p.Index);
            return ob as ObligationAttack;
        }

        public bool HasNonAggressionPact(Player p)
        {
            // Unlike NonAggressionTurnsLeft, this also counts expired pacts still in the list.
            return obligations.Exists(x => x is ObligationNonAggression && x.Receiver == p);
        }

        /// <summary>
        /// returns a list of all obligations towards a particular player
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public List<ObligationBase> GetObligationsTo(Player other)
        {
            List<ObligationBase> list = new List<ObligationBase>();
            foreach (ObligationBase ob in obligations)
            {
                if (!ob.Expired && ob.Receiver == other)
                {
                    list.Add(ob);
                }
            }
            return list;
        }

        /// <summary>
        /// this resets the relation bits for an obligation, but only if there isn't a different obligation in place keeping the relationship for, e.g. both a defensive alliance and a keep peace. Also checks the keeping of a vassal
        /// </summary>
        /// <param name="ob"></param>
        public void ObligationFinished(ObligationBase ob)
        {
            // Bits are cleared only when no remaining obligation still needs them. The caller must
            // take ob out of obligations first, or the checks below find ob itself and keep the
            // bits set.
            Player rec = ob.Receiver;
            if (ob is ObligationDefensiveAlliance || ob is ObligationMarriageAlliance)
            {
                if (!HasDefensiveOrMarriageAllianceWith(rec))
                {
                    ResetRelationBit(rec, DipRelations.DefensiveAlliance);
                }
                if (TurnsToKeepPeace(rec) == 0)
                {
                    ResetRelationBit(rec, DipRelations.KeepPeace);
                }
                RemoveDependentPayment(ob);
            }
            else if (ob is ObligationKeepPeace)
            {
                if (TurnsToKeepPeace(rec) == 0)
                {
                    ResetRelationBit(rec, DipRelations.KeepPeace);
                }
                RemoveDependentPayment(ob);
            }
            else if (ob is ObligationAttack)
            {
                if (!obligations.Exists(x => x.Receiver == rec && x is ObligationAttack))
                {
                    ResetRelationBit(rec, DipRelations.OffensiveAlliance);
                }
                // Payments for attack obligations are kept by the receiver, so they are removed
                // from the receiver's list.
                rec.Relations.RemoveDependentPayment(ob);
            }
            else if (ob is ObligationRecognizeEmperor || ob is ObligationBecomeVassal)
            {
                RemoveDependentPayment(ob);
                rec.Relations.RemoveDependentPayment(ob);
            }
            // Military support is withdrawn once neither peace nor a vassal or overlord link
            // remains between the pair.
            if (ob.Giver == Player)
            {
                if (!IsVassalOverlordOrMustKeepPease(rec))
                {
                    ResetRelationBit(rec, DipRelations.MilitarySupport);
                }
            }
        }

        private bool IsVassalOverlordOrMustKeepPease(Player other)
        {
            // Vassal and overlord ties count the same as a keep-peace pact for keeping military
            // support and obligations that require peace.
            if (TestAllRelationBits(other.Index, DipRelations.KeepPeace))
                return true;
            
            if (IsDirectOrIndirectVassalOf(other))
                return true;
            if (IsDirectOrIndirectOverlordOf(other))
                return true;
            
            return false;
            
        }

        /// <summary>
        /// do we have a defensive or marriage alliance with that player
        /// </summary>
        /// <param name="receiver"></param>
        /// <returns></returns>
        public bool HasDefensiveOrMarriageAllianceWith(Player receiver)
        {
            return obligations.Exists(x => (x.Receiver == receiver) && (x is ObligationDefensiveAlliance || x is ObligationMarriageAlliance));
        }

        /// <summary>
        /// do we have a marriage alliance with that player
        /// </summary>
        /// <param name="receiver"></param>
        /// <returns></returns>
        public bool HasMarriageAllianceWith(Player receiver)
        {
            return obligations.Exists(x => x.Receiver == receiver && x is ObligationMarriageAlliance);
        }

        /// <summary>
        /// returns a total of all regular payments that we pay to all factions
        /// </summary>
        /// <returns></returns>
        public int GetTotalRegularPaymentsWeOwe()
        {
            int sum = 0;
            foreach (ObligationBase ob in obligations)
            {
                ObligationRegularPayment rp = ob as ObligationRegularPayment;
                if (rp != null)
                {
                    sum += rp.Amount;
                }
            }
            return sum;
        }

        /// <summary>
        /// returns a total of all regular payments that other players pay to us
        /// </summary>
        /// <returns></returns>
        public int GetTotalPaymentsOwedToUs()
        {
            int sum = 0;
            // Sums regular payments from every other player whose Relations exists and whose
            // Receiver is us.
            foreach (Player p in Player.Players)
            {
                if ((p == Player) || (p.Relations == null))
                    continue;
                foreach (ObligationBase ob in p.Relations.obligations)
                {
                    ObligationRegularPayment rp = ob as ObligationRegularPayment;
                    if (rp != null)
                    {
                        if (rp.Receiver == Player)
                            sum += rp.Amount;
                    }
                }
            }
            return sum;
        }

        /// <summary>
        /// do we have to allow trades to go through, via a trade priviledge
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool HasObligationToAllowTrade(Player other)
        {
            return obligations.Exists(x => x.Receiver == other && x is ObligationAllowTrade);
        }

        /// <summary>
        /// cancel an obligation of a particular type to another player
        /// </summary>
        /// <param name="target"></param>
        /// <param name="type"></param>
        internal void CancelObligation(Player target, Type type)
        {
            // Only the first obligation of exactly this type is cancelled; subclasses do not
            // match. Its paired reciprocal on the other side is cancelled too.
            ObligationBase ob = obligations.Find(x => x.Receiver == target && x.GetType() == type);
            if (ob == null)
                return;
            obligations.Remove(ob);
            ObligationFinished(ob);
            if (ob.RecipricalObligation != null)
            {
                target.Relations.obligations.Remove(ob.RecipricalObligation);
                target.Relations.ObligationFinished(ob.RecipricalObligation);
            }
        }


        /// <summary>
        /// returns a list of all towns that we are obliged to attack
        /// </summary>
        /// <returns></returns>
        internal List<Settlement> GetPlacesObligatedToAttack()
        {
            List<Settlement> list = new List<Settlement>();
            foreach (ObligationBase ob in obligations)
            {
                if (ob is ObligationAttackPlace)
                {
                    ObligationAttackPlace obap = ob as ObligationAttackPlace;
                    // Settlements that cannot be found are left out of the list.
                    Settlement st = Settlement.FindFromID(obap.SettlementID, true);
                    if (st != null)
                    {
                        list.Add(st);
                    }
                }
            }
            return list;
        }

        internal bool HasObligationdToAttackPlace(Player other)
        {
            foreach (ObligationBase ob in obligations)
            {
                if (ob is ObligationAttackPlace && ob.Receiver == other)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region CALLED FUNCTIONS

        /// <summary>
        /// Find all our enemies
        /// </summary>
        public List<Player> GetEnemyList()
        {
            List<Player> list = new List<Player>();
            if (EnemyIndices.Count > 0)
            {
                foreach (int pindex in EnemyIndices)
                {
                    // Eliminated players stay in EnemyIndices, so they are filtered out here.
                    Player p = Player.Players[pindex];
                    if (p.Eliminated)
                        continue;
                    list.Add(p);
                }
            }
            return list;
        }
        /// <summary>
        /// Returns a list of all our players we have engaged in offensive operations with since the start of the last turn
        /// </summary>
        /// <returns></returns>
        public List<Player> GetActiveEnemyList()
        {
            List<Player> list = new List<Player>();
            if (ActiveEnemyIndices.Count > 0)
            {
                foreach (int pindex in ActiveEnemyIndices)
                {
                    Player p = Player.Players[pindex];
                    if (p.Eliminated)
                        continue;
                    list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the list of all our allies, i.e. defensive allies, marriage allies and our overlords
        /// </summary>
        /// <returns></returns>
        public List<Player> GetAllyList()
        {
            // Overlord means the other player is our overlord, so our overlords count as allies.
            DipRelations all = DipRelations.DefensiveAlliance
                 | DipRelations.MarriageAlliance | DipRelations.Overlord;

            List<Player> towed = new List<Player>();
            // Loops over relations.Length, which must not exceed Player.Players.Count.
            for (int i = 0; i < relations.Length; i++)
            {
                if (i == this.PlayerIndex)
                    continue;
                if (Player.Players[i].Eliminated)
                    continue;
                if (TestAnyRelationBits(i, all))
                {
                    towed.Add(Player.Players[i]);
                }
            }

            return towed;

        }


        /// <summary>
        /// Returns true if we are allied to the other player in at least a defensive capacity
        /// </summary>
        /// <returns></returns>
        public bool IsAlliedDefensively(Player p)
        {
            ushort to = relations[p.Index];
            if ((to & (ushort)DipRelations.DefensiveAlliance) != 0)
                return true;
            if ((to & (ushort)DipRelations.MarriageAlliance) != 0)
                return true;
            if ((to & (ushort)DipRelations.Overlord) != 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns true if we are allied to the other player in at least an offensive capacity
        /// </summary>
        /// <returns></returns>
        public bool IsAlliedOffensively(Player p)
        {
            ushort to = relations[p.Index];
            if ((to & (ushort)DipRelations.OffensiveAlliance) != 0)
                return true;
            if ((to & (ushort)DipRelations.Overlord) != 0)
                return true;
            return false;
        }

        /// <summary>
        /// should we try to remain in peace with that player
        /// </summary>
        /// <param name="p2"></param>
        /// <returns></returns>
        public bool ShouldKeepPeaceWith(Player p2)
        {
            return TestAnyRelationBits(p2.Index, DipRelations.KeepPeace);
        }

        /// <summary>
        /// what war records do we have for this player, if we're at war
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public WarRecord GetWarRecord(Player p)
        {
            // Returns null when we are not at war with p.
            return activeWarRecords.Find(x => x.OpponentIndex == p.Index);
        }

        /// <summary>
        /// Gets the last war record we had with a particular player
        /// </summary>
        public WarRecord GetLastWarRecord(Player p)
        {
            // Keeps the last match, so the most recently ended war is returned.
            WarRecord sofar = null;
            foreach (WarRecord wr in previousWarRecords)
            {
                if (wr.OpponentIndex == p.Index)
                {
                    sofar = wr;
                }
            }
            return sofar;
        }

        /// <summary>
        /// connect record to allies fighting for main player
        /// </summary>
        /// <param name="ally"></param>
        /// <param name="attacker"></param>
        public void LinkAllyWarRecord(Player ally, Player attacker)
        {
            // Makes the ally's war against the attacker a secondary war of our war against the
            // same attacker.
            WarRecord primary = GetWarRecord(attacker);
            if (primary != null)
            {
                WarRecord secondary = ally.Relations.GetWarRecord(attacker);
                if (secondary != null)
                {
                    secondary.SetPrimaryWar(primary);
                }
            }
        }
        #endregion

        #region Vassalization

        /// <summary>
        /// whether the player is directly or indirectly dependent on the overlord
        /// </summary>
        /// <param name="testOverlord"></param>
        /// <returns></returns>
        public bool IsDirectOrIndirectVassalOf(Player testOverlord)
        {
            // The Overlord bit in relations[x] means x is our overlord, set on every overlord up the
            // chain, so one bit test covers both direct and indirect vassalage.
            ushort rel = relations[testOverlord.Index];
            if ((rel & (ushort)DipRelations.Overlord) != 0)
                return true;
            return false;
        }

        /// <summary>
        /// if we are a vassal, returns the ultimate overlord, otherwise returns null
        /// </summary>
        /// <returns></returns>
        public Player GetUltimateOverlord()
        {
            int oi = this.OverlordIndex;
            if (oi == -1)
                return null;
            // Walks up the chain of overlords; this never ends if the chain contains a cycle.
            while (true)
            {
                Player p = Player.Players[oi];
                if (p.Relations.OverlordIndex == -1)
                    return p;
                oi = p.Relations.OverlordIndex;
            }
        }

        /// <summary>
        /// returns true if the vassal is indirectly or directly preventing us from attacking that player [i.e. not that they are a vassal of the overlord, but due to peace etc.]
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool VassalPreventedFromAttacking(Player target)
        {
            if (this.OverlordIndex == -1)
                return false;
            //can't have a vassal of the target
            if ((relations[target.Index] & (ushort)DipRelations.Vassal) != 0)
                return true;

            //can't have an overlord of the target
            if (GetUltimateOverlord() == target.Relations.GetUltimateOverlord())
                return true;
            if (target.Relations.OverlordIndex == this.OverlordIndex)
                return true;

            //can't have a keep peace agreement or defensive alliance
            Player overlord = Player.Players[this.OverlordIndex];
            if (overlord.Relations.TurnsToKeepPeace(target) > 0)
                return true;

            if (overlord.Relations.TestAllRelationBits(target.Index, DipRelations.DefensiveAlliance))
                return true;

            //Check if their overlord is preventing attack
            if (overlord.Relations.VassalPreventedFromAttacking(target))
                return true;
            return false;
        }

        /// <summary>
        /// are we overlord to that player
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool IsDirectOrIndirectOverlordOf(Player other)
        {
            // Checks the other player's bits, since the Overlord bit lives on the vassal's side.
            return other.Relations.TestAnyRelationBits(PlayerIndex, DipRelations.Overlord);
        }
        /// <summary>
        /// Gets the overlord of this player, if any
        /// </summary>
        /// <returns></returns>
        public Player GetOverlord()
        {
            if (OverlordIndex == -1)
                return null;
            return Player.Players[OverlordIndex];
        }

        /// <summary>
        /// Stop being a vassal
        /// </summary>
        public void RebelAgainstOverlord()
        {
            // Only valid while OverlordIndex is not -1; RemoveVassal sets it back to -1.
            Player overlord = Player.Players[OverlordIndex];
            overlord.Relations.RemoveVassal(Player);
            RecognizeNewEmperor(null, false);
            // Liking is reduced twice, so the overlord's liking drops by two Large steps.
            overlord.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Large);
            overlord.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Large);
        }

        /// <summary>
        /// Become a vassal to the new overlord [after the peace treaty has been signed] [note also should interrupt peace treaties with their lord's enemies]
        /// </summary>
        /// <param name="newOverlord"></param>
        public void BecomeVassal(Player newOverlord)
        {
            // An existing overlord is left first, so chains stay a tree and the old overlord's
            // tracked vassals are cleared.
            if (OverlordIndex != -1)
            {
                Player oldOverlord = Player.Players[OverlordIndex];
                CancelObligationsOfType(typeof(ObligationBecomeVassal), oldOverlord);
                oldOverlord.Relations.RemoveVassal(Player);
                oldOverlord.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Small);
                oldOverlord.AIPlayer.AIRelations.ReduceTrust(Player, RelationshipManager.Feeling.Small);
                oldOverlord.AIPlayer.AIRelations.ReduceLiking(newOverlord, RelationshipManager.Feeling.Small);
            }
            OverlordIndex = newOverlord.Index;

            // The Vassal and Overlord bits are set on every pair of the new overlord's chain and
            // our own vassal tree, so later single bit tests answer indirect ties too.
            OnBecomingDirectOrIndirectVassal(newOverlord);
            newOverlord.Relations.OnBecomingDirectOrIndirectOverlord(Player);


            newOverlord.Relations.VassalIndices.Add(PlayerIndex);
            // Despite the variable name, this holds the new overlord's own overlords, the players
            // above it.
            List<Player> vassalsOfOurNewOverlord = newOverlord.Relations.GetDirectAndIndirectOverlordList();
            List<Player> ourVassals = GetDirectAndIndirectVassalList();

            foreach (Player vassal in ourVassals)
            {
                //we tell our vassals that their overlord is now a vassal of someone
                vassal.Relations.OnBecomingDirectOrIndirectVassal(newOverlord);

                //We also tell the new overlord that they are an overlord of our vassals
                newOverlord.Relations.OnBecomingDirectOrIndirectOverlord(vassal);
            }

            //We tell our new overlord's overlords that we are a vassals of them, we also tell ourvassals that
            foreach (Player xOverlord in vassalsOfOurNewOverlord)
            {
                //we are a vassal of each of these people 
                this.OnBecomingDirectOrIndirectVassal(xOverlord);

                xOverlord.Relations.OnBecomingDirectOrIndirectOverlord(this.Player);
                foreach (Player ourVassal in ourVassals)
                {
                    ourVassal.Relations.OnBecomingDirectOrIndirectVassal(xOverlord);
                    xOverlord.Relations.OnBecomingDirectOrIndirectOverlord(ourVassal);
                }
            }

            // We follow the emperor our new overlord recognizes, or the overlord itself if it
            // recognizes none.
            Player emp = (newOverlord.Relations.RecognizedEmperorIndex == -1) ? newOverlord :
                    Player.Players[newOverlord.Relations.RecognizedEmperorIndex];
            if (emp.Index != this.RecognizedEmperorIndex)
            {
                RecognizeNewEmperor(emp, true);
            }

            if (GameController.CurrentTurn != 0)
            {
                DipHelper.SendFactionNews("DIP3P Become Vassal Title", "DIP3P Become Vassal Message", Player, newOverlord, null);
            }

            // Order matters: we first join the overlord's wars, then make peace with those the
            // overlord may not fight, and finally our own enemies decide whether to fight the
            // overlord.
            MakeVassalAttackOverlordsEnemies(newOverlord);

            MakeVassalMakePeaceWithOverlordsFriends(newOverlord);

            CheckIfEnemiesWantToFightOverlord(newOverlord);
        }


        /// <summary>
        /// returns a list of players who are either direct or indirect vassals of us
        /// </summary>
        /// <returns></returns>
        public List<Player> GetDirectAndIndirectVassalList()
        {
            List<Player> list = new List<Player>();

            List<Player> direct = GetDirectVassalList();
            list.AddRange(direct);

            // Recursion assumes the vassal tree has no cycles.
            foreach (Player p in direct)
            {
                List<Player> indirect = p.Relations.GetDirectAndIndirectVassalList();
                if (indirect.Count > 0)
                {
                    list.AddRange(indirect);
                }

            }
            return list;
        }

        /// <summary>
        /// returns a list of players who are either direct or indirect overlords of us
        /// </summary>
        /// <returns></returns>
        public List<Player> GetDirectAndIndirectOverlordList()
        {
            List<Player> list = new List<Player>();
            if (OverlordIndex == -1)
                return list;
            int target = OverlordIndex;
            while (target != -1)
            {
                Player to = Player.Players[target];
                list.Add(to);
                target = to.Relations.OverlordIndex;
            }

            return list;
        }

        /// <summary>
        /// returns a list of players who are direct vassals of us
        /// </summary>
        /// <returns></returns>
        public List<Player> GetDirectVassalList()
        {
            List<Player> list = new List<Player>();
            foreach (int index in VassalIndices)
            {
                list.Add(Player.Players[index]);
            }
            return list;
        }

        /// <summary>
        /// Get all non-vassals who recognize us as emperor
        /// </summary>
        /// <returns></returns>
        public List<Player> GetNonVassalRecognizers()
        {
            List<Player> list = new List<Player>();
            for (int pi = 0; pi < Player.Players.Count; pi++)
            {
                Player pp = Player.Players[pi];
                if (pp.Relations.RecognizedEmperorIndex == PlayerIndex)
                {
                    // Players in our own vassal tree are left out, matching how
                    // NumRecognizingUsAsEmperor is described.
                    if (IsDirectOrIndirectOverlordOf(pp))
                        continue;
                    list.Add(pp);
                }
            }
            return list;
        }

        /// <summary>
        /// returns the number of direct and indirect vassals we have
        /// </summary>
        /// <returns></returns>
        public int GetNumDirectOrIndirectVassals()
        {
            int sum = VassalIndices.Count;
            // Direct vassals plus all of theirs, counted recursively; a player reachable by two
            // paths would be counted twice.
            if (VassalIndices.Count == 0)
                return 0;
            foreach (int vindex in VassalIndices)
            {
                sum += Player.Players[vindex].Relations.GetNumDirectOrIndirectVassals();
            }
            return sum;
        }
        #endregion

        #region Recognition of new emporers        
        /// <summary>
        /// Recognize a new emperor, and withdraw recognition from the previous one.  If adjustFeelingsOfPrevious is true, the previous emperor thinks less of us
        /// </summary>
        public void RecognizeNewEmperor(Player newEmp, bool adjustFeelingsOfPrevious)
        {
            int nei = newEmp == null ? -1 : newEmp.Index;
            // Re-recognizing the same emperor is a no-op, but passing null while already
            // recognizing no one still runs the vassal update below.
            if (RecognizedEmperorIndex == nei && nei != -1)
                return; //already there

            if (RecognizedEmperorIndex != -1)
            {
                Player oldEmp = Player.Players[RecognizedEmperorIndex];
                //first withdraw his ObligationRecognizeEmperor
                CancelObligationsOfType(typeof(ObligationRecognizeEmperor), oldEmp);
                //then tell him that we are withdrawing recognition

                if (adjustFeelingsOfPrevious)
                {
                    oldEmp.AIPlayer.AIRelations.ReduceLiking(Player, RelationshipManager.Feeling.Small);
                    oldEmp.AIPlayer.AIRelations.ReduceTrust(Player, RelationshipManager.Feeling.Small);
                    if (newEmp != null)
                    {
                        oldEmp.AIPlayer.AIRelations.ReduceLiking(newEmp, RelationshipManager.Feeling.Small);
                    }
                }

                // This counter includes vassals, although the property comment describes
                // non-vassals only.
                oldEmp.Relations.NumRecognizingUsAsEmperor--;
                if (oldEmp.IsHuman && GameController.CurrentTurn != 0) //only send withdrawal notification during the main games
                {
                    FactionNewsMessage mes = new FactionNewsMessage(TextManager.Translate("DIP Recogniztion Withdrawn Title"),
                        TextManager.Translate("DIP Recognition Withdrawn Message"), this.Player);
                    oldEmp.AddMessage(mes);
                }
            }
            RecognizedEmperorIndex = nei;
            if (newEmp != null)
                newEmp.Relations.NumRecognizingUsAsEmperor++;

            // Only independent players make news; vassals following their overlord's choice do
            // not.
            if (newEmp != null && OverlordIndex == -1 && GameController.CurrentTurn != 0)
            {
                DipHelper.SendFactionNews("DIP3P News of Recognition Title", "DIP3P News of Recognition Message", Player, newEmp, null);
            }

            //Any vassals as well!
            foreach (int vassalIndex in VassalIndices)
            {
                //some vessals might already be recognizing the emperor
                Player v = Player.Players[vassalIndex];
                // Vassals follow our new emperor; if we stop recognizing anyone, our vassals
                // recognize us instead.
                if (newEmp != null)
                {
                    if (v.Relations.RecognizedEmperorIndex != nei)
                        v.Relations.RecognizeNewEmperor(newEmp, false);
                }
                else if (v.Relations.RecognizedEmperorIndex != PlayerIndex)
                {
                    v.Relations.RecognizeNewEmperor(Player, false);
                }
            }
        }
        #endregion

        #region Proposals

        /// <summary>
        /// Pairs of (other player Index, proposals made this turn); cleared in UpdateForTurn.
        /// </summary>
        List<Pair<int, int>> ProposalCountsThisTurn = new List<Pair<int, int>>();

        /// <summary>
        /// record a proposal we made to that player
        /// </summary>
        /// <param name="other"></param>
        public void MadeNewProposal(Player other)
        {
            Pair<int, int> rec = ProposalCountsThisTurn.Find(x => x.first == other.Index);
            if (rec == null)
            {
                rec = new Pair<int, int>(other.Index, 0);
                ProposalCountsThisTurn.Add(rec);
            }
            rec.second++;
        }

        /// <summary>
        /// whether we can make a new proposal with that player, based on the number of proposals we've already made.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool CanMakeNewProposal(Player other)
        {
            int numTotal = 0;
            foreach (Pair<int, int> x in ProposalCountsThisTurn)
            {
                numTotal += x.second;
            }
            // The limit of 3 is for all players combined this turn; the other parameter is not
            // used.
            if (numTotal >= 3)
                return false;
            return true;
        }

        #endregion

        #region Recruitment rights
        /// <summary>
        /// Whether we give military support to that player
        /// </summary>
        /// <param name="other"></param>
        public bool GivesMilitarySupport(Player other)
        {
            if (TestAllRelationBits(other.Index, DipRelations.MilitarySupport))
                return true;
            if (IsDirectOrIndirectVassalOf(other))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the number of turns remaining that the other player has the right to conscript in our settlement. 999 if they can conscript forever
        /// </summary>
        /// <param name="other"></param>
        /// <param name="set"></param>

        public int GetRecruitmentRightsAllowedFor(Player other, Settlement set)
        {
            // Overlords can recruit in our settlements without limit, marked by 999.
            if (IsDirectOrIndirectVassalOf(other))
            {
                return 999;
            }

            int max = 0;
            foreach (ObligationBase ob in obligations)
            {
                if ((ob is ObligationAllowRecruitment) && (ob.Receiver == other))
                {
                    ObligationAllowRecruitment or = ob as ObligationAllowRecruitment;
                    // SettlementID 0 grants rights in all our settlements.
                    if ((or.SettlementID == 0) || (or.SettlementID == set.UniqueID))
                    {
                        // Example: a grant starting on turn 10 for 5 turns, checked on turn 12,
                        // returns 10+5+1-12 = 4. With no grant it returns 1 - CurrentTurn, which
                        // is zero or negative from turn 1 on.
                        int maxAllowed = or.StartTurn + or.Turns;
                        if (maxAllowed > max)
                            max = maxAllowed;
                    }
                }
            }
            return max + 1 - GameController.CurrentTurn;
        }

        /// <summary>
        /// whether we've granted the other player recruitment rights in this settlement
        /// </summary>
        /// <param name="set"></param>
        /// <param name="other"></param>
        public bool HasGrantedRecruitmentRights(Player other, Settlement set)
        {
            if (IsDirectOrIndirectVassalOf(other))
            {
                return true;
            }
            foreach (ObligationBase ob in obligations)
            {
                if ((ob is ObligationAllowRecruitment) && (ob.Receiver == other))
                {
                    ObligationAllowRecruitment or = ob as ObligationAllowRecruitment;
                    if ((or.SettlementID == 0) || (or.SettlementID == set.UniqueID))
                        return true;
                }
            }
            return false;
        }
        #endregion

        #region Elminiation of players
        /// <summary>
        /// Called when there is a new player
        /// </summary>
        public void OnPlayerAdded()
        {
            // Array.Resize keeps the existing entries and fills new slots with zero, which means
            // no relation and not met.
            Array.Resize(ref relations, Player.Players.Count);
            Array.Resize(ref turnMet, Player.Players.Count);
        }

        /// <summary>
        /// call this when another player has been eliminated, to purge them from our mind.
        /// </summary>
        /// <param name="p"></param>
        public void OnPlayerEliminated(Player p)
        {
            // Both the vassal and overlord links are undone through RemoveVassal so VassalIndices
            // and OverlordIndex stay in step with the bits.
            if (TestAllRelationBits(p.Index, DipRelations.Vassal))
            {
                RemoveVassal(p);
            }
            if (OverlordIndex == p.Index)
            {
                p.Relations.RemoveVassal(Player);
            }
            if (p.Relations.RecognizedEmperorIndex == PlayerIndex)
            {
                NumRecognizingUsAsEmperor--;
            }
            if (RecognizedEmperorIndex == p.Index)
            {
                RecognizeNewEmperor(null, false);
            }
            // Known and EverContacted are kept. EnemyIndices is not changed here; GetEnemyList
            // filters eliminated players.
            ResetRelationBit(p.Index, DipRelations.AtWar);
            ResetRelationBit(p.Index, DipRelations.DefensiveAlliance);
            ResetRelationBit(p.Index, DipRelations.KeepPeace);
            ResetRelationBit(p.Index, DipRelations.OffensiveAlliance);
            ResetRelationBit(p.Index, DipRelations.Overlord);
            ResetRelationBit(p.Index, DipRelations.TradeEmbargo);
            ResetRelationBit(p.Index, DipRelations.Vassal);
            ResetRelationBit(p.Index, DipRelations.MilitarySupport);
            // Obligations to the eliminated player are dropped without ObligationFinished; its
            // bits were cleared just above.
            obligations.RemoveAll(x => x.Receiver == p);
        }

        #endregion

        #region Round Updates/ Determining Enemies

        /// <summary>
        /// This function is called one turn so that we update various treaties that may have expired
        /// </summary>
        public void UpdateForTurn()
        {
            List<ObligationBase> toDelete = new List<ObligationBase>();

            // Expired obligations are collected first and removed after the loop, since the list
            // cannot change while it is being enumerated.
            foreach (ObligationBase ob in obligations)
            {
                ob.EndOfRoundUpdate();
                if (ob.Expired)
                {
                    toDelete.Add(ob);
                }
            }
            foreach (ObligationBase ob in toDelete)
            {
                obligations.Remove(ob);
                ObligationFinished(ob);
            }
            toDelete.Clear();
            // This second pass runs after expiries, so a pact that ended this turn removes any
            // obligation that required peace with that player.
            foreach (ObligationBase ob in obligations)
            {
                if (ob.RequiresKeepPeace)
                {
                    if (!IsVassalOverlordOrMustKeepPease(ob.Receiver))
                    {
                        toDelete.Add(ob);
                    }
                }
            }
            foreach (ObligationBase ob in toDelete)
            {
                obligations.Remove(ob);
                ObligationFinished(ob);
            }

            // Proposal limits reset every turn.
            ProposalCountsThisTurn.Clear();
        }

        /// <summary>
        /// Get the number of active enemies i.e. other players with whom we are at war
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfActiveEnemies()
        {
            int count = 0;
            for (int i = 0; i < relations.Length; i++)
            {
                // Counts the AtWar bits directly, so eliminated players are never counted, because
                // their bit was cleared.
                if ((relations[i] & (ushort)DipRelations.AtWar) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns true if this player would be willing to open up negotiations with that player
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool WillingToNegotiateWith(Player other)
        {
            if (Player.Faction.IsBandit || other.Faction.IsBandit)
                return false;
            if (Player.Faction.IsPeasantRebel && !other.Faction.IsPeasantRebel)
                return false;
            // Noble rebels will not negotiate with the faction they rebel against.
            if (Player.Faction.IsNobleRebel && Player.Faction.RebellionAgainst == other.Faction)
                return false;
            return true;
        }
        #endregion

        #region Options for serialization / Put anything which is changed in the event OnDeserialize in here. 

        /// <summary>
        /// To make sure all functions are called
        /// </summary>
        public void OnDeserialized()
        {
            // Older saves may lack turnMet, so it is recreated with zeros.
            if (turnMet == null)
                turnMet = new ushort[Player.Players.Count];
            // The emperor count is only recomputed when it is 0; it is rebuilt by scanning the
            // other players, whose Relations must already be loaded.
            if (NumRecognizingUsAsEmperor == 0)
            {
                foreach (Player p in Player.Players)
                {
                    if (p.Relations != null && p.Relations.RecognizedEmperorIndex == this.PlayerIndex)
                    {
                        this.NumRecognizingUsAsEmperor++;
                    }
                }
            }
        }
        #endregion
        #region CRC
        /// <summary>
        /// Only used for MP
        /// </summary>
        /// <returns></returns>
        public uint GetCRC()
        {
            // Obligation contents are left out; only their count goes into the checksum used to
            // compare multiplayer state.
            CRC32 crc = new CRC32();

            for (int i = 0; i < relations.Length; i++)
            {
                crc.Include(relations[i]);
            }
            crc.Include(obligations.Count); //a little hackish, but will give a good CRC check
            crc.Include(OverlordIndex);
            crc.Include(RecognizedEmperorIndex);
            return crc.CRC;
        }

        public void MPDebug()
        {
            for (int i = 0; i < relations.Length; i++)
            {
            }
        }
        #endregion
        #region Obligation Attack Place / Get stuck battle vassal
        /// <summary>
        /// notify our relations that a stack was part of a battle
        /// </summary>
        internal void StackWasInBattle(UnitStack st, BattleInstance battle, bool winner, bool loser)
        {
            // Each attack-place obligation checks on its own whether this battle fulfils it.
            foreach (ObligationBase ob in obligations)
            {
                if (ob is ObligationAttackPlace)
                {
                    (ob as ObligationAttackPlace).CheckFullfilled(st, battle);
                }
            }
        }
        #endregion
        #region END GAME / Eliminated players
        /// <summary>
        /// Tell all our other players that a players has been eliminated
        /// </summary>
        /// <param name="eliminated"></param>
        public static void NotifyAllOfPlayerEliminated(Player eliminated)
        {
            foreach (Player p in Player.Players)
            {
                if (eliminated != p)
                {
                    p.Relations.OnPlayerEliminated(eliminated);
                }
            }
        }
        #endregion
        #region Subroutines for setting relation bits
        void ResetRelationBit(Player p, DipRelations relation)
        {
            // The cast back to ushort keeps only the low 16 bits of the complement.
            ushort mask = (ushort)(~((ushort)relation));
            relations[p.Index] &= mask;
        }
        void ResetRelationBit(int playerIndex, DipRelations relation)
        {
            ushort mask = (ushort)(~((ushort)relation));
            relations[playerIndex] &= mask;
        }

        void SetRelationBit(Player p, DipRelations relation)
        {
            relations[p.Index] |= (ushort)relation;
        }

        void SetRelationBit(int playerIndex, DipRelations relation)
        {
            relations[playerIndex] |= (ushort)relation;
        }

        bool TestAnyRelationBits(int index, DipRelations bits)
        {
            return ((relations[index] & (ushort)bits) != 0);
        }

        bool TestAllRelationBits(int index, DipRelations bits)
        {
            // True only if every requested bit is set; with a single flag it acts the same as
            // TestAnyRelationBits.
            return ((relations[index] & (ushort)bits) == (int)(bits));
        }

        #endregion
        #region Subroutines for getting at war

        void SetAtWar(Player other)
        {
            SetRelationBit(other, DipRelations.AtWar);
            // War ends every friendly and vassal/overlord bit for this pair on our side only;
            // callers update the other side as well.
            ResetRelationBit(other, DipRelations.DefensiveAlliance);
            ResetRelationBit(other, DipRelations.KeepPeace);
            ResetRelationBit(other, DipRelations.OffensiveAlliance);
            ResetRelationBit(other, DipRelations.Overlord);
            ResetRelationBit(other, DipRelations.Vassal);
            ResetRelationBit(other, DipRelations.MilitarySupport);
            if (!EnemyIndices.Contains(other.Index))
            {
                EnemyIndices.Add(other.Index);
            }
            if (!ActiveEnemyIndices.Contains(other.Index))
            {
                ActiveEnemyIndices.Add(other.Index);
            }
        }
        #endregion
        #region Subroutines for vassalization
        /// <summary>
        /// p is our direct vassal. The Vassal/Overlord bits are cleared between us and p's whole
        /// tree, and between our overlords and that tree, so no stale indirect ties remain.
        /// </summary>
        void RemoveVassal(Player p)
        {
            ResetRelationBit(p, DipRelations.Vassal);
            VassalIndices.Remove(p.Index);
            p.Relations.OverlordIndex = -1;
            p.Relations.ResetRelationBit(PlayerIndex, DipRelations.Overlord);

            //the overlord stuff we gotta propagate to all indirect vassals
            List<Player> oldVassals = p.Relations.GetDirectAndIndirectVassalList();
            foreach (Player vassal in oldVassals)
            {
                ResetRelationBit(vassal, DipRelations.Vassal);
                vassal.Relations.ResetRelationBit(Player, DipRelations.Overlord);
            }

            //the reverse is true for our overlords [who may become direct vassals]
            if (OverlordIndex != -1)
            {
                List<Player> oldOverlordList = GetDirectAndIndirectOverlordList();
                foreach (Player oldLord in oldOverlordList)
                {
                    oldLord.Relations.ResetRelationBit(p, DipRelations.Vassal);
                    p.Relations.ResetRelationBit(oldLord, DipRelations.Overlord);

                    foreach (Player vassal in oldVassals)
                    {
                        oldLord.Relations.ResetRelationBit(vassal, DipRelations.Vassal);
                        vassal.Relations.ResetRelationBit(oldLord, DipRelations.Overlord);
                    }
                }
            }
        }
        #endregion
        #region Subroutines for war
        void CancelObligationsForWar(Player target)
        {
            // Removed without ObligationFinished, so linked payments stay; SetAtWar has already
            // cleared the bits.
            obligations.RemoveAll(x => x.CancelIfAtWar() && x.Receiver == target);
        }

        /// <summary>
        /// Example: the newest peace-type treaty started on turn 30 and it is turn 33, giving 3.
        /// With none it returns CurrentTurn.
        /// </summary>
        int TurnsSinceLastKeepPeaceTreaty(Player target)
        {
            int last = 0;
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Receiver != target)
                    continue;
                if (ob is ObligationKeepPeace || ob is ObligationDefensiveAlliance || ob is ObligationMarriageAlliance)
                {
                    if (ob.StartTurn > last)
                        last = ob.StartTurn;
                }
            }
            return GameController.CurrentTurn - last;
        }

        void CancelAllObligationsFromAgreement(Negotiation neg)
        {
            List<ObligationBase> toCancel = new List<ObligationBase>();
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Negotiation == neg)
                {
                    toCancel.Add(ob);
                }
            }
            foreach (ObligationBase ob in toCancel)
            {
                obligations.Remove(ob);
                ObligationFinished(ob);
            }
        }

        /// <summary>
        /// A payment of endless length (NumTurns == int.MaxValue) from the same negotiation is
        /// dropped only when it is the last obligation left from that deal; the cancelled
        /// obligation must already be removed.
        /// </summary>
        void RemoveDependentPayment(ObligationBase cancelledOb)
        {
            //we have to remove the indefinite payment 
            if (cancelledOb.Negotiation == null)
                return;

            int nnn = 0;
            ObligationRegularPayment cp = null;
            foreach (ObligationBase ob in obligations)
            {
                if (ob.Negotiation == cancelledOb.Negotiation)
                {
                    nnn++;
                    ObligationRegularPayment rp = ob as ObligationRegularPayment;
                    if ((rp != null) && (rp.NumTurns == int.MaxValue))
                    {
                        cp = rp;
                    }
                }
            }
            if ((cp == null) || (nnn > 1)) //this one was fine to pass
                return;
            //now remove it
            obligations.Remove(cp);
        }

        /// <summary>
        /// cancels all obligations of a particular type towards a given player
        /// </summary>
        /// <param name="type"></param>
        /// <param name="receiver"></param>
        void CancelObligationsOfType(System.Type type, Player receiver)
        {
            // Matches are collected first so the list is not changed while it is being enumerated.
            List<ObligationBase> cancelledObligations = new List<ObligationBase>();

            foreach (ObligationBase ob in obligations)
            {
                if (ob.Receiver == receiver && ob.GetType() == type)
                    cancelledObligations.Add(ob);
            }

            foreach (ObligationBase ob in cancelledObligations)
            {
                obligations.Remove(ob);
                ObligationFinished(ob);
            }
        }

        void CancelObligationsToAttack(Player target)
        {
            //cancel any obligations to attack if any, since I've missed that one
            obligations.RemoveAll(x => x is ObligationAttack && (x as ObligationAttack).TargetIndex == target.Index);
        }

        void MakeVassalMakePeaceWithOverlordsFriends(Player newOverlord)
        {
            //vassals peace out with overlord's enemies
            foreach (Player enemy in GetEnemyList())
            {
                // After joining, any of our enemies the overlord's pacts or chain rule out for us
                // get a forced peace.
                if (VassalPreventedFromAttacking(enemy))
                {
                    SetAtPeace(enemy, true);
                    if (Player.IsHuman)
                    {
                        string title = TextManager.Translate("DIP Forced Peace Title");
                        string msg = TextManager.Translate("DIP Forced Peace Msg");
                        string spch = TextManager.Translate("DIP Forced Peace Speech");
                        Player.AddMessage(new DiplomaticMessage(newOverlord, title, msg, spch, enemy));
                    }
                }
            }
        }

        void MakeVassalAttackOverlordsEnemies(Player newOverlord)
        {
            foreach (Player enemy in newOverlord.Relations.GetEnemyList())
            {

                if (AtWar(enemy))
                    continue;
                WarRecord primaryWar = newOverlord.Relations.GetWarRecord(enemy);
                // The new vassal's war is linked to the overlord's existing war, and its own
                // vassals join in.
                DeclareWar(enemy, null, WarRecord.Reason.VassalSupportsLord, true, primaryWar);
                if (Player.IsHuman)
                {
                    string title = TextManager.Translate("DIP Summoned To War Title");
                    string msg = TextManager.Translate("DIP Summoned To War Msg");
                    string spch = TextManager.Translate("DIP Summoned To War Speech");
                    DiplomaticMessage mes = new DiplomaticMessage(newOverlord, title, msg, spch, enemy);
                    Player.AddMessage(mes);
                }
            }
        }

        void CheckIfEnemiesWantToFightOverlord(Player newOverlord)
        {
            //if his enemies aren't at war with him, they would still want to...
            foreach (Player enemy in GetEnemyList())
            {
                //it would never declare war on a vassal.
                if (enemy.Relations.OverlordIndex != -1)
                    continue;
                if (!enemy.Relations.AtWar(newOverlord))
                {
                    if (enemy.IsHuman)
                    {
                        // Human enemies choose for themselves through a message; AI enemies decide
                        // at once whether to drop the war or extend it to the overlord.
                        MakePeaceWithVassal mpwv = new MakePeaceWithVassal(enemy, newOverlord, this.Player);
                        enemy.AddMessage(mpwv);
                    }
                    else
                    {
                        bool stopAttacking = enemy.AIPlayer.AIRelations.ShouldStopAttackingVassal(Player,newOverlord);
                        if (stopAttacking)
                            SetAtPeace(enemy, true);
                        else
                        {
                            newOverlord.Relations.DeclareWar(enemy,
                                null, WarRecord.Reason.DefensiveAlliance);
                            WarRecord rec = this.GetWarRecord(enemy);
                            WarRecord lordsRecord = newOverlord.Relations.GetWarRecord(enemy);
                            if (rec != null)
                            {
                                rec.SetPrimaryWar(lordsRecord);
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region Subroutines for vassalization / ownership attributes
        void OnBecomingDirectOrIndirectVassal(Player newOverlord)
        {
            //we become vassals of this player
            SetRelationBit(newOverlord.Index, DipRelations.Overlord);
            //we also cancel any trade priviledges/embargoes
            CancelObligationsOfType(typeof(ObligationAllowTrade), newOverlord);
            ResetRelationBit(newOverlord.Index, DipRelations.TradeEmbargo);

            CancelObligationsToAttack(newOverlord);
        }

        void OnBecomingDirectOrIndirectOverlord(Player newVassal)
        {
            SetRelationBit(newVassal.Index, DipRelations.Vassal);
            //We also stop any trade priviledges that we trough EVEN IF THE COUNTERPARTY HAS NOT AGREED TO IT
            CancelObligationsOfType(typeof(ObligationAllowTrade), newVassal);
            ResetRelationBit(newVassal.Index, DipRelations.TradeEmbargo);
            //and we end all obligations to attack them
            CancelObligationsToAttack(newVassal);
        }
        #endregion
        #region Supporting a war
        void TriggerDeclarationsOfWarByAllies(Player attacker)
        {
            // Allies are collected first because declaring war below changes the relation bits
            // being scanned.
            List<Player> allies = new List<Player>();
            for (int otherChecker = 0; otherChecker < Player.Players.Count; otherChecker++)
            {
                if (otherChecker == this.PlayerIndex)
                    continue;
                if (otherChecker == attacker.Index)
                    continue;
                Player p = Player.Players[otherChecker];
                if (IsAlliedDefensively(p))
                {
                    allies.Add(p);
                }
            }
            foreach (Player party in allies)
            {
                if (party.Relations.AtWar(attacker))
                    continue;
                if (party.IsAI)
                {
                    // Vassals always honor the call; other AI allies decide for themselves.
                    bool honorAlliance = party.Relations.IsDirectOrIndirectVassalOf(this.Player) ? true :  party.AIPlayer.AIRelations.HonorDefensiveAlliance(attacker, Player);
                    if (honorAlliance)
                    {
                        party.Relations.DeclareWar(attacker, null, WarRecord.Reason.DefensiveAlliance);
                        LinkAllyWarRecord(party, attacker);

                        if (Player.IsHuman)
                        {
                            string honoredMessage = TextManager.Translate("UI Other Honored Alliance");
                            string magnanimous = TextManager.Translate("UI Other Honored Alliance Speech");
                            DiplomaticMessage mes = new DiplomaticMessage(party, TextManager.Translate("UI Alliance Honored"),
                                honoredMessage, magnanimous, attacker);
                            Player.AddMessage(mes);
                        }

                    }
                    else
                    {
                        if (Player.IsHuman)
                        {
                            string unhonoredMessage = TextManager.Translate("UI Alliance Not Honored Mes");
                            string fake = TextManager.Translate("UI Alliance Not Honored Speech");
                            DiplomaticMessage mes = new DiplomaticMessage(party, TextManager.Translate("UI Alliance Not Honored Title"),
                            unhonoredMessage, fake);
                            Player.AddMessage(mes);
                        }

                        // A refusal ends the defensive alliances both ways and lowers our AI's
                        // view of the ally.
                        DefensiveAllianceNotHonored(party);
                        //we make the target not like us as much
                        Player.AIPlayer.AIRelations.DefensiveAllianceNotHonoured(party, attacker);
                    }
                }
                else
                {
                    // Human vassals are summoned without a choice; other human allies are asked
                    // through an HonorAlliance message.
                    if (party.Relations.IsDirectOrIndirectVassalOf(Player))
                    {
                        string title = TextManager.Translate("DIP Summoned To War Title");
                        string msg = TextManager.Translate("DIP Summoned To War Msg");
                        string spch = TextManager.Translate("DIP Summoned To War Speech");
                        DiplomaticMessage mes = new DiplomaticMessage(Player, title, msg, spch, attacker);
                        party.AddMessage(mes);
                        party.Relations.DeclareWar(attacker, null, WarRecord.Reason.DefensiveAlliance);
                        LinkAllyWarRecord(party, attacker);
                    }
                    else
                    {
                        HonorAlliance ha = new HonorAlliance(party, Player, attacker);
                        party.AddMessage(ha);
                    }
                }
            }
        }
        #endregion



    }
}
