/*
 * Shows one on-screen tooltip that fades and scales in near the mouse, then fades out as soon as
 * NGUI reports a different hovered object. Static registration methods attach hover handlers to UI
 * objects and keep their translated text in parallel lists. When a handler fires it calls
 * ShowText, Show or ShowFirstLineAsHeading, which fill one of three child templates, enable only
 * that template, and then size and position the tooltip. Every static call goes through the
 * instance stored by Awake, and Start must run before Update because SetAlpha walks the widget
 * array that Start collects.
 */
#region

using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Object = UnityEngine.Object;
using Irrelevant.Assets.Scripts.UnityUtils;

#endregion

namespace Custom.NGUI
{
    internal class OETooltip : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every static Show and Hide call acts on it, so
        /// the most recently woken instance is the one that displays.
        /// </summary>
        protected static OETooltip mInstance;
        public Camera uiCamera;
        /// <summary>
        /// Multiplier on real frame time in the Lerp that drives the fade; larger values reach the
        /// target sooner.
        /// </summary>
        public float appearSpeed = 10f;
        public UISprite background;
        public bool scalingTransitions = true;
        /// <summary>
        /// The object that was hovered when the tooltip was shown; Update starts the fade-out as
        /// soon as NGUI reports a different hovered object.
        /// </summary>
        protected GameObject mHover;
        protected Transform mTrans;
        /// <summary>
        /// Fade target: 1 while the tooltip should be visible, 0 once it is hidden.
        /// </summary>
        protected float mTarget;
        /// <summary>
        /// Current fade progress between 0 and 1, eased toward mTarget each frame.
        /// </summary>
        protected float mCurrent;
        /// <summary>
        /// Resting local position computed by PositionToolTip; the scaling transition slides toward
        /// it.
        /// </summary>
        protected Vector3 mPos;
        protected UIWidget[] mWidgets;
        /// <summary>
        /// Background size after EnvelopContent has wrapped the content, used both to clamp the
        /// position and to offset the scaling transition.
        /// </summary>
        protected Vector3 mSize = Vector3.zero;
        /// <summary>
        /// Width in pixels at which the simple and header body text is wrapped.
        /// </summary>
        public int MaxWidth = 250;

        private void Awake()
        {
            // Awake runs before any Start in the same scene load, so the templates exist before
            // other scripts' Start methods can call the static Show methods.
            mInstance = this;
            mInstance.FindToolTipTemplates();
        }

        private void OnDestroy()
        {
            mInstance = null;
        }

        // Use this for initialization
        protected virtual void Start()
        {
            // Caches the transform and every UIWidget below it, inactive ones included, so all
            // three templates fade together; SetAlpha depends on this array.
            mTrans = transform;
            mWidgets = GetComponentsInChildren<UIWidget>(true);
            mPos = mTrans.localPosition;

            // Falls back to the camera that renders this object's layer; if none is found,
            // PositionToolTip takes its pixel-space branch instead.
            if (uiCamera == null)
            {
                uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
            }

            // Starts fully transparent, so nothing shows until a Show call raises mTarget.
            SetAlpha(0f);
        }

