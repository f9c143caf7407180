/*
 * Immediate-mode Unity GUI helpers that callers run from OnGUI every frame. A ComboBox draws a
 * button for its current item and, while open, a scrollable list in GUI.Window 99; it registers
 * its list rectangle with InputManager only while open. ComboBoxSet draws the boxes and decides
 * which one is open, drawing that one last. The static methods draw labelled text, integer and
 * tick-box fields, a solid-colour texture, and OK or progress dialogs. The yes/no confirmation box
 * keeps its state in static fields: YesNoConfirmationBox arms it, and GUIHelper.OnGUI must be
 * called each frame to draw it until a button clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.UI
{
    static class GUIHelper
    {
        /// <summary>
        /// Dropdown selector whose Content must hold at least one entry, since the button label and
        /// every list height read Content[0] or Content[SelectedIndex].
        /// </summary>
        public class ComboBox
        {
            public string ID;
            public int SelectedIndex;
            public GUIContent[] Content;

            /// <summary>
            /// Popup window rectangle, computed in DrawList and read back by DrawListWindow for its
            /// inner layout.
            /// </summary>
            Rect listRect;
            /// <summary>
            /// Internal open flag: set by a click on the box button and cleared by a MouseUp inside
            /// the list window.
            /// </summary>
            bool showPopup = false;
            /// <summary>
            /// Whether InputManager currently holds an area for this box, so Draw registers or
            /// releases only when the open state changes.
            /// </summary>
            bool listAreaReserved;
            Vector2 scrollPosition;

            string label;
            float labelWidth;
            float spaceAfterLabel;

            public ComboBox(string id, Rect area, GUIContent[] contents, OnSelectedChanged callback)
            {
                boxArea = area;
                Content = contents;
                SelectedIndex = 0;
                ID = id;
                Handler = callback;
            }
            
            public GUIContent SelectedItem
            {
                get { return Content[SelectedIndex]; }
            }

            const int MAX_DROPDOWN_LINES = 6;

            static GUIStyle boxStyle;
            static GUIStyle listStyle;
            static GUIStyle buttonStyle;

            Rect boxArea;

            /// <summary>
            /// Looks for the "UIObjects" scene object and takes the guiSkin of its FileBrowser
            /// component for the named popup styles; without it the styles fall back to the current
            /// default skin. Runs once, on the first use of ComboBox.
            /// </summary>
            static ComboBox()
            {
                if (boxStyle == null)
                {
                    GUISkin skin = null;
                    var uiRoot = GameObject.Find("UIObjects");
                    if (uiRoot != null)
                    {
                        var browser = uiRoot.GetComponent("FileBrowser") as FileBrowser;
                        skin = browser.guiSkin;
                    }
                    else
                    {
                        Irrelevant.Assets.Scripts.Debugging.MyDebug.Error("Resources", "Unable to find object to load GUISkin from"
                        );
                    }
                    boxStyle = skin != null ? skin.FindStyle("popupBox") : new GUIStyle(GUI.skin.box);
                    listStyle = new GUIStyle(skin != null ? skin.FindStyle("popupList") : GUI.skin.button);
                    buttonStyle = new GUIStyle(skin != null ? skin.FindStyle("popupButton") : GUI.skin.button);

                    boxStyle.border = new RectOffset(4, 4, 4, 4);
                    buttonStyle = GUI.skin.FindStyle("Button");
                }
            }

            /// <summary>
            /// The label is translated once here; Draw then reserves labelWidth plus spacing at the
            /// left of the box area.
            /// </summary>
            public void AddLabel(string untranslatedLabel, float width, float spacing)
            {
                label = TextManager.Translate(untranslatedLabel);
                labelWidth = width;
                spaceAfterLabel = spacing;
            }

            public delegate void OnSelectedChanged(ComboBox box, int newIndex);

            OnSelectedChanged Handler;

            /// <summary>
            /// Returns whether the list is open after this frame. Passing true does not force it
            /// open, because DrawList resets the flag when showPopup is false. Example with a
            /// label: boxArea x=10, width 200, labelWidth 80, spacing 5 gives a button at x=95 with
            /// width 115.
            /// </summary>
            public bool Draw(bool active)
            {
                bool newState = active;
                Rect area = boxArea;

                if (!String.IsNullOrEmpty(label))
                {
                    Rect labelArea = new Rect(area.x, area.y, labelWidth, area.height);
                    GUI.Label(labelArea, label);

                    area.x = labelArea.xMax + spaceAfterLabel;
                    area.width -= labelWidth + spaceAfterLabel;
                }

                DrawList(area, ref newState);

                // Reserving or freeing only on a change keeps InputManager from getting a new
                // registration every frame.
                if (newState != listAreaReserved)
                {
                    if (newState)
                    {
                        ReserveListArea(GetDropDownArea(area));
                    }
                    else
                    {
                        FreeListArea();
                    }
                }

                return newState;
            }

            public void ReserveListArea(Rect area)
            {
                InputManager.RegisterUnityGUIArea(this, area);
                listAreaReserved = true;
            }

            public void FreeListArea()
            {
                InputManager.ReleaseAllUnityGUIAreas(this);
                listAreaReserved = false;
            }

            /// <summary>
            /// The list window opens 25 units below the button top and is sized for at most six
            /// rows. For example, 10 items give 6 × the row height, and the rest is reached by
            /// scrolling.
            /// </summary>
            void DrawList(Rect area, ref bool showList)
            {
                if (!showPopup)
                {
                    showList = false;
                }

                if (GUI.Button(area, Content[SelectedIndex], buttonStyle))
                {
                    showList = true;
                    showPopup = true;
                    // Every fresh open starts scrolled to the top.
                    scrollPosition = Vector2.zero;
                }

                if (showList)
                {
                    int numLines = Content.Length;
                    if(numLines > MAX_DROPDOWN_LINES)
                    {
                        numLines = MAX_DROPDOWN_LINES;
                    }
                    listRect = new Rect(area.x, area.y + 25, area.width, listStyle.CalcHeight(Content[0], 1.0f) * numLines);
                    
                    GUI.Window(99, listRect, DrawListWindow, string.Empty, boxStyle);
                }
            }

            /// <summary>
            /// Gives the same rectangle DrawList uses for listRect, so the area reserved with
            /// InputManager matches the drawn popup.
            /// </summary>
            Rect GetDropDownArea(Rect baseArea)
            {
                int numLines = Content.Length;
                if (numLines > MAX_DROPDOWN_LINES)
                {
                    numLines = MAX_DROPDOWN_LINES;
                }

                return new Rect(baseArea.x, baseArea.y + 25, baseArea.width, listStyle.CalcHeight(Content[0], 1.0f) * numLines);
                
            }

            /// <summary>
            /// Window callback. The scroll viewport is inset 2 units at the left, 8 at the top, 4
            /// in total width and 12 in height. The content rectangle is 20 units narrower than the
            /// viewport and tall enough for every item.
            /// </summary>
            private void DrawListWindow(int windowID)
            {
                Rect scrollArea = listRect;
                scrollArea.x = 2;
                scrollArea.y = 8;
                scrollArea.width -= 4;
                scrollArea.height -= 12;
                Rect listArea;

                int controlID =  GUIUtility.GetControlID("PopupList".GetHashCode(), FocusType.Passive);

                // A MouseUp anywhere in the window closes the popup before the grid handles the
                // same event, so the click that picks an item also ends the popup.
                switch (Event.current.GetTypeForControl(controlID))
                {
                    case EventType.MouseUp:

                        showPopup = false;
                        break;
                }
                listArea = new Rect(scrollArea.x, scrollArea.y +25, scrollArea.width - 20, listStyle.CalcHeight(Content[0], 1.0f) * Content.Length);
                

                scrollPosition = GUI.BeginScrollView(scrollArea, scrollPosition, listArea);
                int selIndex = GUI.SelectionGrid(listArea, SelectedIndex, Content, 1, listStyle);
                GUI.EndScrollView();

                // A selection is committed and the handler called only once the popup has closed
                // and the index really changed. Picking the current item again fires nothing.
                if (!showPopup && selIndex != SelectedIndex)
                {
                    SelectedIndex = selIndex;
                    if(Handler != null)
                    {
                        Handler(this, SelectedIndex);
                    }                
                }
            }
        }

        /// <summary>
        /// Keeps at most one box open at a time and draws it after the others so its popup sits on
        /// top.
        /// </summary>
        public class ComboBoxSet
        {
            List<ComboBox> boxes = new List<ComboBox>();
            public ComboBox ActiveBox
            {
                get;
                private set;
            }
            
            public ComboBoxSet()
            {
            }

            public void Add(ComboBox newBox)
            {
                boxes.Add(newBox);
            }

            /// <summary>
            /// Also frees the box's input area, so a box removed while open leaves nothing
            /// registered with InputManager.
            /// </summary>
            public void Remove(ComboBox toRemove)
            {
                boxes.Remove(toRemove);

                if (ActiveBox == toRemove)
                {
                    ActiveBox = null;
                }

                toRemove.FreeListArea();
            }

            /// <summary>
            /// Input areas are freed before the list is emptied, because afterwards CloseAll would
            /// find no boxes to free.
            /// </summary>
            public void RemoveAll()
            {
                CloseAll();
                boxes.Clear();
                ActiveBox = null;
            }

            public void CloseAll()
            {
                foreach (var currBox in boxes)
                {
                    currBox.FreeListArea();
                }
            }

            public bool Contains(ComboBox box)
            {
                return boxes.Contains(box);
            }

            /// <summary>
            /// Matches by exact ID; several boxes may share an ID, and this only says whether any
            /// one of them has it.
            /// </summary>
            public bool Contains(string id)
            {
                return boxes.Exists(x => x.ID == id);
            }
			
            /// <summary>
            /// A closed box that reports true has just been clicked and becomes ActiveBox.
            /// needNewActive then skips the second draw below, so that box is not drawn twice in
            /// one pass.
            /// </summary>
            public void DrawAll()
            {
                bool needNewActive = false;
                   //we do all non-active boxes first
                foreach (var currBox in boxes)
                {
                    if (currBox != ActiveBox)
                    {
                        if(currBox.Draw(false))
                        {
                            ActiveBox = currBox;
                            needNewActive = true;
                        }
                    }
                }

                   //then we need to do the active box last, so its drop down menu draws inside everything else
                if(ActiveBox != null && !needNewActive && !ActiveBox.Draw(true))
                {
                    ActiveBox = null;
                }

            }


        }

        /// <summary>
        /// The entry field fills the rest of the area after the label. For example, area x=0, width
        /// 300, labelWidth 100, spacing 10 gives a field at x=110 with width 190, as tall as the
        /// area.
        /// </summary>
        public static string TextFieldWithLabel(
            string untranslatedLabel, string currentText, Rect area, float labelWidth, float spacingAfterLabel)
        {
            Rect labelArea = new Rect(area.x, area.y, labelWidth, area.height);
            GUI.Label(labelArea, TextManager.Translate(untranslatedLabel));

            Rect entryArea = labelArea;
            entryArea.x = labelArea.xMax + spacingAfterLabel;
            entryArea.width = area.xMax - entryArea.x;
            string temp = GUI.TextField(entryArea, currentText);

            return (temp);
        }

        static GUIStyle errorTextStyle;
        static GUIStyle errorStyle;

        /// <summary>
        /// Returns 0 for an empty field and the unchanged currentValue when the text is not a valid
        /// int, so typed letters are dropped on the next frame. The error style is built on the
        /// first call.
        /// </summary>
        public static int IntNumBoxWithLabel(
            string untranslatedLabel, int currentValue, Rect area, float labelWidth, float spacingAfterLabel,
            bool currentlyValid = true)
        {
            if (errorTextStyle == null)
            {
                InitStyles();
            }

            Rect labelArea = new Rect(area.x, area.y, labelWidth, area.height);
            GUI.Label(labelArea, TextManager.Translate(untranslatedLabel));

            Rect entryArea = labelArea;
            entryArea.x = labelArea.xMax + spacingAfterLabel;
            entryArea.width = area.xMax - entryArea.x;

            string currTemp = currentValue.ToString();

            GUIStyle chosenStyle = currentlyValid ? GUI.skin.textField : errorTextStyle;

            string temp = GUI.TextField(entryArea, currTemp);
            if (temp.Length == 0)
            {
                return 0;
            }

            int result;
            if (!int.TryParse(temp, out result))
            {
                return (currentValue);
            }
            return (result);
        }

        /// <summary>
        /// Like TickBoxldWithLabelUT, but translates the label key through TextManager first.
        /// </summary>
        public static bool TickBoxldWithLabel(
            string untranslatedLabel, bool currentValue, Rect area, float labelWidth, float spacingAfterLabel)
        {
            Rect labelArea = new Rect(area.x, area.y, labelWidth, area.height);
            GUI.Label(labelArea, TextManager.Translate(untranslatedLabel));

            Rect entryArea = labelArea;
            entryArea.x = labelArea.xMax + spacingAfterLabel;
            entryArea.width = area.xMax - entryArea.x;

            bool temp = GUI.Toggle(entryArea, currentValue, string.Empty);

            return (temp);
        }

        /// <summary>
        /// Takes an already translated label; the toggle itself has no text and fills the width
        /// left after the label.
        /// </summary>
        public static bool TickBoxldWithLabelUT(
            string translatedLabel, bool currentValue, Rect area, float labelWidth, float spacingAfterLabel)
        {
            Rect labelArea = new Rect(area.x, area.y, labelWidth, area.height);
            GUI.Label(labelArea, translatedLabel);

            Rect entryArea = labelArea;
            entryArea.x = labelArea.xMax + spacingAfterLabel;
            entryArea.width = area.xMax - entryArea.x;

            bool temp = GUI.Toggle(entryArea, currentValue, string.Empty);

            return (temp);
        }

        /// <summary>
        /// 16×16 ARGB32 texture without mipmaps, filled with one colour. Apply pushes the SetPixel
        /// changes to the GPU copy.
        /// </summary>
        public static Texture2D MakeSmallTexture(Color c)
        {
            Texture2D result = new Texture2D(16, 16, TextureFormat.ARGB32, false);

            for (int x = 0; x < result.width; ++x)
            {
                for (int y = 0; y < result.height; ++y)
                {
                    result.SetPixel(x, y, c);
                }
            }
            result.Apply();

            return (result);
        }

        /// <summary>
        /// Returns true only on the frame the OK button is clicked, so the caller must close the
        /// dialog itself. Inside the group, coordinates are relative to menuArea. For example,
        /// width 400 puts the 130-wide OK button at x=135, 2 units above the bottom edge.
        /// </summary>
        public static bool DoStandardOkDialog(Rect menuArea, string dialogMessage)
        {
            bool result = false;
            GUI.Box(menuArea, string.Empty);
            GUI.BeginGroup(menuArea);

            int btnHeight = 22;
            int yPos = 30 + btnHeight;
            int yDistBetween = btnHeight + 2;

            Vector2 buttonArea = new Vector2(130, 0);

            Rect messageArea = new Rect(10, yPos, menuArea.width - 20, 80);
            GUI.Label(messageArea, dialogMessage);
            yPos += yDistBetween;

            float buttonOffset = (menuArea.width - buttonArea.x) / 2;

            Rect okArea = new Rect(buttonOffset, menuArea.height - 25 - 2, buttonArea.x, 25);
            if (GUI.Button(okArea, TextManager.Translate("UI ME OK")))
            {
                result = true;
            }

            GUI.EndGroup();
            return (result);
        }


        /// <summary>
        /// Same frame and message placement as the OK dialog, with no button; the caller decides
        /// when to stop drawing it.
        /// </summary>
        public static void DoStandardOngoingActionDialog(Rect menuArea, string dialogMessage)
        {
            GUI.Box(menuArea, string.Empty);
            GUI.BeginGroup(menuArea);

            int btnHeight = 22;
            int yPos = 30 + btnHeight;
            int yDistBetween = btnHeight + 2;

            Rect messageArea = new Rect(10, yPos, menuArea.width - 20, 80);
            GUI.Label(messageArea, dialogMessage);


            GUI.EndGroup();
        }

        static bool confirmationBoxActive = false;
        static string confirmationBoxMsg;
        static Action<bool> confirmationBoxHandler;

        static Rect confirmRect;

        /// <summary>
        /// Must be called from a MonoBehaviour OnGUI every frame, or an armed confirmation box is
        /// never shown or answered.
        /// </summary>
        public static void OnGUI()
        {
            if (confirmationBoxActive)
            {
                GUI.ModalWindow(0, confirmRect, ConfirmationBoxWindowProc, TextManager.Translate("UI SE Confirmation Box Title"));
            }
        }

        /// <summary>
        /// Only one confirmation exists at a time: a second call replaces the message and handler.
        /// The 320×120 window is centred on the screen as sized at the moment of the call.
        /// </summary>
        public static void YesNoConfirmationBox(string message, System.Action<bool> handler)
        {
            confirmationBoxHandler = handler;
            confirmationBoxMsg = message;

            int w = 320;
            int h = 120;
            confirmRect = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            confirmationBoxActive = true;
        }

        /// <summary>
        /// Inside the 320×120 window, Cancel sits at x=40, y=80 and OK at x=180, y=90. Each button
        /// clears the active flag before calling the handler, so the handler can open another
        /// confirmation box.
        /// </summary>
        private static void ConfirmationBoxWindowProc(int windowID)
        {
            Rect messageArea = new Rect(10, 30, confirmRect.width - 20, confirmRect.height - 70);
            GUI.Label(messageArea, confirmationBoxMsg);

            var noArea = new Rect((confirmRect.width - 240) / 2, confirmRect.height - 40, 100, 20);
            if (GUI.Button(noArea, TextManager.Translate("UI GUIHelper Cancel")))
            {
                confirmationBoxActive = false;
                if (confirmationBoxHandler != null)
                {
                    confirmationBoxHandler(false);
                }
            }

            var okArea = new Rect((confirmRect.width - 240) / 2, confirmRect.height - 30, 100, 20);
            okArea.x += 140;
            if (GUI.Button(okArea, TextManager.Translate("UI GUIHelper OK")))
            {
                confirmationBoxActive = false;
                if (confirmationBoxHandler != null)
                {
                    confirmationBoxHandler(true);
                }
            }
        }

        /// <summary>
        /// The copied text-field style has its normal state replaced by a new state whose only set
        /// property is red text.
        /// </summary>
        static void InitStyles()
        {
            errorTextStyle = new GUIStyle(GUI.skin.textField);
            GUIStyleState st = new GUIStyleState();
            st.textColor = Color.red;
            errorTextStyle.normal = st;

        }
    }
}
