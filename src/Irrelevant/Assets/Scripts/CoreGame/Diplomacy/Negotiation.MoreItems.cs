/*
 * Defines the individual terms that can be put into a diplomatic deal between a giver and a
 * receiver player. Each item supplies display text and a tooltip and compares itself with other
 * items as Equal, Less, Greater or NEquiv. It reports whether it clashes with other items and
 * rechecks whether the current game state still allows it. On Execute it either acts at once
 * (hands over a stack, capability or prisoners, or marries two characters) or records an
 * obligation in the relations of the players involved. Items keep stacks, settlements, characters
 * and target players as integer IDs or indices and look the objects up again each time they are
 * needed.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using System.Linq;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
	[Serializable]
	class NegotiationMilitarySupport : NegotiationItem
	{
		public NegotiationMilitarySupport(Player giver, Player receiver)
			: base(giver, receiver)
		{
		}

		protected NegotiationMilitarySupport()
		{ }

		/// <summary>
		/// Any two military support items are Equal whatever their players are, and every other
		/// item type is NEquiv.
		/// </summary>
		public override Comparison  Compare( NegotiationItem other)
		{
			if (other is NegotiationMilitarySupport)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get { return TextManager.Translate("DIP Military Support"); }
		}

		public override string GetToolTipText()
		{
			// The wording depends on the viewpoint: demand wording when the local human is the
			// receiver, offer wording otherwise.
			return Receiver.IsLocalHuman ? TextManager.Translate("TT DI Demand Military Support") :
				TextManager.Translate("TT DI Offer Military Support");
		}

		public override void Execute(Negotiation neg)
		{
			// The obligation keeps the negotiation, and only the giver's relations receive it.
			ObligationMilitarySupport obmi = new ObligationMilitarySupport(Giver, Receiver, neg);
			Giver.Relations.AddObligation(obmi);
		}

		internal override bool ConflictsWith( IEnumerable<NegotiationItem> otherItems)
		{
			return false;
		}

		internal override bool StillValid()
		{
			// Support cannot stand once the two sides are at war, or when TurnsToKeepPeace for the
			// receiver comes back as 0.
			if (DipHelper.AtWar(Giver, Receiver))
				return false;
			if (Giver.Relations.TurnsToKeepPeace(Receiver) == 0)
				return false;
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				// When both sides are human the item returns false; when at least one side is
				// computer-controlled it returns true.
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}

	}


	[Serializable]
	class NegotiationGiveUnits : NegotiationItem
	{
		/// <summary>
		/// isDemand is stored here but takes no part in comparison, text or execution in this
		/// class.
		/// </summary>
		bool isDemand = false;
		/// <summary>
		/// Unit IDs as they were when the offer was made. Embarked units follow their carrier, so
		/// the order matters to StillValid.
		/// </summary>
		List<int> unitIDs;
		/// <summary>
		/// Identifies the stack that Text, GetToolTipText, Execute and ConflictsWith look up again.
		/// </summary>
		public int stackID;

		public NegotiationGiveUnits(Player giver, Player receiver,
			bool isDemand, UnitStack st)
			: base(giver, receiver)
		{
			this.isDemand = isDemand;
			// The capacity covers only the top-level units, so the list grows when embarked units
			// are added.
			this.unitIDs = new List<int>(st.NumUnits);
			foreach (GameUnit unit in st.Units)
			{
				unitIDs.Add(unit.UniqueID);
				// Example: carrier A holding B and C, then unit D, gives [A, B, C, D].
				if (unit.NumEmbarkedUnits != 0)
					foreach (GameUnit embarked in unit.EmbarkedUnits)
						this.unitIDs.Add(embarked.UniqueID);
			}
			stackID = st.UniqueID;
		}

		protected NegotiationGiveUnits()
		{ }



		/// <summary>
		/// Compares by how many units are given, embarked ones included. If the other item has 5
		/// IDs and this one has 3, this one is Less. Which units they are and which stack they come
		/// from are ignored.
		/// </summary>
		public override Comparison  Compare( NegotiationItem other)
		{
			if (other is NegotiationGiveUnits)
			{
				int otherID = (other as NegotiationGiveUnits).unitIDs.Count;
				if (otherID > this.unitIDs.Count)
					return Comparison.Less;
				else if (otherID < this.unitIDs.Count)
					return Comparison.Greater;
				else
					return Comparison.Equal;
			}
			else
				return Comparison.NEquiv;
		}

		public override string Text
		{
			get
			{
				// Looks the stack up by ID through a linear search of all stacks, and returns null
				// once the stack no longer exists.
				UnitStack us = UnitStack.Stacks.Find(x => x.UniqueID == stackID);
				if (us != null)
					return GameTextHelper.GetShortStackDescription(us);
				else
					return null;
			}
		}

		public override string GetToolTipText()
		{
			UnitStack us = UnitStack.Stacks.Find(x => x.UniqueID == stackID);
			if (us != null)
				return ToolTipHelper.GetToolTipForOffereedStack(us,Giver.IsLocalHuman ? Giver : Receiver);
			else
				return String.Empty;
		}

		public override void Execute(Negotiation neg)
		{
			// If the stack has gone, nothing changes hands and no error is raised.
			UnitStack us = UnitStack.Stacks.Find(x => x.UniqueID == stackID);
			if (us != null)
				StackHelper.MakeStackChangeSides(us, Receiver);
		}

		internal override bool ConflictsWith(IEnumerable<NegotiationItem> otherItems)
		{
			// Two items clash when they name the same stack, whatever units each one recorded.
			foreach (NegotiationItem opp in otherItems)
			{
				if (opp is NegotiationGiveUnits)
				{
					if ((opp as NegotiationGiveUnits).stackID == stackID)
						return true;
				}
			}
			return false;
		}

		internal override bool StillValid()
		{
			/// Must be same unit stack
			UnitStack us = UnitStack.Stacks.Find(x => x.UniqueID == stackID);
			// The stack must still exist and still belong to the giver.
			if (us == null || us.Player != Giver)
				return false;
			// Rebuilds the ID list with the same walk the constructor uses, so the two lists can
			// be compared position by position.
			List<int> currentUnitIDs = new List<int>(us.NumUnits);
			foreach (GameUnit unit in us.Units)
			{
				currentUnitIDs.Add(unit.UniqueID);
				if (unit.NumEmbarkedUnits != 0)
				{
					foreach(GameUnit embarked in unit.EmbarkedUnits)
						currentUnitIDs.Add(embarked.UniqueID);
				}
			}
			if (currentUnitIDs.Count != unitIDs.Count)
				return false;
			// Every unit must be the same and in the same place. With [A, B, C, D] recorded and
			// [A, C, B, D] now, the check fails at the second position.
			for (int idx = 0; idx < currentUnitIDs.Count; idx++)
			{
				if (currentUnitIDs[idx] != unitIDs[idx])
					return false;
			}
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			// Handing over a stack is never carried out at once in multiplayer, whoever the
			// players are.
			get { return false; }
		}
	}

	[Serializable]
	class NegotiationAllowRecruitment : NegotiationItem
	{
		/// <summary>
		/// 0 stands for recruitment anywhere; the constructor stores it when no settlement is
		/// given.
		/// </summary>
		public int settlementID;
		private int numTurns;
		
		
		public NegotiationAllowRecruitment(Player giver, Player receiver,
			Settlement set,int turns)
			: base(giver, receiver)
		{
			if (set != null)
				settlementID = set.UniqueID;
			else
				settlementID = 0;
			numTurns = turns;
		}

		protected NegotiationAllowRecruitment()
		{ }


		/// <summary>
		/// Equal only when both the settlement and the number of turns match. Items that differ in
		/// turns are NEquiv, not Less or Greater.
		/// </summary>
		public override NegotiationItem.Comparison Compare(NegotiationItem other)
		{
			if (other is NegotiationAllowRecruitment &&
				(other as NegotiationAllowRecruitment).settlementID == this.settlementID &&
				(other as NegotiationAllowRecruitment).numTurns == this.numTurns)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get
			{
				// The anywhere case needs no lookup. Otherwise the settlement name is shown, or
				// null if the settlement cannot be found.
				if (settlementID == 0)
					return TextManager.TranslateFormatted("NEG Recruitement Rights Anywhere", numTurns);
				// get settlement name
				Settlement set = Settlement.FindFromID(settlementID, true);
				if (set != null)
					return TextManager.TranslateFormatted("NEG Recruitment Rights At", set.Name, numTurns);
				return null;
			}
		}

		public override string GetToolTipText()
		{
			return TextManager.Translate(this.settlementID == 0 ? "TT DI Offer Recruitment Anywhere" :
				"TT DI Offer Recruitment");
		}

		public override void Execute(Negotiation neg)
		{
			// The obligation carries the settlement ID (0 meaning anywhere) and the number of
			// turns, and it goes to the giver's relations.
			ObligationAllowRecruitment obmi = new ObligationAllowRecruitment(Giver, Receiver, neg, settlementID, numTurns);
			Giver.Relations.AddObligation(obmi);
		}

		internal override bool ConflictsWith(IEnumerable<NegotiationItem> otherItems)
		{
			return false;
		}

		internal override bool StillValid()
		{
			if (DipHelper.AtWar(Giver, Receiver))
				return false;
			if (Giver.Relations.TurnsToKeepPeace(Receiver) == 0)
				return false;
			// A named settlement must still be owned by the giver. The anywhere case only needs
			// the peace checks above.
			if (settlementID != 0)
			{
				Settlement set = Settlement.FindFromID(settlementID, false);
				if (set == null || set.Owner != Giver)
					return false;
			}
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}

	}


	[Serializable]
	class NegotiationMarriageAlliance : NegotiationItem
	{
		/// <summary>
		/// Character IDs, resolved again through CourtCharacter.FindFromID whenever they are
		/// needed.
		/// </summary>
		public int giverCharacterID;
		public int receiverCharacterID;

		public NegotiationMarriageAlliance(Player giver, Player receiver,
			CourtCharacter giverCharacter,CourtCharacter receiverCharacter)
			: base(giver, receiver)
		{
			this.giverCharacterID = giverCharacter.UniqueID;
			this.receiverCharacterID = receiverCharacter.UniqueID;
			
		}

		protected NegotiationMarriageAlliance()
		{ }


		/// <summary>
		/// Any two marriage items are Equal, whichever characters they name.
		/// </summary>
		public override Comparison  Compare( NegotiationItem other)
		{
			if (other is NegotiationMarriageAlliance)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get
			{
				// Describes the giver's character when the giver is the local human, and the
				// receiver's otherwise. The label is leader, heir, daughter when the character has
				// a relationship with the faction leader of type Parent, and sister in every other
				// case.
				int charID = Giver.IsLocalHuman ? giverCharacterID : receiverCharacterID;
				CourtCharacter cc = CourtCharacter.FindFromID(charID, true);
				if (cc == null)
					return String.Empty;
				if (cc.Role == CourtCharacter.CharacterRole.FactionLeader)
					return TextManager.Translate("DIP Marriage Alliance Leader");
				if (cc.Role == CourtCharacter.CharacterRole.FactionHeir)
					return TextManager.Translate("DIP Marriage Alliance Heir");
				if (cc.Relationships.Exists(x =>
					x.Character.Role == CourtCharacter.CharacterRole.FactionLeader &&
					x.RelationType == CourtCharacter.Relation.Parent))
					return TextManager.Translate("DIP Marriage Alliance Daughter");
				return TextManager.Translate("DIP Marriage Alliance Sister");
			}
		}

		public override string GetToolTipText()
		{
			// This uses IsHuman, not IsLocalHuman: the first name is the giver's character when
			// the giver is human, and the receiver's otherwise.
			CourtCharacter ccGiver = CourtCharacter.FindFromID(
				Giver.IsHuman ? giverCharacterID : receiverCharacterID,
					true);
			CourtCharacter ccReceiver = CourtCharacter.FindFromID(
				Giver.IsHuman ? receiverCharacterID : giverCharacterID,
					true);
			if (ccGiver != null && ccReceiver != null)
				return TextManager.TranslateFormatted("TT DI Marriage Alliance",
					 ccGiver.Name, ccReceiver.Name);
			else
				return String.Empty;
		}

		public override void Execute(Negotiation neg)
		{
			// Both players get a linked obligation, so each one can reach its counterpart through
			// RecipricalObligation.
			ObligationMarriageAlliance obma1 = new ObligationMarriageAlliance(Giver, Receiver, neg, giverCharacterID, receiverCharacterID);
			ObligationMarriageAlliance obma2 = new ObligationMarriageAlliance(Receiver, Giver, neg, giverCharacterID, receiverCharacterID);
			obma1.RecipricalObligation = obma2;
			obma2.RecipricalObligation = obma1;
			Giver.Relations.AddObligation(obma1);
			Receiver.Relations.AddObligation(obma2);
			// marry the characters
			// but first we may need to change the female char's player - we can't have a female leader!
			CourtCharacter giverChar = CourtCharacter.FindFromID(this.giverCharacterID, true);
			CourtCharacter receiverChar = CourtCharacter.FindFromID(this.receiverCharacterID, true);
			// The character objects are used without a null check, so both IDs must still resolve
			// at this point.
			if (giverChar.Gender == CourtCharacter.CharacterGender.Female)
				giverChar.ChangePlayer(this.Receiver);
			else
				receiverChar.ChangePlayer(this.Giver);
			CharacterHelper.Marry(giverChar, receiverChar, true);
		}

		internal override bool ConflictsWith( IEnumerable<NegotiationItem> otherItems)
		{
			// conflict if either char is specified in a marriage alliance
			foreach (NegotiationItem opp in otherItems)
			{
				if (opp is NegotiationMarriageAlliance)
				{
					NegotiationMarriageAlliance opMa = opp as NegotiationMarriageAlliance;
					// Example: this item pairs characters 5 and 7, and another pairs 7 and 9. Its
					// giver ID 7 equals this receiver ID, so the two items clash.
					if (opMa.giverCharacterID == this.giverCharacterID || opMa.giverCharacterID == this.receiverCharacterID)
						return true;
					if (opMa.receiverCharacterID == this.giverCharacterID || opMa.receiverCharacterID == this.receiverCharacterID)
						return true;
				}
			}
			return false;
		}

		public override bool MutualObligation
		{
			// Marks this item as creating obligations on both sides, which matches the two
			// obligations Execute adds.
			get { return true; }
		}

		internal override bool StillValid()
		{
			// both are still unmarried
			CourtCharacter giverChar = CourtCharacter.FindFromID(this.giverCharacterID, true);
			// Both characters must also still be found and be alive.
			if (giverChar == null || giverChar.IsMarried() || !giverChar.IsAlive)
				return false;
			CourtCharacter receiverChar = CourtCharacter.FindFromID(this.receiverCharacterID, true);
			if (receiverChar == null || receiverChar.IsMarried() || !receiverChar.IsAlive)
				return false;
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}

	}


	[Serializable]
	class NegotiationGiveCapabilityItem : NegotiationItem
	{
		/// <summary>
		/// Capability type ID, and the level the giver held when the offer was made.
		/// </summary>
		public string capID;
		public int level;

		public NegotiationGiveCapabilityItem(Player giver, Player receiver, Capability cap)
			: base(giver, receiver)
		{
			this.capID = cap.Ability.ID;
            this.level = cap.Level;
		}

		protected NegotiationGiveCapabilityItem()
		{ }

		public override Comparison  Compare( NegotiationItem other)
		{
			// Equal when the capability type is the same. Level is ignored.
			if (other is NegotiationGiveCapabilityItem && (other as NegotiationGiveCapabilityItem).capID == this.capID)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get
			{
                // The translation key is the capability ID with "CAP " in front.
                return TextManager.Translate("CAP " + capID);
			}
		}

		
		public override string GetToolTipText()
		{
			// Builds a new Capability only to read its description at the recorded level.
			return new Capability(CapabilityType.FindFromID(capID), level).Description;
		}

        public override void Execute(Negotiation neg)
        {
            // The receiver gets the recorded level, and then every giver entry of that type is
            // removed, whatever its level.
            CapabilityType ct = CapabilityType.FindFromID(capID);
            // give the capability
            Receiver.Capabilities.Add(new Capability(ct, level));
            // remove it from the giver
            Giver.Capabilities.RemoveAll(x => x.Ability == ct);
        }

		internal override bool ConflictsWith( IEnumerable<NegotiationItem> otherItems)
		{
			foreach (NegotiationItem opp in otherItems)
			{
				// Two items giving the same capability type clash.
				if (opp is NegotiationGiveCapabilityItem && (opp as NegotiationGiveCapabilityItem).capID == this.capID)
					return true;
			}
			return false;
		}

		internal override bool StillValid()
		{
            // The offer goes stale if the giver's level has changed. Example: offered at level 2,
            // now level 3, gives false.
            if (Giver.Capabilities.Level(CapabilityType.FindFromID(capID)) != level)
                return false;
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}
	}

	[Serializable]
	class NegotiationReturnPrisoners : NegotiationItem
	{
		/// <summary>
		/// Filled once in the constructor with the prisoners the giver holds from the receiver, so
		/// prisoners taken later are not included.
		/// </summary>
		public List<int> prisonerIDs = new List<int>();

		public NegotiationReturnPrisoners(Player giver, Player receiver)
			: base(giver, receiver)
		{
			List<CourtCharacter> prisoners = CharacterHelper.GetPrisonersHeld(giver, receiver);
			foreach (CourtCharacter prisoner in prisoners)
				prisonerIDs.Add(prisoner.UniqueID);
		}

		protected NegotiationReturnPrisoners()
		{ }

		public override Comparison  Compare( NegotiationItem other)
		{
			// All return-prisoner items are Equal, whatever prisoners they cover.
			if (other is NegotiationReturnPrisoners)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get { return TextManager.Translate("DIP Return Prisoners"); }
		}

		public override string GetToolTipText()
		{
			// Joins the names of the prisoners that can be found with a newline after each one,
			// except at the last index.
			string text = String.Empty;
			for (int i = 0; i < prisonerIDs.Count; i++)
			{
			// get the prisoner and his name
				CourtCharacter prisoner = CourtCharacter.FindFromID(prisonerIDs[i],true);
				if (prisoner != null)
				{
					text += prisoner.Name;
					if (i != prisonerIDs.Count - 1)
						text += "\n";
				}
			}
			return TextManager.TranslateFormatted("TT DI Return Prisoners", text);
		}

		public override void Execute(Negotiation neg)
		{
			// A prisoner who cannot be found is logged and skipped, and the rest are still
			// released.
			foreach (int pID in prisonerIDs)
			{
				CourtCharacter prisoner = CourtCharacter.FindFromID(pID, false);
				if (prisoner == null)
				{
					MyDebug.Error("RoyalCourt", "Unable to find prisoner ID " + pID);
					continue;
				}
				CharacterHelper.ReleasePrisoner(prisoner);
			}
		}

		internal override bool ConflictsWith( IEnumerable<NegotiationItem> otherItems)
		{
			return false;
		}

		internal override bool StillValid()
		{
			// Every recorded prisoner must still exist, belong to the giver and be both a prisoner
			// and alive. An empty list passes.
			foreach (int pID in prisonerIDs)
			{
				CourtCharacter prisoner = CourtCharacter.FindFromID(pID, true);
				if (prisoner == null || prisoner.Player != Giver || !prisoner.IsPrisoner || !prisoner.IsAlive)
					return false;
				
			}
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}

		/// <summary>
		/// This is the one item in this file that overrides AllowedWhileAtWar to true.
		/// </summary>
		public override bool AllowedWhileAtWar
		{
			get
			{
				return true;
			}
		}

	}

	[Serializable]
	class NegotiationAttackPlace : NegotiationItem
	{
		public int settlementID; // target settlement
		public int ownerIndex;	// settlment owner - only relevant if we don't ask to stop attacking as well
		private int numTurns;		// number of turns to finish attack from now - '0' means 'today'

		public NegotiationAttackPlace(Player giver, Player receiver,
			Settlement set, int turns)
			: base(giver, receiver)
		{
			settlementID = set.UniqueID;
			// The owner is stored by player index, and StillValid compares against that index.
			ownerIndex = set.Owner.Index;
			numTurns = turns;
		}

		protected NegotiationAttackPlace()
		{ }

		public override Comparison  Compare( NegotiationItem other)
		{
			// Equal when the target settlement is the same. The number of turns is ignored.
			if (other is NegotiationAttackPlace && (other as NegotiationAttackPlace).settlementID == this.settlementID)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get
			{
				Settlement set = Settlement.FindFromID(settlementID, false);
				if (set != null)
					return TextManager.TranslateFormatted("DIP Attack Settlement", set.Name);
				return String.Empty;
			}
		}

		public override string GetToolTipText()
		{
			return TextManager.TranslateFormatted("TT DI Attack Settlement", numTurns);
		}

		public override void Execute(Negotiation neg)
		{
			// The deadline becomes an absolute turn. At turn 12 with numTurns 3, the obligation is
			// due at turn 15.
			ObligationAttackPlace obap = new ObligationAttackPlace(Giver, Receiver, neg, settlementID,
				GameController.CurrentTurn + numTurns);
			Giver.Relations.AddObligation(obap);

		}

		internal override bool ConflictsWith( IEnumerable<NegotiationItem> otherItems)
		{
			return false;
		}

		internal override bool StillValid()
		{
			// settlement should still be there, and still with the original owner
			Settlement set = Settlement.FindFromID(settlementID, false);
			// A change of owner to any player, the giver included, makes the item invalid.
			if (set == null || set.Owner.Index != ownerIndex)
				return false;
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}

	}

	[Serializable]
	class NegotiationStopAttacking : NegotiationItem
	{
		/// <summary>
		/// Index into Player.Players for the player the giver must stop attacking.
		/// </summary>
		public int targetIdx;

		public NegotiationStopAttacking(Player giver, Player receiver, Player target)
			: base(giver, receiver)
		{
			targetIdx = target.Index;
		}

		protected NegotiationStopAttacking()
		{ }

		public override Comparison  Compare( NegotiationItem other)
		{
			// Equal only when the target player is the same.
			if (other is NegotiationStopAttacking && (other as NegotiationStopAttacking).targetIdx == this.targetIdx)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

		public override string Text
		{
			get
			{
				Player target = Player.Players[targetIdx];
				return TextManager.TranslateFormatted("DIP Stop Attacking", target.Faction.ShortName);
			}
		}

		public override string GetToolTipText()
		{
			return TextManager.Translate("TT DI Stop Attacking");
		}

		public override void Execute(Negotiation neg)
		{
			// Both branches create a pair of linked short-term obligations between the giver and
			// the target. The receiver is not a party to either pair.
			Player target = Player.Players[targetIdx];
			if (DipHelper.AtWar(Giver, target))
			{
				/// if at war, give a minimum one turn peace (player can't immediately attack at the 
				/// start of their own turn)
				Giver.Relations.SetAtPeace(target, true);
				/// add a short peace lasting as long as it takes to get to war again
				ObligationKeepPeace obkp = new ObligationKeepPeace(Giver, target,
					GeneralRules.AgreementTermShort, neg);
				ObligationKeepPeace obkp2 = new ObligationKeepPeace(target, Giver,
					GeneralRules.AgreementTermShort, neg);
				obkp.RecipricalObligation = obkp2;
				obkp2.RecipricalObligation = obkp;
				Giver.Relations.AddObligation(obkp);
				target.Relations.AddObligation(obkp2);
			}
			else
			{
				/// if not at war, give a short non-agression pact
				ObligationNonAggression obna = new ObligationNonAggression(Giver,target,
					GeneralRules.AgreementTermShort,neg);
				ObligationNonAggression obna2 = new ObligationNonAggression(target, Giver,
					GeneralRules.AgreementTermShort, neg);
				obna.RecipricalObligation = obna2;
				obna2.RecipricalObligation = obna;
				Giver.Relations.AddObligation(obna);
				target.Relations.AddObligation(obna2);
			}
		}

		internal override bool ConflictsWith( IEnumerable<NegotiationItem> otherItems)
		{
			return false;		// No need to conflict with AttackPlace as it's optional to stop fighting
		}

		internal override bool StillValid()
		{
			/// still at war
			if (!DipHelper.AtWar(Giver, Player.Players[targetIdx]))
				return false;
			return true;
		}

		public override bool CanImpelementImmediatelyInMP
		{
			get
			{
				if (Giver.IsHuman && Receiver.IsHuman)
					return false;
				else
					return true;
			}
		}
	}

	
	/// <summary>
	/// This is a message from the computer saying, keep the peace or we are going to war
	/// No negotiation really - either he gives in or not
	/// </summary>
	[Serializable]
	class NegotiationUltimatum : NegotiationItem
	{
		public NegotiationUltimatum(Player giver, Player receiver)
			: base(giver, receiver)
		{ }

		protected NegotiationUltimatum()
		{ }

		public override string Text { get { return TextManager.Translate("NEG Ultimatum"); } }

		// Only a message: giving in or not is all, nothing changes hands.
		public override void Execute(Negotiation neg)
		{ }

		/// <summary>
		/// Any two ultimatum items are Equal.
		/// </summary>
		public override Comparison  Compare( NegotiationItem other)
		{
			if (other is NegotiationUltimatum)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}
	}

	/// <summary>
	/// This is a favor asked for - no direct penalty for being turned down, but will sour relations
	/// </summary>
	[Serializable]
	class NegotiationAskFavor : NegotiationItem
	{
		public NegotiationAskFavor(Player giver, Player receiver)
			: base(giver, receiver)
		{ }

		protected NegotiationAskFavor()
		{ }

		public override string Text { get { return TextManager.Translate("NEG Ask Favor"); } }

		// Only a message: giving in or not is all, nothing changes hands.
		public override void Execute(Negotiation neg)
		{ }

		/// <summary>
		/// Any two favor requests are Equal.
		/// </summary>
		public override Comparison  Compare( NegotiationItem other)
		{
			if (other is NegotiationAskFavor)
				return Comparison.Equal;
			return Comparison.NEquiv;
		}

	}
}