        // Update is called once per frame
        protected virtual void Update()
        {
            // Any change of hovered object, including to nothing, hides the tooltip, so it stays
            // up only while the pointer remains on the object that triggered it.
            if (mHover != UICamera.hoveredObject)
            {
                mHover = null;
                mTarget = 0f;
            }

            if (mCurrent != mTarget)
            {
                // Eases toward the target using NGUI's real time, so the fade still runs while
                // game time is scaled; the snap below stops the Lerp from approaching the target
                // forever.
                mCurrent = Mathf.Lerp(mCurrent, mTarget, RealTime.deltaTime * appearSpeed);
                if (Mathf.Abs(mCurrent - mTarget) < 0.001f)
                {
                    mCurrent = mTarget;
                }
                // Squaring the progress makes the fade slow at first: at mCurrent 0.5 the alpha is
                // 0.25.
                SetAlpha(mCurrent * mCurrent);

                if (scalingTransitions)
                {
                    // The offset is a quarter of the background size with y negated, so the start
                    // point lies left of and above the resting spot. For example, a size of 200 by
                    // 100 gives offset (50, -25) and a start at mPos + (-50, 25). The scale goes
                    // from 1.5 at progress 0 to 1.25 at 0.5 and 1 at 1.
                    var offset = mSize * 0.25f;
                    offset.y = -offset.y;
                    var temp = Vector3.one * (1.5f - mCurrent * 0.5f);
                    Vector3 final = Vector3.Lerp(mPos - offset, mPos, mCurrent);
                    mTrans.localPosition = final;
                    mTrans.localScale = temp;
                }
            }
        }

        public static bool isVisible
        {
            // True from a show request until Hide or a hover change, even while the fade-in is
            // still running, because it tests mTarget rather than mCurrent.
            get { return mInstance != null && mInstance.mTarget == 1f; }
        }

        protected virtual void SetAlpha(float val)
        {
            // Overwrites only the alpha channel and keeps each widget's colour.
            for (int i = 0, imax = mWidgets.Length; i < imax; ++i)
            {
                UIWidget w = mWidgets[i];
                Color c = w.color;
                c.a = val;
                w.color = c;
            }
        }

        /// <summary>
        /// Lets other code run the Start setup directly; turning scalingTransitions off afterwards
        /// means the tooltip only fades and does not slide or scale.
        /// </summary>
        public void PublicStart()
        {
            Start();
            scalingTransitions = false;
        }

        /// <summary>
        /// Only lowers the target; Update performs the fade-out and the templates stay enabled.
        /// </summary>
        public static void Hide()
        {
            if (mInstance != null)
            {
                mInstance.mHover = null;
                mInstance.mTarget = 0f;
            }
        }

        /// <summary>
        /// Holds the templates created by FindToolTipTemplates; ShowTemplate enables the one passed
        /// in and disables every other entry.
        /// </summary>
        private static readonly List<ToolTipTemplateBase> templates = new List<ToolTipTemplateBase>();

        /// <summary>
        /// A template wraps one child object of the tooltip: subclasses locate it by name and store
        /// it in GameObject, which Enable toggles with NGUITools.SetActive.
        /// </summary>
        private abstract class ToolTipTemplateBase {
            public GameObject GameObject;

            public ToolTipTemplateBase(GameObject ttObject)
            {                
            }            

            public void Enable(bool toggle)
            {
                NGUITools.SetActive(GameObject, toggle);
            }
        }

        private class SimpleToolTip : ToolTipTemplateBase
        {
            /// <summary>
            /// Static, so the label found by the most recently built template is the one that gets
            /// written to.
            /// </summary>
            private static UILabel simpleBodyLabel;

            public SimpleToolTip(GameObject ttObject) : base(ttObject)
            {
                GameObject = ObjectHelper.GetChildByName(ttObject, "Simple Tooltip", true);
                simpleBodyLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Body", true);
            }

            public void SetText(string text)
            {
                // Wrapping to MaxWidth before assigning gives the label explicit line breaks;
                // ProcessText then updates the label, so the later background fit sees the new
                // text.
                String reformattedText = WrapText(simpleBodyLabel, text, mInstance.MaxWidth);

                simpleBodyLabel.text = reformattedText;
                simpleBodyLabel.ProcessText();
            }
         }

        private class HeaderToolTip : ToolTipTemplateBase
        {
            private static UILabel headerLabel;
            private static UILabel bodyLabel;

            public HeaderToolTip(GameObject ttObject) : base(ttObject)
            {
                var headerParent = ObjectHelper.GetChildByName(ttObject, "Header Tooltip", true);
                GameObject = headerParent;
                headerLabel = ObjectHelper.GetComponentInChild<UILabel>(headerParent, "Header", true);
                bodyLabel = ObjectHelper.GetComponentInChild<UILabel>(headerParent, "Body", true);
            }

