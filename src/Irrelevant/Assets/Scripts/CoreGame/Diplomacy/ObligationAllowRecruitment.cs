using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.AI;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationAllowRecruitment : ObligationBase
	{
		public int Turns;
		public int SettlementID;


        public ObligationAllowRecruitment(Player giver, Player receiver, Negotiation neg, int setID, int turns)
			: base(giver, receiver, neg)
		{
			this.Turns = turns;
			this.SettlementID = setID;
		}


		protected ObligationAllowRecruitment() { }


        public override string Text
        {
            get
            {
                if (this.SettlementID == 0)
                {
                    return TextManager.TranslateFormatted("OB Allow Recruitment Anywhere", this.Turns);
                }
                else
                {
                    Settlement setWhere = Settlement.FindFromID(this.SettlementID, false);

                    // Doesn't display if player no longer owns settlement
                    if ((setWhere != null) && (setWhere.Owner == Giver))
                    {
                        return TextManager.TranslateFormatted("OB Allow Recruitment", setWhere.Name, this.Turns);
                    }
                    return string.Empty;
                }
            }
        }


        public override void EndOfRoundUpdate()
        {
            base.EndOfRoundUpdate();

            this.Turns--;
            if (this.Turns <= 0)
            {
                if (!this.Expired)
                {
                    this.Receiver.AIPlayer.AIRelations.IncreaseTrust(this.Giver, RelationshipManager.Feeling.Small);
                }
                this.Expired = true;
            }


            if (this.SettlementID != 0)
            {
                Settlement settlement = Settlement.FindFromID(this.SettlementID, false);

                // Expires if givers no longer owns settlement
                if ((settlement == null) || (settlement.Owner != this.Giver))
                {
                    this.Expired = true;
                }
            }
        }


        public override bool RequiresKeepPeace
        {
            get { return true; }
        }
    }
#endif
}
