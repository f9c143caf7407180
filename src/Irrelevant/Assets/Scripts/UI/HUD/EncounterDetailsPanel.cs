using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreTypes;
using System.IO;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.Settings;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window for one map encounter: its description, portrait, demands and rewards, with
    /// accept and refuse buttons. A single lazily created instance is kept in a static field.
    /// </summary>
    class EncounterDetailsPanel:EventMessageBase
    {
        //private static
        private static EncounterDetailsPanel Instance;
        //instance
        private string portraitPath;
        private UILabel descriptionLabel;
        private UITexture portraitTexture;
        private UIButton dontAcceptButton;
        private UIButton acceptButton;

        private GameObject demandsScollPanel;
        private GameObject effectsScollPanel;
        private GameObject descriptionScollPanel;

        private UILabel demandCostLabel;
        private UILabel demandsHeaderLabel;
        private UILabel demandsTextLabel;

        private UILabel effectsHeaderLabel;
        private UILabel effectsTextLabel;
        private UILabel effectsCostLabel;
        private UISprite demandMoneySprite;
        private UISprite effectMoneySprite;
        private MapEncounterInstance encounter;
        private Leader encounterLeader;

        /// <summary>
        /// Builds the panel once from its prefab and wires the buttons, then hides it until Open is
        /// called.
        /// </summary>
        private EncounterDetailsPanel()
            : base()
        {
            // Hides the base SetFolderPath, so event pictures for this panel come from
            // Encounter_Backgrounds, not the Events folders.
            SetFolderPath();
            string resource = "UI/Panels/UI_Notifications/Panel_CenterNotificationEncounter";

            eventPanel = CreateHUD.LoadAndAttachPanel(resource, CreateHUD.anchor_CC);

            InitCommonItems();

            descriptionScollPanel = eventPanel.GetChildByName("Scroll Panel");
            descriptionLabel = descriptionScollPanel.GetComponentInChild<UILabel>("Label Notification");

            portraitTexture = eventPanel.GetComponentInChild<UITexture>("Portrait_Position");
            // The cross button refuses the encounter. The tick button found here is the same
            // object InitCommonItems took as closeButton.
            dontAcceptButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperCross");
            acceptButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperTick");

            demandsScollPanel = eventPanel.GetChildByName("Demands Scroll Panel");
            demandCostLabel = demandsScollPanel.GetComponentInChild<UILabel>("Label (MoneyDemand)");
            demandsHeaderLabel = demandsScollPanel.GetComponentInChild<UILabel>("Label (DemandsTitle)");
            demandsTextLabel = demandsScollPanel.GetComponentInChild<UILabel>("Label (DemandsList)");
            demandMoneySprite = demandsScollPanel.GetComponentInChild<UISprite>("Sprite MoneySprite");

            effectsScollPanel = eventPanel.GetChildByName("Rewards Scroll Panel");
            effectsHeaderLabel = effectsScollPanel.GetComponentInChild<UILabel>("Label (RewardsTitle)");
            effectsTextLabel = effectsScollPanel.GetComponentInChild<UILabel>("Label (RewardsList)");
            effectsCostLabel = effectsScollPanel.GetComponentInChild<UILabel>("Label (MoneyReward)");
            effectMoneySprite =  effectsScollPanel.GetComponentInChild<UISprite>("Sprite MoneySprite");

            // Refusing goes through CloseButtonHandler, so it obeys CanClose and is blocked while
            // the refuse button is disabled.
            dontAcceptButton.gameObject.Get().onClick += CloseButtonHandler;
            dontAcceptButton.gameObject.AddSimpleToolTipToObject("TT DontAcceptEncounter");
            // The tick button now has both CloseButtonHandler (wired in InitCommonItems) and
            // AcceptButtonHandler on its click event.
            acceptButton.gameObject.Get().onClick += AcceptButtonHandler;
            
            // Takes off the close tooltip InitCommonItems put on the tick button, so only the
            // accept tooltip remains.
            closeButton.gameObject.RemoveSimpleToolTipToObject();
            acceptButton.gameObject.AddSimpleToolTipToObject("TT AcceptEncounter");

            demandsHeaderLabel.text = TextManager.Translate("ENC Demands Heading");
            effectsHeaderLabel.text = TextManager.Translate("ENC Offers Heading");

            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new EncounterDetailsPanel();
        }

        /// <summary>
        /// Creates the panel on first use, so callers need not call Start beforehand.
        /// </summary>
        public static void Open(MapEncounterInstance me, Leader ldr)
        {
            if (Instance == null)
            {
                Start();
            }

            Instance.InstanceOpen(me,ldr);
        }

        /// <summary>
        /// False before the panel exists.
        /// </summary>
        public static bool IsOpen()
        {
            if (Instance == null)
                return false;

            return Instance.isOpen;
        }

        private static void Close()
        {
            Instance.InstanceClose();
        }
        
        /// <summary>
        /// Fills every part of the window for this encounter and leader. The buttons' enabled
        /// states decide whether the window can be dismissed.
        /// </summary>
        private void InstanceOpen(MapEncounterInstance me, Leader ldr)
        {
            encounter = me;
            encounterLeader = ldr;

            // Scroll views are reset both before and after the labels change. This second pass
            // follows the new text, sprites and label positions.
            demandsScollPanel.GetComponent<UIScrollView>().ResetPosition();
            effectsScollPanel.GetComponent<UIScrollView>().ResetPosition();
            descriptionScollPanel.GetComponent<UIScrollView>().ResetPosition();

            // Set before the effects check, because the else branch replaces it with
            // RewardNotAvailableText.
            descriptionLabel.text = me.EncounterType.Description;
            InstanceOpen(me.EncounterType.PictureName, me.EncounterType.ScreenName);
            LoadPortrait(me.EncounterType.PortraitName);

            bool anyEffectsAllowed = me.AnyEffectsAllowed(ldr);

            if (anyEffectsAllowed)
            {
                var e = me.EncounterType;

                ShowDemands(me, ldr);
                ShowEffects(me, ldr);

                // A must-accept encounter can be accepted even when the leader cannot meet the
                // costs. Refusing it is disabled, which through CanClose also blocks the close
                // button and the pause key.
                acceptButton.isEnabled = me.CanMeetCosts(ldr) || me.EncounterType.MustAccept;
                dontAcceptButton.isEnabled = !me.EncounterType.MustAccept;
                // Paging away would leave a must-accept encounter unanswered, so previous and next
                // are turned off too.
                if (me.EncounterType.MustAccept)
                    DisablePreviousNextButtons();
            }
            else
            {
                // With no allowed effects, nothing can be accepted. Only refusing is offered, and
                // both lists are hidden.
                ClearEffectsANdDemands();
                descriptionLabel.text = me.EncounterType.RewardNotAvailableText;
                acceptButton.isEnabled = false;
                dontAcceptButton.isEnabled = true;
            }

            demandsScollPanel.GetComponent<UIScrollView>().ResetPosition();
            effectsScollPanel.GetComponent<UIScrollView>().ResetPosition();
            descriptionScollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        private void ClearEffectsANdDemands()
        {
            NGUITools.SetActive(effectsCostLabel.gameObject,false);
            NGUITools.SetActive(effectMoneySprite.gameObject,false);
            NGUITools.SetActive(effectsTextLabel.gameObject,false);

            NGUITools.SetActive(demandCostLabel.gameObject,false);
            NGUITools.SetActive(demandMoneySprite.gameObject,false);
            NGUITools.SetActive(demandsTextLabel.gameObject,false);
        }

        /// <summary>
        /// Shows the first Money reward on the separate cost label with its sprite, and every other
        /// reward as a bullet list. The list sits one label height lower when the cost line is
        /// shown.
        /// </summary>
        private void ShowEffects(MapEncounterInstance me, Leader ldr)
        {
            var e = me.EncounterType;
            // Only the first Money entry is shown on the cost label. Any later Money entries are
            // skipped by the loop below and never shown.
            var mon = e.EffectItems.Find(x=>x.type == MapEncounter.RewardType.Money);
            if(mon != null)
            {
                int monInd = e.EffectItems.IndexOf(mon);
                effectsCostLabel.text = me.GetEffectText(monInd, ldr);
                NGUITools.SetActive(effectsCostLabel.gameObject,true);
                NGUITools.SetActive(effectMoneySprite.gameObject,true);
                // Places the list directly under the cost line. For example, a cost label at y 40
                // with height 20 puts the list at y 20.
                effectsTextLabel.gameObject.SetLocalY(effectsCostLabel.transform.localPosition.y - effectsCostLabel.height);
            }
            else
            {
                NGUITools.SetActive(effectsCostLabel.gameObject,false);
                NGUITools.SetActive(effectMoneySprite.gameObject,false);
                effectsTextLabel.gameObject.SetLocalY(effectsCostLabel.transform.localPosition.y);   
            }

            string effectsStr = string.Empty;
            for (int i = 0; i < e.EffectItems.Count; i++)
            {
                if (e.EffectItems[i].type == MapEncounter.RewardType.Money)
                    continue;
                
                // A newline goes in only between entries, so there is no trailing blank line. An
                // empty result hides the label.
                if(effectsStr != string.Empty)
                    effectsStr += "\n";
                effectsStr += "• " + me.GetEffectText(i, ldr);
            }

            effectsTextLabel.text = effectsStr;
            NGUITools.SetActive(effectsTextLabel.gameObject,effectsStr != string.Empty);
        }

        /// <summary>
        /// Same layout as ShowEffects but for costs. The list is not moved when the cost line is
        /// hidden.
        /// </summary>
        private void ShowDemands(MapEncounterInstance me, Leader ldr)
        {
            var e = me.EncounterType;
            var mon = e.CostItems.Find(x=>x.type == MapEncounter.CostType.Money);
            if(mon != null)
            {
                int monInd = e.CostItems.IndexOf(mon);
                demandCostLabel.text = me.GetCostItemText(monInd);
                NGUITools.SetActive(demandCostLabel.gameObject,true);
                NGUITools.SetActive(demandMoneySprite.gameObject,true);
            }
            else
            {
                NGUITools.SetActive(demandCostLabel.gameObject,false);
                NGUITools.SetActive(demandMoneySprite.gameObject,false);
            }

            string demandsStr = string.Empty;
            for (int i = 0; i < e.CostItems.Count; i++)
            {
                if(e.CostItems[i].type == MapEncounter.CostType.Money)
                    continue;

                if(demandsStr != string.Empty)
                    demandsStr += "\n";
                demandsStr += "• " + me.GetCostItemText(i);
            }

            demandsTextLabel.text = demandsStr;
            NGUITools.SetActive(demandsTextLabel.gameObject,demandsStr != string.Empty);
        }

        /// <summary>
        /// Uses Encounter_Portraits for portraits and Encounter_Backgrounds for pictures, with no
        /// HD or low resolution split.
        /// </summary>
        protected void SetFolderPath()
        {
            string basePath = UnityEngine.Application.streamingAssetsPath;

            var folderPath = Path.Combine(basePath, "Encounter_Backgrounds");
            portraitPath = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Encounter_Portraits");
            this.folderPath = folderPath;
        }

        protected void LoadPortrait(string portraitName)
        {
            // The portrait is loaded in the background, so an earlier image may show briefly when
            // the window is reused.
            var uri = UIHelper.GetWWWFilePath(portraitPath, portraitName, "png");
            UIHelper.LoadTextureInBackground(uri, portraitTexture);
        }

        /// <summary>
        /// Sends the accept order for the encounter's hex on behalf of the leader's player, then
        /// closes the same way the refuse button does.
        /// </summary>
        protected void AcceptButtonHandler(UnityEngine.GameObject go)
        {
            CoreGame.Players.Orders.OrderAcceptEncounter(encounterLeader.Player, encounter.Hex);
            InstanceClose();
            Sound2D.PlayUI("DefaultClosePanel");
            TriggerHelper.MessageClosed();
            ListDisplay.ShowNextAutoShowMessage();
        }

        /// <summary>
        /// Blocks the close button and the pause key whenever refusing is not allowed, such as for
        /// must-accept encounters.
        /// </summary>
        protected override bool CanClose()
        {
            return dontAcceptButton.isEnabled;
        }
    }
}