            public void SetText(string header, string body)
            {
                // Only the body is wrapped; the header is assigned as given.
                var reformattedBody = WrapText(bodyLabel, body, mInstance.MaxWidth);

                bodyLabel.text = reformattedBody;
                bodyLabel.ProcessText();

                headerLabel.text = header;
                headerLabel.ProcessText();
            }
        }

        private class UnitToolTip : ToolTipTemplateBase
        {
            private static UILabel unitNameLabel;
            private static UILabel labelAttack;
            private static UILabel labelArmour;
            private static UILabel labelDefense;
            private static UILabel labelMissile;
            private static UILabel labelMorale;
            private static UILabel labelMovement;

            public UnitToolTip(GameObject ttObject) : base(ttObject)
            {
                var parent = ObjectHelper.GetChildByName(ttObject, "Unit Tooltip", true);
                GameObject = parent;
                unitNameLabel = ObjectHelper.GetComponentInChild<UILabel>(parent, "Unit Name", true);
                labelArmour = ObjectHelper.GetComponentInChild<UILabel>(parent, "Label Armour", true);
                labelAttack = ObjectHelper.GetComponentInChild<UILabel>(parent, "Label Attack", true);
                // Each label is looked up by its exact child name under the 'Unit Tooltip' object.
                labelMissile = ObjectHelper.GetComponentInChild<UILabel>(parent, "Label MissleStrenght", true);
                labelDefense = ObjectHelper.GetComponentInChild<UILabel>(parent, "Label Defense", true);
                labelMorale = ObjectHelper.GetComponentInChild<UILabel>(parent, "Label Morale", true);
                labelMovement = ObjectHelper.GetComponentInChild<UILabel>(parent, "Label Movement", true);
            }

            public void SetText(GameUnit gu)
            {
                UnitType ut = gu.UnitType;
                // The name line reads as count, colon, then the type's screen name, e.g. '12 :
                // Spearmen'.
                unitNameLabel.text = gu.NumLiveElements + " : " + ut.ScreenName;
                // The array is read by position: 0 morale, 1 movement, 2 attack, 3 defense, 4
                // armour, 5 missile, so it must hold at least six entries.
                string[] statStrings = GameTextHelper.GetStatsSummaryStrings(ut);
                labelMorale.text = statStrings[0];
                labelMovement.text = statStrings[1];
                labelAttack.text = statStrings[2];
                labelDefense.text = statStrings[3];
                labelArmour.text = statStrings[4];
                labelMissile.text = statStrings[5];
            }
        }

        /// <summary>
        /// Set by FindToolTipTemplates; the Show methods call them directly and expect them to
        /// exist.
        /// </summary>
        private static SimpleToolTip simpleTemplate;
        private static HeaderToolTip headerTemplate;
        private static UnitToolTip unitTemplate;

        /// <summary>
        /// simpleToolTipObjects and simpleToolTips are parallel: the text for the object at index i
        /// sits at index i, so every add and remove must touch both. Simple and headed-simple
        /// registrations both use these lists.
        /// </summary>
        private static List<GameObject> simpleToolTipObjects = new List<GameObject>();
        private static List<string> simpleToolTips = new List<string>();

        /// <summary>
        /// Three parallel lists for toggles: the object, the text for the checked state, and the
        /// text for the unchecked state.
        /// </summary>
        private static List<GameObject> simpleToggleTTObjects = new List<GameObject>();
        private static List<string> toggleToggleTips1 = new List<string>();
        private static List<string> toggleToggleTips2 = new List<string>();

        /// <summary>
        /// Parallel lists for header tooltips, whose text is split into heading and body at the
        /// first line break.
        /// </summary>
        private static List<GameObject> headerToolTipObjects = new List<GameObject>();
        private static List<string> headerToolTips = new List<string>();

