/*
 * Defines the event messages that fill a player's message list: construction, rebellion, bandit,
 * disaster, leader, court, reminder and diplomacy notices. Each constructor fixes the list entry's
 * title, icon, category colour and priority. Double-clicking calls Display only on the allowed
 * screens. Display records the message in EventMessage.LastMessageDisplayed, opens the matching
 * panel and then reports the opening to TriggerHelper. Players, leaders and court characters are
 * stored as indices or unique IDs and looked up again when the message is shown or answered. The
 * alliance and vassal requests open yes/no offers whose callbacks remove the message and issue the
 * chosen order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using ImprovementType = Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// Notice that an improvement has finished on a hex. The improvement type picks the list icon,
    /// the title and the event picture through the static helpers below.
    /// </summary>
    internal class ImprovementCompleteMessage : SettlementMessage
    {
        /// <summary>
        /// Kept so that Display can pick the description key and the picture long after
        /// construction.
        /// </summary>
        Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type improvement;

        /// <summary>
        /// The base gets an empty name and a generic icon, and both are then replaced from the
        /// improvement type. For Road, Name becomes the translation of "TI Road" and the icon
        /// becomes the road-complete icon.
        /// </summary>
        public ImprovementCompleteMessage(Settlement st, Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type imp, SPos improvedHex)
            : base(string.Empty, "G_Icon_List_EventBuilding_01", st)
        {
            improvement = imp;
            CategoryColor = UISettings.Instance.ListMessageConstruction;
            // One step above the progress message's 39.
            Priority = 40;
            Name = GetNameForImprovement(imp);
            IconName = GetIconNameForImprovement(imp);
            Position = improvedHex;
        }

        /// <summary>
        /// Parameterless constructor that leaves every field at its default; the public constructor
        /// is the one that sets the improvement, colour and position.
        /// </summary>
        protected ImprovementCompleteMessage() { }

        /// <summary>
        /// The description key defaults to the generic text, and each listed type replaces it. It
        /// is translated only at display time. For Building, the key is the external-building text,
        /// but the picture falls back to the default building picture.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string desc = "Imp Generic Completed Msg";
            if (improvement == ImprovementType.Farm) desc = "Imp Farm Completed Msg";
            else if (improvement == ImprovementType.Road) desc = "Imp Road Completed Msg";
            else if (improvement == ImprovementType.Clearing) desc = "Imp Clearance Completed Msg";
            else if (improvement == ImprovementType.Building) desc = "Imp Ext Building Completed Msg";
            desc = TextManager.Translate(desc);
            string pic = GetPictureNameForImprovement(improvement);
            EventMessagePanel.Open(pic, Name, desc, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
        }

        /// <summary>
        /// Types without their own icon fall back to the generic building icon, which is also the
        /// icon passed to the base constructor.
        /// </summary>
        public static string GetIconNameForImprovement(Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type imp)
        {
            if (imp == ImprovementType.Farm) return "G_Icon_List_EventFarmComplete_01";
            else if (imp == ImprovementType.Clearing) return "G_Icon_List_EventForestCleared_01";
            else if (imp == ImprovementType.Road) return "G_Icon_List_EventRoadComplete_01";
            else return "G_Icon_List_EventBuilding_01";
        }

        /// <summary>
        /// Unlike the icon and picture helpers, this gives Building its own translated name. Any
        /// type not listed gets a fixed, untranslated marker string.
        /// </summary>
        public static string GetNameForImprovement(Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type imp)
        {
            if (imp == ImprovementType.Farm) return TextManager.Translate("TI Farm");
            else if (imp == ImprovementType.Clearing) return TextManager.Translate("TI Clearing");
            else if (imp == ImprovementType.Road) return TextManager.Translate("TI Road");
            else if (imp == ImprovementType.Building) return TextManager.Translate("TI Building");
            else return "### Unknown improvement ###";
        }

        /// <summary>
        /// Building and any unlisted type share the default building picture.
        /// </summary>
        public static string GetPictureNameForImprovement(Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type imp)
        {
            if (imp == ImprovementType.Farm) return "OE_Event_FarmComplete_01";
            else if (imp == ImprovementType.Clearing) return "OE_Event_ForestCleared_01";
            else if (imp == ImprovementType.Road) return "OE_Event_RoadComplete_01";
            else return "OE_Event_BuildingDefault";
        }
    }

    /// <summary>
    /// Notice of progress on an improvement. The caller supplies text that is already translated,
    /// and the improvement's picture and icon are reused from ImprovementCompleteMessage.
    /// </summary>
    internal class ImprovementProgressMessage : SettlementMessage
    {
        Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type improvement;
        /// <summary>
        /// Already-translated body text, shown as given with no further translation.
        /// </summary>
        string msgText;

        /// <summary>
        /// Name joins the caller's title and the improvement name: a title "T" with Farm gives "T:
        /// " followed by the translated "TI Farm".
        /// </summary>
        public ImprovementProgressMessage(Settlement st, Irrelevant.Assets.Scripts.Terrain.TerrainImprovement.Type imp, SPos improvedHex, string translatedTitle, string translatedMesg)
            : base(string.Empty, "G_Icon_List_EventBuilding_01", st)
        {
            improvement = imp;
            CategoryColor = UISettings.Instance.ListMessageConstruction;
            Priority = 39;
            Name = translatedTitle + ": " + ImprovementCompleteMessage.GetNameForImprovement(imp);
            IconName = ImprovementCompleteMessage.GetIconNameForImprovement(imp);
            msgText = translatedMesg;
            Position = improvedHex;
        }

        protected ImprovementProgressMessage() { }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string desc = msgText;
            string pic = ImprovementCompleteMessage.GetPictureNameForImprovement(improvement);
            EventMessagePanel.Open(pic, Name, desc, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
		}

    }

    /// <summary>
    /// Base for disaster notices tied to a map position. Title, text and picture come fully
    /// prepared from the caller, so Display does no translation or lookup.
    /// </summary>
    internal class DisaasterMessageBase : LocationMessage
    {
        protected string msgTitle;
        protected string msgText;
        protected string picName;

        /// <summary>
        /// The name argument becomes the list entry's title, while translatedMsgTitle is what the
        /// opened panel shows; the two can differ.
        /// </summary>
        public DisaasterMessageBase(string name, SPos pos, string translatedMsgTitle, string translatedMsgText, string picName)
            : base(name, "G_Icon_List_EventDisaster_01", pos)
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
            Priority = 25;
            this.msgText = translatedMsgText;
            this.msgTitle = translatedMsgTitle;
            this.picName = picName;
        }

        protected DisaasterMessageBase() { }

        /// <summary>
        /// Double-click opens the panel only from the main game screen or the settlement screen; on
        /// any other screen it does nothing.
        /// </summary>
        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            EventMessagePanel.Open(picName, msgTitle, msgText, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Notice of a nobles' rebellion in a settlement. The flag decides whether the text describes a
    /// new rebellion or a city joining one.
    /// </summary>
    internal class SettlementNobleRebellionMessage : SettlementMessage
    {
        private const string picName = "OE_Event_RebellionNobles_01";

        /// <summary>
        /// True selects the new-rebellion description; false selects the description of the city
        /// joining an existing rebellion.
        /// </summary>
        bool newRebellion;

        public SettlementNobleRebellionMessage(Settlement st, bool newRebellion)
            : base(TextManager.Translate("RB Noble Rebellion"), "G_Icon_List_EventRebellion_01", st)
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
            Priority = 15;
            this.newRebellion = newRebellion;
        }

        protected SettlementNobleRebellionMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        /// <summary>
        /// Title and description are translated again at display time rather than taken from the
        /// stored list name.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string title = TextManager.Translate("RB Noble Rebellion");
            string message = newRebellion ? TextManager.Translate("RB New Noble Rebellion Desc") : TextManager.Translate("RB City Joins Noble Rebellion Desc");
            EventMessagePanel.Open(picName, title, message, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Peasant counterpart of the noble rebellion notice, with the same flag rule and its own
    /// picture and text keys.
    /// </summary>
    internal class SettlementPeasantRebellionMessage : SettlementMessage
    {
        private const string picName = "OE_Event_RebellionPeasant_01";

        bool newRebellion;

        public SettlementPeasantRebellionMessage(Settlement st, bool newRebellion)
            : base(TextManager.Translate("RB Peasant Rebellion"), "G_Icon_List_EventRebellion_01", st)
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
            Priority = 15;
            this.newRebellion = newRebellion;
        }

        protected SettlementPeasantRebellionMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string title = TextManager.Translate("RB Peasant Rebellion");
            string message = newRebellion ? TextManager.Translate("RB New Peasant Rebellion Desc") : TextManager.Translate("RB City Joins Peasant Rebellion Desc");
            EventMessagePanel.Open(picName, title, message, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Notice that bandits have appeared at a hex near a settlement.
    /// </summary>
    internal class NewBanditsnMessage : LocationMessage
    {
        /// <summary>
        /// Only the settlement's name is copied at construction, so the message keeps no reference
        /// to the settlement.
        /// </summary>
        private string settlementName;

        public NewBanditsnMessage(Settlement set, SPos hex)
            : base(TextManager.Translate("RB Bandits"), "G_Icon_List_EventBandits_01", hex)
        {
            settlementName = set.Name;
            Priority = 27;
        }

        protected NewBanditsnMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        /// <summary>
        /// The settlement name goes into the title, and null is passed where other messages give
        /// their location name.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string title = TextManager.Translate("RB Bandits") + " : " + settlementName;
            string message = TextManager.Translate("RB Bandits Desc");
            EventMessagePanel.Open("OE_Event_RebellionBandits_01", title, message, null, Position);
			TriggerHelper.MessageOpened(this);
		}
    }

    /// <summary>
    /// Notice that an army has joined the peasant rebels. It is placed at the stack's last map
    /// position as read at construction.
    /// </summary>
    internal class ArmyPeasantRebellionMessage : LocationMessage
    {

        public ArmyPeasantRebellionMessage(UnitStack st)
            : base(TextManager.Translate("RB Army Joins Peasants"), "G_Icon_List_EventRebellion_01", st.LastMapPos)
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
            Priority = 15;
        }

        protected ArmyPeasantRebellionMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string title = TextManager.Translate("RB Army Joins Peasants");
            string message = TextManager.Translate("RB Army Joins Peasants Desc");
            EventMessagePanel.Open("OE_Event_RebellionPeasant_01", title, message, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Noble counterpart of the army rebellion notice, using the nobles' picture and text keys.
    /// </summary>
    internal class ArmyNobleRebellionMessage : LocationMessage
    {

        public ArmyNobleRebellionMessage(UnitStack st)
            : base(TextManager.Translate("RB Army Joins Nobles"), "G_Icon_List_EventRebellion_01", st.LastMapPos)
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
            Priority = 15;
        }

        protected ArmyNobleRebellionMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            string title = TextManager.Translate("RB Army Joins Nobles");
            string message = TextManager.Translate("RB Army Joins Nobles Desc");
            EventMessagePanel.Open("OE_Event_RebellionNobles_01", title, message, this.LocationName, Position);
			TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Base for notices about a leader, placed on the leader's square when the message was created.
    /// </summary>
    internal class LeaderMessage : LocationMessage
    {
        protected string title;
        protected string message;
        /// <summary>
        /// Unique ID of the leader, resolved again each time the message is displayed.
        /// </summary>
        protected int leaderID;

        /// <summary>
        /// The base receives the translated title. The message argument is stored as a key and
        /// translated in Display.
        /// </summary>
        protected LeaderMessage(Leader ldr, string title, string msg, string iconName)
            : base(TextManager.Translate(title), iconName, ldr.Square)
        {
            CategoryColor = UISettings.Instance.ListMessageNews;
            Priority = 25;
            leaderID = ldr.UniqueID;
            this.message = msg;
            this.title = title;
        }

        protected LeaderMessage() { }

        /// <summary>
        /// Unlike most messages here, a double-click opens it only from the main game screen, not
        /// from the settlement screen.
        /// </summary>
        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
                Display();
        }

        /// <summary>
        /// The leader is looked up among living leaders first and then among dead ones, so a
        /// message about a leader who has since died still opens the leader panel.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            Leader lmdr = Leader.GetFromID(leaderID);
            if (lmdr == null) lmdr = Leader.GetDeadLeaderFromID(leaderID); //Post-mortem letter detected!
            string unitName = lmdr.Name;
            string msg = TextManager.Translate(message);
            LeaderMessagePanel.Open(lmdr, Position, unitName, msg);
            Sound2D.PlayUI("DefaultOpenPanel");
			TriggerHelper.MessageOpened(this);
		}
    }

    /// <summary>
    /// Leader message listed with the news category colour, the same colour the base already sets.
    /// </summary>
    internal class LeaderMessageGoodNews : LeaderMessage
    {
        public LeaderMessageGoodNews(Leader ldr, string title, string message)
            : base(ldr, title, message, "G_Icon_List_EventLeader_01")
        {
            CategoryColor = UISettings.Instance.ListMessageNews;
        }

        protected LeaderMessageGoodNews() { }
    }

    /// <summary>
    /// Leader message whose category colour is replaced with the bad-news colour after the base
    /// constructor has run.
    /// </summary>
    internal class LeaderMessageBadNews : LeaderMessage
    {
        public LeaderMessageBadNews(Leader ldr, string title, string message)
            : base(ldr, title, message, "G_Icon_List_EventLeader_01")
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
        }

        protected LeaderMessageBadNews() { }

        [OnSerializing()]
        internal void OnSerializingMethod(StreamingContext context)
        {
        }
    }

    /// <summary>
    /// Base for notices about a court character. It derives from EventMessage, so it has no map
    /// position, and the panel opens without one.
    /// </summary>
    internal class CourtCharacterMessage : EventMessage
    {
        protected string title;
        protected string message;
        protected int characterID;

        /// <summary>
        /// As with LeaderMessage, the title is translated for the list entry and the message is
        /// kept as a key for Display.
        /// </summary>
        protected CourtCharacterMessage(CourtCharacter cc, string title, string msg, string iconName)
            : base(TextManager.Translate(title), iconName)
        {
            CategoryColor = UISettings.Instance.ListMessageNews;
            Priority = 25;
            characterID = cc.UniqueID;
            this.message = msg;
            this.title = title;
        }

        protected CourtCharacterMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
                Display();
        }

        /// <summary>
        /// The character is found again from the stored ID, and the message key is translated at
        /// display time.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            CourtCharacter lmdr = CourtCharacter.FindFromID(characterID, true);
            string unitName = lmdr.Name;
            string msg = TextManager.Translate(message);
            LeaderMessagePanel.Open(lmdr, unitName, msg);
            Sound2D.PlayUI("DefaultOpenPanel");
            TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Court message listed with the news colour.
    /// </summary>
    internal class CourtCharacterMessageGoodNews : CourtCharacterMessage
    {
        public CourtCharacterMessageGoodNews(CourtCharacter ldr, string title, string message)
            : base(ldr, title, message, "G_Icon_List_EventLeader_01")
        {
            CategoryColor = UISettings.Instance.ListMessageNews;
        }

        protected CourtCharacterMessageGoodNews() { }
    }

    /// <summary>
    /// Court message listed with the bad-news colour.
    /// </summary>
    internal class CourtCharacterMessageBadNews : CourtCharacterMessage
    {
        public CourtCharacterMessageBadNews(CourtCharacter ldr, string title, string message)
            : base(ldr, title, message, "G_Icon_List_EventLeader_01")
        {
            CategoryColor = UISettings.Instance.ListMessageBadNews;
        }

        protected CourtCharacterMessageBadNews() { }
    }

    /// <summary>
    /// Plain reminder shown in an OK-only confirmation box, titled with the message name.
    /// </summary>
    internal class ReminderMessage : EventMessage
    {
        private string message;

        /// <summary>
        /// Uses the diplomacy colour even though it is not tied to any player.
        /// </summary>
        public ReminderMessage(String t, String mes)
            : base(t, "G_Icon_List_EventMessage_01")
        {
            message = mes;
            this.CategoryColor = UISettings.Instance.ListMessageDiplomacy;
            Priority = 16;
        }

        private ReminderMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            ConfirmationBox.OpenOk(Name, message, null);
			TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Diplomatic statement from another player, shown on the negotiation screen as a message
    /// rather than an offer.
    /// </summary>
    internal class DiplomaticMessage : EventMessage
    {
        private string message;
        private string displayTitle;
        private string speech;
        /// <summary>
        /// Index of the sending player in Player.Players.
        /// </summary>
        public int senderIndex;
        /// <summary>
        /// Index of the player the message is about, or -1 when there is none.
        /// </summary>
        int aboutPlayerIndex;

        /// <summary>
        /// A null target is stored as -1, and Display turns that back into null.
        /// </summary>
        public DiplomaticMessage(Player sender, String t, String mes, string speech, Player targetPlayer)
            : base(t, "G_Icon_List_EventMessage_01")
        {
            this.message = mes;
            this.senderIndex = sender.Index;
            this.speech = speech;
            this.CategoryColor = UISettings.Instance.ListMessageDiplomacy;
            if (targetPlayer == null) this.aboutPlayerIndex = -1;
            else this.aboutPlayerIndex = targetPlayer.Index;
            this.displayTitle = t;
            Priority = 11;
        }

        /// <summary>
        /// The shorter overloads pass null for the speech and the target player.
        /// </summary>
        public DiplomaticMessage(Player sender, String t, String mes, string speech)
            : this(sender, t, mes, speech, null) { }

        public DiplomaticMessage(Player sender, String t, String mes)
            : this(sender, t, mes, null, null) { }

        private DiplomaticMessage() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        /// <summary>
        /// Both indices are resolved only here, so the players shown are whoever occupies those
        /// slots when the message is opened.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            Player m = (aboutPlayerIndex == -1) ? null : Player.Players[aboutPlayerIndex];
            NegotiationScreen.OpenForMessage(
                Player.Players[senderIndex],
                speech,
                displayTitle,
                message,
                m
            );
			TriggerHelper.MessageOpened(this);
		}
    }

    /// <summary>
    /// Incoming diplomatic offer. It is always urgent and has priority 1, the lowest value set in
    /// this file. The whole message is handed to the negotiation screen.
    /// </summary>
    internal class DiplomaticOfferMessage : EventMessage
    {
        /// <summary>
        /// Public, like the negotiation, so that NegotiationScreen can read both from the message
        /// it is passed.
        /// </summary>
        public int senderIndex;
        public Negotiation negotiation;

        public DiplomaticOfferMessage(Player sender, Negotiation neg)
            : base(TextManager.Translate("EM Dip Offer Title"), "G_Icon_List_EventProposal_01")
        {
            this.senderIndex = sender.Index;
            this.CategoryColor = UISettings.Instance.ListMessageDiplomacy;
            Priority = 1;
            this.negotiation = neg;
        }

        private DiplomaticOfferMessage() { }

        public override bool Urgent
        {
            get
            {
                return true;
            }
        }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            NegotiationScreen.OpenForOfferFromMessage(this);
            TriggerHelper.MessageOpened(this);
        }
    }

    /// <summary>
    /// Another player's response to a negotiation, shown once and then removed.
    /// </summary>
    internal class DiplomaticResponseMessage : EventMessage
    {
        int senderIndex;
        Negotiation negotiation;
        Response response;

        public DiplomaticResponseMessage(Player sender, Negotiation neg, Response res)
            : base(TextManager.Translate("EM Dip Offer Title"), "G_Icon_List_EventProposal_01")
        {
            this.senderIndex = sender.Index;
            this.CategoryColor = UISettings.Instance.ListMessageDiplomacy;
            Priority = 1;
            this.negotiation = neg;
            this.response = res;
        }
        private DiplomaticResponseMessage() { }

        public override bool Urgent
        {
            get
            {
                return true;
            }
        }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        /// <summary>
        /// After the response screen opens, the message is removed from the current player's list,
        /// so it can be read only once; this assumes the message belongs to that player.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            NegotiationScreen.OpenForMPResponse(negotiation, response);
            TriggerHelper.MessageOpened(this);
            GameController.CurrentPlayer.RemoveMessage(this);
        }
    }

    /// <summary>
    /// Request from an ally to join a war against an attacker. It is always urgent and is answered
    /// yes or no on the negotiation screen.
    /// </summary>
    internal class HonorAlliance : EventMessage
    {
        /// <summary>
        /// Index of the player being asked for help.
        /// </summary>
        int playerIndex;
        /// <summary>
        /// Index of the ally making the request.
        /// </summary>
        int allyIndex;
        /// <summary>
        /// Index of the player the ally wants help against.
        /// </summary>
        int attackerIndex;

        public HonorAlliance(Player player, Player ally, Player attacker)
            : base(TextManager.Translate("DIP Ally Invokes Alliance"), "G_Icon_List_EventMessage_01")
        {
            this.playerIndex = player.Index;
            this.allyIndex = ally.Index;
            this.attackerIndex = attacker.Index;
            this.CategoryColor = UISettings.Instance.ListMessageDiplomacy;
            Priority = 10;
        }

        private HonorAlliance() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override bool Urgent { get { return true; } }

        /// <summary>
        /// All three players are resolved from their stored indices when the message is displayed.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            Player attacker = Player.Players[this.attackerIndex];
            Player player = Player.Players[this.playerIndex];
            Player ally = Player.Players[this.allyIndex];

            // Any peace the asked player must still keep with the attacker, such as
            // TurnsToKeepPeace returning 3, or a defensive alliance with the attacker, switches
            // the text to the version describing that conflict.
            string msgText;
            if (player.Relations.IsAlliedDefensively(attacker) || player.Relations.TurnsToKeepPeace(attacker) > 0)
                msgText = TextManager.Translate("DIP Honour Question Catch 22");
            else
                msgText = TextManager.Translate("DIP Honour Alliance Question");

            string greeting = TextManager.Translate("DIP Honour Alliance Greeting");
            string title = TextManager.Translate("DIP Honour Alliance Title");

            // When the asked player is a direct or indirect vassal of the ally, the vassal
            // help-request greeting and title replace the alliance ones.
            if (player.Relations.IsDirectOrIndirectVassalOf(ally))
            {
                greeting = TextManager.Translate("DIP Vassal Request Help Greeting");
                title = TextManager.Translate("DIP Vassal Request Help Title");
            }

            // ResponseHandler is passed as the callback, so the yes/no choice returns here with
            // the message's own indices.
            NegotiationScreen.OpenForYesNoOffer(ally, greeting, title, msgText, attacker, ResponseHandler);

            TriggerHelper.MessageOpened(this);
        }

        /// <summary>
        /// Removes this message first, then issues the ally order with the player's choice and
        /// returns the translated reply line.
        /// </summary>
        string ResponseHandler(bool agreed)
        {
            Player player = Player.Players[this.playerIndex];
            Player ally = Player.Players[this.allyIndex];
            Player attacker = Player.Players[this.attackerIndex];

            player.RemoveMessage(this);

            if (agreed)
            {
                // Issuing the order with true comes before the cleanup, so the AtWar checks below
                // see any war that answering yes has just started.
                Orders.OrderAllyRequest(player, attacker, ally, true);

                // Remove all other HonorAlliance messages whose attacker the player is now at war with
                List<EventMessage> garbageMessages = new List<EventMessage>();
                foreach (EventMessage message in player.Messages)
                {
                    HonorAlliance otherHonor = message as HonorAlliance;
                    if (otherHonor != null && player.Relations.AtWar(Player.Players[otherHonor.attackerIndex]))
                        garbageMessages.Add(message);
                }
                foreach (EventMessage message in garbageMessages)
                {
                    player.RemoveMessage(message);
                }

                return TextManager.Translate("DIP Appreciate Support");
            }

            // A refusal is still issued as an order, with false, not just dismissed.
            Orders.OrderAllyRequest(player, attacker, ally, false);

            return TextManager.Translate("DIP Disappointed No Support");
        }
    }

    /// <summary>
    /// Demand from an overlord that the player stop attacking its vassal. It is always urgent and
    /// answered yes or no on the negotiation screen.
    /// </summary>
    internal class MakePeaceWithVassal : EventMessage
    {
        int playerIndex;
        /// <summary>
        /// Index of the overlord making the demand.
        /// </summary>
        int overlordIndex;
        /// <summary>
        /// Index of the vassal being attacked.
        /// </summary>
        int vassalIndex;

        public MakePeaceWithVassal(Player target, Player overlord, Player vassal)
            : base(TextManager.Translate("DIP Cease Attack Demand Title"), "G_Icon_List_EventMessage_01")
        {
            this.playerIndex = target.Index;
            this.overlordIndex = overlord.Index;
            this.vassalIndex = vassal.Index;
            this.CategoryColor = UISettings.Instance.ListMessageDiplomacy;
            Priority = 10;
        }

        private MakePeaceWithVassal() { }

        public override void OnDoubleClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                Display();
        }

        public override bool Urgent { get { return true; } }

        /// <summary>
        /// The offer comes from the overlord, and the vassal is passed as the player it concerns.
        /// </summary>
        public override void Display()
        {
            EventMessage.LastMessageDisplayed = this;
            Player vassal = Player.Players[this.vassalIndex];
            Player player = Player.Players[this.playerIndex];
            Player overlord = Player.Players[this.overlordIndex];

            string msgText = TextManager.Translate("DIP Cease Attack On Vassal Message");
            string greeting = TextManager.Translate("DIP Cease Attack On Vassal Greeting");
            string title = TextManager.Translate("DIP Make Peace Question");
            NegotiationScreen.OpenForYesNoOffer(overlord, greeting, title, msgText, vassal, ResponseHandler);

            TriggerHelper.MessageOpened(this);
        }

        /// <summary>
        /// Same pattern as the alliance request: the message removes itself, issues the
        /// cease-attack order with the choice and returns the translated reply.
        /// </summary>
        string ResponseHandler(bool agreed)
        {
            Player player = Player.Players[this.playerIndex];
            Player overlord = Player.Players[this.overlordIndex];
            Player vassal = Player.Players[this.vassalIndex];

            player.RemoveMessage(this);

            if (agreed)
            {
                Orders.OrderCeaseAttackVassalRequest(player, vassal, overlord, true);

                return TextManager.Translate("DIP Agree Peace Demand Response");
            }

            Orders.OrderCeaseAttackVassalRequest(player, vassal, overlord, false);

            return TextManager.Translate("DIP Rejected Peace Demand Response");
        }
    }
}
