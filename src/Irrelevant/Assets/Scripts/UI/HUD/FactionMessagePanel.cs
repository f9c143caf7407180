using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using System.IO;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.HelpAndAdvice;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// Modal window for faction news with one or two faction emblems. When there is no second
    /// faction, its label and emblem are hidden.
    /// </summary>
    class FactionMessagePanel : EventMessageBase
    {
        //private static
        private static FactionMessagePanel Instance;
        //instance
        protected UILabel descriptionLabel;
        protected UILabel factionLabel1;
        protected UILabel factionLabel2;
        protected GameObject factionTemplate1;
        protected GameObject factionTemplate2;

        private FactionMessagePanel()
            : base()
        {
            SetFolderPath();
            string resource = "UI/Panels/UI_Notifications/Panel_CenterNotificationFactionEvent";

            eventPanel = CreateHUD.LoadAndAttachPanel(resource, CreateHUD.anchor_CC);

            InitCommonItems();

            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Text");
            factionLabel1 = eventPanel.GetComponentInChild<UILabel>("Faction Label 1");
            factionLabel2 = eventPanel.GetComponentInChild<UILabel>("Faction Label 2");

            var factionPosPlaceholder1 = eventPanel.GetChildByName("FactionIcon_Top");
            var factionPosPlaceholder2 = eventPanel.GetChildByName("FactionIcon_Bottom");

            // Hides the placeholder sprites; emblems created from the template take their place.
            NGUITools.SetActive(factionPosPlaceholder1.GetComponentInChild<UISprite>(false).gameObject, false);
            NGUITools.SetActive(factionPosPlaceholder2.GetComponentInChild<UISprite>(false).gameObject, false);

            factionTemplate1 = FactionSymbolTemplate.Create(factionPosPlaceholder1, UnityEngine.Vector3.zero);
            factionTemplate2 = FactionSymbolTemplate.Create(factionPosPlaceholder2, UnityEngine.Vector3.zero);
            
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new FactionMessagePanel();
        }

        public static void Open(string picName, string title, string text, CoreGame.Players.Player faction1, CoreGame.Players.Player faction2)
        {
            Instance.InstanceOpen(picName, title, text, faction1, faction2);
        }

        public static void Open(string picName, string title, string text, CoreGame.Players.Player faction1)
        {
            Instance.InstanceOpen(picName, title, text, faction1, null);
        }

        public static bool IsOpen()
        {
            if(Instance == null)
                return false;

            return Instance.isOpen;
        }

        private static void Close()
        {
            Instance.InstanceClose();
        }
        
        /// <summary>
        /// player1 must not be null. Its name and emblem are used without a check.
        /// </summary>
        private void InstanceOpen(string picName, string title, string text, CoreGame.Players.Player player1, CoreGame.Players.Player player2)
        {
            descriptionLabel.text = text;

            InstanceOpen(picName, title);

            factionLabel1.text = player1.Faction.FullName;
            FactionSymbolTemplate.CustomizeLarge(factionTemplate1, player1.SymbolSet, player1 == GameController.CurrentPlayer);
            FactionSymbolTemplate.EnableRelationshipHighlight(factionTemplate1, player1, GameController.CurrentPlayer, true);
            FactionSymbolTemplate.SetStandardTooltip(factionTemplate1, player1);
            

            if(player2 != null)
            {
                factionLabel2.text = player2.Faction.FullName;
                FactionSymbolTemplate.CustomizeLarge(factionTemplate2, player2.SymbolSet, player2 == GameController.CurrentPlayer);
                FactionSymbolTemplate.EnableRelationshipHighlight(factionTemplate2, player2, GameController.CurrentPlayer, true);
                FactionSymbolTemplate.SetStandardTooltip(factionTemplate2, player2);
                NGUITools.SetActive(factionLabel2.gameObject, true);
                NGUITools.SetActive(factionTemplate2, true);
            }
            else
            {
                NGUITools.SetActive(factionLabel2.gameObject, false);
                NGUITools.SetActive(factionTemplate2, false);
            }
        }
    }
}
