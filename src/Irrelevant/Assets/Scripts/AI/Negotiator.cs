using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// Makes the AI's offers fair enough to be taken: money is added to the side that would lose
	/// by the deal, as long as the AI still gains.
	/// </summary>
	public class Negotiator
	{
		/// <summary>
		/// The worth of the items to valuingPlayer: what it costs to give them (giving), or what
		/// it gains by receiving them.
		/// </summary>
		public static float ValueOfItemSet(IEnumerable<NegotiationItem> items, Player valuingPlayer, bool giving, bool useRelationship)
		{
			float val = 0;
			foreach (NegotiationItem ni in items)
				val += giving ? OfferEvaluator.CostToGiveItem(ni, valuingPlayer, useRelationship) : OfferEvaluator.ValueOfReceivedItem(ni, valuingPlayer, useRelationship);
			return val;
		}

		/// <summary>
		/// A sum as a person would name it: to 10 below 100, to 50 below 1000, else to 100.
		/// </summary>
		public static int RoundAmount(int amount)
		{
			int step = amount < 100 ? 10 : amount < 1000 ? 50 : 100;
			return (amount + step / 2) / step * step;
		}

		/// <summary>
		/// Our offer (we are the proposer): if the listener would lose by it, we add a payment
		/// that makes up its loss while we still gain; if we would lose, we ask for a payment up
		/// to what the listener gains.
		/// </summary>
		public void BalanceOffer(Negotiation neg)
		{
			Player us = neg.Proposer;
			Player them = neg.Listener;
			float theirGain = ValueOfItemSet(neg.ItemsOffered, them, false, false) - ValueOfItemSet(neg.ItemsDemanded, them, true, false);
			float ourGain = ValueOfItemSet(neg.ItemsDemanded, us, false, true) - ValueOfItemSet(neg.ItemsOffered, us, true, true);

			if (theirGain < 0 && ourGain > 0) {
				int amount = (int)Math.Ceiling(Math.Min(-theirGain, ourGain));
				if (them.IsHuman) amount = RoundAmount(amount);
				if (amount > 0 && amount <= us.Money && OfferHelper.CanOfferSinglePayment(us, them))
					neg.AddOfferItem(new NegotiationSinglePayment(amount, us, them));
			}
			else if (ourGain < 0 && theirGain > 0) {
				int amount = (int)Math.Ceiling(Math.Min(-ourGain, theirGain));
				if (them.IsHuman) amount = RoundAmount(amount);
				if (amount > 0 && amount <= them.Money && OfferHelper.CanOfferSinglePayment(them, us))
					neg.AddDemandItem(new NegotiationSinglePayment(amount, them, us));
			}
			neg.Update();
		}
	}
}
