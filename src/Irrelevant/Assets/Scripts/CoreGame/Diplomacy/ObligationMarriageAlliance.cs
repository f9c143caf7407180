using System;
using System.Xml.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;

namespace Irrelevant.Assets.Scripts.CoreGame.Diplomacy
{
#if !SERVER
	[Serializable]
	class ObligationMarriageAlliance : ObligationBase
	{
		private int character1ID;
		private int character2ID;


		public ObligationMarriageAlliance(Player p1, Player p2, Negotiation neg, int ch1ID, int ch2ID)
			: base(p1, p2, neg)
		{
			this.character1ID = ch1ID;
			this.character2ID = ch2ID;
		}


		private ObligationMarriageAlliance() { }


        public override string Text
        {
            get
            {
                return TextManager.Translate("OB Marriage Alliance");
            }
        }


        public override void EndOfRoundUpdate()
        {
            // Checks if parties still alive
            if (!this.PartiesStillAliveAndMarried())
            {
                CourtCharacter char1 = CourtCharacter.FindFromID(this.character1ID, true);
                CourtCharacter char2 = CourtCharacter.FindFromID(this.character2ID, true);

                // Inform receiving player
                if (this.Receiver.IsHuman)
                {
                    string message = TextManager.Translate("EV Marriage Alliance Over Title");
                    string text;
                    if ((char1 != null) && !char1.IsAlive)
                    {
                        text = TextManager.TranslateFormatted("EV Marriage Alliance Over Msg", char1.Name);
                    }
                    else if ((char2 != null) && !char2.IsAlive)
                    {
                        text = TextManager.TranslateFormatted("EV Marriage Alliance Over Msg", char2.Name);
                    }
                    else
                    {
                        text = TextManager.Translate("EV Marriage Alliance Over Msg2");
                    }
                    FactionNewsMessage news = new FactionNewsMessage(message, text, this.Giver);
                    this.Receiver.AddMessage(news);
                }


                if ((char1 != null) && char1.IsAlive && (char1.Gender == CourtCharacter.CharacterGender.Female))
                {
                    // Sends female character back to its original player
                    char1.ReturnToPreviousPlayer();
                }
                if ((char2 != null) && char2.IsAlive && (char2.Gender == CourtCharacter.CharacterGender.Female))
                {
                    // Sends female character back to its original player
                    char2.ReturnToPreviousPlayer();
                }

                this.Expired = true;
            }
        }


        public bool PartiesStillAliveAndMarried()
        {
            CourtCharacter char1 = CourtCharacter.FindFromID(this.character1ID, true);
            if ((char1 == null) || (!char1.IsAlive))
            {
                return false;
            }

            CourtCharacter char2 = CourtCharacter.FindFromID(this.character2ID, true);
            if ((char2 == null) || (!char2.IsAlive))
            {
                return false;
            }

            // Checks if they are married to each other
            return (char1.GetSpouse(false) == char2);
        }

    }
#endif
}
