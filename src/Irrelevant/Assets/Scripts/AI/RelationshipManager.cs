using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// How an AI player feels about every other player (liking and trust, each from -1 to 1),
    /// the stance it takes toward each, and its answers to their proposals.
    /// </summary>
    [Serializable]
    public class RelationshipManager
    {
        public enum Feeling { VSmall, Small, Medium, Large, Huge }

        /// <summary>
        /// Military and economic strength of a player's side and of the enemies it is at war with.
        /// </summary>
        public class WarStrength
        {
            public int ourStrengthMil, ourStrengthEc, allianceTotalMil, enemyTotalAgainstUsMil, enemyTotalAgainstUsEc;

            public WarStrength(Player p)
            {
                ourStrengthMil = IntellManager.GetMilitaryStrength(p);
                ourStrengthEc = IntellManager.GetEconomicStrength(p);
                allianceTotalMil = ourStrengthMil;
                foreach (Player ally in p.Relations.GetAllyList())
                    allianceTotalMil += IntellManager.GetMilitaryStrength(ally);
                foreach (Player enemy in p.Relations.GetActiveEnemyList()) {
                    enemyTotalAgainstUsMil += IntellManager.GetMilitaryStrength(enemy);
                    enemyTotalAgainstUsEc += IntellManager.GetEconomicStrength(enemy);
                }
            }
        }

        public static float LikesToValue(Feeling f)
        {
            switch (f) {
                case Feeling.VSmall: return 0.02f;
                case Feeling.Small: return 0.05f;
                case Feeling.Medium: return 0.1f;
                case Feeling.Large: return 0.2f;
                default: return 0.4f;
            }
        }

        [NonSerialized]
        AIPlayer aiPlayer;
        int playerIdx;
        List<float> liking = new List<float>();
        List<float> trust = new List<float>();
        List<DiplomaticStance> stances = new List<DiplomaticStance>();
        [NonSerialized]
        Negotiator negotiator;
        /// <summary>
        /// Makes this player's proposals to the others at the end of each turn.
        /// </summary>
        OfferInitiator offerInitiator;

        public List<Player> AttackThisTurn = new List<Player>();
        public List<Player> PrepareToAttack = new List<Player>();
        /// <summary>
        /// Players this one expects to be attacked by.
        /// </summary>
        public List<Player> ExpectedToAttack = new List<Player>();

        RelationshipManager() { }

        public RelationshipManager(AIPlayer ap)
        {
            aiPlayer = ap;
            playerIdx = ap.Player.Index;
            negotiator = new Negotiator();
            offerInitiator = new OfferInitiator(ap, this, negotiator);
            OnNumPlayersChanged();
        }

        Player Player { get { return Player.Players[playerIdx]; } }

        public void OnDeserialized(AIPlayer ap)
        {
            aiPlayer = ap;
            negotiator = new Negotiator();
            if (offerInitiator == null) offerInitiator = new OfferInitiator(ap, this, negotiator);
            else offerInitiator.OnDeserialized(ap, negotiator);
            OnNumPlayersChanged();
        }

        public void OnNumPlayersChanged()
        {
            while (liking.Count < Player.Players.Count) {
                liking.Add(0);
                trust.Add(0);
                stances.Add(DiplomaticStance.Neutral);
            }
        }

        public float GetLiking(Player p) { return liking[p.Index]; }
        public float GetTrust(Player p) { return trust[p.Index]; }
        public DiplomaticStance GetStance(Player p) { return stances[p.Index]; }

        static void Change(List<float> values, Player p, float amount)
        {
            values[p.Index] = Math.Max(-1, Math.Min(1, values[p.Index] + amount));
        }

        public void IncreaseLiking(Player p, Feeling f) { Change(liking, p, LikesToValue(f)); }
        public void ReduceLiking(Player p, Feeling f) { Change(liking, p, -LikesToValue(f)); }
        public void IncreaseTrust(Player p, Feeling f) { Change(trust, p, LikesToValue(f)); }
        public void ReduceTrust(Player p, Feeling f) { Change(trust, p, -LikesToValue(f)); }

        /// <summary>
        /// Every known player gets a stance from war or peace, liking and relative strength; the
        /// ones to attack are listed.
        /// </summary>
        public void DoTurn()
        {
            OnNumPlayersChanged();
            AttackThisTurn.Clear();
            PrepareToAttack.Clear();
            ExpectedToAttack.Clear();
            Player me = Player;
            int ours = IntellManager.GetMilitaryStrength(me);
            foreach (Player p in Player.Players) {
                if (p == me || p.Eliminated || !me.Relations.Known(p)) continue;
                int theirs = IntellManager.GetMilitaryStrength(p);
                DiplomaticStance s = DecideStance(me, p, ours, theirs);
                stances[p.Index] = s;
                if (s == DiplomaticStance.Attack || s == DiplomaticStance.Crush || s == DiplomaticStance.ContinueWar)
                    AttackThisTurn.Add(p);
                else if (s == DiplomaticStance.PrepareToAttack)
                    PrepareToAttack.Add(p);
                if (p.Relations.AtWar(me) || (p.AIPlayer != null && p.AIPlayer.AIRelations.GetLiking(me) < -0.5f))
                    ExpectedToAttack.Add(p);
                // feelings drift back toward indifference
                liking[p.Index] *= 0.98f;
            }
            offerInitiator.MakeOffers();
        }

        DiplomaticStance DecideStance(Player me, Player p, int ours, int theirs)
        {
            float like = liking[p.Index];
            if (me.Relations.AtWar(p)) {
                if (ours > theirs * 3) return DiplomaticStance.Crush;
                if (ours * 2 < theirs) return DiplomaticStance.SeekTerms;
                if (ours * 3 < theirs * 2) return DiplomaticStance.OfferEqualPeace;
                if (ours > theirs * 2) return DiplomaticStance.OfferTerms;
                return DiplomaticStance.ContinueWar;
            }
            if (me.Relations.IsAlliedDefensively(p)) return DiplomaticStance.Support;
            if (p.Faction.IsRebelOrBandit && ours > theirs) return DiplomaticStance.Attack;
            // A player not liked (below 0.1) and less than half as strong is prepared against; from the
            // next turn on the attack is made: AIPlayer.MakeWarDeclarations declares war as a stack enters its land.
            if (like < 0.1f && ours > theirs * 2 && !me.Relations.ShouldKeepPeaceWith(p))
                return stances[p.Index] == DiplomaticStance.PrepareToAttack || stances[p.Index] == DiplomaticStance.Attack ? DiplomaticStance.Attack : DiplomaticStance.PrepareToAttack;
            if (like < -0.2f || (CareAboutOtherWinning(p) && ours > theirs)) return DiplomaticStance.Weaken;
            if (like > 0.3f) return DiplomaticStance.ImproveRelations;
            return DiplomaticStance.Neutral;
        }

        /// <summary>
        /// The players at war with this one, those it means to attack, and those it expects to
        /// attack it.
        /// </summary>
        public List<Player> RealAndPotentialEnemies()
        {
            List<Player> res = Player.Relations.GetEnemyList();
            foreach (Player p in PrepareToAttack) if (!res.Contains(p)) res.Add(p);
            foreach (Player p in ExpectedToAttack) if (!res.Contains(p)) res.Add(p);
            return res;
        }

        /// <summary>
        /// Close to a victory of any kind.
        /// </summary>
        public bool FactionIsWinning(Player p)
        {
            VPCounter vp = p.VPCounter;
            return vp.ConquestVictoryPercent * 2 >= GeneralRules.ConquestVictoryPercentRequired ||
                vp.SOHVictoryPercent * 2 >= GeneralRules.SOHVictoryPercentRequired ||
                vp.CultureVPS * 2 >= GeneralRules.CultureVPSRequired;
        }

        public bool CareAboutOtherWinning(Player p)
        {
            return p != Player && FactionIsWinning(p);
        }

        public bool WantsPeace(Player p)
        {
            DiplomaticStance s = GetStance(p);
            return s == DiplomaticStance.SeekTerms || s == DiplomaticStance.OfferEqualPeace || s == DiplomaticStance.OfferTerms ||
                (!Player.Relations.AtWar(p) && s != DiplomaticStance.PrepareToAttack && s != DiplomaticStance.Attack);
        }

        public bool WantToEmbargo(Player p)
        {
            DiplomaticStance s = GetStance(p);
            return s == DiplomaticStance.Weaken || s == DiplomaticStance.Crush || GetLiking(p) < -0.5f;
        }

        /// <summary>
        /// Only to a much stronger player that is not disliked.
        /// </summary>
        public bool WillingToBecomeVassal(Player overlord)
        {
            return GetLiking(overlord) >= 0 && IntellManager.GetMilitaryStrength(overlord) > 3 * IntellManager.GetMilitaryStrength(Player);
        }

        /// <summary>
        /// A war on a player that becomes the vassal of a liked or stronger lord is not worth going on.
        /// </summary>
        public bool ShouldStopAttackingVassal(Player vassal, Player newOverlord)
        {
            return GetLiking(newOverlord) > 0 || IntellManager.GetMilitaryStrength(newOverlord) > IntellManager.GetMilitaryStrength(Player);
        }

        /// <summary>
        /// An ally is helped when it is trusted at least as much as the attacker is liked, and the
        /// attacker is not overwhelmingly strong.
        /// </summary>
        public bool HonorDefensiveAlliance(Player attacker, Player ally)
        {
            if (GetTrust(ally) < GetLiking(attacker)) return false;
            return IntellManager.GetMilitaryStrength(attacker) < 3 * (IntellManager.GetMilitaryStrength(Player) + IntellManager.GetMilitaryStrength(ally));
        }

        public void DefensiveAllianceHonoured(Player ally, Player attacker)
        {
            IncreaseTrust(ally, Feeling.Large);
            IncreaseLiking(ally, Feeling.Medium);
        }

        public void DefensiveAllianceNotHonoured(Player ally, Player attacker)
        {
            ReduceTrust(ally, Feeling.Huge);
            ReduceLiking(ally, Feeling.Large);
        }

        /// <summary>
        /// The worth to this player of the items: what it gives costs it, what it receives gains it.
        /// </summary>
        public float ValueOfItemSet(IEnumerable<NegotiationItem> items, bool giving, bool useRelationship)
        {
            float v = 0;
            foreach (NegotiationItem ni in items)
                v += giving ? OfferEvaluator.CostToGiveItem(ni, Player, useRelationship) : OfferEvaluator.ValueOfReceivedItem(ni, Player, useRelationship);
            return v;
        }

        /// <summary>
        /// A declaration is the proposer's to make: it is taken, with a reply to it. A proposal whose
        /// single payments come to more than the paying side holds, on either side, is declined.
        /// Accepts a proposal that gains this player more than it costs. One that gains something,
        /// but less than it costs, is countered with the same terms and this player's own single
        /// payment lowered by the difference, the rest (all of it, when the deal has none of ours)
        /// asked of the other side by raising its single payment (or adding one of that much, when
        /// the deal has none), when the other can pay it with the deal's single payments; else declined.
        /// </summary>
        public Response RespondToOffer(Negotiation neg)
        {
            if (neg.Status == Negotiation.StatusType.Declaration)
                return new Response(Response.ResponseType.Accept, DipSpeech.RespondToDeclaration(Player, neg));
            Player other = neg.Proposer == Player ? neg.Listener : neg.Proposer;
            if (new[] { Player, other }.Any(p => neg.ItemsOffered.Concat(neg.ItemsDemanded).OfType<NegotiationSinglePayment>().Where(x => x.Giver == p).Sum(x => x.EditableAmount) > Math.Max(p.Money, 0)))
                return new Response(Response.ResponseType.Decline, DipSpeech.DeclineOffer(Player, neg));
            bool weGive = neg.Listener == Player;
            float gain = ValueOfItemSet(weGive ? neg.ItemsOffered : neg.ItemsDemanded, false, true);
            float cost = ValueOfItemSet(weGive ? neg.ItemsDemanded : neg.ItemsOffered, true, true);
            if (gain > cost || (gain == cost && GetLiking(other) > 0))
                return new Response(Response.ResponseType.Accept, DipSpeech.AcceptOffer(Player, neg));
            int shortfall = (int)Math.Ceiling(cost - gain) + 1;
            if (gain > 0 && neg.Listener == Player && shortfall - neg.ItemsDemanded.OfType<NegotiationSinglePayment>().Sum(p => p.EditableAmount) + neg.ItemsOffered.OfType<NegotiationSinglePayment>().Sum(p => p.EditableAmount) <= other.Money)
            {
                Negotiation counter = new Negotiation(neg);
                NegotiationSinglePayment ours = counter.ItemsOffered.OfType<NegotiationSinglePayment>().FirstOrDefault();
                if (ours != null && ours.EditableAmount > shortfall)
                    ours.EditableAmount -= shortfall;
                else
                {
                    if (ours != null)
                    {
                        shortfall -= ours.EditableAmount;
                        counter.DeleteItem(ours);
                    }
                    NegotiationSinglePayment payment = counter.ItemsDemanded.OfType<NegotiationSinglePayment>().FirstOrDefault();
                    if (payment != null)
                        payment.EditableAmount += shortfall;
                    else if (shortfall > 0)
                        counter.AddDemandItem(new NegotiationSinglePayment(shortfall, other, Player));
                }
                return new Response(Response.ResponseType.Counter, DipSpeech.CounterOffer(Player, counter)) { CounterOffer = counter };
            }
            return new Response(Response.ResponseType.Decline, DipSpeech.DeclineOffer(Player, neg));
        }

        public void NegotiationConcluded(Negotiation neg, Response.ResponseType result)
        {
            Player other = neg.Proposer == Player ? neg.Listener : neg.Proposer;
            if (result == Response.ResponseType.Accept)
                IncreaseLiking(other, Feeling.Small);
            else if (neg.Proposer == Player)
                ReduceLiking(other, Feeling.VSmall);
        }
    }
}
