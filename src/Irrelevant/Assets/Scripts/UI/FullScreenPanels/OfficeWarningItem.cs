/*
 * Wraps one clickable warning widget, cloned from a shared template, that shows a budget's
 * corruption percentage and source icon and names an edict or technology the current player could
 * use to set up a ministry for that budget source. LoadTemplates must run before Create, because
 * Create clones the static template it loads. SetEffect stores the budget that the tooltip handler
 * later reads. Clicks play a UI sound and hand the item to RoyalCourtScreen.
 */
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.Sound;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    public class OfficeWarningItem
    {
        /// <summary>
        /// Finds the named child widgets and subscribes the click and tooltip handlers; being
        /// private, instances come only from Create.
        /// </summary>
        private OfficeWarningItem(GameObject go)
        {
            gameObject = go;
            border = go.GetComponentInChild<UISprite>("Selection Border", true);
            background = go.GetComponentInChild<UISprite>("Background", true);
            titleLabel = go.GetComponentInChild<UILabel>("Label Title", true);
            descriptionLabel = go.GetComponentInChild<UILabel>("Description", true);
            effectsLabel1 = go.GetComponentInChild<UILabel>("Effect Line 1", true);
            effectSprite1 = go.GetComponentInChild<UISprite>("Effect Sprite 1", true);
            selectionObject = go.GetChildByName("Selection Trigger", true);
            selectionObject.Get().onClick += ClickHandler;
            go.GetChildByName("Effect 1 TT Area", true).Get().onTooltip += EffectTTHandler1;
        }
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                // Acts only on a real change, so assigning the current value does not call
                // SetActive again.
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    Activate(_isEnabled);
                }
            }
        }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // As with IsEnabled, SetBorder runs only when the value changes.
                if (value != _isSelected)
                {
                    _isSelected = value;
                    SetBorder();
                }
            }
        }
        public float Amount { get; private set; }

        public GameObject gameObject;
        private bool _isEnabled;
        private bool _isSelected;
        public OfficeEffectsManager.Budget Budget;
        private UILabel titleLabel, descriptionLabel, effectsLabel1;
        private UISprite effectSprite1;
        private GameObject selectionObject;
        private UISprite border;
        private UISprite background;
        /// <summary>
        /// Shared by all items; it stays null until LoadTemplates has run.
        /// </summary>
        static private GameObject template;

        static public void LoadTemplates()
        {
            var path = "UI/Panels/UI_FullScreenRoyalCourt/Warning Template";
            var templatePanel = CreateHUD.LoadTemplatePanel(path);
            template = templatePanel.GetChildByName("Warning Template", true);
        }

        static public OfficeWarningItem Create(GameObject parent, Vector3 pos)
        {
            OfficeWarningItem script = null;
            var childObject = NGUITools.AddChild(parent, template);
            script = new OfficeWarningItem(childObject);
            script.gameObject.transform.localPosition = pos;
            // _isEnabled starts false, so this assignment is a change and activates the clone.
            script.IsEnabled = true;
            // Setting true and then false forces SetBorder to run, hiding the border whatever the
            // template's initial state; assigning false alone would match the default and do
            // nothing.
            script.IsSelected = true;
            script.IsSelected = false;
            return script;
        }

        public void SetEffect(OfficeEffectsManager.Budget src)
        {
            Budget = src;
            // The cast truncates toward zero, e.g. a CorruptionLevel of 0.257 gives 25.7, then 25,
            // shown as "25%".
            effectsLabel1.text = ((int)(Budget.CorruptionLevel * 100)).ToString() + "%";
            // The budget source's enum value is used as the index into the icon name table.
            effectSprite1.spriteName = OfficeBudget.IconNames[(int)Budget.OfficeBudget.Source];
            // An edict is preferred, a technology is the fallback, and the "None" text is used
            // when neither exists. Budget must already be set, since both lookups read it.
            Edict edict = FindEdictToEstablishMinistry();
            if (edict == null)
            {
                Technology tech = FindTechToEstablishMinistry();
                if (tech == null)
                {
                    descriptionLabel.text = TextManager.Translate("UI Ministry Warning None");
                }
                else
                {
                    descriptionLabel.text = TextManager.TranslateFormatted("UI Ministry Warning Tech", tech.ScreenName);
                }
            }
            else
            {
                descriptionLabel.text = TextManager.TranslateFormatted("UI Ministry Warning", edict.ScreenName);
            }
        }
        Edict FindEdictToEstablishMinistry()
        {
            // The player is read at call time, so the result follows whoever is current when
            // SetEffect runs.
            var player = GameController.CurrentPlayer;
            return GameHelper.GetEdictForOfficeForBudget(player, Budget.OfficeBudget.Source);
        }
        
        Technology FindTechToEstablishMinistry()
        {
            var player = GameController.CurrentPlayer;
            return GameHelper.GetTechToControlBudget(player, Budget.OfficeBudget.Source);
        }

        private void Activate(bool state)
        {
            gameObject.SetActive(state);
        }
        private void ClickHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            RoyalCourtScreen.OnWarningItemSelected(this);
        }

        private void EffectTTHandler1(GameObject go, bool show)
        {
            // When the pointer leaves, the tooltip is hidden and no text is built.
            if (!show)
            {
                OETooltip.Hide();
                return;
            }
            // The text is built on each show from last turn's costs and the corruption level, so
            // it reflects the Budget assigned most recently.
            var text = Budget.OfficeBudget.GetDescription(Budget.CostsLastTurn, Budget.CorruptionLevel);
            OETooltip.ShowText(text);
        }

        void SetBorder()
        {
            // The border is visible only while the item is selected.
            if (_isSelected)
            {
                border.enabled = true;
                return;
            }
            border.enabled = false;
        }
    }
}
