#region -- namespaces --
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
#endregion

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// Class to help AI to estimate the value of a diplomatic offer
    /// That may be what the AI receives or what it needs to give away
    /// This helps the AI to clarify how it feels about things like alliances (alliances with powerful nations are good)
    /// </summary>
    public static class OfferEvaluator
    {
        /// <summary>
        /// Discount factor applied per turn when future amounts are turned into a present value. At
        /// 0.9 a payment due one turn later counts for 90% of one paid now.
        /// </summary>
        public const float DefaultDiscountRate = 0.9f;

        /// <summary>
        /// Dispatches on the runtime type of the item and returns what handing it over costs
        /// valuingPlayer. Unmatched item types fall through and cost 0. Checks run in order and the
        /// first match wins, so a type listed twice only ever reaches its first branch.
        /// </summary>
        public static float CostToGiveItem(NegotiationItem ni, Player valuingPlayer, bool useRelationship)
        {
            if (ni is NegotiationSinglePayment)
                return CostOfGivingSinglePayment(ni as NegotiationSinglePayment, valuingPlayer, useRelationship);

            if (ni is NegotiationRegularPayment)
                return CostOfGivingRegularPayment(ni as NegotiationRegularPayment, valuingPlayer, useRelationship);

            if (ni is NegotiationMakePeace)
                return CostOfGivingPeace(ni as NegotiationMakePeace, valuingPlayer, useRelationship);

            if (ni is NegotiationNonAggression)
                return CostOfGivingNonAggression(ni as NegotiationNonAggression, valuingPlayer, useRelationship);

            if (ni is NegotiationDefensiveAlliance)
                return CostOfGivingDefensiveAlliance(ni as NegotiationDefensiveAlliance, valuingPlayer, useRelationship);

            if (ni is NegotiationAttackPlayer)
                return CostOfGivingAttackPlayer(ni as NegotiationAttackPlayer, valuingPlayer, useRelationship);

            if (ni is NegotiationBecomeVassal)
                return CostOfGivingBecomeVassal(ni as NegotiationBecomeVassal, valuingPlayer, useRelationship);

            if (ni is NegotiationRecognizeEmperor)
                return CostOfGivingRecognizeEmperor(ni as NegotiationRecognizeEmperor, valuingPlayer, useRelationship);

            if (ni is NegotiationRevealCapital)
                return CostOfGivingRevealCapital(ni as NegotiationRevealCapital, valuingPlayer, useRelationship);

            if (ni is NegotiationEnemyLocations)
                return CostOfGivingEnemyLocations(ni as NegotiationEnemyLocations, valuingPlayer, useRelationship);

            if (ni is NegotiationAttackPlayer)
                return CostOfGivingAttackPlayer(ni as NegotiationAttackPlayer, valuingPlayer, useRelationship);

            if (ni is NegotiationGiveSettlement)
                return CostOfGivingSettlement(ni as NegotiationGiveSettlement, valuingPlayer, useRelationship);

            if (ni is NegotiationLiftTradeEmbargo)
                return CostOfLiftingTradeEmbargo(ni as NegotiationLiftTradeEmbargo, valuingPlayer, useRelationship);

            if (ni is NegotiationMilitarySupport)
                return CostOfGivingMilitarySupport(ni as NegotiationMilitarySupport, valuingPlayer, useRelationship);

            if (ni is NegotiationGiveUnits)
                return CostOfGivingUnits(ni as NegotiationGiveUnits, valuingPlayer, useRelationship);

            if (ni is NegotiationMarriageAlliance)
                return CostOfGivingMarriageAlliance(ni as NegotiationMarriageAlliance, valuingPlayer, useRelationship);

            if (ni is NegotiationGiveCapabilityItem)
                return CostOfGivingCapabilityItem(ni as NegotiationGiveCapabilityItem, valuingPlayer, useRelationship);

            if (ni is NegotiationAllowRecruitment)
                return CostOfGivinRecruitmentRights(ni as NegotiationAllowRecruitment, valuingPlayer, useRelationship);

            if (ni is NegotiationAttackPlace)
                return CostOfAttackingPlace(ni as NegotiationAttackPlace, valuingPlayer, useRelationship);

            if (ni is NegotiationReturnPrisoners)
                return CostOfReturningPrisoners(ni as NegotiationReturnPrisoners, valuingPlayer, useRelationship);

            if (ni is NegotiationStopAttacking)
                return CostOfStoppingAttacks(ni as NegotiationStopAttacking, valuingPlayer, useRelationship);

            return 0;
        }

        /// <summary>
        /// Mirror of CostToGiveItem for the receiving side: dispatches on item type and returns
        /// what getting the item is worth. Unmatched types are worth 0, and the first matching
        /// branch wins.
        /// </summary>
        public static float ValueOfReceivedItem(NegotiationItem ni, Player valuingPlayer, bool useRelationship = true)
        {
            if (ni is NegotiationSinglePayment)
                return ValueOfReceivingSinglePayment(ni as NegotiationSinglePayment, valuingPlayer, useRelationship);

            if (ni is NegotiationRegularPayment)
                return ValueOfReceivingRegularPayment(ni as NegotiationRegularPayment, valuingPlayer, useRelationship);

            if (ni is NegotiationMakePeace)
                return ValueOfReceivingPeace(ni as NegotiationMakePeace, valuingPlayer, useRelationship);

            if (ni is NegotiationNonAggression)
                return ValueOfReceivingNonAggression(ni as NegotiationNonAggression, valuingPlayer, useRelationship);

            if (ni is NegotiationDefensiveAlliance)
                return ValueOfReceivingDefensiveAlliance(ni as NegotiationDefensiveAlliance, valuingPlayer, useRelationship);

            if (ni is NegotiationAttackPlayer)
                return ValueOfReceivingAttackPlayer(ni as NegotiationAttackPlayer, valuingPlayer, useRelationship);

            if (ni is NegotiationBecomeVassal)
                return ValueOfReceivingBecomeVassal(ni as NegotiationBecomeVassal, valuingPlayer, useRelationship);

            if (ni is NegotiationRecognizeEmperor)
                return ValueOfReceivingRecognzieEmperor(ni as NegotiationRecognizeEmperor, valuingPlayer, useRelationship);

            if (ni is NegotiationRevealCapital)
                return ValueOfReceivingRevealCapital(ni as NegotiationRevealCapital, valuingPlayer, useRelationship);

            if (ni is NegotiationEnemyLocations)
                return ValueOfReceivingEnemyLocations(ni as NegotiationEnemyLocations, valuingPlayer, useRelationship);

            if (ni is NegotiationAttackPlayer)
                return ValueOfReceivingAttackPlayer(ni as NegotiationAttackPlayer, valuingPlayer, useRelationship);

            if (ni is NegotiationLiftTradeEmbargo)
                return ValueOfReceivingLiftTradeEmbargo(ni as NegotiationLiftTradeEmbargo, valuingPlayer, useRelationship);

            if (ni is NegotiationGiveSettlement)
                return ValueOfReceivinggSettlement(ni as NegotiationGiveSettlement, valuingPlayer, useRelationship);

            if (ni is NegotiationMilitarySupport)
                return ValueOfReceivingMilitarySupport(ni as NegotiationMilitarySupport, valuingPlayer, useRelationship);

            if (ni is NegotiationGiveUnits)
                return ValueOfReceivingUnits(ni as NegotiationGiveUnits, valuingPlayer, useRelationship);

            if (ni is NegotiationMarriageAlliance)
                return ValueOfReceivingMarriageAlliance(ni as NegotiationMarriageAlliance, valuingPlayer, useRelationship);

            if (ni is NegotiationGiveCapabilityItem)
                return ValueOfReceivingCapabilityItem(ni as NegotiationGiveCapabilityItem, valuingPlayer, useRelationship);

            if (ni is NegotiationAllowRecruitment)
                return ValueOfReceivingRecruitmentRights(ni as NegotiationAllowRecruitment, valuingPlayer, useRelationship);

            if (ni is NegotiationAttackPlace)
                return ValueOfReceivingAttackPlace(ni as NegotiationAttackPlace, valuingPlayer, useRelationship);

            if (ni is NegotiationReturnPrisoners)
                return ValueOfReceivingReturnedPrisoners(ni as NegotiationReturnPrisoners, valuingPlayer, useRelationship);

            if (ni is NegotiationStopAttacking)
                return ValueOfReceivingHavingAttackStop(ni as NegotiationStopAttacking, valuingPlayer, useRelationship);

            return 0;
        }

        /// <summary>
        /// Discounted a value (typically an amount of money we will get) by the discount rate
        /// Such that receiving the value immediately is worth the amount
        /// And receiving the value in X turns is less
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="turns"></param>
        /// <returns></returns>
        public static float DiscountedValue(float amount, int turns, float discountRate)
        {
            // Finite geometric series 1 + r + r^2 + ... + r^(turns-1). With amount 100, turns 3
            // and r 0.9 the sum is (1 - 0.729)/0.1 = 2.71, so the result is 271. Turns 0 gives 0.
            // A discountRate of exactly 1 divides zero by zero and yields NaN.
            float net = (1 - Mathf.Pow(discountRate, turns))/(1 - discountRate);
            net *= amount;
            return net;
        }

        /// <summary>
        /// Base value for a given amount of ammount
        /// Relative to the ammount we currently earn, and have in savings
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static float BaseValue(Player p)
        {
            // Money on hand counts at a tenth of its value, added to income. With income 50 and
            // savings 300 the base value is 80. Negative savings are ignored rather than
            // subtracted.
            float bv = p.ExpectedIncome();
            if (p.Money > 0)
                bv += p.Money/10;

            return bv;

        }

        /// <summary>
        /// We will only make long truces with players that
        /// we think are somewhat honorable and trustworthy
        /// </summary>
        /// <param name="player"></param>
        /// <param name="p"></param>
        /// <returns></returns>
        public static int MaxTurnsToTreaty(Irrelevant.Assets.Scripts.CoreGame.Players.Player player, Player p)
        {
            // Trust is read as a value in roughly -1..1. The result runs from 0 turns at trust -1,
            // through 15 at trust 0, up to 45 at trust 1. For example, trust 0.5 gives 30 and
            // trust -0.4 gives 9.
            float trust = player.AIPlayer.AIRelations.GetTrust(p);
            if (trust < 0)
                return (int)(15 + 15*trust);
            else
                return (int)(15 + 30*trust);
        }

        /// <summary>
        /// Estimates how much victim gains from aggressor promising not to attack for agreeTurns
        /// turns. It returns 0 when no turns are promised, when victim already intends to crush
        /// aggressor, or when aggressor shows no strength at all. It returns a flat 10 when no
        /// settlement is at risk.
        /// </summary>
        public static float ValuePeace(Player victim, Player aggresssor, int agreeTurns)
        {
            // If we don't even have to promise not to attack the player, then this is useless
            if (agreeTurns == 0)
                return 0;

            // If we intend to crush the player, then peace isn't going to do us much good
            if (victim.AIPlayer.AIRelations.GetStance(aggresssor) == DiplomaticStance.Crush)
                return 0;

            // Threat blends military strength with a quarter of economic strength. Both sides use
            // the same blend so the two figures can be compared.
            float aggressorThreat = (IntellManager.GetMilitaryStrength(aggresssor));
            aggressorThreat += (IntellManager.GetEconomicStrength(aggresssor)/4);
            if (aggressorThreat == 0)
                return 0;

            // How threatening are we comprared to him?
            float ourStrength = IntellManager.GetMilitaryStrength(victim);
            ourStrength += (IntellManager.GetEconomicStrength(victim)/4);

            // If aggressor is at war with us, then we probably care less
            if (aggresssor.Relations.AtWar(victim))
            {
                // Both sides are at war here, so each enemy count is at least one and is used as
                // is. Strength is split evenly across the enemies each side is fighting.
                aggressorThreat /= (aggresssor.Relations.GetNumberOfActiveEnemies());
                ourStrength /= (victim.Relations.GetNumberOfActiveEnemies());
            }
            else
            {
                // The +1 counts this pair as a potential enemy and keeps the divisor from being
                // zero when a side has no active enemies.
                aggressorThreat /= (aggresssor.Relations.GetNumberOfActiveEnemies() + 1);
                ourStrength /= (victim.Relations.GetNumberOfActiveEnemies() + 1);
            }


            // Go over locations he may attack us from, and sums up their importance
            // Also get the average position of the ones he may attack
            // And we consider him a threat if the defense value is not higher than the total standing army
            float concern = 0;
            SPos avgThreatPos = new SPos(0, 0);
            float avgOurDefense = 0;
            int numPoints = 0;
            // A settlement counts as exposed only when its garrison and walls fall below
            // aggressor's spread-out threat. The second loop below must use the same test, or the
            // distance sum would no longer match numPoints.
            foreach (Settlement set in victim.AIPlayer.IntellManager.SettlementsUnderThreatFrom(aggresssor))
            {
                float threatPotential = AIValuer.GetDefenseValueGarrisonAndWalls(set);
                if (threatPotential < aggressorThreat)
                {
                    concern += AIValuer.ValueOfSettlement(set);
                    avgOurDefense += AIValuer.GetDefenseValueGarrisonAndWalls(set);
                    avgThreatPos += set.Square;
                    numPoints++;
                }
            }

            // If there are no points that we are worried aboout, then just give +10 on consideration
            if (numPoints == 0)
                return 10;

            // Finally get average our defense and average position
            avgOurDefense /= numPoints;
            // This turns the summed squares into their centroid. It relies on SPos supporting
            // division by an int.
            avgThreatPos /= numPoints;

            // Now calc the average distance from each other
            // For how many units we will be busy potentially
            int sumDist = 0;

            foreach (Settlement set in victim.AIPlayer.IntellManager.SettlementsUnderThreatFrom(aggresssor))
            {
                float threatPotential = AIValuer.GetDefenseValueGarrisonAndWalls(set);
                if (threatPotential < aggressorThreat)
                {
                    int dist = avgThreatPos.Distance(set.Square);
                    sumDist += dist;
                }
            }

            // The summed distance is divided by numPoints - 1, not numPoints. With a single
            // exposed settlement the spread is treated as 0.
            int avgDistance = numPoints > 1 ? sumDist/(numPoints - 1) : 0;

            // Now, estimate how long it will take him to attack us
            // He probably doesn't have his whole military to attack us with
            // And it depends on how many points he may attack us from
            float frac = aggressorThreat/(ourStrength + avgOurDefense);
            // This is how much we get in increased duration for each new threat (in turns) (nominally)
            float distMod = frac*0.2f;
            int avgUnitSpeed = 4; // Nominal unit speed
            // Every avgUnitSpeed squares of spread requires one more defending group, rounded up.
            // It is clamped to at least 1 so the divide below never hits zero.
            int unitsNeeded = Cydato.Utils.DivideRoundingUp(avgDistance, avgUnitSpeed);
            Cydato.Utils.ClampMin(ref unitsNeeded, 1);

            // So, by stretching our units out to double the distance they were supposed be, we can get 1 more turns time (nominally)
            // Modify the distMod to take this into account
            distMod /= unitsNeeded;


            // Minium 1
            int duration = (int)(numPoints/distMod);
            // numPoints / distMod estimates how many turns the attack would take to land. The
            // result is kept at a minimum of 1 turn.
            Cydato.Utils.ClampMin(ref duration, 1);

            // The promise only matters for as long as it lasts, so a shorter agreement caps the
            // duration.
            if (agreeTurns > 0 && agreeTurns < duration)
                duration = agreeTurns;

            // Finally, all the concern we have is spread out over the distance between now and when the enemy will attack us
            float val = concern*Mathf.Sqrt(agreeTurns);
            // Concern grows with the square root of the promised turns and is then scaled down by
            // 20. For example, concern 400 over 16 turns gives 400*4/20 = 80.
            val /= 20;


            // As a roughness way to calc it, discount turn value with decay, for as many turns as he will be a threat
            for (int i = 0; i < duration - 1; i++)
                val *= DefaultDiscountRate*DefaultDiscountRate;

            return val;
        }

        /// <summary>
        /// Present value of amountPerTurn received for numTurns turns, discounted harder and capped
        /// sooner the less giver is trusted. A numTurns of 0 is treated as open-ended and falls
        /// back to the trust cap. When useRelationship is false, trust is taken as 1, giving rate
        /// 0.9 and a cap of 50 turns.
        /// </summary>
        public static float ValueOfReceivingRegularPayment(Player valuingPlayer, Player giver, int amountPerTurn, int numTurns, bool useRelationship = true)
        {
            float discountRate = DefaultDiscountRate;
            // We will only count long payment periods from players that
            // we think are somewhat honorable and trustworthy
            int maxTurnsTo = 50;
            float liking = useRelationship ? valuingPlayer.AIPlayer.AIRelations.GetTrust(giver) : 1.0f;
            if (liking > 0)
            {
                // Positive trust lowers the rate by at most 0.1. Trust 0.5 gives rate 0.85 and a
                // cap of 15 + 17 = 32 turns.
                discountRate -= (1 - liking)*0.1f;
                maxTurnsTo = 15 + (int)(liking*35);
            }
            else
            {
                // Distrust lowers the rate by 0.1 to 0.3. Trust -0.5 gives rate 0.7 and a cap of
                // 15 - 15 = 0 turns, which is then raised to 1.
                discountRate -= (0.1f + (-liking)*0.2f);
                discountRate = Mathf.Max(0, discountRate);
                maxTurnsTo = 15 + (int)(liking*30);
                maxTurnsTo = Mathf.Max(1, maxTurnsTo);
            }

            int offeredTurns = numTurns;
            if (offeredTurns == 0 || offeredTurns > maxTurnsTo)
                offeredTurns = maxTurnsTo;

            float net = DiscountedValue(amountPerTurn, offeredTurns, discountRate);

            return net;
        }

        /// <summary>
        /// Learning where giver's capital is has value only if it exists and is still unexplored.
        /// The value is capped at 100 and also at a tenth of each side's economic strength, using
        /// integer division.
        /// </summary>
        public static float ValueOfReceivingCapitalLocation(Player valuingPlayer, Player giver, bool useRelationship = true)
        {
            float val = 0;
            if (giver.Capital == null)
                return 0;

            if (valuingPlayer.Knowledge.Explored(giver.Capital.Square))
                return 0;

            val = 100f;
            int ourStrength = IntellManager.GetEconomicStrength(valuingPlayer);
            if (val > ourStrength/10)
                val = ourStrength/10;
            int theirStrength = IntellManager.GetEconomicStrength(giver);
            if (val > theirStrength/10)
                val = theirStrength/10;

            return val;

        }

        #region -- costs --

        private static float CostOfGivingRevealCapital(NegotiationRevealCapital negotiationRevealCapital, Player valuingPlayer,
            bool useRelationship)
        {
            return 0;
        }

        /// <summary>
        /// Recognizing another emperor starts at one base value. It doubles when the giver ranks in
        /// the top three in either victory track. A further base value is added when the giver has
        /// recognized no one and is near the settlement count tied to authority less the
        /// recognition penalty.
        /// </summary>
        private static float CostOfGivingRecognizeEmperor(NegotiationRecognizeEmperor nre, Player valuingPlayer, bool useRelationship)
        {
            float bv = BaseValue(valuingPlayer);
            float cost = bv;

            // if the giver has a high score/vp, then this is much more embarrassing
            if (nre.Giver.VPCounter.SOHRank <= 3 || nre.Giver.VPCounter.ConquestRank <= 3)
                cost *= 2;

            // if we are already the emperor, then stepping down is far worse
            if (nre.Giver.Relations.RecognizedEmperorIndex == -1 &&
                Settlement.NumSettlements(nre.Giver) >=
                nre.Giver.GetAuthority() - GeneralRules.RecognizeOtherEmperorPenalty - 1)
                cost += bv;

            return cost;
        }

        /// <summary>
        /// Becoming a vassal costs one base value. On top of that comes either the value of peace
        /// with the current overlord that would be lost, or half a base value when there is no
        /// overlord. The worth of a 50-turn alliance with the new overlord is then taken off. The
        /// result is never below 0.
        /// </summary>
        private static float CostOfGivingBecomeVassal(NegotiationBecomeVassal nbv, Player valuingPlayer, bool useRelationship)
        {
            Player overlord = nbv.Receiver;

            // We don't get rich off being a vassal, but getting a mini
            // version of our current fraction would go a long way
            // Also being vassaled away means we also stop being the vassal of those we are already a vassalt of
            float cost = BaseValue(valuingPlayer);

            if (valuingPlayer.Relations.IsVassal)
            {
                // OverlordIndex is used directly as an index into Player.Players.
                Player prevOverlord = Player.Players[valuingPlayer.Relations.OverlordIndex];
                float peaceVal = ValuePeace(valuingPlayer, prevOverlord, 100);
                cost += peaceVal;

            }
            else
                cost += cost/2;

            // Also include the value we would get from being directly aligned with our new overlord
            cost -= ValueOfReceivingDefensiveAlliance(valuingPlayer, overlord, 50, false);

            if (cost < 0)
                cost = 0;


            return cost;
        }

        private static float CostOfGivingAttackPlayer(NegotiationAttackPlayer nap, Player valuingPlayer, bool useRelationship)
        {
            Player target = nap.Target;
            RelationshipManager rm = valuingPlayer.AIPlayer.AIRelations;

            int theirMilitaryPower = IntellManager.GetMilitaryStrength(target);
            int theirEconomicPower = IntellManager.GetEconomicStrength(target);
            int theirNumEnemies = target.Relations.NumActiveEnemies();

            int ourMilitaryPower = IntellManager.GetMilitaryStrength(valuingPlayer);
            int ourEconomicPower = IntellManager.GetEconomicStrength(valuingPlayer);
            int ourNumEnemies = valuingPlayer.Relations.NumActiveEnemies();

            // Calc how tough it is to attack them vs how tough they are to attack us
            int theirPower = (theirEconomicPower + theirMilitaryPower)/(theirNumEnemies + 1);
            int ourPower = (ourEconomicPower + ourMilitaryPower)/(ourNumEnemies + 1);
            // Each side's combined power is divided by its enemy count plus one, and the gap
            // between them is the starting cost. It goes negative when we are stronger, which is
            // why a floor is applied below.
            float cost = theirPower - ourPower;

            // If their military is way better than our military, this is costly no matter what
            if (theirMilitaryPower/(theirNumEnemies + 1) > 1.5f*(ourMilitaryPower/(ourNumEnemies + 1)))
                cost *= 3;

            cost *= 20;

            // Dont like their rivalry, just worth something
            float baseVal = BaseValue(nap.Receiver)*5;
            // The floor is five times the receiver's base value, not ours, so even an easy target
            // still costs something.
            if (cost < baseVal)
                cost = baseVal;


            DiplomaticStance st = rm.GetStance(target);

            // Attack and PrepareToAttack cut the cost to a tenth and Weaken scales it by 0.4. Only
            // the remaining stances apply liking and current war plans.
            if (st == DiplomaticStance.Attack || st == DiplomaticStance.PrepareToAttack)
                cost /= 10;
            else
                if (st == DiplomaticStance.Weaken)
                    cost *= 0.4f;
            else
            {
                // Like or dislike partner more?
                if (useRelationship)
                {
                    float mod;
                    // Liking -1 gives a multiplier of 0.5, liking 0 gives 1, and liking 1 gives 3.
                    // The more we like the target, the dearer it is to turn on them.
                    float liking = rm.GetLiking(target);
                    if (liking < 0)
                        mod = 0.5f + (liking + 1)/2;
                    else
                        mod = liking*2 + 1;
                    cost *= mod;
                }

                // If we are attacking target, or attacking a friend of target, increase the cost (to be more likely to accept)
                int additionalDesire = 0;
                // Each player we are attacking or preparing to attack adds one base value. When
                // that player is the receiver it adds five instead. A player found in both lists
                // is counted twice.
                foreach (Player p in rm.AttackThisTurn)
                {
                    if (p == nap.Receiver)
                        additionalDesire += 5;
                    else
                        additionalDesire += 1;
                }
                foreach (Player p in rm.PrepareToAttack)
                {
                    if (p == nap.Receiver)
                        additionalDesire += 5;
                    else
                        additionalDesire += 1;
                }

                // Each point of desire adds one base value to the cost
                if (additionalDesire > 0)
                    cost += BaseValue(valuingPlayer)*additionalDesire;
            }


            return cost;
        }

        private static float CostOfGivingDefensiveAlliance(NegotiationDefensiveAlliance da, Player valuingPlayer, bool useRelationship)
        {
            // Whichever party is not valuingPlayer is treated as the ally. The term is capped at
            // 60 turns, the same cap used when valuing a received alliance.
            Player otherPlayer = da.Giver == valuingPlayer ? da.Receiver : da.Giver;
            int numTurns = da.NumTurns;
            Cydato.Utils.ClampMax(ref numTurns, 60);
            return CostOfGivingDefensiveAlliance(valuingPlayer, otherPlayer, numTurns, useRelationship);

        }
        /// <summary>
        /// Cost of a defensive alliance: the expected attackers of the ally that are not yet
        /// fighting either of us, less the ally's own strength (vassals counted at a third). Half
        /// of what remains is taken and scaled by the term in units of 20 turns. For example, a gap
        /// of 1000 over 40 turns costs 500*2 = 1000.
        /// </summary>
        private static float CostOfGivingDefensiveAlliance(Player valuingPlayer, Player ally, int numTurns, bool useRelationship)
        {
            // Economic strength of giver
            int theirStrength = IntellManager.GetEconomicStrength(ally) + IntellManager.GetMilitaryStrength(ally);
            // Get strength of vassals too
            List<Player> vassals = ally.Relations.GetDirectAndIndirectVassalList();
            foreach (Player p in vassals)
                theirStrength += (IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p))/3;

            // Sum strength of enemies
            // Counting it only once per player
            int theirEnemyStrength = 0;
            foreach (Player p in ally.AIPlayer.AIRelations.ExpectedToAttack)
            {
                // Attackers already at war with the ally, or with us, add nothing new by allying,
                // so they are skipped.
                if (!p.Relations.AtWar(ally) && !valuingPlayer.Relations.AtWar(p))
                    theirEnemyStrength += (IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p));
            }
            theirEnemyStrength -= theirStrength;
            Cydato.Utils.ClampMin(ref theirEnemyStrength, 0);


            float cost = theirEnemyStrength * 0.5f;

            cost *= (numTurns/20.0f);

            return cost;

        }

        /// <summary>
        /// Cost of promising no aggression. It is non-zero only when we are attacking or preparing
        /// to attack the other player. In that case it is a third of the peace value they gain,
        /// halved again if we are only preparing.
        /// </summary>
        private static float CostOfGivingNonAggression(NegotiationNonAggression nna, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = nna.OtherPlayer(valuingPlayer);
            int totalTurns = nna.NumTurns;

            // If we already have promised no attack for a while, then we may as well just take his price
            // Since we are already committed
            // Otherwise, we may consider breaking the relation
            totalTurns -= valuingPlayer.Relations.TurnsToKeepPeace(otherPlayer);
            Cydato.Utils.ClampMin(ref totalTurns, 0);

            // If he doesn't want peace then don't really care how long it is
            // Values all we have to give for the treaty in some level
            float val = 0;
            RelationshipManager rm = valuingPlayer.AIPlayer.AIRelations;

            // If they want war, well, then we can give him peace
            // But it will be extreemely costly, because he is expecting to get peace
            if (rm.AttackThisTurn.Contains(otherPlayer) || rm.PrepareToAttack.Contains(otherPlayer))
            {
                // The full NumTurns is passed here rather than the reduced totalTurns.
                val = ValuePeace(otherPlayer, valuingPlayer, nna.NumTurns);
                val /= 3;

                if (rm.PrepareToAttack.Contains(otherPlayer))
                    val /= 2;
            }
            else
            {
                val = 0;
            }

            return val;
        }

        private static float CostOfGivingPeace(NegotiationMakePeace nmp, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = nmp.OtherPlayer(valuingPlayer);

            float cost = CostOfGivingPeace(valuingPlayer, otherPlayer, nmp.NumTurns, useRelationship);

            return cost;
        }

        /// <summary>
        /// Giving peace costs nothing when we want peace anyway. Otherwise it costs a third of what
        /// the peace is worth to the other side.
        /// </summary>
        private static float CostOfGivingPeace(Player valuingPlayer, Player otherPlayer, int numTurns, bool useRelationship)
        {
            float cost;
            // Cost is same as value (compare to value of peace calcs on other side)
            if (valuingPlayer.AIPlayer.AIRelations.WantsPeace(otherPlayer))
                // This is a sho-in, since they will likt it anyway
                cost = 0;
            else
            {
                // We pay the nominal valie of peace on warning and willingness scales
                cost = ValuePeace(otherPlayer, valuingPlayer, numTurns);
                cost /= 3;
            }
            return cost;
        }

        private static float CostOfGivingRegularPayment(NegotiationRegularPayment ni, Player valuingPlayer, bool useRelationship)
        {
            // Paying out is discounted at 0.99 rather than the 0.9 used for receiving, so a
            // payment stream costs us more than an equal one is worth to us. 10 a turn over 50
            // turns costs about 395.
            float discountRate = 0.99f;
            // Turns shouldn't count more than 50 though, because this is getting to be long-term financing, which
            // no one wants to do 
            int turns = ni.NumTurns;
            // The term is capped at 50 turns; a NumTurns of 0 gives a cost of 0.
            Cydato.Utils.ClampMax(ref turns, 50);

            float net = DiscountedValue(ni.EditableAmount, turns, discountRate);

            return net;
        }

        private static float CostOfGivingSinglePayment(NegotiationSinglePayment ni, Player valuingPlayer, bool useRelationship)
        {
            float net = ni.EditableAmount;

            return net;
        }

        private static float CostOfLiftingTradeEmbargo(NegotiationLiftTradeEmbargo ni, Player valuingPlayer, bool useRelationship)
        {
            float net = 0;
            Player otherPlayer = ni.Giver == valuingPlayer ? ni.Receiver : ni.Giver;

            // Lifting an embargo costs exactly what we value keeping it.
            net = ValueOfEmbargoing(valuingPlayer, otherPlayer);


            return net;
        }

        /// <summary>
        /// Cost of giving up a settlement: present income over our lookahead, plus a 1000 floor,
        /// plus twice the full construction cost of every building upgrade chain, less twice the
        /// upkeep. This is then adjusted for recruitment role and for how far the settlement count
        /// sits from authority. A settlement that cannot be found costs 0.
        /// </summary>
        private static float CostOfGivingSettlement(NegotiationGiveSettlement ni, Player valuingPlayer, bool useRelationship)
        {
            Settlement set = Settlement.FindFromID(ni.SettlementID, false);
            if (set == null)
                return 0;

            // how much is it worth? Income current for now and +3
            int income = set.GetTotalIncome();

            // if the settlement has been at war and unrest, it may be easier to recover settled
            if (set.Unrest.GetIncomeModifier() < 1.0f)
                income = (income + set.GetTotalIncome(false))/2;

            // Discount it to present value, over our lookahead period (this should make it worth less if has to give it now)
            int lookahead = valuingPlayer.AIPlayer.GlobalDirector.Strategy.Lookahead;
            float netIncomeVal = DiscountedValue(income, lookahead, DefaultDiscountRate);

            // Make the minimum price 1000 money
            netIncomeVal += 1000;

            // Add cost of facilities
            // double val of those that are recruitment centers (as if we had to rebuild from scratch)
            int buildingCosts = 0;
            int upkeepCosts = 0;
            foreach (Facility f in set.Facilities)
            {
                // Walks the UpgradeTo chain from each facility's type onward, adding the
                // construction cost of every step along it.
                for (BuildingType buildingType = f.Type; buildingType != null; buildingType = buildingType.UpgradeTo)
                    buildingCosts += buildingType.ConstructionCost;

                upkeepCosts += f.Type.Upkeep;
            }

            netIncomeVal += buildingCosts*2;
            netIncomeVal -= (upkeepCosts*2);

            // extra val if ^is a recruitment center
            if (valuingPlayer.AIPlayer.SettlementPlanner.IsMajorRecruitmentCenter(set))
                netIncomeVal += buildingCosts*2;
            else if (valuingPlayer.AIPlayer.SettlementPlanner.IsRecruitmentCenter(set))
                netIncomeVal += buildingCosts;
            else
            {
                // More penalty if we will be over the limit with the new settlement
                // Less penalty if way below the limit, so we can better fill out our empire
                int settlements = Settlement.NumSettlements(valuingPlayer);
                int auth = valuingPlayer.GetAuthority();

                // Holding more settlements than authority + 1 makes giving one up cheaper: 0.75,
                // or 0.5 above authority + 3, halved again when the receiver is our own tributary.
                // Holding fewer than authority - 4 makes it 1.5 times as costly.
                if (settlements > auth + 1)
                {
                    if (settlements > auth + 3)
                        netIncomeVal *= 0.5f;
                    else
                        netIncomeVal *= 0.75f;

                    // If we are gifting it into a tributary, then that will be far less costly
                    if (valuingPlayer.Relations.IsDirectOrIndirectOverlordOf(ni.OtherPlayer(valuingPlayer)))
                        netIncomeVal *= 0.5f;
                }
                else if (settlements < auth - 4)
                    netIncomeVal *= 1.5f;
            }

            return netIncomeVal;
        }

        private static float CostOfGivingEnemyLocations(NegotiationEnemyLocations ni, Player valuingPlayer, bool useRelationship)
        {
            // Value added from enemy speciality * value of other player
            int val = 0;

            Player otherPlayer = ni.Giver == valuingPlayer ? ni.Receiver : ni.Giver;
            List<Settlement> enemyLocs = DipHelper.EnemyLocationsToDisclose(valuingPlayer, otherPlayer);

            foreach (Settlement enemyDiscloseSettlement in enemyLocs)
            {

                // Each disclosed location is worth 10, but only for owners the other player is not
                // already at war with.
                if (!otherPlayer.Relations.AtWar(enemyDiscloseSettlement.Owner))
                    val += 10;

            }

            return val;

        }

        private static float CostOfGivingMilitarySupport(NegotiationMilitarySupport ni, Player valuingPlayer, bool useRelationship)
        {
            float val = 0;
            if (useRelationship)
            {
                Player otherPlayer = ni.OtherPlayer(valuingPlayer);
                float trust = valuingPlayer.AIPlayer.AIRelations.GetTrust(otherPlayer);
                // Distrust and dislike each add a share of base value, at 0.5 and 0.25 per unit.
                // Liking in 0..0.2 instead sets a flat 500, replacing the trust term. With
                // useRelationship false the cost is 0.
                if (trust < 0)
                    val = trust*BaseValue(valuingPlayer)*-0.5f;
                float like = valuingPlayer.AIPlayer.AIRelations.GetLiking(otherPlayer);
                if (like < 0)
                    val += like*BaseValue(valuingPlayer)*-0.25f;
                else if (like < 0.2f)
                    val = 500; // significant minimum, since we hate giving away our units

            }
            return val;

        }

        private static float CostOfGivingUnits(NegotiationGiveUnits ni, Player valuingPlayer, bool useRelationship)
        {
            // This returns the cost of the units
            // Since we don't trust that he will actually use them how he said, we over-value it
            // But at the same time, we know that he will have to use them some how, so we don't over-value it too much
            // Then we divide by how much we need negotiation in order to put a number in
            int val = 0;
            // Find returns null when no stack matches, and the loop below then throws.
            UnitStack stack = UnitStack.Stacks.Find(x => x.UniqueID == ni.stackID);
            foreach (GameUnit unit in stack.Units)
            {
                val += unit.UnitType.RecruitmentCost;
                // Each unit costs its recruitment price plus upkeep, with upkeep tripled when the
                // unit is more than 10 squares from home or has no home. Settlers add 2000, but
                // only when they have a home settlement.
                if (unit.HomeSettlementID > 0)
                {
                    Settlement home = Settlement.FindFromID(unit.HomeSettlementID);
                    if (home != null)
                    {
                        int dist = home.Square.Distance(stack.LastMapPos);
                        if (dist > 10)
                            val += unit.UnitType.UpkeepCost*3; // We know they can't sustain units that far away, and they want units to live off our tax money (cost it like being there 3 turns
                        else
                            val += unit.UnitType.UpkeepCost;  // They will probably sustain it
                    }

                    if (unit.UnitType.Has(CapabilityType.FoundSettlement))
                        val += 2000;
                }
                else
                    val += unit.UnitType.UpkeepCost*3;
            }

            float cost = val*1.5f; // Worth less money that it costs, since it has to defend it too
            if (useRelationship)
            {
                Player otherPlayer = ni.OtherPlayer(valuingPlayer);
                float trust = valuingPlayer.AIPlayer.AIRelations.GetTrust(otherPlayer);
                // Distrust raises the cost linearly: trust -1 multiplies it by 4 and trust -0.5 by
                // 2.5.
                if (trust < 0)
                    cost *= (-trust*3 + 1);
            }

            return cost;

        }

        private static float CostOfGivingMarriageAlliance(NegotiationMarriageAlliance ni, Player valuingPlayer, bool useRelationship)
        {
            // Value is as for def alliance, with a bit more leeway
            float baseVal = CostOfGivingDefensiveAlliance(valuingPlayer, ni.OtherPlayer(valuingPlayer), 50, useRelationship);
            baseVal *= 1.25f;
            return baseVal;
        }

        private static float CostOfGivingCapabilityItem(NegotiationGiveCapabilityItem ni, Player valuingPlayer, bool useRelationship)
        {
            // Value for having first the lowest levels, then stepping up to higher levels
            // Just give flat + something to do it for now
            // Default is that there is almost no value in items
            float baseVal = 1;

            // Only these two items have a computed worth; every other item costs 1.25. The 1.25
            // multiplier applies to the authority value as well.
            CapabilityType capType = CapabilityType.FindFromID(ni.capID);
            // Special case for such items as the Jade Seal and Puppet emporer
            // as they lower the cost of reacting as an addition of Authority
            if (capType == CapabilityType.ImperialJadeSeal || capType == CapabilityType.PuppetEmperor)
                baseVal = ValueAuthorityItem(ni.level, valuingPlayer);
	
	        // Add some flat increment to value, so that one cent's worth will not trigger the treaty
            baseVal *= 1.25f;
            return baseVal;
        }

        private static float CostOfGivinRecruitmentRights(NegotiationAllowRecruitment ni, Player valuingPlayer, bool useRelationship)
        {
            // Flat value, based on how naked the settlement would be
            float val = 100;
            // A settlementID of 0 means rights in every settlement, priced at 1000 against 100 for
            // a single one.
            if (ni.settlementID == 0) // For all settlements
                val = 1000;
            return val;
        }

        /// <summary>
        /// Cost of attacking a place: 500 per wall level, plus nearby (range 6) units of the owner,
        /// less nearby units of the receiver. The cost never drops below 100, and is then scaled
        /// down for vassal and overlord ties.
        /// </summary>
        private static float CostOfAttackingPlace(NegotiationAttackPlace ni, Player valuingPlayer, bool useRelationship)
        {
            float val = 0;

            Settlement set = Settlement.FindFromID(ni.settlementID, true);
            if (set == null)
                return 0;

            // Flat value based on wall value of settlement
            val = set.WallLevel*500;

            // In addition, based on strength of force stationed in the vicinity
            // That would need to be defeated
            List<UnitStack> nearbyUnits = UnitStack.Map.GetAllInRange(set.Square, 6);
            foreach (UnitStack stack in nearbyUnits)
            {
                // If either not defending or attacking, then this is irrelevant
                if (stack.Player != set.Owner && stack.Player != ni.Receiver)
                    continue;

                int stackVal = 0;
                foreach (GameUnit unit in stack.Units)
                    stackVal += unit.UnitType.RecruitmentCost + unit.UnitType.UpkeepCost*3;

                if (stack.Player == set.Owner)
                    val += stackVal;
                else
                    val -= stackVal;
            }

            // Keep a minimum cost
            if (val < 100)
                val = 100;

            // Mod by relation
            if (valuingPlayer == ni.Receiver)
                val = 0;
            else
            {
                // These two checks are independent, so each applies its own divisor.
                if (valuingPlayer.Relations.IsDirectOrIndirectVassalOf(ni.Receiver))
                    val /= 5; // No real cost because our overlord is doing something to advance our cause
                
                if (valuingPlayer.Relations.IsDirectOrIndirectOverlordOf(ni.Receiver))
                    val /= 2; // We don't care as much if our vassal has to take a hit, but we lose some of overlord power
            }

            return val;
        }

        private static float CostOfReturningPrisoners(NegotiationReturnPrisoners ni, Player valuingPlayer, bool useRelationship)
        {
            float val = 0;
            return val;
        }

        private static float CostOfStoppingAttacks(NegotiationStopAttacking ni, Player valuingPlayer, bool useRelationship)
        {
            // targetIdx is used directly as an index into Player.Players.
            Player target = Player.Players[ni.targetIdx];
            // Stopping attacks is costed as a 20-turn peace. Friendly stances replace that with a
            // flat 100.
            float good = CostOfGivingPeace(valuingPlayer, target, 20, useRelationship);

            // If we are on good terms with the other party, then stopping attacks costs us only a flat amount
            DiplomaticStance ourStance = valuingPlayer.AIPlayer.AIRelations.GetStance(target);
            if (ourStance == DiplomaticStance.ImproveRelations || ourStance == DiplomaticStance.OfferEqualPeace
                ||ourStance == DiplomaticStance.SeekTerms || ourStance == DiplomaticStance.Support)
                good = 100;
            
            return good;
        }

        #endregion

        #region -- values --

        private static float ValueOfReceivingRevealCapital(NegotiationRevealCapital ni, Player valuingPlayer, bool useRelationship)
        {
            return ValueOfReceivingCapitalLocation(valuingPlayer, ni.Giver, useRelationship);
        }

        private static float ValueOfReceivingRecognzieEmperor(NegotiationRecognizeEmperor nre, Player valuingPlayer, bool useRelationship)
        {
            // Worth one of the giver's base values, halved unless the receiver ranks in the top
            // two by the SOH rank.
            float bv = BaseValue(nre.Giver);

            // if the receiver does not rank high enough, then we value it less
            if (nre.Receiver.VPCounter.SOHRank > 2)
                bv *= 0.5f;

            return bv;
        }

        private static float ValueOfReceivingBecomeVassal(NegotiationBecomeVassal nbv, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = nbv.Giver;
            // Becoming  vassal gives us a flat value in income
            // That is proportional to the wealth of our overlord, because we linearly grow off the growth of our overlord
            float val = BaseValue(otherPlayer)*20; // Value me money as worth less, since we net sell off power relative to some of the gifts we get

            // Being the vassal of our previous one is bad too
            // So we subtract the difference between that and the vval we would get in extra money
            val -= CostOfGivingDefensiveAlliance(valuingPlayer, otherPlayer, 50, false);

            if (valuingPlayer.Relations.IsVassal)
                val /= 5; // Normally we don't want to be someone elses vassal. If we are and we move to the new one we already compensated for it in the cost

            return val;
        }

        private static float ValueOfReceivingAttackPlayer(NegotiationAttackPlayer nda, Player valuingPlayer, bool useRelationship)
        {

            Player giver = nda.Giver;
            Player target = nda.Target;

            int theirMilitaryPower = IntellManager.GetMilitaryStrength(giver);
            int theirEconomicPower = IntellManager.GetEconomicStrength(giver);
            int theirNumEnemies = giver.Relations.NumActiveEnemies();

            // The giver's strength is split across its enemies plus one, scaled by 20 and then
            // halved. Unlike its cost counterpart, this has no floor.
            float val = (theirMilitaryPower + theirEconomicPower)/(1 + theirNumEnemies);
            val *= 20;
            val /= 2; // In general worth less thatn equiv peace treaty

            // If we are at war with the target, this is worth more
            if (valuingPlayer.Relations.AtWar(target))
                val *= 2;
            else
            {
                DiplomaticStance stance = valuingPlayer.AIPlayer.AIRelations.GetStance(target);
                // If we were planning to attack him, this is something that we probably welcome
                // And thus we would be willing to pay anwyay
                if (stance == DiplomaticStance.Attack || stance == DiplomaticStance.PrepareToAttack)
                    val *= 1.5f;
                else if (stance == DiplomaticStance.Weaken)
                    val *= 1.0f;
                else
                    val = 0;
            }

            // The less we trust them, the less their promise is worth
            if (useRelationship)
            {
                // Trust -1 multiplies the value by 0, trust 0 by 0.5, and trust 1 by 1.
                float mod = (valuingPlayer.AIPlayer.AIRelations.GetTrust(giver) + 1)/2;
                val *= mod;
            }

            return val;
        }

        private static float ValueOfReceivingDefensiveAlliance(NegotiationDefensiveAlliance da, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = da.Giver == valuingPlayer ? da.Receiver : da.Giver;
            int numTurns = da.NumTurns;
            Cydato.Utils.ClampMax(ref numTurns, 60);
            return ValueOfReceivingDefensiveAlliance(valuingPlayer, otherPlayer, numTurns, useRelationship);
        }
        /// <summary>
        /// Value of an alliance: the ally's power, capped at what is expected to attack us, halved.
        /// This is scaled by how far total enemy power exceeds ours, capped at three base values,
        /// then scaled by term over 20 and by trust. Any hostile stance toward the ally or its
        /// allies, or liking below -0.5, zeroes it.
        /// </summary>
        private static float ValueOfReceivingDefensiveAlliance(Player valuingPlayer, Player ally, int numTurns, bool useRelationship)
        {
            float val;
            // How powerful it is on its own
            int allyPower = IntellManager.GetEconomicStrength(ally) + IntellManager.GetMilitaryStrength(ally);

            // Add a third of the power of vassals
            List<Player> vassals = ally.Relations.GetDirectAndIndirectVassalList();
            foreach (Player vassal in vassals)
                allyPower += (IntellManager.GetEconomicStrength(vassal) + IntellManager.GetMilitaryStrength(vassal))/3;

            // Count the enemies we are expected to have, priming him to help us
            RelationshipManager rel = valuingPlayer.AIPlayer.AIRelations;
            int expectedEnemyPower = 0;
            int currentEnemyPower = 0;
            foreach (Player p in rel.ExpectedToAttack)
            {
                // Count just their power, because if they want to attack us, this benefit will also be baked into other things
                int power = IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p);
                expectedEnemyPower += power;
            }

            // Also not adjusted for vassals of enemy
            foreach (Player p in valuingPlayer.Relations.GetActiveEnemyList())
            {
                int power = IntellManager.GetEconomicStrength(p) + IntellManager.GetMilitaryStrength(p);
                currentEnemyPower += power;
            }

            // only worth 50% as much as what we need to protect ourselves from, but ir worth less
            // if he is weaker than us, since we probably can handle the enemies on our own
            // based on power
            Cydato.Utils.ClampMax(ref allyPower, expectedEnemyPower);

            val = allyPower * 0.5f;

            // mod by how much military we have

            float ourPower = IntellManager.GetEconomicStrength(valuingPlayer) + IntellManager.GetMilitaryStrength(valuingPlayer);

            // We need economical support mostly when there are too many attackers to handle
            float enemyPowerToSupportUs = currentEnemyPower + expectedEnemyPower;
            if (enemyPowerToSupportUs > ourPower)
                val *= (enemyPowerToSupportUs/(ourPower + 1));
            // If we are more than twice as strong as our enemies, we don't need the help
            else if (ourPower > 2*enemyPowerToSupportUs)
                val = 0;

            // dont allow proportinally more price than 3 peace treaties are worth
            Cydato.Utils.ClampMax(ref val, 3f*BaseValue(valuingPlayer));

            // Modify by duration
            // An alliance for less than 20 turns won't keep our interst over time
            val *= ((float)numTurns/20);

            // If we trust them more, they will be worth more to form an alliance with
            if (useRelationship)
            {
                float mod = rel.GetTrust(ally);
                // Trust below -0.5 zeroes the value and trust -0.5..0 scales it down to as little
                // as 0.25. Positive trust raises it by up to 1.5 times.
                if (mod < -0.5)
                    val = 0;
                else if (mod < 0)
                    val *= (1 + 1.5f*mod);
                else
                    val *= (1 + 0.5f*mod);

            }

            // If we are planning to go against him, then the offer is pointless
            // so we consider it worthless
            DiplomaticStance s = rel.GetStance(ally);
            if (s == DiplomaticStance.Attack || s == DiplomaticStance.PrepareToAttack
                || s == DiplomaticStance.Weaken)
                val = 0;

            // Any player who we hate too much is no use as an ally
            if (rel.GetLiking(ally) < -0.5)
                val = 0;

            // No use allying him if he is allied with someone we are going against

            foreach (Player p in ally.Relations.GetAllyList())
            {
                DiplomaticStance ss = rel.GetStance(p);
                if (ss == DiplomaticStance.Attack || ss == DiplomaticStance.PrepareToAttack
                    || ss == DiplomaticStance.Weaken)
                    val = 0;
            }

            return val;

        }

        private static float ValueOfReceivingNonAggression(NegotiationNonAggression nna, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = nna.OtherPlayer(valuingPlayer);
            int totalTurns = nna.NumTurns;

            // If we already have promised no attack for a while, then we may as well just take his price
            // Since we are already committed
            // Otherwise, we may consider breaking the relation
            totalTurns -= valuingPlayer.Relations.TurnsToKeepPeace(otherPlayer);
            Cydato.Utils.ClampMin(ref totalTurns, 0);

            // If he doesn't want peace then don't really care how long it is
            // Values all we have to give for the treaty in some level
            float val = 0;
            RelationshipManager rm = valuingPlayer.AIPlayer.AIRelations;

            // Make the turns not more than we would be prepared to give
            if (useRelationship)
                Cydato.Utils.ClampMax(ref totalTurns, MaxTurnsToTreaty(valuingPlayer, otherPlayer));

            // If we are about to attack him ourselves, a promise of no aggression is worthless to us

            if (rm.AttackThisTurn.Contains(otherPlayer) || rm.PrepareToAttack.Contains(otherPlayer))
            {
                val = 0;
            }
            else if (rm.ExpectedToAttack.Contains(otherPlayer))
                val = ValuePeace(valuingPlayer, otherPlayer, totalTurns)/3;
            // Otherwise this is relatively bad
            else
                val = ValuePeace(valuingPlayer, otherPlayer, totalTurns)/5;

            return val;
        }

        private static float ValueOfReceivingPeace(NegotiationMakePeace nmp, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = valuingPlayer == nmp.Giver ? nmp.Receiver : nmp.Giver;
            int numTurns = nmp.NumTurns;

            // Make the turns not more than we would be comfortable with
            if (useRelationship)
                Cydato.Utils.ClampMax(ref numTurns, MaxTurnsToTreaty(valuingPlayer, otherPlayer));

            float net = ValuePeace(valuingPlayer, otherPlayer, numTurns);

            // Giving terms is 1/4 as good
            // Giving equal peace is half as good as peace without this state
            DiplomaticStance stance = valuingPlayer.AIPlayer.AIRelations.GetStance(otherPlayer);
            // Stances where we are already offering terms or an equal peace make receiving peace
            // worth a quarter or a half.
            if (stance == DiplomaticStance.OfferTerms)
                net /= 4;
            else
                if (stance == DiplomaticStance.OfferEqualPeace)
                    net /= 2;

            return net;

        }

        private static float ValueOfReceivingRegularPayment(NegotiationRegularPayment ni, Player valuingPlayer, bool useRelationship)
        {
            return ValueOfReceivingRegularPayment(valuingPlayer, ni.Giver, ni.EditableAmount, ni.NumTurns, useRelationship);
        }

        private static float ValueOfReceivingSinglePayment(NegotiationSinglePayment ni, Player valuingPlayer, bool useRelationship)
        {
            return ni.EditableAmount;
        }


        private static float ValueOfReceivingLiftTradeEmbargo(NegotiationLiftTradeEmbargo ni, Player valuingPlayer, bool useRelationship)
        {

            Player otherPlayer = ni.Giver == valuingPlayer ? ni.Receiver : ni.Giver;

            float val = TradeManager.EstimateValueOfResumingTrade(valuingPlayer, otherPlayer);
            if (useRelationship)
            {
                float trust = valuingPlayer.AIPlayer.AIRelations.GetTrust(otherPlayer);
                // Distrust scales the trade value to 0.33 or 0.67, and the value of the embargo we
                // would give up is then subtracted. Only a positive remainder is discounted over
                // the embargo's Turns.
                if (trust < -0.4)
                    val *= 0.33f;
                else if (trust < -0.1f)
                    val *= 0.67f;
            }

            // Subtract card val of embargoing
            val -= ValueOfEmbargoing(valuingPlayer, otherPlayer);

            // If it is negative, well, then we have no real use of it especially since we aren't trading 
            // with them right now
            if (val < 0)
                val = 0;
            else
            {
                // Lasts a number of turns, and needs discounting with value to todays
                val = DiscountedValue(val, ni.Turns, DefaultDiscountRate);
            }

            return val;
        }

        /// <summary>
        /// Receiving side of a settlement transfer: lookahead income plus a 100 floor, plus
        /// building chains once, less twice the upkeep. This is cut when we are at or over
        /// authority. When none of the receiver's settlements lie within 20 squares, it is divided
        /// again based on who else is nearby.
        /// </summary>
        private static float ValueOfReceivinggSettlement(NegotiationGiveSettlement ni, Player valuingPlayer, bool useRelationship)
        {
            Settlement set = Settlement.FindFromID(ni.SettlementID, false);
            if (set == null)
                return 0;

            // how much is it worth? Income current for now and +3
            int income = set.GetTotalIncome();

            // if the settlement has been at war and unrest, it may be easier to recover settled
            if (set.Unrest.GetIncomeModifier() < 1.0f)
                income = (income + set.GetTotalIncome(false))/2;

            // Discount it to present value, over our lookahead period (this should make it worth less if has to give it now)
            int lookahead = valuingPlayer.AIPlayer.GlobalDirector.Strategy.Lookahead;
            float netIncomeVal = DiscountedValue(income, lookahead, DefaultDiscountRate);

            // Make the minimum price 100 money
            netIncomeVal += 100;

            // Add cost of facilities
            int buildingCosts = 0;
            int upkeepCosts = 0;
            foreach (Facility f in set.Facilities)
            {
                for (BuildingType buildingType = f.Type; buildingType != null; buildingType = buildingType.UpgradeTo)
                    buildingCosts += buildingType.ConstructionCost;

                upkeepCosts += f.Type.Upkeep;
            }

            netIncomeVal += buildingCosts;
            netIncomeVal -= upkeepCosts*2;

            // Less value if we are already have a lot of settlements
            int settlements = Settlement.NumSettlements(valuingPlayer);
            int auth = valuingPlayer.GetAuthority();

            // At authority the value is halved; above authority + 1 it is zero.
            if (settlements > auth - 1)
            {
                // If we have waay more it is pointless to take this, better to find another use for the money
                if (settlements > auth + 1)
                    netIncomeVal = 0;
                else
                    netIncomeVal *= 0.5f;
            }

            // If the settlement is far away from any of the reciever's settlements, then it is harder to hold

            if (Settlement.NumSettlements(ni.Receiver) > 1)
            {
                // Range 8, or 20
                List<Settlement> all20 = Settlement.Map.GetAllInRange(set.Square, 20);
                List<Settlement> all8 = Settlement.Map.GetAllInRange(set.Square, 8);

                all20.Remove(set);
                all8.Remove(set);

                // The range-8 set lies inside the range-20 one, so this amounts to no receiver
                // settlement within 20 squares.
                if (!all8.Exists(x => x.Owner == ni.Receiver) && !all20.Exists(x => x.Owner == ni.Receiver))
                {
                    // Others close by: give no benefit unless it can defend itself
                    if (all8.Count > 0)
                    {
                        // A neighbour within 8 squares makes an isolated settlement worthless when
                        // it lacks walls or has fewer than 15 people; otherwise the value is
                        // divided by 5.
                        if (set.WallLevel == 0 || set.PopManager.TotalPopulation < 15)
                            netIncomeVal = 0;
                        else
                            netIncomeVal /= 5;
                    }
                    // Others within the wider range
                    else if (all20.Count != 0)
                        netIncomeVal /= 3;
                    // Nobody else nearby
                    else
                        netIncomeVal /= 2;
                }
            }
            return netIncomeVal;
        }

        private static float ValueOfReceivingEnemyLocations(NegotiationEnemyLocations ni, Player valuingPlayer, bool useRelationship)
        {
            int val = 0;

            Player otherPlayer = ni.Giver == valuingPlayer ? ni.Receiver : ni.Giver;
            List<Settlement> enemyLocs = DipHelper.EnemyLocationsToDisclose(otherPlayer, valuingPlayer);

            foreach (Settlement enemyDiscloseSettlement in enemyLocs)
            {
                // If we need to attack them, then knowing is good
                DiplomaticStance stance = valuingPlayer.AIPlayer.AIRelations.GetStance(enemyDiscloseSettlement.Owner);
                int popTotal = enemyDiscloseSettlement.PopManager.TotalPopulation;
                // Locations count most under war stances (5 + 2 per head of population). Under
                // Weaken or equal peace they count 5 + a third of population, and under any other
                // stance a flat 1.
                switch (stance)
                {
                    case DiplomaticStance.ContinueWar:
                    case DiplomaticStance.Attack:
                    case DiplomaticStance.PrepareToAttack:
                    case DiplomaticStance.Crush:
                        val += 5 + popTotal*2;
                        break;
                    // If we dont need to attack them, then the info is much less valuable
                    // Only the big cities are worth more attention
                    case DiplomaticStance.OfferEqualPeace:
                    case DiplomaticStance.Weaken:
                        val += 5 + popTotal/3;
                        break;
                    default:
                        val += 1;
                        break;
                }

            }

            return val;
        }

        private static float ValueOfReceivingMilitarySupport(NegotiationMilitarySupport ni, Player valuingPlayer, bool useRelationship)
        {
            Player donator = ni.Giver == valuingPlayer ? ni.Receiver : ni.Giver;
            int val = 0;
            // Just the military value of the military we already have in his borders
            foreach (UnitStack stack in UnitStack.OfPlayer(valuingPlayer))
            {
                // Only our stacks standing on squares the donor controls are counted. Each unit
                // adds 100 if it has a leader, else its upkeep.
                if (ControlMap.OwnerIndex(stack.LastMapPos) == donator.Index)
                {
                    foreach (GameUnit unit in stack.Units)
                    {
                        if (unit.HasLeader) 
                            // Give a higher value if the player has a leader who needs protection
                            // Otherwise the military support isn't worth as much
                            val += 100;
                        else
                            val += unit.UnitType.UpkeepCost;
                    }
                }
            }

            // The result is 1 plus a tenth of the total, so it is never below 1. For example, 250
            // gives 26.
            float disc = 1 + val/10.0f;
            return disc;
        }

        /// <summary>
        /// Receiving units is valued at 1. The adjusted figure in dis does not reach the result.
        /// </summary>
        private static float ValueOfReceivingUnits(NegotiationGiveUnits ni, Player valuingPlayer, bool useRelationship)
        {
            int val = 0;
            // Find returns null when no stack matches, and the loop below then throws.
            UnitStack stack = UnitStack.Stacks.Find(x => x.UniqueID == ni.stackID);
            foreach (GameUnit unit in stack.Units)
            {
                val += unit.UnitType.UpkeepCost;
            }

            float dis = val;

            // Sligthly lower value if we can't support them anyway
            FinanceManager fm = valuingPlayer.AIPlayer.FinanceManager;
            if (fm.BuildingUpkeepIncreaseBudget < val)
                dis *= 0.5f;

            // If we are saving at a deep or extreme level we will also want less of them
            if (fm.SavingsMode == FinanceManager.SavingTypes.Deep || fm.SavingsMode == FinanceManager.SavingTypes.Extreme)
                dis = 0;

            // Naval units will still have to sit in port
            if (stack.IsNaval)
                dis = 0;

            // If there are no threats nearby then don't accept
            List<Settlement> near = Settlement.Map.GetAllInRange(stack.LastMapPos, 12);
            if (!near.Exists(x => valuingPlayer.Relations.AtWar(x.Owner)))
                dis = 0;

            return 1;
        }

        private static float ValueOfReceivingMarriageAlliance(NegotiationMarriageAlliance ni, Player valuingPlayer, bool useRelationship)
        {
            Player otherPlayer = ni.Giver == valuingPlayer ? ni.Receiver : ni.Giver;
            float baseVal = ValueOfReceivingDefensiveAlliance(valuingPlayer, otherPlayer, 50, useRelationship);
            return baseVal;
        }

        private static float ValueOfReceivingCapabilityItem(NegotiationGiveCapabilityItem ni, Player valuingPlayer, bool useRelationship)
        {
            // Value for having first the lowest levels, then stepping up to higher levels
            // Just give flat + something to do it for now
            float baseVal = 0;

            CapabilityType capType = CapabilityType.FindFromID(ni.capID);
            // Special case for such items as the Jade Seal and Puppet emporer
            // as they lower the cost of reacting as an addition of Authority
            if (capType == CapabilityType.PuppetEmperor || capType == CapabilityType.ImperialJadeSeal) 
            {
                // Only the two authority items are worth anything. Unlike the cost side, they
                // carry no 1.25 markup.
                int itemVal = ValueAuthorityItem(ni.level, valuingPlayer);
                baseVal += itemVal;
            }


            return baseVal;
        }

        private static float ValueOfReceivingRecruitmentRights(NegotiationAllowRecruitment ni, Player valuingPlayer, bool useRelationship)
        {
            float val = 1;
            return val;
        }

        private static float ValueOfReceivingAttackPlace(NegotiationAttackPlace ni, Player valuingPlayer, bool useRelationship)
        {
            // Nominal value for convincing player to attack another without actually antagonizing him

            float val = 1;

            return val;
        }

        private static float ValueOfReceivingReturnedPrisoners(NegotiationReturnPrisoners ni, Player valuingPlayer, bool useRelationship)
        {
            float val = ValuePrisoners(ni);

            return val;
        }

        private static float ValueOfReceivingHavingAttackStop(NegotiationStopAttacking ni, Player valuingPlayer, bool useRelationship)
        {
            float val = 0;
            Player targetPlayer = Player.Players[ni.targetIdx];
            DiplomaticStance relLevel = valuingPlayer.AIPlayer.AIRelations.GetStance(targetPlayer);

            // If we are big friends then us agreeing would mean a lot
            if (relLevel == DiplomaticStance.Support)
                val = 200;
            // If they are our vassal, then it would mean a lot as well
            else if (targetPlayer.Relations.IsDirectOrIndirectVassalOf(valuingPlayer))
                val = 200;
            return val;
        }




        #endregion

        #region -- utility --

        /// <summary>
        /// Worth one of the other player's base values when we want to embargo them, else 0.
        /// </summary>
        private static float ValueOfEmbargoing(Player valuingPlayer, Player otherPlayer)
        {
            float val = 0;
            if (valuingPlayer.AIPlayer.AIRelations.WantToEmbargo(otherPlayer))
                val = 1;
            val *= BaseValue(otherPlayer);
            return val;
        }
        /// <summary>
        /// Each level is worth 10, plus 100 when settlements exceed authority - 3. A further 200 is
        /// added when the player is top three in conquest, or 400 after turn 100. For example,
        /// level 2 with both conditions past turn 100 gives 20 + 200 + 800 = 1020.
        /// </summary>
        private static int ValueAuthorityItem(int level, Player valuingPlayer)
        {
            int baseVal = level*10;

            // If we have settled a lot, then it is worth more
            if (Settlement.NumSettlements(valuingPlayer) > valuingPlayer.GetAuthority() - 3)
                baseVal += level*100;

            // When we rank high in conquest it is worth more, and more so later in the game
            if (valuingPlayer.VPCounter.ConquestRank < 4)
            {
                if (GameController.CurrentTurn > 100)
                    baseVal += level*400;
                else
                    baseVal += level*200;
            }

            return baseVal;



        }

        private static float ValuePrisoners(NegotiationReturnPrisoners ni)
        {
            float val = 0;

            // Dead or unknown characters add nothing. Each living one adds 50 per point of Energy
            // and of Virtue plus a flat 100, and a captured faction leader adds 300 more.
            foreach (int id in ni.prisonerIDs)
            {
                CourtCharacter cc = CourtCharacter.FindFromID(id);
                if (cc == null)
                    continue;
                if (!cc.IsAlive)
                    continue;

                val += cc.Energy*50 + cc.Virtue*50;
                // Prisinors that are evil or lazy enere worth less, since they don'r generate memory as much

                // General value for each until we figure out value better:
                val += 100;

                // For valuable to us prisoners (leases) worth much more
                if (cc.Role == CourtCharacter.CharacterRole.CapturedFactionLeader)
                    val += 300;

            }

            return val;
        }
        #endregion
    }



}