        /// <summary>
        /// A null or empty text hides the tooltip instead; this is how the hover handlers hide it
        /// when the pointer leaves.
        /// </summary>
        public static void ShowText(string tooltipText)
        {
            if (mInstance == null || string.IsNullOrEmpty(tooltipText))
            {
                Hide();
                return;
            }

            simpleTemplate.SetText(tooltipText);

            ShowTemplate(simpleTemplate);
        }

        /// <summary>
        /// With no body it falls back to a simple tooltip showing the header text; if the header is
        /// empty too, that path ends in Hide.
        /// </summary>
        public static void Show(string headerText, string bodyText)
        {
            if (mInstance == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(bodyText))
            {
                ShowText(headerText);
                return;
            }

            headerTemplate.SetText(headerText, bodyText);
            ShowTemplate(headerTemplate);
        }

        /// <summary>
        /// Splits at the first newline, so 'Attack\nDeals damage' becomes heading 'Attack' and body
        /// 'Deals damage'. Text whose only newline is at the end, such as 'Attack\n', leaves an
        /// empty body, and Show then falls back to a simple tooltip. The text must not be null.
        /// </summary>
        public static void ShowFirstLineAsHeading(string text)
        {
            var firstBreakLoc = text.IndexOf("\n");

            // If there is no linebreak, just treat it as a simple tooltip
            if (firstBreakLoc == -1)
            {
                ShowText(text);
            }
            else
            {
                string head = text.Substring(0, firstBreakLoc);
                string body = text.Substring(firstBreakLoc + 1);

                Show(head, body);
            }
        }

        /// <summary>
        /// Fills the unit template from the unit's type and live element count before showing it.
        /// </summary>
        public static void Show(GameUnit gu)
        {
            unitTemplate.SetText(gu);

            ShowTemplate(unitTemplate);
        }

        #region Helper Functions

        /// <summary>
        /// Registers a tooltip on the child of parent with the given name; if no such child is
        /// found, nothing is registered. The text is translated once here, not each time it is
        /// shown.
        /// </summary>
        public static void AddSimpleToolTipToButton(GameObject parent, string componentName, string untranslatedText)
        {
            var tooltipComponent = ObjectHelper.GetChildByName(parent, componentName, true);
            if (tooltipComponent != null)
            {
                EventListenerEx.Get(tooltipComponent).onTooltip += SimpleToolTipHandler;
                simpleToolTipObjects.Add(tooltipComponent);
                simpleToolTips.Add(TextManager.Translate(untranslatedText));
            }
        }

        /// <summary>
        /// Registering the same object twice adds the handler twice and a second entry, but the
        /// lookups use IndexOf, so both calls show the first entry's text.
        /// </summary>
        public static void AddSimpleToolTipToObject(GameObject target, string untranslatedText)
        {
            EventListenerEx.Get(target).onTooltip += SimpleToolTipHandler;
            simpleToolTipObjects.Add(target);
            simpleToolTips.Add(TextManager.Translate(untranslatedText));
        }

        public static void AddSimpleToolTipToObjectWithHK(GameObject target, string untranslatedText, string untransltedHKName)
        {
            EventListenerEx.Get(target).onTooltip += SimpleToolTipHandler;
            simpleToolTipObjects.Add(target);
            // The helper returns text that is already translated and has the hotkey added, so it
            // is stored without another Translate.
            string txt = ToolTipHelper.TranslateTextAndAddHK(untranslatedText, untransltedHKName);
            simpleToolTips.Add(txt);
        }

        /// <summary>
        /// Shares the simple lists but attaches the headed handler, which splits the stored text at
        /// its first line break.
        /// </summary>
        public static void AddSimpleHeadedToolTipToObject(GameObject target, string untranslatedText)
        {
            EventListenerEx.Get(target).onTooltip += SimpleHeadedToolTipHandler;
            simpleToolTipObjects.Add(target);
            simpleToolTips.Add(TextManager.Translate(untranslatedText));
        }

