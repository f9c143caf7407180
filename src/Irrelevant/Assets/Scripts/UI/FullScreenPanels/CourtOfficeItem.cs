/*
 * Builds and drives one office card on the royal court screen. Each card is a clone of a shared
 * template that LoadTemplates loads once, and Create then positions it. Callers must assign the
 * office with SetOffice before calling SetCharacter or hovering, because those read OfficeInstance
 * to fill up to three effect rows, the efficiency percentage and the highest corruption among
 * budgets that office manages. A null character shows the vacant area and hides the portrait.
 * Clicks on the card or on any tooltip area play a sound and report the card to RoyalCourtScreen,
 * while hovering shows text computed from the same office and holder.
 */
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreTypes;
using OfficeEffect = Irrelevant.Assets.Scripts.CoreTypes.CourtOffice.OfficeEffect;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{

    public class CourtOfficeItem
    {
        /// <summary>
        /// The cloned template instance. Activate shows and hides it as a whole.
        /// </summary>
        public GameObject gameObject;

        private bool _isEnabled;
        private bool _isSelected;

        /// <summary>
        /// Null while the office is vacant. SetCharacter assigns it after the portrait is updated,
        /// and the effect, efficiency and tooltip calculations then read it.
        /// </summary>
        public CourtCharacter OfficeHolder { get; private set; }
        /// <summary>
        /// Must be assigned through SetOffice before SetCharacter or any tooltip handler runs,
        /// since those dereference it directly.
        /// </summary>
        public OfficeInstance OfficeInstance;
        public CourtPortraitItem Portrait { get; private set; }

        private UILabel titleLabel;
        private UILabel corruptionLabel;
        private UILabel efficiencyLabel;
        private UILabel vacantCharacterText;
        private UILabel effectsLabel1;
        private UILabel effectsLabel2;
        private UILabel effectsLabel3;
        private UISprite effectSprite1;
        private UISprite effectSprite2;
        private UISprite effectSprite3;
        private GameObject vacantCharacterArea;
        private GameObject selectionObject;
        private UISprite border;
        private UISprite background;
        /// <summary>
        /// Local position of the vacant area, captured at construction, so an allocated portrait
        /// sits exactly where the vacant placeholder was.
        /// </summary>
        private Vector3 portraitPos;
        /// <summary>
        /// The good and bad colors come from the template's first and second effect labels.
        /// SetCharacter later recolors those labels, so the original styling survives only in these
        /// fields.
        /// </summary>
        private Color goodColor;
        private Color badColor;

        /// <summary>
        /// Shared by every card. LoadTemplates sets it, and Create clones it, so LoadTemplates must
        /// run first.
        /// </summary>
        private static GameObject template;

        //---

        private CourtOfficeItem(GameObject go)
        {
            gameObject = go;

            // Each lookup uses the exact child name in the template hierarchy, so renaming a child
            // in the template requires changing the matching string here.
            border = go.GetComponentInChild<UISprite>("Selection Border");
            background = go.GetComponentInChild<UISprite>("Background");

            titleLabel = go.GetComponentInChild<UILabel>("Label Title");
            corruptionLabel = go.GetComponentInChild<UILabel>("Corruption Label");
            efficiencyLabel = go.GetComponentInChild<UILabel>("Efficincy Label");

            effectsLabel1 = go.GetComponentInChild<UILabel>("Effect Line 1");
            effectsLabel2 = go.GetComponentInChild<UILabel>("Effect Line 2");
            effectsLabel3 = go.GetComponentInChild<UILabel>("Effect Line 3");

            effectSprite1 = go.GetComponentInChild<UISprite>("Effect Sprite 1");
            effectSprite2 = go.GetComponentInChild<UISprite>("Effect Sprite 2");
            effectSprite3 = go.GetComponentInChild<UISprite>("Effect Sprite 3");

            // Read before any recoloring, while the labels still hold the template's colors.
            goodColor = effectsLabel1.color;
            badColor = effectsLabel2.color;

            vacantCharacterArea = go.GetChildByName("Vacant Character Area");
            vacantCharacterText = go.GetComponentInChild<UILabel>("Vacant Character Text");

            portraitPos = vacantCharacterArea.transform.localPosition;

            //----- Handlers

            selectionObject = go.GetChildByName("Selection Trigger");
            // The selection trigger and all five tooltip areas route clicks to ClickHandler, so a
            // click anywhere on the card selects it.
            EventListenerEx.Get(selectionObject).onClick += ClickHandler;

            EventListenerEx.Get(go.GetChildByName("Effect 1 TT Area")).onTooltip += EffectTTHandler1;
            EventListenerEx.Get(go.GetChildByName("Effect 2 TT Area")).onTooltip += EffectTTHandler2;
            EventListenerEx.Get(go.GetChildByName("Effect 3 TT Area")).onTooltip += EffectTTHandler3;
            EventListenerEx.Get(go.GetChildByName("Corruption TT Area")).onTooltip += CorruptionTTHandler3;
            EventListenerEx.Get(go.GetChildByName("Efficiency TT Area")).onTooltip += CostTTHandler3;

            EventListenerEx.Get(go.GetChildByName("Effect 1 TT Area")).onClick += ClickHandler;
            EventListenerEx.Get(go.GetChildByName("Effect 2 TT Area")).onClick += ClickHandler;
            EventListenerEx.Get(go.GetChildByName("Effect 3 TT Area")).onClick += ClickHandler;
            EventListenerEx.Get(go.GetChildByName("Corruption TT Area")).onClick += ClickHandler;
            EventListenerEx.Get(go.GetChildByName("Efficiency TT Area")).onClick += ClickHandler;

        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                // Acts only on a real change. _isEnabled starts false, so the first assignment of
                // true in Create activates the object.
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
                // Only a change calls SetBorder, so the border state is refreshed only when the
                // flag flips.
                if (value != _isSelected)
                {
                    _isSelected = value;
                    SetBorder();
                }
            }
        }

        public static void LoadTemplates()
        {
            string path = "UI/Panels/UI_FullScreenRoyalCourt/Ministry Template";

            GameObject templatePanel = CreateHUD.LoadTemplatePanel(path);

            template = templatePanel.GetChildByName("Ministry Template");
        }

        /// <summary>
        /// Clones the template under parent at local position pos. The card is enabled but
        /// unselected, with no office or character yet.
        /// </summary>
        public static CourtOfficeItem Create(GameObject parent, Vector3 pos)
        {
            GameObject go = NGUITools.AddChild(parent, template);

            var item = new CourtOfficeItem(go);

            item.gameObject.transform.localPosition = pos;

            item.IsEnabled = true;

            // _isSelected starts false, so assigning false alone would not call SetBorder. Going
            // through true forces the border on and then off, making it match the flag whatever
            // the template's default was.
            item.IsSelected = true;
            item.IsSelected = false;
            if (item.Portrait != null)
                item.Portrait.IsEnabled = false;

            return item;
        }

        public void SetCharacter(CourtCharacter cc)
        {
            // Portrait
            if (cc != null)
            {
                // The portrait is allocated lazily on the first non-null character and reused for
                // every later one.
                if (Portrait == null)
                    Portrait = CourtPortraitItem.Allocate(gameObject, cc, false, portraitPos);
                else
                {
                    Portrait.SetCharacter(cc);
                    Portrait.IsEnabled = true;
                }

                NGUITools.SetActive(vacantCharacterArea, false);
            }
            else // Vacant
            {
                // A vacant office keeps the existing portrait but disables it, so it can be reused
                // later.
                if (Portrait != null)
                    Portrait.IsEnabled = false;
                NGUITools.SetActive(vacantCharacterArea, true);
            }

            OfficeHolder = cc;

            // Effects

            for (int i = 0; i < 3; i++)
            {
                var label = i == 0 ? effectsLabel1 : i == 1 ? effectsLabel2 : effectsLabel3;
                var icon = i == 0 ? effectSprite1 : i == 1 ? effectSprite2 : effectSprite3;

                // Rows beyond the office's effect count are hidden. For example, an office with
                // two effects shows rows 0 and 1 and hides row 2. Effects past the third are never
                // displayed.
                if (OfficeInstance.Office.Effects.Count <= i)
                {
                    NGUITools.SetActive(icon.gameObject, false);
                    NGUITools.SetActive(label.gameObject, false);
                }
                else
                {
                    NGUITools.SetActive(icon.gameObject, true);
                    NGUITools.SetActive(label.gameObject, true);

                    var effect = OfficeInstance.Office.Effects[i];
                    // Computed with the current OfficeHolder, which is null for a vacant office.
                    var effVal = OfficeInstance.CalculateEffect(OfficeHolder, effect);

                    if (OfficeEffect.DisplayAsPercent(effect.EffectType))
                    {
                        // The cast truncates toward zero. An effVal of 0.257 becomes 25.7, then
                        // 25, shown as "25%".
                        label.text = ((int)(effVal * 100)).ToString() + "%";
                    }
                    else
                    {
                        label.text = ((int)effVal).ToString();
                    }

                    if (effect.IsGood(effVal))
                        label.color = goodColor;
                    else
                        label.color = badColor;

                    // Icon

                    icon.spriteName = OfficeEffect.EffectIconNames[(int)effect.EffectType];

                }
            }

            // Efficiency

            int effi = (int)(OfficeInstance.Office.Effectiveness[0].CalculateEfficiency(OfficeHolder) * 100);
            // Efficiency comes only from the first Effectiveness entry and is truncated to a whole
            // percent, so 0.649 shows "64%".
            efficiencyLabel.text = effi.ToString() + "%";

            // Corruption

            float cor = 0;
            // Takes the highest CorruptionLevel among budgets whose ManagingOffice is this very
            // instance. The object casts force a reference comparison. Because cor starts at 0,
            // having no matching budget shows "0%". Levels of 0.1 and 0.35 show "35%".
            foreach (var budg in GameController.CurrentPlayer.GovernmentEffects.Budgets)
            {
                if ((object)budg.ManagingOffice == (object)OfficeInstance)
                {
                    if (budg.CorruptionLevel > cor)
                    {
                        cor = budg.CorruptionLevel;
                    }
                }
            }

            int cor2 = (int)(cor * 100);
            corruptionLabel.text = cor2.ToString() + "%";
        }

        public void SetOffice(OfficeInstance off)
        {
            // Only the title is refreshed here. The effects, efficiency and corruption update on
            // the next SetCharacter call.
            OfficeInstance = off;

            titleLabel.text = off.Office.ScreenName;
        }

        //------

        private void Activate(bool state)
        {
            gameObject.SetActive(state);
        }

        private void ClickHandler(GameObject go)
        {
            // Every click source shares this handler. The clicked object is ignored, and the card
            // itself is passed on.
            Sound2D.PlayUI("DefaultButton");
            RoyalCourtScreen.OnOfficeSelected(this);
        }

        private void EffectTTHandler1(GameObject go, bool show)
        {
            if (!show)
                Custom.NGUI.OETooltip.Hide();
            else
            {
                // The count check means hovering the area of a hidden row shows no tooltip.
                if (OfficeInstance.Office.Effects.Count > 0)
                {
                    var effect = OfficeInstance.Office.Effects[0];
                    ShowEffectTooltip(effect);
                }
            }
        }

        private void EffectTTHandler2(GameObject go, bool show)
        {
            if (!show)
                Custom.NGUI.OETooltip.Hide();
            else
            {
                if (OfficeInstance.Office.Effects.Count > 1)
                {
                    var effect = OfficeInstance.Office.Effects[1];
                    ShowEffectTooltip(effect);
                }
            }
        }

        private void EffectTTHandler3(GameObject go, bool show)
        {
            if (!show)
                Custom.NGUI.OETooltip.Hide();
            else
            {
                if (OfficeInstance.Office.Effects.Count > 2)
                {
                    var effect = OfficeInstance.Office.Effects[2];
                    ShowEffectTooltip(effect); ;
                }
            }
        }

        private void ShowEffectTooltip(OfficeEffect effect)
        {
            // The value is recomputed at hover time, so it reflects the current holder rather than
            // what SetCharacter last displayed.
            var value = OfficeInstance.CalculateEffect(OfficeHolder, effect);
            var tip = OfficeEffect.GetDesscriptionString(effect.EffectType, value);
            Custom.NGUI.OETooltip.ShowText(tip);
        }

        // Corruption

        private void CorruptionTTHandler3(GameObject go, bool show)
        {
            if (!show)
                Custom.NGUI.OETooltip.Hide();
            else
            {
                string tip = string.Empty;

                // Each budget effect's Source is mapped through BudgetIdxForEffect to an index
                // into the player's budgets. That budget's description of last turn's costs and
                // its corruption level is appended, followed by a blank line.
                foreach (var budDef in OfficeInstance.Office.BudgetEffects)
                {
                    var budgNum = OfficeBudget.BudgetIdxForEffect[(int)budDef.Source];
                    var budg = GameController.CurrentPlayer.GovernmentEffects.Budgets[budgNum];
                    tip += budg.OfficeBudget.GetDescription(budg.CostsLastTurn, budg.CorruptionLevel) + "\n\n";
                }

                // The target corruption line is added only when someone holds the office, as an
                // integer percent.
                if (OfficeHolder != null)
                {
                    var cor = OfficeEffectsManager.Budget.GetTargetCorruptioLevel(OfficeHolder, GameController.CurrentPlayer);
                    tip += TextManager.TranslateFormatted("TT RC Corruption Effect", (int)(cor * 100));
                }

                Custom.NGUI.OETooltip.ShowText(tip);
            }
        }

        private void CostTTHandler3(GameObject go, bool show)
        {
            if (!show)
                Custom.NGUI.OETooltip.Hide();
            else
            {
                // This area shows an empty tooltip while hovered.
                Custom.NGUI.OETooltip.ShowText(string.Empty);
            }
        }

        private void SetBorder()
        {
            // The border sprite is visible exactly while the card is selected.
            if (_isSelected)
            {
                border.enabled = true;
            }
            else
            {
                border.enabled = false;
            }
        }
    }
}
