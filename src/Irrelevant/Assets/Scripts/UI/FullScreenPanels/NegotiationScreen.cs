/*
 * Drives the full-screen diplomacy screen. On it the current player builds offers to another
 * faction, answers yes/no questions, reads messages, and replies to AI or multiplayer proposals.
 * Each public Open method stores the faction, mode and data in static fields and asks UIManager to
 * switch screens; UIManager_ScreenOpening builds the UI on first use and lays out the panels for
 * the stored mode. Clicking a PotentialOfferItem in a side table adds a NegotiationItem to
 * currentNegotiation, shows it as an ActualOfferItem row, and recomputes the bead balance. The
 * button handlers then conclude the negotiation, queue a multiplayer order, or show an AI
 * counter-offer, and closing sets AIOfferResolved so a thread that opened an AI offer can read
 * LastResponse.
 */
using Custom.NGUI;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Map;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    static class NegotiationScreen
    {
        /// <summary>
        /// Chooses which layout UIManager_ScreenOpening builds. It also chooses how the accept,
        /// reject and propose handlers settle currentNegotiation, and whether CanMakeNewOffer ever
        /// allows a fresh offer.
        /// </summary>
        enum Mode
        {
            Negotiation, YesNo, Message, AIProposal, ProposalFromMessage, MPResponse
        }

        /// <summary>
        /// Groups for the side tables. None items are listed first with no heading. Every other
        /// group gets a heading, in the order of the values from First up to but not including Num,
        /// so reordering the members changes the display order. Peace shares the value 1 with First
        /// and is always the first heading.
        /// </summary>
        enum OfferCategories
        {
            None,
            First = 1,
            Peace = 1,
            Payments,
            Information,
            Agreements,
            Settlements,
            RecruitmentRights,
            MilitaryUnits,
            AttackPlace,
            Others,
            Declarations,
            Num,
        }

        /// <summary>
        /// Called with the player's choice in YesNo mode. A non-null return becomes the next speech
        /// bubble text; null leaves the bubble as it was.
        /// </summary>
        public delegate string QuestionResponseHandler(bool accepted);

        /// <summary>
        /// Set false by OpenForThreadedAIOfferToPlayer and set true whenever the open screen
        /// closes. It is volatile because it is written on the main thread and can be polled from
        /// the thread that asked for the offer to be shown.
        /// </summary>
        public static volatile bool AIOfferResolved;
        /// <summary>
        /// Outcome recorded when a proposal is accepted or declined, paired with
        /// LastCompletedNegotiation. In MPResponse mode it also supplies the speech text and part
        /// of the portrait mood.
        /// </summary>
        public static Response LastResponse;
        public static Negotiation LastCompletedNegotiation;

        /// <summary>
        /// Set by Initialize, so the prefab panels are loaded and searched only the first time the
        /// screen opens.
        /// </summary>
        static bool initialized;
        /// <summary>
        /// True from the moment the Negotiation screen is built until another screen opens. It
        /// keeps the layout from being rebuilt by a second open request.
        /// </summary>
        static bool open;
        static GameObject titlePanel, balancePanel, offerPanel, tradeItemsSlidingPanel, speechPanel, offerButtonPanel,
          responseButtonPanel, newOfferButtonPanel;
        static UILabel otherFactionLabel, otherFactionRelationshipLabel;
        static UISprite otherFactionPositionSprite;
        static GameObject otherFactionTopSymbol;
        static GameObject offerItemsScrollPanel, demandItemsScrollPanel;
        static UITable offerItemsTable, demandItemsTable;
        static GameObject tradeItemsScrollPanel;
        static UITable tradeItemsTable;
        static UILabel tradeWeOfferLabel, tradeTheyOffLabel;
        static NegotiationHeaderItem demandTradeHeader, offerTradeHeader;
        static GameObject otherFactionOfferSymbol, ourFactionOfferSymbol;
        static GameObject messagePanel;
        static UILabel msgPlayerName, msgTitleLabel, msgBodyLabel;

        static UIButton counterOfferButton, rejectButton, acceptButton;

        static GameObject offerItemTemplate, offerHeadingTemplate, tradeItemTemplate, tradeHeaderTemplate;
        /// <summary>
        /// The faction facing the player: the proposer for incoming offers, the listener for
        /// multiplayer responses, and the chosen partner in Negotiation mode.
        /// </summary>
        static Player nonPlayerFaction;
        static Mode currentMode;

        static string speechBubbleText;
        static string messageText;
        static string messageTitle;
        /// <summary>
        /// Used only in YesNo mode; the accept and reject handlers pass it true or false.
        /// </summary>
        static QuestionResponseHandler responseHandler;
        static Player targetPlayer;
        /// <summary>
        /// Kept so RemoveAnyMessage can delete the message once the proposal it carried is settled.
        /// </summary>
        static DiplomaticOfferMessage lastMessage;
        /// <summary>
        /// The deal being edited or answered. ProposeButtonHandler sets it to null after an AI
        /// accept or decline, and a counter-offer replaces it.
        /// </summary>
        static Negotiation currentNegotiation;

        /// <summary>
        /// Number of beads on the balance bar. ActualOfferItem also passes it as the last argument
        /// of its spinner calls.
        /// </summary>
        const int NUM_BEADS = 10;
        /// <summary>
        /// How many beads currently sit on the right. ChangeBeadSprites animates only the
        /// difference between this and the new count.
        /// </summary>
        static int currentBeadsToRight = 0;
        static UISprite[] beadSprites = new UISprite[NUM_BEADS];

        /// <summary>
        /// Rows built in the side tables, kept so EnableDisableItems can re-check each one after
        /// the negotiation changes.
        /// </summary>
        static List<PotentialOfferItem> offerItems = new List<PotentialOfferItem>();
        static List<PotentialOfferItem> demandItems = new List<PotentialOfferItem>();


        /// <summary>
        /// Only hooks the screen-change event; the panels themselves are loaded on the first open.
        /// </summary>
        public static void Start()
        {
            LinkToEvents();
        }

        /// <summary>
        /// Of the openers, only this one checks open, so a negotiation request while the screen is
        /// already up is ignored. Clearing the message fields keeps text from an earlier message or
        /// question out of this mode.
        /// </summary>
        public static void OpenForPlayerAINegotiation(Player otherPlayer)
        {
            if (!open)
            {
                nonPlayerFaction = otherPlayer;
                currentMode = Mode.Negotiation;
                speechBubbleText = null;
                messageTitle = null;
                messageText = null;
                responseHandler = null;
                targetPlayer = null;
                CommonOnOpen();
            }
        }

        /// <summary>
        /// Shows a question from sendingPlayer. The answer reaches handler through the accept and
        /// reject buttons, and the close button stays off until one is pressed.
        /// </summary>
        public static void OpenForYesNoOffer(Player sendingPlayer, string translatedSpeech, string translatedTitle, string translatedMsg, Player pTarget, QuestionResponseHandler handler)
        {
            nonPlayerFaction = sendingPlayer;
            currentMode = Mode.YesNo;
            speechBubbleText = translatedSpeech;
            messageTitle = translatedTitle;
            messageText = translatedMsg;
            responseHandler = handler;
            targetPlayer = pTarget;
            CommonOnOpen();
        }

        public static void OpenForMessage(Player sendingPlayer, string translatedSpeech, string translatedTitle, string translatedMsg, Player pTarget)
        {
            nonPlayerFaction = sendingPlayer;
            currentMode = Mode.Message;
            speechBubbleText = translatedSpeech;
            messageTitle = translatedTitle;
            messageText = translatedMsg;
            targetPlayer = pTarget;
            responseHandler = null;
            CommonOnOpen();
        }

        /// <summary>
        /// Takes object so it fits the argument passed through AppController.InvokeOnMainThread by
        /// OpenForThreadedAIOfferToPlayer. negObject must be a Negotiation, since the cast result
        /// is used without a null check.
        /// </summary>
        public static void OpenForAIOfferToPlayer(object negObject)
        {
            Negotiation neg = negObject as Negotiation;
            nonPlayerFaction = neg.Proposer;
            currentMode = Mode.AIProposal;
            currentNegotiation = neg;
            DipHelper.ShowContacted(neg.Proposer, neg.Listener);
            CommonOnOpen();
        }

        /// <summary>
        /// The message is kept so RemoveAnyMessage can drop it from the current player's messages
        /// once the offer is accepted, declined or answered.
        /// </summary>
        public static void OpenForOfferFromMessage(DiplomaticOfferMessage mes)
        {
            lastMessage = mes;
            Negotiation neg = mes.negotiation;
            nonPlayerFaction = neg.Proposer;
            currentMode = Mode.ProposalFromMessage;
            currentNegotiation = neg;
            CommonOnOpen();
        }

        /// <summary>
        /// nonPlayerFaction is the listener here because the current player made the proposal and
        /// this screen shows the other side's reply, which is stored in LastResponse.
        /// </summary>
        public static void OpenForMPResponse(Negotiation neg, Response res)
        {
            nonPlayerFaction = neg.Listener;
            currentMode = Mode.MPResponse;
            currentNegotiation = neg;
            LastResponse = res;
            CommonOnOpen();
        }

        /// <summary>
        /// Opening point for code off the main thread. It resets the shared result fields before
        /// the screen exists, then defers the opening to the main thread. A caller can wait for
        /// AIOfferResolved to turn true and then read LastResponse and LastCompletedNegotiation;
        /// both stay null if the screen closes before an answer is recorded.
        /// </summary>
        public static void OpenForThreadedAIOfferToPlayer(Negotiation neg)
        {
            AIOfferResolved = false;
            LastResponse = null;
            LastCompletedNegotiation = null;
            AppController.InvokeOnMainThread(OpenForAIOfferToPlayer, neg);
        }

        /// <summary>
        /// Must run before any Open method, because the screen is built only inside the
        /// ScreenOpening handler.
        /// </summary>
        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        /// <summary>
        /// Order matters here. FindComponents searches the panels loaded by LoadPrefabPanels.
        /// TranslateText writes to labels that FindComponents found, and AddEventHandlers hooks the
        /// buttons stored there.
        /// </summary>
        static void Initialize()
        {
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();
            initialized = true;
        }

        static void FindComponents()
        {
            otherFactionLabel = ObjectHelper.GetComponentInChild<UILabel>(titlePanel, "Label (Faction)", true);
            otherFactionRelationshipLabel = ObjectHelper.GetComponentInChild<UILabel>(titlePanel, "Label (Status)", true);
            otherFactionPositionSprite = ObjectHelper.GetComponentInChild<UISprite>(titlePanel, "Sprite (FactionSymbol)", true);

            // The faction symbol is created at the placeholder sprite's position and given the
            // placeholder's four anchors so it follows the same layout; the placeholder is then
            // hidden.
            otherFactionTopSymbol = FactionSymbolTemplate.Create(titlePanel, otherFactionPositionSprite.transform.localPosition, true);
            UIWidget wid = otherFactionTopSymbol.AddComponent<UIWidget>();

            wid.leftAnchor = otherFactionPositionSprite.leftAnchor;
            wid.rightAnchor = otherFactionPositionSprite.rightAnchor;
            wid.topAnchor = otherFactionPositionSprite.topAnchor;
            wid.bottomAnchor = otherFactionPositionSprite.bottomAnchor;

            NGUITools.SetActive(otherFactionPositionSprite.gameObject, false);


            // The left side panel lists items the player can give and the right one items that can
            // be demanded; SetOfferItems and SetDemandItems fill them.
            offerItemsScrollPanel = ObjectHelper.GetChildByName(tradeItemsSlidingPanel, "Trade Scroll SidePanel Left", true);
            demandItemsScrollPanel = ObjectHelper.GetChildByName(tradeItemsSlidingPanel, "Trade Scroll SidePanel Right", true);
            offerItemsTable = ObjectHelper.GetComponentInChild<UITable>(offerItemsScrollPanel, true);
            demandItemsTable = ObjectHelper.GetComponentInChild<UITable>(demandItemsScrollPanel, true);

            tradeItemsScrollPanel = ObjectHelper.GetChildByName(offerPanel, "Trade Scroll Panel", true);
            tradeItemsTable = ObjectHelper.GetComponentInChild<UITable>(tradeItemsScrollPanel, true);
            // The trade table sorts its children by name. This keeps the rows named "A ...
            // Header", "B ... Item", "C ... Header" and "D ... Item" in that order whatever order
            // they were allocated in: offer heading, offer rows, demand heading, demand rows.
            tradeItemsTable.sorting = UITable.Sorting.Alphabetic;

            // Both labels are unparented before ClearTable below destroys the table's children, so
            // they survive for TranslateText.
            tradeWeOfferLabel = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsTable.gameObject, "Label (We Give)", true);
            tradeWeOfferLabel.transform.parent = null;
            tradeTheyOffLabel = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsTable.gameObject, "Label (They Give)", true);
            tradeTheyOffLabel.transform.parent = null;

            UISprite sprThem = ObjectHelper.GetComponentInChild<UISprite>(offerPanel, "Sprite (FactionSymbolThem)", true);
            UISprite sprYou = ObjectHelper.GetComponentInChild<UISprite>(offerPanel, "Sprite (FactionSymbolYou)", true);

            // Created at the positions of the two placeholder sprites, which are hidden straight
            // after. SetNonPlayerData later customises these symbols for each faction.
            otherFactionOfferSymbol = FactionSymbolTemplate.Create(offerPanel, sprThem.transform.localPosition, true);
            ourFactionOfferSymbol = FactionSymbolTemplate.Create(offerPanel, sprYou.transform.localPosition, true);

            NGUITools.SetActive(sprYou.gameObject, false);
            NGUITools.SetActive(sprThem.gameObject, false);


            // Kept in fields because EnableYesNo and EnableYesOnly toggle each button separately.
            acceptButton = ObjectHelper.GetComponentInChild<UIButton>(responseButtonPanel, "Image Button Accept", true);
            rejectButton = ObjectHelper.GetComponentInChild<UIButton>(responseButtonPanel, "Image Button Decline", true);
            counterOfferButton = ObjectHelper.GetComponentInChild<UIButton>(responseButtonPanel, "Image Button Counter", true);

            // ChangeBeadSprites moves beads right starting from the highest index and back left in
            // the opposite order, so the array must hold Sprite_Bead_01 through Sprite_Bead_10 at
            // indices 0 to 9.
            beadSprites[0] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_01", true);
            beadSprites[1] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_02", true);
            beadSprites[2] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_03", true);
            beadSprites[3] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_04", true);
            beadSprites[4] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_05", true);
            beadSprites[5] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_06", true);
            beadSprites[6] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_07", true);
            beadSprites[7] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_08", true);
            beadSprites[8] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_09", true);
            beadSprites[9] = ObjectHelper.GetComponentInChild<UISprite>(balancePanel, "Sprite_Bead_10", true);

            // Shown instead of the trade table by ShowMessage for questions and messages.
            messagePanel = ObjectHelper.GetChildByName(offerPanel, "Text Panel", true);
            msgPlayerName = ObjectHelper.GetComponentInChild<UILabel>(messagePanel, "Player Name", true);
            msgTitleLabel = ObjectHelper.GetComponentInChild<UILabel>(messagePanel, "Message Title", true);
            msgBodyLabel = ObjectHelper.GetComponentInChild<UILabel>(messagePanel, "Message Text", true);

            // Passing true destroys the prefab's sample rows. All later clears pass false, which
            // releases list items and only unparents anything else.
            ClearTable(offerItemsTable, true);
            ClearTable(demandItemsTable, true);
            ClearTable(tradeItemsTable, true);
        }

        static void LoadPrefabPanels()
        {
            // All eight panels come from the same prefab, each attached at its own anchor, and are
            // toggled on and off independently later.
            string path = "UI/Panels/UI_FullScreenDiplomacyTrade";
            balancePanel = CreateHUD.LoadAndAttachPanel(path, "Panel_BottomTradeBalance", CreateHUD.anchor_BC);
            titlePanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TopTitleTrade", CreateHUD.anchor_TC);
            offerPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TradeCenter", CreateHUD.anchor_BC);
            tradeItemsSlidingPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TradeSide", CreateHUD.anchor_BC);
            speechPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TradeSpeechBox", CreateHUD.anchor_CC);
            offerButtonPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TradeProposeButton", CreateHUD.anchor_BC);
            responseButtonPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TradeCounterOfferButton", CreateHUD.anchor_BC);
            newOfferButtonPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TradeNewOfferButton", CreateHUD.anchor_BC);



            // Each template comes from its own prefab. Only the named dummy child is kept, and the
            // Allocate methods of the nested row classes build rows from it.
            string itemsSegLocation = "UI/Panels/UI_FullScreenDiplomacyTradeItems_Template/Panel_TradeItemsSegment";
            GameObject itemsSeg = CreateHUD.LoadTemplatePanel(itemsSegLocation);
            offerItemTemplate = ObjectHelper.GetChildByName(itemsSeg, "Dummy TradeItemsSegment", true);

            string titemsSegLocation = "UI/Panels/UI_FullScreenDiplomacyTradeItems_Template/Panel_TradeItemsTitleSegment";
            GameObject titemsSeg = CreateHUD.LoadTemplatePanel(titemsSegLocation);
            offerHeadingTemplate = ObjectHelper.GetChildByName(titemsSeg, "Dummy TradeItemsTitleSegment", true);

            string offerLocation = "UI/Panels/UI_DiplomacyOfferItems_Template/Panel_OfferItemsTemplate";
            GameObject offerTemplate = CreateHUD.LoadTemplatePanel(offerLocation);
            tradeItemTemplate = ObjectHelper.GetChildByName(offerTemplate, "Dummy_OfferItemsTemplate", true);

            string offerHeadingLoc = "UI/Panels/UI_DiplomacyOfferItems_Template/Panel_OfferWeOrTheyTemplate";
            GameObject offerHeadingTemplatePanel = CreateHUD.LoadTemplatePanel(offerHeadingLoc);
            tradeHeaderTemplate = ObjectHelper.GetChildByName(offerHeadingTemplatePanel, "Dummy_OfferWeOrTheyTemplate", true);
        }

        /// <summary>
        /// Sets the fixed captions once; row and heading texts are set whenever the tables are
        /// built.
        /// </summary>
        static void TranslateText()
        {
            UILabel giveLabel = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsSlidingPanel, "Label (Give)", true);
            giveLabel.text = TextManager.Translate("NEG Offer Items");

            UILabel theyGiveLabel = ObjectHelper.GetComponentInChild<UILabel>(tradeItemsSlidingPanel, "Label (They Give)", true);
            theyGiveLabel.text = TextManager.Translate("NEG Demand Items");

            UILabel proposeLabel = ObjectHelper.GetComponentInChild<UILabel>(offerButtonPanel, "Label (Propose)", true);
            proposeLabel.text = TextManager.Translate("NEG Propose");

            UILabel newOfferLabel = ObjectHelper.GetComponentInChild<UILabel>(newOfferButtonPanel, "Label (NewOffer)", true);
            newOfferLabel.text = TextManager.Translate("NEG New Proposal");

            tradeWeOfferLabel.text = TextManager.Translate("NEG Trade We Offer");
            tradeTheyOffLabel.text = TextManager.Translate("NEG Trade They Offer");
        }

        /// <summary>
        /// The propose and new-offer buttons are looked up only here because nothing else toggles
        /// them directly; their panels are toggled instead.
        /// </summary>
        static void AddEventHandlers()
        {
            UIButton proposeButton = ObjectHelper.GetComponentInChild<UIButton>(offerButtonPanel, "Image Button Propose", true);
            EventListenerEx.Get(proposeButton.gameObject).onClick += ProposeButtonHandler;

            UIButton newOfferButton = ObjectHelper.GetComponentInChild<UIButton>(newOfferButtonPanel, "Image Button NewOffer", true);
            EventListenerEx.Get(newOfferButton.gameObject).onClick += NewOfferButtonHandler;

            EventListenerEx.Get(acceptButton.gameObject).onClick += AcceptOfferButtonHandler;
            EventListenerEx.Get(rejectButton.gameObject).onClick += RejectOfferButtonHandler;
            EventListenerEx.Get(counterOfferButton.gameObject).onClick += CounterOfferButtonHandler;

            OETooltip.AddSimpleToolTipToObject(acceptButton.gameObject, "TT Accept Button");
            OETooltip.AddSimpleToolTipToObject(rejectButton.gameObject, "TT Decline Button");
            OETooltip.AddSimpleToolTipToObject(counterOfferButton.gameObject, "TT Counter Offer Button");
            OETooltip.AddSimpleToolTipToObject(newOfferButton.gameObject, "TT New Offer Button");
            OETooltip.AddSimpleToolTipToObject(proposeButton.gameObject, "TT Propose Offer Button");
        }

        /// <summary>
        /// Runs on every screen change, so it tests UIManager.NextScreen to tell opening from
        /// leaving. Opening uses the fields set by the Open method: first-time init, then the
        /// faction header, then the mode's layout. If the screen is open and any other screen
        /// opens, the panels are hidden, the map returns only for the game or settlement screen,
        /// and AIOfferResolved is set.
        /// </summary>
        static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (UIManager.NextScreen == UIManager.Screen.Negotiation)
            {
                if (!open)
                {
                    if (!initialized)
                    {
                        Initialize();
                    }
                    // Runs before the mode switch so the header, portrait, background and
                    // relationship label already match nonPlayerFaction.
                    SetNonPlayerData();
                    // EnablePanels shows only the title and offer panels and hides the rest. Each
                    // case below turns on just the parts its mode needs.
                    EnablePanels(true);

                    switch (currentMode)
                    {
                        case Mode.Negotiation:
                            InitForNewOffer();
                            string greetings = DipSpeech.GetGreetings(nonPlayerFaction, GameController.CurrentPlayer);
                            SetSpeechText(greetings);
                            break;

                        case Mode.YesNo:
                            ShowMessage();
                            // Closing is blocked and no counter button is offered, so the player
                            // must accept or reject; YesNoResoloved turns closing back on.
                            EnableYesNo(false);
                            FullScreenCommon.EnableCloseButton(false);
                            SetSpeechText(speechBubbleText);
                            break;

                        case Mode.Message:
                            ShowMessage();
                            SetSpeechText(speechBubbleText);
                            break;

                        // Both modes show a received proposal. They differ later in how
                        // RejectOfferButtonHandler settles it and in RemoveAnyMessage.
                        case Mode.AIProposal:
                        case Mode.ProposalFromMessage:
                            SetOfferDetails();
                            SetSpeechText(currentNegotiation.Message);
                            // A declaration can only be acknowledged: only Accept is shown and the
                            // screen cannot be closed until it is pressed.
                            if (currentNegotiation.Status == Negotiation.StatusType.Declaration)
                            {
                                EnableYesOnly();
                                FullScreenCommon.EnableCloseButton(false);
                            }
                            else
                            {
                                // The counter button appears only while CanMakeCounter allows
                                // another round.
                                EnableYesNo(CanMakeCounter());
                                FullScreenCommon.EnableCloseButton(true);
                            }
                            break;

                        // Read-only: the offer and the other side's reply are shown, with no
                        // response buttons and only the close button.
                        case Mode.MPResponse:
                            SetOfferDetails();
                            SetSpeechText(LastResponse.Message);
                            NGUITools.SetActive(responseButtonPanel, false);
                            FullScreenCommon.EnableCloseButton(true);
                            break;
                    }

                    UIManager.MapDisplayEnabled = false;
                    open = true;
                }
            }
            else if (open)
            {
                EnablePanels(false);
                // The map is turned back on only for these two screens; moving to any other
                // full-screen view leaves it off.
                if (next == UIManager.Screen.Game || next == UIManager.Screen.Settlement)
                {
                    UIManager.MapDisplayEnabled = true;
                }
                open = false;
                // Signals a waiting caller of OpenForThreadedAIOfferToPlayer that the screen has
                // closed, whether or not an answer was recorded.
                AIOfferResolved = true;
            }
        }

        /// <summary>
        /// Sends the offer in currentNegotiation. If the listener is human, or humans are hidden in
        /// multiplayer, it becomes a multiplayer order and the screen closes through the
        /// confirmation box. Otherwise the AI listener answers at once through RespondToOffer and
        /// the answer is applied here.
        /// </summary>
        static void ProposeButtonHandler(GameObject go)
        {
            if (currentNegotiation.Listener.IsHuman || GameData.Current.MPHiddenHumans)
            {
                Sound2D.PlayUI("Diplomatic Offer Accepted");
                SendMPProposal();
                return;
            }

            // Is Single Player AI
            Player source = GameController.CurrentPlayer;

            // Only a negotiation with no Previous is recorded with MadeNewProposal, so one
            // exchange with the AI counts as one proposal for CanMakeProposal checks.
            if (currentNegotiation.Previous == null)
            {
                source.Relations.MadeNewProposal(nonPlayerFaction);
            }

            // The AI's reply text always replaces the speech bubble before the answer type is
            // handled.
            Response response = nonPlayerFaction.AIPlayer.AIRelations.RespondToOffer(currentNegotiation);
            SetSpeechText(response.Message);

            switch (response.Answer)
            {
                case Response.ResponseType.Accept:
                    Sound2D.PlayUI("Diplomatic Offer Accepted");

                    // Recorded only in AIProposal mode. There the player has countered an AI
                    // offer, and this lets the code that opened the offer see the final outcome of
                    // the exchange.
                    if (currentMode == Mode.AIProposal)
                    {
                        LastResponse = new Response(Response.ResponseType.Accept, string.Empty);
                        LastCompletedNegotiation = currentNegotiation;
                    }
                    // On LAN, a deal that cannot run at once goes through AIAcceptedDelayed, which
                    // shows a notice and closes the screen. A deal that can run at once becomes a
                    // LAN order from the proposer. Outside LAN the deal is concluded directly.
                    if (GameController.MultiplayerType == GameController.GameType.LAN && !currentNegotiation.CanBeExecutedImmediatelyInMP())
                    {
                        AIAcceptedDelayed();
                    }
                    else
                    {
                        if (GameController.MultiplayerType == GameController.GameType.LAN)
                        {
                            Orders.AddNegotiationOrder(currentNegotiation.Proposer, currentNegotiation, Response.ResponseType.Accept, true);
                        }
                        else
                        {
                            currentNegotiation.Conclude(true);
                        }

                        RemoveAnyMessage();
                        // The new-offer button appears only when CanMakeNewOffer allows it, which
                        // needs Negotiation mode.
                        NGUITools.SetActive(newOfferButtonPanel, CanMakeNewOffer());

                        ClearOfferAndItems();
                        SlideOfferItemsOff();
                        CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
                        CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);
                        FullScreenCommon.EnableCloseButton(true);

                        DipHelper.ShowContacted(currentNegotiation.Proposer, currentNegotiation.Listener);
                        // Cleared so nothing acts on the concluded deal; NewOfferButtonHandler
                        // creates a fresh one.
                        currentNegotiation = null;
                    }
                    break;

                case Response.ResponseType.Decline:
                case Response.ResponseType.End:
                    Sound2D.PlayUI("Diplomatic Offer Rejected");

                    if (currentMode == Mode.AIProposal)
                    {
                        LastResponse = new Response(Response.ResponseType.Decline, string.Empty);
                        LastCompletedNegotiation = currentNegotiation;
                    }

                    // On LAN the decline is queued as an order from the proposer. Otherwise it is
                    // concluded at once and the contact display updated.
                    if (GameController.MultiplayerType == GameController.GameType.LAN)
                    {
                        Orders.AddNegotiationOrder(currentNegotiation.Proposer, currentNegotiation, Response.ResponseType.Decline, true);
                    }
                    else
                    {
                        currentNegotiation.Conclude(false);
                        DipHelper.ShowContacted(currentNegotiation.Proposer, currentNegotiation.Listener);
                    }

                    RemoveAnyMessage();
                    // End means the AI has ended the talks, so the new-offer button stays hidden;
                    // after a plain Decline it depends on CanMakeNewOffer.
                    if (response.Answer != Response.ResponseType.End)
                    {
                        NGUITools.SetActive(newOfferButtonPanel, CanMakeNewOffer());
                    }
                    ClearOfferAndItems();
                    SlideOfferItemsOff();
                    currentNegotiation = null;
                    FullScreenCommon.EnableCloseButton(true);
                    break;

                // Any other answer is a counter-offer. The AI's negotiation replaces the player's
                // and is shown for accept, decline or, if CanMakeCounter allows, another counter.
                default: // Counter
                    Sound2D.PlayUI("Diplomatic Offer Countered");
                    ClearOfferAndItems();
                    SlideOfferItemsOff();
                    currentNegotiation = response.CounterOffer;
                    SetOfferDetails();
                    EnableYesNo(CanMakeCounter());
                    if (currentMode == Mode.AIProposal || currentMode == Mode.ProposalFromMessage)
                    {
                        FullScreenCommon.EnableCloseButton(true);
                    }
                    break;
            }

            // After a final answer the offer and balance panels are hidden; after a counter they
            // stay up to show it. The propose button is hidden in every case, since the player now
            // uses the response buttons or starts a new offer.
            if (response.Answer != Response.ResponseType.Counter)
            {
                NGUITools.SetActive(offerPanel, false);
                NGUITools.SetActive(balancePanel, false);
            }
            NGUITools.SetActive(offerButtonPanel, false);
        }

        // If the current screen has been opened because of a message, remove the original message.
        static void RemoveAnyMessage()
        {
            // Acts only for proposals opened from a message. lastMessage is cleared so a second
            // call does nothing.
            if (currentMode == Mode.ProposalFromMessage && lastMessage != null)
            {
                GameController.CurrentPlayer.RemoveMessage(lastMessage);
                lastMessage = null;
            }
        }

        /// <summary>
        /// Starts an empty negotiation with the same faction after the previous one was settled.
        /// The button is shown only when CanMakeNewOffer allowed it.
        /// </summary>
        static void NewOfferButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            NGUITools.SetActive(newOfferButtonPanel, false);
            InitForNewOffer();
            string newOfferText = DipSpeech.GetNewOfferText(nonPlayerFaction, GameController.CurrentPlayer);
            SetSpeechText(newOfferText);
        }

        /// <summary>
        /// In YesNo mode the handler's returned text becomes the next speech. For proposals, a
        /// multiplayer deal that cannot run at once goes through AcceptDelayed. Otherwise the
        /// result is recorded for LastResponse, then sent as a multiplayer order from the listener
        /// or concluded locally, and DipSpeech's reply to the acceptance is shown.
        /// </summary>
        static void AcceptOfferButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");

            if (currentMode == Mode.YesNo)
            {
                string nextSpeech = null;

                if (responseHandler != null)
                {
                    nextSpeech = responseHandler(true);
                }

                YesNoResoloved(nextSpeech);
            }
            else // Proposals
            {
                if (GameController.IsMultiPlayer && !currentNegotiation.CanBeExecutedImmediatelyInMP())
                {
                    AcceptDelayed();
                }
                else
                {
                    LastResponse = new Response(Response.ResponseType.Accept, string.Empty);
                    LastCompletedNegotiation = currentNegotiation;

                    if (GameController.IsMultiPlayer)
                    {
                        Orders.AddNegotiationOrder(currentNegotiation.Listener, currentNegotiation, Response.ResponseType.Accept, true);
                    }
                    else
                    {
                        currentNegotiation.Conclude(true);
                    }

                    RemoveAnyMessage();

                    CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
                    CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);
                    // Uses currentNegotiation after Conclude, so the field must not be cleared
                    // before this line or the contact display below.
                    OnAIOfferResoloved((DipSpeech.ResponseToAcceptedOff(currentNegotiation)));
                    DipHelper.ShowContacted(currentNegotiation.Proposer, currentNegotiation.Listener);
                }
            }
        }

        /// <summary>
        /// Reject works like accept in YesNo mode. For proposals the mode, not the game type,
        /// decides how the decline is settled: a proposal opened from a message is declined through
        /// an order from the listener, and any other proposal is concluded at once.
        /// </summary>
        static void RejectOfferButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            if (currentMode == Mode.YesNo)
            {
                string nextSpeech = null;
                if (responseHandler != null)
                {
                    nextSpeech = responseHandler(false);
                }
                YesNoResoloved(nextSpeech);
            }
            else
            {
                LastResponse = new Response(Response.ResponseType.Decline, string.Empty);
                LastCompletedNegotiation = currentNegotiation;

                if (currentMode == Mode.ProposalFromMessage)
                {
                    Orders.AddNegotiationOrder(currentNegotiation.Listener, currentNegotiation, Response.ResponseType.Decline, true);
                }
                else
                {
                    currentNegotiation.Conclude(false);
                    DipHelper.ShowContacted(currentNegotiation.Proposer, currentNegotiation.Listener);
                }

                RemoveAnyMessage();
                OnAIOfferResoloved(DipSpeech.ResponseToDeclinedOffer(currentNegotiation));
            }
        }

        /// <summary>
        /// Turns a received offer into one the player edits. A new Negotiation built from the
        /// current one replaces it, the side tables slide in and are rebuilt against it, and the
        /// propose button appears so ProposeButtonHandler can send it.
        /// </summary>
        static void CounterOfferButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            currentNegotiation = new Negotiation(currentNegotiation);
            SetSpeechText(TextManager.Translate("UI DIP Respone To Counter"));
            NGUITools.SetActive(responseButtonPanel, false);
            SlideOfferItemsOn();

            ClearOfferAndItems();
            SetOfferItems();
            SetDemandItems();
            EnableDisableItems();
            SetOfferDetails();
            UpdateDealBalance();

            NGUITools.SetActive(offerButtonPanel, true);
            if (currentMode == Mode.AIProposal || currentMode == Mode.ProposalFromMessage)
            {
                FullScreenCommon.EnableCloseButton(true);
            }
        }

        /// <summary>
        /// Children carrying an ExpandableListItem are released through Release whatever destroy
        /// is. Other children, such as sample rows or loose labels, are destroyed when destroy is
        /// true and otherwise only unparented, which takes them out of the table layout.
        /// </summary>
        static void ClearTable(UITable table, bool destroy)
        {
            List<GameObject> kids = ObjectHelper.GetListOfChildren(table.gameObject, false);
            foreach (GameObject k in kids)
            {
                ExpandableListItem eli = k.GetComponent<ExpandableListItem>();
                if (eli != null)
                {
                    eli.Release();
                }
                else
                {
                    if (destroy)
                    {
                        UnityEngine.Object.Destroy(k);
                    }
                    else
                    {
                        k.transform.parent = null;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the centre trade table from currentNegotiation as the current player sees it.
        /// The first group, under the offer heading, is what the current player gives and the
        /// second group is what they receive. So when the current player is the listener, the
        /// proposer's demands come first and all rows are read-only.
        /// </summary>
        static void SetOfferDetails()
        {
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(tradeItemsTable.gameObject, true);
            // Existing headings are released and their references cleared before the table is
            // emptied. New headings are then allocated below, and AddItemToOffer never reuses a
            // released one.
            if (demandTradeHeader != null)
            {
                demandTradeHeader.Release();
            }
            if (offerTradeHeader != null)
            {
                offerTradeHeader.Release();
            }
            demandTradeHeader = null;
            offerTradeHeader = null;

            ClearTable(tradeItemsTable, false);

            Negotiation n = currentNegotiation;
            int gi, ti;
            IEnumerable<NegotiationItem> giItems, tiItems;
            // Passed to ActualOfferItem.SetDetails as its editable flag, so rows can be changed or
            // deleted only when the current player is the proposer.
            bool youGive;
            if (n.Listener == GameController.CurrentPlayer)
            {
                gi = n.NumItemsDemanded;
                ti = n.NumItemsOffered;
                giItems = n.ItemsDemanded;
                tiItems = n.ItemsOffered;
                youGive = false;
            }
            else
            {
                gi = n.NumItemsOffered;
                ti = n.NumItemsDemanded;
                giItems = n.ItemsOffered;
                tiItems = n.ItemsDemanded;
                youGive = true;
            }

            // An empty group is skipped together with its heading; a pure gift with nothing
            // demanded, for example, has no demand heading.
            if (gi > 0)
            {
                offerTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                offerTradeHeader.SetText(TextManager.Translate("NEG Offer Items"));
                offerTradeHeader.GameObject.name = "A Negotiation Header";
                foreach (NegotiationItem ni in giItems)
                {
                    ActualOfferItem off = ActualOfferItem.Allocate(tradeItemTemplate, tradeItemsTable);
                    off.SetDetails(ni, youGive);
                    off.GameObject.name = "B Negotiation Item";
                }
            }

            if (ti > 0)
            {
                demandTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                demandTradeHeader.SetText(TextManager.Translate("NEG Demand Items"));
                demandTradeHeader.GameObject.name = "C Negotiation Header";
                foreach (NegotiationItem ni in tiItems)
                {
                    ActualOfferItem off = ActualOfferItem.Allocate(tradeItemTemplate, tradeItemsTable);
                    off.SetDetails(ni, youGive);
                    off.GameObject.name = "D Negotiation Item";
                }
            }

            NGUITools.SetActive(offerPanel, true);
            UpdateDealBalance();
        }

        /// <summary>
        /// Creates a fresh negotiation with the current player as proposer and nonPlayerFaction as
        /// listener, then fills both side tables for it. The trade table starts empty, and the
        /// balance panel stays hidden until an item is added.
        /// </summary>
        static void InitForNewOffer()
        {
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(tradeItemsTable.gameObject, true);
            SlideOfferItemsOn();

            ClearOfferAndItems();
            currentNegotiation = new Negotiation(GameController.CurrentPlayer, nonPlayerFaction);
            SetOfferItems();
            SetDemandItems();
            EnableDisableItems();
            NGUITools.SetActive(offerPanel, true);
            UpdateDealBalance();
        }

        /// <summary>
        /// The heading references are cleared with the table so AddItemToOffer creates fresh
        /// headings on the next addition.
        /// </summary>
        static void ClearOfferAndItems()
        {
            ClearTable(offerItemsTable, false);
            ClearTable(demandItemsTable, false);
            ClearTable(tradeItemsTable, false);
            offerTradeHeader = null;
            demandTradeHeader = null;
            offerItems.Clear();
            demandItems.Clear();
        }

        /// <summary>
        /// Builds the right-hand table in two passes. Items with category None are added first
        /// without a heading; then each category that occurs gets a heading and its items, in enum
        /// order. For example, items [payment, peace, uncategorised] give the uncategorised row,
        /// then a Peace heading with peace, then a Payments heading with payment. The scroll view
        /// is reset before and after Reposition so the list starts at the top.
        /// </summary>
        static void SetDemandItems()
        {
            demandItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            List<OfferItemBase> items = OfferHelper.GetDemandableItems(currentNegotiation);

            List<OfferCategories> categories = new List<OfferCategories>(items.Count);
            foreach (OfferItemBase it in items)
            {
                categories.Add(GetCategory(it));
            }

            for (int i = 0; i < items.Count; i++)
            {
                if (categories[i] == OfferCategories.None)
                {
                    // directly add it
                    PotentialOfferItem poi = AddOfferItemToTable(items[i], null, demandItemsTable);
                    demandItems.Add(poi);
                }
            }

            for (OfferCategories oc = OfferCategories.First; oc < OfferCategories.Num; oc++)
            {
                if (!categories.Contains(oc))
                {
                    continue;
                }

                PotentialOfferItem header = PotentialOfferItem.Allocate(offerHeadingTemplate, demandItemsTable);
                header.SetDetails(TextManager.Translate(GetHeaderName(oc)));

                for (int i = 0; i < items.Count; i++)
                {
                    if (categories[i] != oc)
                    {
                        continue;
                    }
                    PotentialOfferItem poi = AddOfferItemToTable(items[i], header, demandItemsTable);
                    demandItems.Add(poi);
                }
            }
            demandItemsTable.Reposition();
            demandItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Same two-pass layout as SetDemandItems for the left-hand table. offerItems is also
        /// cleared here, so it holds only the rows built now.
        /// </summary>
        static void SetOfferItems()
        {
            offerItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            offerItems.Clear();

            List<OfferItemBase> items = OfferHelper.GetOfferableableItems(currentNegotiation, true);

            List<OfferCategories> categories = new List<OfferCategories>(items.Count);
            foreach (OfferItemBase it in items)
            {
                categories.Add(GetCategory(it));
            }

            for (int i = 0; i < items.Count; i++)
            {
                if (categories[i] == OfferCategories.None)
                {
                    // directly add it
                    PotentialOfferItem poi = AddOfferItemToTable(items[i], null, offerItemsTable);
                    offerItems.Add(poi);
                }
            }

            for (OfferCategories oc = OfferCategories.First; oc < OfferCategories.Num; oc++)
            {
                if (!categories.Contains(oc))
                {
                    continue;
                }

                PotentialOfferItem header = PotentialOfferItem.Allocate(offerHeadingTemplate, offerItemsTable);
                header.SetDetails(TextManager.Translate(GetHeaderName(oc)));

                for (int i = 0; i < items.Count; i++)
                {
                    if (categories[i] != oc)
                    {
                        continue;
                    }
                    PotentialOfferItem poi = AddOfferItemToTable(items[i], header, offerItemsTable);
                    offerItems.Add(poi);
                }
            }
            offerItemsTable.Reposition();
            offerItemsScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Maps an offer item's runtime type to its table group by is checks in order. Any type not
        /// listed returns None and is shown ungrouped above the headings. Peace returns First,
        /// which has the same value as Peace.
        /// </summary>
        static OfferCategories GetCategory(OfferItemBase di)
        {
            if (di is OfferSinglePayment || di is OfferRegularPayment)
            {
                return OfferCategories.Payments;
            }
            if (di is OfferNonAggression)
            {
                return OfferCategories.Agreements;
            }

            if (di is OfferDefensiveAlliance)
            {
                return OfferCategories.Agreements;
            }

            if (di is OfferAttackPlayer)
            {
                return OfferCategories.Agreements;
            }

            if (di is OfferRecognizeEmperor)
            {
                return OfferCategories.Agreements;
            }
            if (di is OfferBecomeVassal)
            {
                return OfferCategories.Agreements;
            }
            if (di is LiftTradeEmbargo)
            {
                return OfferCategories.Agreements;
            }
            if (di is OfferMarriageAlliance)
            {
                return OfferCategories.Agreements;
            }

            if (di is OfferMilitarySupport)
            {
                return OfferCategories.Agreements;
            }
            if (di is OfferStopAttacking)
            {
                return OfferCategories.Agreements;
            }

            if (di is OfferDeclareWar)
            {
                return OfferCategories.Declarations;
            }

            if (di is DeclareTradeEmbargo)
            {
                return OfferCategories.Declarations;
            }

            if (di is OfferRevealCapital)
            {
                return OfferCategories.Information;
            }
            if (di is OfferRevealEnemyLocations)
            {
                return OfferCategories.Information;
            }

            if (di is OfferPeace)
            {
                return OfferCategories.First;
            }
            if (di is OfferGiveSettlement)
            {
                return OfferCategories.Settlements;
            }
            if (di is OfferReturnPrisoners)
            {
                return OfferCategories.Others;
            }
            if (di is OfferCapabilityItem)
            {
                return OfferCategories.Others;
            }
            if (di is OfferRecruitmentRights)
            {
                return OfferCategories.RecruitmentRights;
            }
            if (di is OfferTroops)
            {
                return OfferCategories.MilitaryUnits;
            }
            if (di is OfferAttackPlace)
            {
                return OfferCategories.AttackPlace;
            }
            return OfferCategories.None;
        }

        /// <summary>
        /// Returns the translation key for a heading. A category with no case returns a literal
        /// fallback text, which is then passed to Translate like any key; None never reaches here
        /// because its items get no heading.
        /// </summary>
        static string GetHeaderName(OfferCategories cat)
        {
            switch (cat)
            {
                case OfferCategories.Agreements:
                    return "DIP Header Agreements";
                case OfferCategories.Declarations:
                    return "DIP Header Declarations";
                case OfferCategories.Payments:
                    return "DIP Header Payments";
                case OfferCategories.Peace:
                    return "DIP Header Peace";
                case OfferCategories.Information:
                    return "DIP Header Information";
                case OfferCategories.Settlements:
                    return "DIP Header Settlements";
                case OfferCategories.AttackPlace:
                    return "DIP Header Attack Place";
                case OfferCategories.MilitaryUnits:
                    return "DIP Header Military Units";
                case OfferCategories.RecruitmentRights:
                    return "DIP Header Recruitment Rights";
                case OfferCategories.Others:
                    return "DIP Header Others";
            }
            return "Unknown Heading";
        }

        /// <summary>
        /// With a heading, the row is also registered with it through AddItem so the heading groups
        /// its rows; the row is added to the table either way.
        /// </summary>
        static PotentialOfferItem AddOfferItemToTable(OfferItemBase it, PotentialOfferItem header, UITable table)
        {
            PotentialOfferItem poi = PotentialOfferItem.Allocate(offerItemTemplate, table);
            poi.SetDetails(it);

            if (header != null)
            {
                header.AddItem(poi);
            }

            return poi;
        }

        /// <summary>
        /// Re-run after every change so rows the current deal makes unavailable are dimmed and
        /// ignore clicks. The second argument tells ShouldBeEnabled whether the row is on the
        /// demand side.
        /// </summary>
        private static void EnableDisableItems()
        {
            foreach (PotentialOfferItem poi in offerItems)
            {
                OfferItemBase oi = poi.OfferItem;
                bool enabled = oi.ShouldBeEnabled(currentNegotiation, false);
                poi.SetEnabled(enabled);
            }

            foreach (PotentialOfferItem poi in demandItems)
            {
                OfferItemBase oi = poi.OfferItem;
                bool enabled = oi.ShouldBeEnabled(currentNegotiation, true);
                poi.SetEnabled(enabled);
            }
        }

        /// <summary>
        /// Called when a side-table row is clicked. A new NegotiationItem is taken from the row's
        /// offer item each time, and if AllowedInOffer rejects it nothing changes. Otherwise it is
        /// shown in the trade table, its heading is created on first use, it is added to
        /// currentNegotiation, and then row availability, the propose button and the balance are
        /// refreshed.
        /// </summary>
        static void AddItemToOffer(PotentialOfferItem pi)
        {
            NegotiationItem ni = pi.OfferItem.GetItemInstance();

            if (!ni.AllowedInOffer(currentNegotiation, pi.OfferItem.IsDemand))
            {
                return;
            }

            ActualOfferItem noi = ActualOfferItem.Allocate(tradeItemTemplate, tradeItemsTable);
            noi.SetDetails(ni);
            if (pi.OfferItem.IsDemand)
            {
                noi.GameObject.name = "D Negotiation Item";
            }
            else
            {
                noi.GameObject.name = "B Negotiation Item";
            }

            if (pi.OfferItem.IsDemand)
            {
                if (demandTradeHeader == null)
                {
                    demandTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                    demandTradeHeader.GameObject.name = "C Negotiation Header";
                    demandTradeHeader.SetText(TextManager.Translate("NEG Demand Items"));
                }
                currentNegotiation.AddDemandItem(ni);
            }
            else
            {
                if (offerTradeHeader == null)
                {
                    offerTradeHeader = NegotiationHeaderItem.Allocate(tradeHeaderTemplate, tradeItemsTable);
                    offerTradeHeader.GameObject.name = "A Negotiation Header";
                    offerTradeHeader.SetText(TextManager.Translate("NEG Offer Items"));
                }
                currentNegotiation.AddOfferItem(ni);
            }

            EnableDisableItems();
            NGUITools.SetActive(offerButtonPanel, currentNegotiation.HasItems);
            UpdateDealBalance();
        }

        /// <summary>
        /// Deletes the item from the negotiation and then rebuilds the whole trade table, which
        /// also drops a heading whose group has become empty.
        /// </summary>
        static void RemoveOfferItem(ActualOfferItem oi)
        {
            currentNegotiation.DeleteItem(oi.OfferItem);
            SetOfferDetails();
            tradeItemsTable.Reposition();
            EnableDisableItems();
            NGUITools.SetActive(offerButtonPanel, currentNegotiation.HasItems);
            UpdateDealBalance();
        }

        /// <summary>
        /// Only titlePanel and offerPanel follow state. Every other panel is hidden in both
        /// directions and turned on later by the mode that needs it.
        /// </summary>
        static void EnablePanels(bool state)
        {
            NGUITools.SetActive(titlePanel, state);
            NGUITools.SetActive(offerPanel, state);
            NGUITools.SetActive(offerButtonPanel, false);
            NGUITools.SetActive(responseButtonPanel, false);
            NGUITools.SetActive(newOfferButtonPanel, false);
            NGUITools.SetActive(speechPanel, false);
            NGUITools.SetActive(tradeItemsSlidingPanel, false);
            NGUITools.SetActive(otherFactionOfferSymbol, false);
            NGUITools.SetActive(ourFactionOfferSymbol, false);
            NGUITools.SetActive(balancePanel, false);
        }

        /// <summary>
        /// Setting any speech also shows the bubble, since EnablePanels leaves it hidden.
        /// </summary>
        static void SetSpeechText(string s)
        {
            NGUITools.SetActive(speechPanel, true);
            ObjectHelper.GetComponentInChild<UILabel>(speechPanel, true).text = s;
        }

        /// <summary>
        /// Activates the side panel before playing its tween forward. SlideOfferItemsOff only
        /// reverses the tween and hides the symbols, leaving the panel active.
        /// </summary>
        static void SlideOfferItemsOn()
        {
            NGUITools.SetActive(tradeItemsSlidingPanel, true);
            TweenPosition tp = ObjectHelper.GetComponentInChild<TweenPosition>(tradeItemsSlidingPanel, true);
            tp.PlayForward();
            NGUITools.SetActive(otherFactionOfferSymbol, true);
            NGUITools.SetActive(ourFactionOfferSymbol, true);
        }

        static void SlideOfferItemsOff()
        {
            TweenPosition tp = ObjectHelper.GetComponentInChild<TweenPosition>(tradeItemsSlidingPanel, true);
            tp.PlayReverse();
            NGUITools.SetActive(otherFactionOfferSymbol, false);
            NGUITools.SetActive(ourFactionOfferSymbol, false);
        }

        /// <summary>
        /// Shows all three answer buttons, with Counter only when enableCounter is true.
        /// </summary>
        static void EnableYesNo(bool enableCounter)
        {
            NGUITools.SetActive(responseButtonPanel, true);
            NGUITools.SetActive(counterOfferButton.gameObject, enableCounter);
            NGUITools.SetActive(rejectButton.gameObject, true);
            NGUITools.SetActive(acceptButton.gameObject, true);
        }

        /// <summary>
        /// Used for declarations, which can only be accepted.
        /// </summary>
        static void EnableYesOnly()
        {
            NGUITools.SetActive(responseButtonPanel, true);
            NGUITools.SetActive(counterOfferButton.gameObject, false);
            NGUITools.SetActive(rejectButton.gameObject, false);
            NGUITools.SetActive(acceptButton.gameObject, true);
        }

        /// <summary>
        /// Puts the message panel in place of the trade table. A null title, text or target is
        /// shown as empty. With a target, both offer symbols are customised from the target
        /// faction.
        /// </summary>
        static void ShowMessage()
        {
            NGUITools.SetActive(messagePanel, true);
            NGUITools.SetActive(tradeItemsTable.gameObject, false);
            if (messageTitle != null)
            {
                msgTitleLabel.text = messageTitle;
            }
            else
            {
                msgTitleLabel.text = string.Empty;
            }

            if (messageText != null)
            {
                msgBodyLabel.text = messageText;
            }
            else
            {
                msgBodyLabel.text = string.Empty;
            }

            if (targetPlayer != null)
            {
                msgPlayerName.text = targetPlayer.Faction.FullName;
                FactionSymbolTemplate.CustomizeLarge(otherFactionOfferSymbol, targetPlayer.SymbolSet, false);
                FactionSymbolTemplate.EnableRelationshipHighlight(otherFactionOfferSymbol, targetPlayer, GameController.CurrentPlayer, true);
                FactionSymbolTemplate.SetStandardTooltip(otherFactionOfferSymbol, targetPlayer);
                FactionSymbolTemplate.CustomizeLarge(ourFactionOfferSymbol, targetPlayer.SymbolSet, false);
                FactionSymbolTemplate.EnableRelationshipHighlight(ourFactionOfferSymbol, targetPlayer, GameController.CurrentPlayer, true);
                FactionSymbolTemplate.SetStandardTooltip(ourFactionOfferSymbol, targetPlayer);
            }
            else
            {
                msgPlayerName.text = string.Empty;
            }
        }

        /// <summary>
        /// Ends a yes/no question: closing is allowed again, the message and answer buttons go
        /// away, and a null text keeps the current speech.
        /// </summary>
        static void YesNoResoloved(string res)
        {
            FullScreenCommon.EnableCloseButton(true);
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(responseButtonPanel, false);
            if (res != null)
            {
                SetSpeechText(res);
            }
        }

        /// <summary>
        /// Same tail for proposals answered by the player. The speech passed in comes from
        /// DipSpeech.
        /// </summary>
        static void OnAIOfferResoloved(string res)
        {
            FullScreenCommon.EnableCloseButton(true);
            NGUITools.SetActive(messagePanel, false);
            NGUITools.SetActive(responseButtonPanel, false);
            if (res != null)
            {
                SetSpeechText(res);
            }
        }

        /// <summary>
        /// Records the current screen in FullScreenCommon.OneTimeNextScreen, switches screens, and
        /// closes the stack and leader displays. Every Open method assigns its static fields before
        /// calling this, because UIManager_ScreenOpening reads them during the switch.
        /// </summary>
        static void CommonOnOpen()
        {
            FullScreenCommon.OneTimeNextScreen = UIManager.CurrentScreen;
            UIManager.ChangeScreen(UIManager.Screen.Negotiation);
            StackDisplay.Close();
            LeaderDisplay.Close();
        }

        /// <summary>
        /// Queues the offer as an order with a Counter response and false as the last argument. A
        /// first proposal is also recorded with MadeNewProposal, as in the single-player path. The
        /// OK button of the confirmation box closes the screen through OfferSentHandler.
        /// </summary>
        static void SendMPProposal()
        {
            currentNegotiation.OnOfferredInMP();
            Orders.AddNegotiationOrder(currentNegotiation.Proposer, currentNegotiation, Response.ResponseType.Counter, false);
            if (currentNegotiation.Previous == null)
            {
                currentNegotiation.Proposer.Relations.MadeNewProposal(nonPlayerFaction);
            }
            SlideOfferItemsOff();
            ConfirmationBox.OpenOk(TextManager.Translate("DIP MP Offer Sent Title"), TextManager.Translate("DIP MP Offer Sent Text"), OfferSentHandler);
            RemoveAnyMessage();
        }

        static void OfferSentHandler()
        {
            FullScreenCommon.Close();
        }

        /// <summary>
        /// Used when a multiplayer deal cannot run at once. It records Accept for LastResponse,
        /// queues the acceptance from the listener with false as the last argument where the direct
        /// path passes true, shows the reply, and closes the screen once the notice is confirmed.
        /// </summary>
        static void AcceptDelayed()
        {
            LastResponse = new Response(Response.ResponseType.Accept, string.Empty);
            LastCompletedNegotiation = currentNegotiation;
            Orders.AddNegotiationOrder(currentNegotiation.Listener, currentNegotiation, Response.ResponseType.Accept, false);
            OnAIOfferResoloved((DipSpeech.ResponseToAcceptedOff(currentNegotiation)));
            ConfirmationBox.OpenOk(TextManager.Translate("DIP MP Delayed Accept Title"), TextManager.Translate("DIP MP Delayed Accept Text"), DelayedAcceptHandler);
            RemoveAnyMessage();
        }

        static void DelayedAcceptHandler()
        {
            FullScreenCommon.Close();
        }

        /// <summary>
        /// Same for an AI that accepted the player's proposal on LAN. Here the order is queued in
        /// the proposer's name and the speech comes from DipSpeech.AcceptOffer.
        /// </summary>
        static void AIAcceptedDelayed()
        {
            LastResponse = new Response(Response.ResponseType.Accept, string.Empty);
            LastCompletedNegotiation = currentNegotiation;
            Orders.AddNegotiationOrder(currentNegotiation.Proposer, currentNegotiation, Response.ResponseType.Accept, false);
            OnAIOfferResoloved((DipSpeech.AcceptOffer(currentNegotiation.Proposer, currentNegotiation)));
            ConfirmationBox.OpenOk(TextManager.Translate("DIP MP Delayed AI Accept Title"), TextManager.Translate("DIP MP Delayed AI Accept Text"), DelayedAcceptHandler);
            RemoveAnyMessage();
        }

        /// <summary>
        /// Fills the title, both offer symbols, background and portrait for nonPlayerFaction. The
        /// portrait mood comes from AI relations for AI factions, or from the mode and last
        /// response for humans, and the same mood picks the relationship label.
        /// </summary>
        static void SetNonPlayerData()
        {
            Player humanPlayer = GameController.CurrentPlayer;

            otherFactionLabel.text = nonPlayerFaction.Faction.FullName;
            FactionSymbolTemplate.CustomizeLarge(otherFactionTopSymbol, nonPlayerFaction.SymbolSet, false);
            FactionSymbolTemplate.EnableRelationshipHighlight(otherFactionTopSymbol, nonPlayerFaction, GameController.CurrentPlayer, true);
            FactionSymbolTemplate.SetStandardTooltip(otherFactionTopSymbol, nonPlayerFaction);
            FactionSymbolTemplate.CustomizeLarge(otherFactionOfferSymbol, nonPlayerFaction.SymbolSet, false);
            FactionSymbolTemplate.EnableRelationshipHighlight(otherFactionOfferSymbol, nonPlayerFaction, GameController.CurrentPlayer, true);
            FactionSymbolTemplate.SetStandardTooltip(otherFactionOfferSymbol, nonPlayerFaction);
            FactionSymbolTemplate.CustomizeLarge(ourFactionOfferSymbol, humanPlayer.SymbolSet, true);

            FullScreenCommon.PictureType pictureType = FullScreenCommon.PictureType.Neutral;
            if (nonPlayerFaction.IsAI)
            {
                pictureType = GetAIPlayerAttutude();
            }
            else // Is Human
            {
                pictureType = GetHumanAttitudeToShow();
            }

            string atttitudeText = pictureType == FullScreenCommon.PictureType.Hostile ? "UI Relationship Hostile"
              : pictureType == FullScreenCommon.PictureType.Friendly ? "UI Relationship Friendly" : "UI Relationship Neutral";

            otherFactionRelationshipLabel.text = TextManager.Translate(atttitudeText);
            FullScreenCommon.SetDiplomacyBackground(nonPlayerFaction);
            FullScreenCommon.SetHeadAndBody(nonPlayerFaction, pictureType);
        }

        /// <summary>
        /// For human factions only two modes change the mood. An accepted multiplayer response
        /// shows Friendly, and a declined one shows Hostile only while at war. A declaration opened
        /// from a message shows Hostile. Cases no branch matches fall through to Neutral.
        /// </summary>
        static FullScreenCommon.PictureType GetHumanAttitudeToShow()
        {
            Player humanPlayer = GameController.CurrentPlayer;
            if (currentMode == Mode.MPResponse)
            {
                if (LastResponse.Answer == Response.ResponseType.Accept)
                {
                    return FullScreenCommon.PictureType.Friendly;
                }
                else if (nonPlayerFaction.Relations.AtWar(humanPlayer))
                {
                    return FullScreenCommon.PictureType.Hostile;
                }
            }
            else if (currentMode == Mode.ProposalFromMessage)
            {
                if (currentNegotiation.Status == Negotiation.StatusType.Declaration)
                {
                    return FullScreenCommon.PictureType.Hostile;
                }
                else if (nonPlayerFaction.Relations.AtWar(humanPlayer))
                {
                    return FullScreenCommon.PictureType.Friendly;
                }
            }
            return FullScreenCommon.PictureType.Neutral;
        }

        /// <summary>
        /// At war: in Negotiation or AIProposal mode the portrait is Friendly only if the AI's
        /// stance is SeekTerms or OfferEqualPeace, otherwise Neutral; in every other mode it is
        /// Hostile. Direct or indirect vassals of the player are Friendly. Otherwise Friendly needs
        /// liking at least 0.3 and trust above -0.2, and Hostile needs liking below -0.2 or trust
        /// below -0.5. Liking 0.5 with trust -0.3 fails both tests and is Neutral.
        /// </summary>
        static FullScreenCommon.PictureType GetAIPlayerAttutude()
        {
            Player humanPlayer = GameController.CurrentPlayer;
            if (nonPlayerFaction.Relations.AtWar(humanPlayer))
            {
                if (currentMode == Mode.AIProposal || currentMode == Mode.Negotiation)
                {
                    DiplomaticStance stance = nonPlayerFaction.AIPlayer.AIRelations.GetStance(humanPlayer);
                    if (stance == DiplomaticStance.SeekTerms || stance == DiplomaticStance.OfferEqualPeace)
                    {
                        return FullScreenCommon.PictureType.Friendly;
                    }
                }
                else
                {
                    return FullScreenCommon.PictureType.Hostile;
                }
            }
            else if (nonPlayerFaction.Relations.IsDirectOrIndirectVassalOf(humanPlayer))
            {
                return FullScreenCommon.PictureType.Friendly;
            }
            else
            {
                RelationshipManager man = nonPlayerFaction.AIPlayer.AIRelations;
                if (man.GetLiking(humanPlayer) >= 0.3f && man.GetTrust(humanPlayer) > -0.2f)
                {
                    return FullScreenCommon.PictureType.Friendly;
                }
                if (man.GetLiking(humanPlayer) < -0.2f || man.GetTrust(humanPlayer) < -0.5f)
                {
                    return FullScreenCommon.PictureType.Hostile;
                }
            }
            return FullScreenCommon.PictureType.Neutral;
        }

        /// <summary>
        /// Computes val in the range 0 to 1 and turns it into a bead count. The bar is shown only
        /// while the current player is the proposer and the negotiation has at least one item;
        /// otherwise val stays 0 and the panel is hidden.
        /// </summary>
        static void UpdateDealBalance()
        {
            float val = 0;
            bool enabled = false;
            if (currentNegotiation != null && currentNegotiation.Proposer == GameController.CurrentPlayer
                && (currentNegotiation.NumItemsDemanded + currentNegotiation.NumItemsOffered) > 0)
            {
                Negotiation neg = currentNegotiation;
                Player proposer = neg.Proposer;
                Player listener = neg.Listener;
                bool pPlayer = proposer != GameController.CurrentPlayer;
                bool lPlayer = listener != GameController.CurrentPlayer;
                float propValDemandedFrom = proposer.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsDemanded, false, pPlayer);
                float propValFromOffered = proposer.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsOffered, true, pPlayer);
                float listValGivenOffered = listener.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsOffered, false, lPlayer);
                float listValGivenDemanded = listener.AIPlayer.AIRelations.ValueOfItemSet(neg.ItemsDemanded, true, lPlayer);

                // Each side's cost is its value of one item set minus its value of the other,
                // floored at 0. For example, the proposer values the demanded items at 10 and the
                // offered at 4, so its cost is 6; the listener values the offered at 3 and the
                // demanded at 5, so -2 becomes 0. That gives sum 6 and val 0/6 = 0.
                float propValOurCost = propValDemandedFrom - propValFromOffered;
                float listValOurCost = listValGivenOffered - listValGivenDemanded;
                Cydato.Utils.ClampMin(ref propValOurCost, 0);
                Cydato.Utils.ClampMin(ref listValOurCost, 0);

                float sum = listValOurCost + propValOurCost;
                // If neither side has a cost, val is the proposer's share of the combined gain:
                // gains 2 and 6 give 2/8 = 0.25. If all values are 0, the bar sits centred at 0.5.
                if (sum == 0)
                {
                    float totalGain = listValGivenDemanded + propValFromOffered;
                    if (totalGain == 0)
                    {
                        val = 0.5f;
                    }
                    else
                    {
                        val = propValFromOffered / totalGain;
                    }
                }
                else
                {
                    val = listValOurCost / sum;
                }

                if (proposer != GameController.CurrentPlayer)
                {
                    val = 1 - val;
                }

                enabled = true;
            }

            // Beads are snapped back to the start each time the panel reappears, so tween
            // positions left from an earlier deal do not carry over while currentBeadsToRight
            // restarts at 0.
            if (!balancePanel.activeSelf && enabled)
            {
                ResetBeads();
            }

            NGUITools.SetActive(balancePanel, enabled);
            // Rounds to the nearest bead: val 0.5 gives 5.5, floored to 5; val 0.34 gives 3.9,
            // floored to 3.
            int newBeadsToRight = Mathf.FloorToInt(val * NUM_BEADS + 0.5f);
            ChangeBeadSprites(newBeadsToRight);
        }

        /// <summary>
        /// Moving from 2 to 5 beads starts at index 10-1-2 = 7 and moves beads 7, 6 and 5 right.
        /// Moving back from 5 to 2 starts at 10-5 = 5 and moves beads 5, 6 and 7 left. Any change
        /// plays one delayed sound.
        /// </summary>
        static void ChangeBeadSprites(int newBeadsToRight)
        {
            if (newBeadsToRight > currentBeadsToRight)
            {
                int startBeadIndex = NUM_BEADS - 1 - currentBeadsToRight;
                int numToMove = newBeadsToRight - currentBeadsToRight;
                for (int i = 0; i < numToMove; i++)
                {
                    MoveBead(startBeadIndex - i, true);
                }
                UIHelper.RunCoroutine(PlayBeadSoundDelayed());
            }
            else if (newBeadsToRight < currentBeadsToRight)
            {
                int startBeadIndex = NUM_BEADS - currentBeadsToRight;
                int numToMove = currentBeadsToRight - newBeadsToRight;
                for (int i = 0; i < numToMove; i++)
                {
                    MoveBead(startBeadIndex + i, false);
                }
                UIHelper.RunCoroutine(PlayBeadSoundDelayed());
            }
            currentBeadsToRight = newBeadsToRight;
        }

        /// <summary>
        /// Plays the sound half a second after the bead tweens start, once per change however many
        /// beads moved.
        /// </summary>
        static IEnumerator PlayBeadSoundDelayed()
        {
            yield return new WaitForSeconds(0.5f);
            Sound2D.PlayUI("Abacus Bead Movement");
        }

        static void MoveBead(int beadIndex, bool right)
        {
            TweenPosition tween = beadSprites[beadIndex].GetComponent<TweenPosition>();
            // The tween is re-enabled first because ResetBeads leaves every bead tween disabled.
            tween.enabled = true;
            if (right)
            {
                tween.PlayForward();
            }
            else
            {
                tween.PlayReverse();
            }
        }

        /// <summary>
        /// PlayForward followed by ResetToBeginning leaves each tween at its start position, and
        /// disabling it stops any motion, matching a currentBeadsToRight of 0.
        /// </summary>
        static void ResetBeads()
        {
            for (int i = 0; i < beadSprites.Length; i++)
            {
                TweenPosition tween = beadSprites[i].GetComponent<TweenPosition>();
                tween.PlayForward();
                tween.ResetToBeginning();
                tween.enabled = false;
            }
            currentBeadsToRight = 0;
        }

        /// <summary>
        /// Counters are refused with no negotiation, for declarations, and when nothing is
        /// demanded. Otherwise it walks the Previous chain, counting earlier negotiations proposed
        /// by the current player, and prevPlayer ends as the proposer of the first one in the
        /// chain.
        /// </summary>
        static bool CanMakeCounter()
        {
            if (currentNegotiation == null)
            {
                return false;
            }

            if (currentNegotiation.Status == Negotiation.StatusType.Declaration)
            {
                return false;
            }

            if (currentNegotiation.NumItemsDemanded == 0)
            {
                return false;
            }

            Player prevPlayer = currentNegotiation.Proposer;
            int negotiationNum = 0;
            for (Negotiation neg = currentNegotiation.Previous; neg != null; neg = neg.Previous)
            {
                prevPlayer = neg.Proposer;
                if (neg.Proposer == GameController.CurrentPlayer)
                {
                    negotiationNum++;
                }
            }

            // Allows 3 earlier player proposals if the player started the chain, 2 otherwise.
            // Example: AI offer, player counter, AI counter (current) gives count 1, chain started
            // by the AI, limit 2, so a counter is allowed. After another player counter and AI
            // counter the count reaches 2 and it is refused.
            int maxLimit = (prevPlayer == GameController.CurrentPlayer) ? 3 : 2;

            if (negotiationNum >= maxLimit)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A new offer is possible only in Negotiation mode, when the player's relations allow
        /// another proposal to this faction, and in multiplayer only if Orders holds no unresolved
        /// offer between them.
        /// </summary>
        static bool CanMakeNewOffer()
        {
            if (currentMode != Mode.Negotiation)
            {
                return false;
            }

            Player humanPlayer = GameController.CurrentPlayer;

            if (!humanPlayer.Relations.CanMakeNewProposal(nonPlayerFaction))
            {
                return false;
            }

            // Cannot make a new offer if we already have an unresolved offer
            if (GameController.IsMultiPlayer && Orders.ExistsUnresolvedOffer(humanPlayer, nonPlayerFaction))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Row in the side tables. Category headings use the same class but are filled through
        /// SetDetails(string), which does not set OfferItem, so clicking a heading adds nothing.
        /// </summary>
        class PotentialOfferItem : ExpandableListItem
        {
            public OfferItemBase OfferItem;

            UILabel label;
            UISprite backgroundButton;

            static CreateScriptDelegate createScript;

            /// <summary>
            /// The delegate is cached in a static field and passed to AllocateInternal, which gets
            /// rows from CreateScript; CreateScript adds this component to a GameObject.
            /// </summary>
            new public static PotentialOfferItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = CreateScript;
                }
                return ExpandableListItem.AllocateInternal(template, table, createScript) as PotentialOfferItem;
            }

            bool isEnabled = true;

            /// <summary>
            /// Disabled rows are drawn at half opacity, and BackgroundClickHandler ignores clicks
            /// on them.
            /// </summary>
            public void SetEnabled(bool state)
            {
                isEnabled = state;
                if (isEnabled)
                {
                    label.alpha = 1;
                }
                else
                {
                    label.alpha = 0.5f;
                }
            }

            /// <summary>
            /// Starts enabled; EnableDisableItems sets the real state once the table is built.
            /// </summary>
            public void SetDetails(OfferItemBase item)
            {
                SetEnabled(true);
                OfferItem = item;
                label.text = item.Text;
            }

            public void SetDetails(string s)
            {
                label.text = s;
            }

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            protected override void FindComponents()
            {
                base.FindComponents();
                label = ObjectHelper.GetComponentInChild<UILabel>(GameObject, true);
                // The click and tooltip hooks exist only if the row has this background sprite.
                backgroundButton = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "SlicedSprite (G_SlicedScrollPosition)", true);
                if (backgroundButton != null)
                {
                    EventListenerEx.Get(backgroundButton.gameObject).onClick += BackgroundClickHandler;
                    EventListenerEx.Get(backgroundButton.gameObject).onTooltip += BackgroundTTHandler;
                }
            }

            /// <summary>
            /// Disabled rows return before the click sound, so they give no feedback; enabled rows
            /// go through AddItemToOffer, which can still reject the item.
            /// </summary>
            private void BackgroundClickHandler(GameObject go)
            {
                if (!isEnabled)
                {
                    return;
                }
                Sound2D.PlayUI("DefaultButton");
                if (OfferItem != null)
                {
                    NegotiationScreen.AddItemToOffer(this);
                }
            }

            void BackgroundTTHandler(GameObject go, bool show)
            {
                if (show && OfferItem != null)
                {
                    OETooltip.ShowText(OfferItem.ToolTipText);
                }
                else
                {
                    OETooltip.Hide();
                }
            }

            static ExpandableListItem CreateScript(GameObject go)
            {
                return go.AddComponent<PotentialOfferItem>();
            }
        }

        /// <summary>
        /// Row in the centre trade table for one NegotiationItem. Amounts changed with the spinner
        /// buttons or the number field are written straight into the item and the balance is
        /// recomputed.
        /// </summary>
        class ActualOfferItem : ExpandableListItem
        {
            public NegotiationItem OfferItem;

            UILabel shortLabel, longLabel, amountLabel;
            UISprite backgroundButton, deleteButton;
            UIInput inputField;
            UISprite moneySprite, regularPaymentSprite;
            GameObject warGradient, peaceGradient, moneyGradient;
            UIButton increaseButton, decreaseButton;

            static CreateScriptDelegate createScript;

            new public static ActualOfferItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = CreateScript;
                }
                return ExpandableListItem.AllocateInternal(template, table, createScript) as ActualOfferItem;
            }

            /// <summary>
            /// Items with an editable amount show the short label and number field; other items
            /// show the long label. With editable false the spinners and delete button are hidden
            /// and the input is disabled. The background shows whether the current player is the
            /// giver, and the icons and gradients follow the item's type.
            /// </summary>
            public void SetDetails(NegotiationItem item, bool editable = true)
            {
                OfferItem = item;
                if (item.HasEditableAmount)
                {
                    shortLabel.text = item.Text;
                    NGUITools.SetActive(shortLabel.gameObject, true);
                    NGUITools.SetActive(longLabel.gameObject, false);
                    NGUITools.SetActive(amountLabel.gameObject, true);
                    inputField.value = item.EditableAmount.ToString();
                    inputField.UpdateLabel();
                    NGUITools.SetActive(increaseButton.gameObject, editable);
                    NGUITools.SetActive(decreaseButton.gameObject, editable);
                }
                else
                {
                    longLabel.text = item.Text;
                    NGUITools.SetActive(longLabel.gameObject, true);
                    NGUITools.SetActive(shortLabel.gameObject, false);
                    NGUITools.SetActive(amountLabel.gameObject, false);
                    NGUITools.SetActive(increaseButton.gameObject, false);
                    NGUITools.SetActive(decreaseButton.gameObject, false);
                }

                inputField.enabled = editable;

                NGUITools.SetActive(moneySprite.gameObject, item is NegotiationSinglePayment);
                NGUITools.SetActive(regularPaymentSprite.gameObject, item is NegotiationRegularPayment);
                NGUITools.SetActive(warGradient, item is NegotiationDeclareWar);
                NGUITools.SetActive(peaceGradient, item is NegotiationMakePeace);
                NGUITools.SetActive(moneyGradient, item is NegotiationRegularPayment || item is NegotiationSinglePayment);
                NGUITools.SetActive(ourItemBackground, item.Giver == GameController.CurrentPlayer);
                NGUITools.SetActive(theirItemBackground, item.Giver != GameController.CurrentPlayer);
                NGUITools.SetActive(deleteButton.gameObject, editable);
            }

            GameObject ourItemBackground, theirItemBackground;

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            protected override void FindComponents()
            {
                base.FindComponents();
                shortLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Label", true);
                longLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Long Label", true);
                amountLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Number Field", true);

                backgroundButton = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "SlicedSprite (G_SlicedScrollPosition)", true);
                deleteButton = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "Sprite (Remove)", true);
                increaseButton = ObjectHelper.GetComponentInChild<UIButton>(GameObject, "Sprite (Increase)", true);
                decreaseButton = ObjectHelper.GetComponentInChild<UIButton>(GameObject, "Sprite (Decrease)", true);
                inputField = ObjectHelper.GetComponentInChild<UIInput>(GameObject, "Number Field", true);
                moneySprite = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "Sprite (Money Symbol)", true);
                regularPaymentSprite = ObjectHelper.GetComponentInChild<UISprite>(GameObject, "Sprite (MoneyRegularPayment)", true);
                ourItemBackground = ObjectHelper.GetChildByName(GameObject, "SlicedSprite (BG_YouOffer)", true);
                theirItemBackground = ObjectHelper.GetChildByName(GameObject, "SlicedSprite (BG_TheyOffer)", true);
                warGradient = ObjectHelper.GetChildByName(GameObject, "Sprite (GradientDeclareWar)", true);
                peaceGradient = ObjectHelper.GetChildByName(GameObject, "Sprite (GradientOfferPeace)", true);
                moneyGradient = ObjectHelper.GetChildByName(GameObject, "Sprite (GradientMoney)", true);

                if (backgroundButton != null)
                {
                    EventListenerEx.Get(backgroundButton.gameObject).onClick += BackgroundClickHandler;
                    EventListenerEx.Get(backgroundButton.gameObject).onTooltip += BackgroundTTHandler;
                }

                EventListenerEx.Get(deleteButton.gameObject).onClick += DeleteButtonClickHandler;
                EventListenerEx.Get(increaseButton.gameObject).onClick += IncreaseButtonClickHandler;
                EventListenerEx.Get(decreaseButton.gameObject).onClick += DecreaseButtonClickHandler;

                // NGUI's EventDelegate finds these handlers by method name, so renaming
                // InputSubmitted or InputChanged unbinds them.
                inputField.onSubmit.Add(new EventDelegate(this, "InputSubmitted"));
                inputField.onChange.Add(new EventDelegate(this, "InputChanged"));
            }

            void BackgroundClickHandler(GameObject go)
            {

            }

            void DeleteButtonClickHandler(GameObject go)
            {
                Sound2D.PlayUI("DefaultButton");
                NegotiationScreen.RemoveOfferItem(this);
            }

            /// <summary>
            /// If the amount already exceeds the maximum, for example a payment of 500 when the
            /// player now holds 300, the click leaves it unchanged.
            /// </summary>
            void IncreaseButtonClickHandler(GameObject go)
            {
                Sound2D.PlayUI("DefaultButton");
                int ori = OfferItem.EditableAmount;
                int max = GetMaxValue();
                if (max < ori)
                {
                    return;
                }
                int amt = Cydato.Utils.SmartSpinnerIncrement(ori, max, NUM_BEADS);

                OfferItem.EditableAmount = amt;
                inputField.value = amt.ToString();
                inputField.UpdateLabel();
                NegotiationScreen.UpdateDealBalance();
            }

            /// <summary>
            /// The lower bound from GetMinValue is 1.
            /// </summary>
            void DecreaseButtonClickHandler(GameObject go)
            {
                Sound2D.PlayUI("DefaultButton");
                int ori = OfferItem.EditableAmount;
                int min = GetMinValue();
                int amt = Cydato.Utils.SmartSpinnerDecrement(ori, min, NUM_BEADS);
                OfferItem.EditableAmount = amt;
                inputField.value = amt.ToString();
                inputField.UpdateLabel();
                NegotiationScreen.UpdateDealBalance();
            }

            /// <summary>
            /// Non-numeric text becomes 0. The cap is raised to the current amount when that
            /// already exceeds it, so an existing amount is not cut. For example, with money 300
            /// and amount 500, a typed 800 becomes 500. On submit the field text is rewritten to
            /// the clamped value.
            /// </summary>
            void InputSubmitted()
            {
                int amt;
                if (int.TryParse(inputField.value, out amt))
                {
                    int max = GetMaxValue();
                    if (max < OfferItem.EditableAmount)
                    {
                        max = OfferItem.EditableAmount;
                    }
                    if (amt > max)
                    {
                        amt = max;
                        inputField.value = max.ToString();
                        inputField.UpdateLabel();
                    }
                }
                else
                {
                    amt = 0;
                    inputField.value = amt.ToString();
                    inputField.UpdateLabel();
                }

                OfferItem.EditableAmount = amt;
                NegotiationScreen.UpdateDealBalance();
            }

            /// <summary>
            /// Applies the same clamping on every edit but does not rewrite the field, so typing is
            /// not interrupted; the stored amount and balance are already clamped.
            /// </summary>
            void InputChanged()
            {
                int amt;
                if (int.TryParse(inputField.value, out amt))
                {
                    int max = GetMaxValue();
                    if (max < OfferItem.EditableAmount)
                    {
                        max = OfferItem.EditableAmount;
                    }
                    if (amt > max)
                    {
                        amt = max;
                    }
                }
                else
                {
                    amt = 0;
                }

                OfferItem.EditableAmount = amt;
                NegotiationScreen.UpdateDealBalance();
            }

            /// <summary>
            /// Only single payments given by the current player are capped, at that player's money;
            /// every other amount has no cap.
            /// </summary>
            int GetMaxValue()
            {
                int max = int.MaxValue;
                if (OfferItem is NegotiationSinglePayment && OfferItem.Giver == GameController.CurrentPlayer)
                {
                    max = GameController.CurrentPlayer.Money;
                }
                return max;
            }

            int GetMinValue()
            {
                return 1;
            }

            void BackgroundTTHandler(GameObject go, bool show)
            {
                if (show && OfferItem != null)
                {
                    OETooltip.ShowText(OfferItem.GetToolTipText());
                }
                else
                {
                    OETooltip.Hide();
                }
            }

            static ExpandableListItem CreateScript(GameObject go)
            {
                return go.AddComponent<ActualOfferItem>();
            }
        }

        /// <summary>
        /// Centre-table heading above the give or receive group. SetOfferDetails and AddItemToOffer
        /// keep at most one of each in the static header fields.
        /// </summary>
        class NegotiationHeaderItem : ExpandableListItem
        {
            UILabel label;

            static CreateScriptDelegate createScript;

            new public static NegotiationHeaderItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = CreateScript;
                }
                NegotiationHeaderItem nhi = ExpandableListItem.AllocateInternal(template, table, createScript) as NegotiationHeaderItem;
                // extents is half the bounds size, so doubling it gives the full height stored in
                // headerHeight.
                float height = NGUIMath.CalculateRelativeWidgetBounds(nhi.GameObject.transform, true).extents.y * 2;
                nhi.headerHeight = (int)(height);
                return nhi;
            }

            public void SetText(string s)
            {
                label.text = s;
            }

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            protected override void FindComponents()
            {
                label = ObjectHelper.GetComponentInChild<UILabel>(GameObject, true);
                base.FindComponents();
            }

            static ExpandableListItem CreateScript(GameObject go)
            {
                return go.AddComponent<NegotiationHeaderItem>();
            }
        }
    }
}