        /// <summary>
        /// Detaches only SimpleToolTipHandler. It removes the first matching entry from both
        /// parallel lists at the same index, so the lists stay aligned.
        /// </summary>
        public static void RemoveSimpleToolTipToObject(GameObject target)
        {
            EventListenerEx lis = EventListenerEx.Get(target);
            if (lis != null)
            {
                lis.onTooltip -= SimpleToolTipHandler;
            }
            int index = simpleToolTipObjects.IndexOf(target);
            if (index != -1)
            {
                simpleToolTipObjects.RemoveAt(index);
                simpleToolTips.RemoveAt(index);
            }
        }

        /// <summary>
        /// Registers only when the child exists and has a UIToggle; the handler picks the text from
        /// the toggle's value at hover time.
        /// </summary>
        public static void AddSimpleToolTipToToggle(GameObject parent, string componentName, string checkedText, string uncheckText)
        {
            var tooltipComponent = ObjectHelper.GetChildByName(parent, componentName, true);
            if (tooltipComponent != null && tooltipComponent.GetComponent<UIToggle>() != null)
            {
                EventListenerEx.Get(tooltipComponent).onTooltip += SimpleUIToggoleTTHandler;
                simpleToggleTTObjects.Add(tooltipComponent);
                toggleToggleTips1.Add(TextManager.Translate(checkedText));
                toggleToggleTips2.Add(TextManager.Translate(uncheckText));
            }
        }

        /// <summary>
        /// Adds this handler to the tooltip event of the child found by this name.
        /// </summary>
        public static void AddTooltipHandler(GameObject parent, string componentName, UIEventListener.BoolDelegate handler)
        {
            // No text is stored for this object, so the supplied handler must produce the tooltip
            // itself.
            var tooltipComponent = ObjectHelper.GetChildByName(parent, componentName, true);
            if (tooltipComponent != null)
            {
                EventListenerEx.Get(tooltipComponent).onTooltip += handler;
            }
        }

        public static void AddSimpleToolTipToLabel(UILabel lab, string tt)
        {
            // NGUI hover events reach only objects with a collider, so a BoxCollider is added when
            // missing and set to follow the label's size.
            if (lab.collider == null)
            {
                var bc = lab.gameObject.AddComponent<BoxCollider>();
                lab.autoResizeBoxCollider = true;
                NGUITools.UpdateWidgetCollider(bc, true);
            }
            AddSimpleToolTipToObject(lab.gameObject, tt);
        }

        public static void AddSimpleToolTipToSprite(UISprite spr, string tt)
        {
            // Same collider setup as for labels, so the sprite can receive hover events.
            if (spr.collider == null)
            {
                var bc = spr.gameObject.AddComponent<BoxCollider>();
                spr.autoResizeBoxCollider = true;
                NGUITools.UpdateWidgetCollider(bc, true);
            }
            AddSimpleToolTipToObject(spr.gameObject, tt);
        }

        /// <summary>
        /// Header variant of the button registration; the stored text is later split at its first
        /// line break.
        /// </summary>
        public static void AddHeaderToolTipToButton(GameObject parent, string componentName, string untranslatedText)
        {
            var tooltipComponent = ObjectHelper.GetChildByName(parent, componentName, true);
            if (tooltipComponent != null)
            {
                EventListenerEx.Get(tooltipComponent).onTooltip += HeaderToolTipHandler;
                headerToolTipObjects.Add(tooltipComponent);
                headerToolTips.Add(TextManager.Translate(untranslatedText));
            }
        }

        public static void AddHeaderToolTipToObject(GameObject target, string untranslatedText)
        {
            EventListenerEx.Get(target).onTooltip += HeaderToolTipHandler;
            headerToolTipObjects.Add(target);
            headerToolTips.Add(TextManager.Translate(untranslatedText));
        }

