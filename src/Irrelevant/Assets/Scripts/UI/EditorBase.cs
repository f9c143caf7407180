/*
 * Provides shared support for the in-game editor screens: locating or creating one scene object
 * that hosts editor scripts, switching the game into and out of editor mode, and drawing simple
 * immediate-mode GUI menus and filled rectangles. EnterEditor stores the player's fog-of-war
 * setting in a static field and ExitEditor restores it, so the two must be called as a pair, entry
 * first. Button styles and the rectangle texture and style are built lazily on first use and
 * reused by later calls.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    class EditorBase : MonoBehaviour
    {
        protected const float menuButtonWidth = 160;
        /// <summary>
        /// Screen rectangles that DoMenu reads by index; subclasses must fill this list before
        /// drawing a menu, or the lookup throws.
        /// </summary>
        protected List<Rect> uiAreas = new List<Rect>();

        /// <summary>
        /// Fog-of-war setting captured by EnterEditor so ExitEditor can put it back.
        /// </summary>
        static private bool startingFOW = false;

        public const int borderX = 5;
        public const int borderY = 2;
        public const int boxHeader = 30;
        public const int buttonWidth = 120;
        public const int buttonHeight = 25;
        public const int vSpacing = 5;
        public const int hSpacing = 7;

        protected bool dialogOpen = false, skipNextInput = false;

        protected GUIStyle normalButtonStyle, selectedButtonStyle;

        private static Texture2D _staticRectTexture;
        private static GUIStyle _staticRectStyle;

        static private GameObject editorObject = null;

        /// <summary>
        /// Caches the found or created object; Unity's overloaded null comparison also treats a
        /// destroyed object as null, which sends the call back to a name search.
        /// </summary>
        public static GameObject GetEditorObject()
        {
            // Check if the editor object is null because it's been destroyed
            if (editorObject != null)
            {
                return editorObject;
            }

            editorObject = GameObject.Find("Test Scripts");
            if (editorObject == null)
            {
                // If it is still null then we need to re-create it
                editorObject = new GameObject("Test Scripts");
            }

            return editorObject;
        }

        protected void Reset()
        {
            dialogOpen = false;
            skipNextInput = false;
        }

        /// <summary>
        /// Builds both styles only once, guarded by normalButtonStyle being null; it reads
        /// GUI.skin, so it has to run during an OnGUI call.
        /// </summary>
        protected void SetGuiStyles()
        {
            if (normalButtonStyle == null)
            {
                normalButtonStyle = new GUIStyle(GUI.skin.FindStyle("Button"));
                normalButtonStyle.hover.textColor = Color.yellow;
                normalButtonStyle.wordWrap = true;

                // The selected style starts as a copy of the normal one, so it keeps the yellow
                // hover and word wrap and differs only in its red normal text.
                selectedButtonStyle = new GUIStyle(normalButtonStyle);
                selectedButtonStyle.normal.textColor = Color.red;
                selectedButtonStyle.hover.textColor = Color.yellow;
                selectedButtonStyle.wordWrap = true;
            }
        }

        // Save some stuff that we need to change as we enter the editor
        protected static void EnterEditor()
        {
            startingFOW = PlayerSettings.FogOfWar;
            if (PlayerSettings.FogOfWar)
            {
                PlayerSettings.Instance.fogOfWar = false;
            }

            GameController.SetInEditor();
            GameWorldController.FogOfWarChanged();
        }

        // Restore things as they were
        protected static void ExitEditor()
        {
            // Writes the setting only if it differs from the saved value.
            if (PlayerSettings.FogOfWar != startingFOW)
            {
                PlayerSettings.Instance.fogOfWar = startingFOW;
            }
            GameWorldController.SetMapDisplayMode(MapDisplayMode.Normal);

            GameController.SetInGame();
            GameWorldController.FogOfWarChanged();
        }

        protected static void CentreCameraToMap()
        {
            // Integer division picks the middle square; a map 41 squares wide gives column 20.
            SPos centrePos = new SPos(SMap.Current.Width / 2, SMap.CurHeight / 2);
            CameraController.Instance.LookAtFromHeight(SMap.SquareCenterToWorld(centrePos), Vector3.forward, 400, true);
        }

        /// <summary>
        /// Draws a titled box and stacks one button per item inside it, calling an item's action on
        /// the frame its button is clicked.
        /// </summary>
        protected void DoMenu(int areaIndex, string title, List<Pair<string, Action>> items)
        {
            Rect menuArea = uiAreas[areaIndex];

            GUI.Box(menuArea, title);
            GUI.BeginGroup(menuArea);
            // Coordinates are relative to the group; the first button sits 30 pixels down to clear
            // the box title.
            Rect area = new Rect(5, 30, menuButtonWidth, 25);
            foreach (Pair<string, Action> item in items)
            {
                if (GUI.Button(area, item.first))
                {
                    item.second();
                }
                // Each 25-pixel-high button is followed by a 5-pixel gap.
                area.y += 30;
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Fills a rectangle with a solid colour by drawing a box whose background is a one-pixel
        /// texture.
        /// </summary>
        public static void GUIDrawRect(Rect position, Color color)
        {
            if (_staticRectTexture == null)
            {
                _staticRectTexture = new Texture2D(1, 1);
            }

            if (_staticRectStyle == null)
            {
                _staticRectStyle = new GUIStyle();
            }

            // The single texture is shared by every call, so each call overwrites its pixel; Apply
            // uploads the change before the box is drawn.
            _staticRectTexture.SetPixel(0, 0, color);
            _staticRectTexture.Apply();

            _staticRectStyle.normal.background = _staticRectTexture;

            GUI.Box(position, GUIContent.none, _staticRectStyle);
        }
    }
}