        /// <summary>
        /// Translates the text and adds the hotkey first, then attaches the result as a plain
        /// simple tooltip on the named child.
        /// </summary>
        public static void AddHKToolTipToChild(GameObject parent, string componentName, string untranslatedText, string untranslatedHKText)
        {
            string txt = ToolTipHelper.TranslateTextAndAddHK(untranslatedText, untranslatedHKText);
            AddTranslatedTTToChild(parent, componentName, txt);
        }

        /// <summary>
        /// Expects text that is already translated and stores it unchanged.
        /// </summary>
        private static void AddTranslatedTTToChild(GameObject parent, string componentName, string txt)
        {
            var tooltipComponent = ObjectHelper.GetChildByName(parent, componentName, true);
            if (tooltipComponent != null)
            {
                EventListenerEx.Get(tooltipComponent).onTooltip += SimpleToolTipHandler;
                simpleToolTipObjects.Add(tooltipComponent);
                simpleToolTips.Add(txt);
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// UpdateNGUIText loads the label's font settings into NGUI's shared NGUIText state, so it
        /// must come first. The region is then overridden to the requested width and a very large
        /// height, so only width forces breaks. For example, with maxWidth 250, any line wider than
        /// 250 pixels in the label's font is moved onto new lines.
        /// </summary>
        private static string WrapText(UILabel label, string text, int maxWidth)
        {
            label.UpdateNGUIText();
            NGUIText.regionHeight = 9999;
            NGUIText.regionWidth = maxWidth;
            string result;
            NGUIText.WrapText(text, out result);
            return result;
        }

        private static void ShowTemplate(ToolTipTemplateBase tt)
        {            
            // Enables the requested template and disables all others, so only one layout is
            // visible.
            foreach (ToolTipTemplateBase t in templates)
            {
                t.Enable(tt == t);
            }
            // Order matters: the target and hovered object are recorded first, then the background
            // is fitted to the enabled template, and the position comes last because it clamps
            // using that size.
            mInstance.PrepareToShow();
            mInstance.SetTooltipSize();
            mInstance.PositionToolTip();            
        }

        private void PositionToolTip()
        {
            // Places the tooltip 20 pixels below the mouse.
            mPos = Input.mousePosition;
            mPos.y -= 20f;

            if (uiCamera != null)
            {
                // Since the screen can be of different than expected size, we want to convert
                // mouse coordinates to view space, then convert that to world position.
                mPos.x = Mathf.Clamp01(mPos.x / Screen.width);
                mPos.y = Mathf.Clamp01(mPos.y / Screen.height);

                // Calculate the viewport position
                float ratio = uiCamera.orthographicSize / mTrans.parent.lossyScale.y;

                // The ratio divides the camera's orthographic size by the parent's world y-scale,
                // and the adjustment converts tooltip units to screen pixels. For example, a
                // 1080-high screen with a ratio of 540 gives an adjustment of 1, so a 200 by 100
                // tooltip on a 1920-wide screen spans about 0.104 by 0.093 of the viewport.
                float pixelSizeAdjustment = Screen.height * 0.5f / ratio;

                var mpos = new Vector2(pixelSizeAdjustment * mSize.x / Screen.width, pixelSizeAdjustment * mSize.y / Screen.height);

                // Keeps the right edge on screen by capping x at 1 minus the width fraction (0.896
                // in the example). Keeps the bottom edge on screen by raising y to at least the
                // height fraction, since the tooltip extends downward from its position.
                mPos.x = Mathf.Min(mPos.x, 1f - mpos.x);
                mPos.y = Mathf.Max(mPos.y, mpos.y);

                // Calculate the point on the screen that the mouse is on
                mTrans.position = uiCamera.ViewportToWorldPoint(mPos);
                // Reads back the local position and rounds x and y to whole units; the result
                // becomes mPos, the end point of the scaling transition in Update.
                mPos = mTrans.localPosition;
                mPos.x = Mathf.Round(mPos.x);
                mPos.y = Mathf.Round(mPos.y);
                mTrans.localPosition = mPos;
            }
            else
            {
                // Make sure it's within the viewport
                if (mPos.x + mSize.x > Screen.width)
                {
                    mPos.x = Screen.width - mSize.x;
                }
                if (mPos.y - mSize.y < 0f)
                {
                    mPos.y = mSize.y;
                }
                mPos.x -= Screen.width * 0.5f;
                mPos.y -= Screen.height * 0.5f;
            }
        }

        private void SetTooltipSize()
        {
            // The background must carry an EnvelopContent component, whose Execute resizes it
            // around the enabled template before its size is read. Without a background, mSize
            // keeps its last value.
            if (background != null)
            {
                EnvelopContent enco = background.GetComponent<EnvelopContent>();
                enco.Execute();
                mSize = background.localSize;
            }
        }

        private void PrepareToShow()
        {
            // Setting mTarget to 1 starts the fade-in in Update, and the hovered object recorded
            // here is what Update compares against to detect the pointer leaving.
            mTarget = 1f;
            mHover = UICamera.hoveredObject;
            mPos = UICamera.lastTouchPosition;
        }

        /// <summary>
        /// Hover handler for simple registrations: on enter it looks up the object's index and
        /// shows the matching text, and objects not in the list are ignored. On exit it passes null
        /// to ShowText, which hides the tooltip.
        /// </summary>
        private static void SimpleToolTipHandler(GameObject go, bool over)
        {
            if (!over)
            {
                ShowText(null);
            }
            else
            {
                int index = simpleToolTipObjects.IndexOf(go);
                if (index != -1)
                {
                    ShowText(simpleToolTips[index]);
                }
            }
        }

        /// <summary>
        /// Same lookup in the same lists as the simple handler, but the text is split into heading
        /// and body.
        /// </summary>
        private static void SimpleHeadedToolTipHandler(GameObject go, bool over)
        {
            if (!over)
            {
                ShowText(null);
            }
            else
            {
                int index = simpleToolTipObjects.IndexOf(go);
                if (index != -1)
                {
                    ShowFirstLineAsHeading(simpleToolTips[index]);
                }
            }
        }

        private static void SimpleUIToggoleTTHandler(GameObject go, bool over)
        {
            if (!over)
            {
                ShowText(null);
            }
            else
            {
                int index = simpleToggleTTObjects.IndexOf(go);
                if (index != -1)
                {
                    var toggle = go.GetComponent<UIToggle>();
                    if (toggle != null)
                    {
                        // The checked state uses the first list and the unchecked state the
                        // second, both at the object's index.
                        if (toggle.value)
                        {
                            ShowText(toggleToggleTips1[index]);
                        }
                        else
                        {
                            ShowText(toggleToggleTips2[index]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Header handler: looks up the object in the header lists and splits its text at the first
        /// line break.
        /// </summary>
        private static void HeaderToolTipHandler(GameObject go, bool over)
        {
            if (!over)
            {
                ShowText(null);
            }
            else
            {
                int index = headerToolTipObjects.IndexOf(go);
                if (index != -1)
                {
                    ShowFirstLineAsHeading(headerToolTips[index]);
                }
            }
        }

        /// <summary>
        /// Each template searches this object's children for its named sub-tooltip, and each is
        /// appended to the shared templates list that ShowTemplate iterates.
        /// </summary>
        private void FindToolTipTemplates()
        {
            simpleTemplate = new SimpleToolTip(mInstance.gameObject);
            templates.Add(simpleTemplate);

            headerTemplate = new HeaderToolTip(mInstance.gameObject);
            templates.Add(headerTemplate);

            unitTemplate = new UnitToolTip(mInstance.gameObject);
            templates.Add(unitTemplate);
        }

        #endregion
    }
}
