/*
 * Runs an in-game scenario editor: the user picks a category (settlements, units, players,
 * resources or tagged scene objects) from an IMGUI palette and places the chosen item by tapping
 * the map. Open creates or reuses a single component, Init lays out four GUI rectangles and
 * registers for taps, and OnGUI redraws the file menu, category menu, palette and settings every
 * frame from those rectangles by index. A tap becomes a map square or world point and goes to the
 * Place method for the current mode, and each placed item is also recorded in the shared static
 * Scenario, which EnsureScenario creates on demand. Saving copies live stack and settlement state
 * back into the scenario before writing XML, and loading reads a scenario file and rebuilds its
 * objects and factions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using System.IO;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.Panels;


namespace Irrelevant.Assets.Scripts.UI
{
    class ObjectEditor : EditorBase, InputManager.ITapEventConsumer
    {
        /// <summary>
        /// Read by OnGUI and Update to decide whether to draw or do anything; Open sets it and
        /// Close clears it.
        /// </summary>
        public static bool Active = false;

        // build up a list of things we can place
        private static GameObject[] pickList;
        /// <summary>
        /// A template object from the scene chosen in the palette, not a placed copy; taps
        /// instantiate copies of it, and its name is what gets stored in the scenario.
        /// </summary>
        private GameObject currentObject = null;
        /// <summary>
        /// Scroll position of the palette, fed back into GUI.BeginScrollView each frame so the list
        /// keeps its offset between frames.
        /// </summary>
        private Vector2 paletteViewVector = new Vector2(0, 0);
        /// <summary>
        /// Labels shown in the palette for the current mode. A palette index maps back to its
        /// source collection because each list is filled in that collection's own order.
        /// </summary>
        private List<string> itemNames = new List<string>();
        /// <summary>
        /// Index into itemNames, not into UnitType.Types, so its meaning shifts whenever the unit
        /// filters rebuild the list.
        /// </summary>
        private int currentUnitIndex;
        /// <summary>
        /// Position in the enumeration order of SettlementDescription.Models.Keys, which
        /// PlaceSettlement walks again to recover the model name.
        /// </summary>
        private int currentSettlementIndex;
        /// <summary>
        /// Index straight into MapResource.Resources, matching the order InitItemList uses for the
        /// labels.
        /// </summary>
        private int currentResourceIndex;
        /// <summary>
        /// Owner of new stacks and settlements; Init picks the first player, and without one
        /// PlaceUnit and PlaceSettlement place nothing.
        /// </summary>
        private Player currentPlayer = null;


        /// <summary>
        /// Starts at None, the first enum value, so the palette stays empty until a category button
        /// is pressed.
        /// </summary>
        private Mode currentMode;

        private enum Mode
        {
            None,
            Settlements,
            Units,
            Players,
            Resources,
            Objects
        }

        // Settlement settings
        private int WallLevel = 2;
        /// <summary>
        /// Settlement options passed to PlaceTestSettlement for each new settlement; the level
        /// fields are edited through one-character text fields.
        /// </summary>
        private bool TiledRoof = false;
        private bool UseMoat = false;
        private int WallTechLevel = 0;
        private int TowerUpgradeLevel = 0;

        
        // Unit settings
        bool testUnitsFilter = true;
        /// <summary>
        /// Unit palette filters; toggling any of them rebuilds the item list through InitItemList.
        /// </summary>
        bool SMUnitsFilter = true;
        bool gameUnitsFilter = true;
        bool cavalryUnitsFilter = true;
        bool infantryUnitsFilter = true;
        bool miscUnitsFilter = true;
        string unitSearchFilter = string.Empty;

        // Misc situation data
        private static Scenario scenario;
        /// <summary>
        /// Last file loaded or saved; its folder and file name seed the file dialogs, and when it
        /// is null they fall back to defaultObjectFolder.
        /// </summary>
        private static string scenarioPath;
        private static string defaultObjectFolder;
        /// <summary>
        /// The single editor component, created once by Open and reused on every later Open.
        /// </summary>
        private static ObjectEditor instance;

        /// <summary>
        /// Consume a tap event
        /// </summary>
        /// <param name="numDown">number of tap points</param>
        /// <param name="button">button that was clicked; only 0 and -1 (screen touch) are handled</param>
        bool InputManager.ITapEventConsumer.OnTap(int numDown, int button, Vector2 fingerPos)
        {
            // Returning false leaves the tap for other consumers, so only single-point taps are
            // taken.
            if (numDown != 1)
                return false;

            if (button != 0 && button != -1)
                return false;

            // While a file dialog is open the tap is left alone so it cannot place anything behind
            // the dialog.
            if (dialogOpen)
                return false;
            
            // Set by the file dialog callbacks, so the first tap after a dialog closes is
            // swallowed rather than placing an item.
            if (skipNextInput)
            {
                skipNextInput = false;
                return true;
            }

            // get the square that was tapped
            Ray r = Camera.main.ScreenPointToRay(fingerPos);
            // The ray hit gives a world point; objects use that exact point while the other modes
            // snap it to a map square.
            Vector3 where = SMap.Current.GetRayIntersection(r);
            Vector3 where2 = where;
            SPos square = SMap.WorldToSquare(where2.x, where2.z);

            // Players and None have no case here, so in those modes the tap is still consumed but
            // nothing is placed.
            switch (currentMode)
            {
                case Mode.Objects:
                    // Misc objects sit at the terrain height at the tapped x and z rather than at
                    // the ray hit height.
                    where2.y = HeightMapManager.GetApparentHeightAtPoint(where2.x, where2.z);
                    if (currentObject != null)
                    {
                        PlaceObject(currentObject, where2);
                        EnsureScenario();
                        // Only the template name and x, z are stored; CreateScenarioObjects later
                        // finds the template by that name and recomputes the height.
                        scenario.AddExtra(currentObject.name, where2.x, where2.z);
                    }
                    break;
                case Mode.Settlements:
                    // Each Place method returns null when nothing was placed, and only a real
                    // result is written into the scenario.
                    Settlement set = PlaceSettlement(square);
                    if (set != null)
                    {
                        EnsureScenario();
                        scenario.AddSettlement(set.Owner, square, set);
                    }
                    break;
                case Mode.Units:
                    GameUnit unit = PlaceUnit(square);
                    if (unit != null)
                    {
                        EnsureScenario();
                        scenario.AddUnit(unit.CreatingPlayer, square, unit);
                    }
                    break;
                case Mode.Resources:
                    MapResourceInstance mri = PlaceResource(square);
                    if (mri != null)
                    {
                        EnsureScenario();
                        scenario.AddMapResource(mri.Resource, mri.Hex);
                    }
                    break;

            }
            // Reached in every mode once the earlier checks pass, so the tap counts as handled
            // even when nothing was placed.
            return true;
        }

        #region IEditor Functions

        /// <summary>
        /// Creates the editor component on the shared editor object the first time only; later
        /// calls reuse it but still run Init, which rebuilds the pick list and UI areas.
        /// </summary>
        public static void Open()
        {
            if (instance == null)
            {
                defaultObjectFolder = PathConfigManager.DefaultScenarioFolder;

                GameObject go = GetEditorObject();
                instance = go.AddComponent<ObjectEditor>();
            }
            instance.Init();

            Active = true;
            EnterEditor();

        }
        /// <summary>
        /// Clears Active first so OnGUI stops drawing, then releases the GUI areas and tap
        /// registration that Init set up.
        /// </summary>
        public static void Close()
        {
            Active = false;

            InputManager.ReleaseAllUnityGUIAreas(instance);
            InputManager.UnregisterAll(instance);

            ExitEditor();
        }

        /// <summary>
        /// Sets up the editor for a fresh session. Init's calls to InitUIAreas and
        /// RegisterForTapEvents are undone by Close, so Open and Close are meant to be paired.
        /// </summary>
        private void Init()
        {
            Reset();

            // Scrolls the palette back to the top for the new session.
            paletteViewVector = new Vector2(0, 0);
            InitPickList();
            InitUIAreas();

            // set a player so the settlements and units have someplace to go
            if (Player.Players != null && Player.Players.Count > 0)
                currentPlayer = Player.Players[0];

            // From here OnTap receives map taps; 30 is passed as the second argument of the
            // registration.
            InputManager.RegisterForTapEvents(this, 30);

            // Picks up whatever scenario is already current, which may be null until
            // EnsureScenario creates one.
            scenario = Scenario.Current;
        }

        /// <summary>
        /// Draws the four panels each frame; each Do method takes its rectangle from uiAreas by a
        /// fixed index, so the order in InitUIAreas must match.
        /// </summary>
        void OnGUI()
        {
            if (dialogOpen)
                return;
            if (!Active)
                return;

            SetGuiStyles();

            DoFileMenu();

            DoObjectTypeMenu();

            DoObjectMenu();
            
            DoSettings();
        }

        private void Update()
        {
            if (!Active)
                return;
        }

        #endregion

        #region Objects

        /// <summary>
        /// Instantiates the saved misc objects of a scenario. It is static so it can run while no
        /// editor instance exists, building the pick list on demand.
        /// </summary>
        public static void CreateScenarioObjects(Scenario scenario)
        {
            if (pickList == null)
            {
                CreatePickList();
            }

            // restore the editor objects
            foreach (Scenario.Extra e in scenario.Extras)
            {
                // find the game object by name
                GameObject unityObject = Array.Find(pickList, delegate(GameObject x) { return x.name == e.Name; });

                if (unityObject != null)
                {
                    // The stored 2D position holds world x in its x and world z in its y; the
                    // height is taken from the terrain rather than stored.
                    Vector3 where = new Vector3(e.Pos.x, 0, e.Pos.y);
                    where.y = HeightMapManager.GetApparentHeightAtPoint(where.x, where.z);
                    PlaceObject(unityObject, where);
                }
            }
            
        }

        /// <summary>
        /// Lets other code set the scenario and file path the editor will save to and load dialogs
        /// will start in.
        /// </summary>
        public static void SetScenario(Scenario sc, string path)
        {
            scenario = sc;
            scenarioPath = path;
        }

        /// <summary>
        /// Calls Update on each of the settlement's five queues with the same value of 100000.
        /// </summary>
        public static void FinishSettlementEdit(Settlement st)
        {
            st.InternalBuildQueue.Update(100000);
            st.FarmImprovementQueue.Update(100000);
            st.ClearanceImprovementQueue.Update(100000);
            st.RoadImprovementQueue.Update(100000);
            st.ExternalBuildQueue.Update(100000);
        }

        #endregion

        #region UI

        /// <summary>
        /// Adds four rectangles to uiAreas in the order file menu, object types, palette, settings,
        /// and registers each as a GUI area with the input manager. Example at 1080 px height: file
        /// 147 high, types 177 high, palette starts at y 207 with height 1080-207-120-40 = 713,
        /// settings start at y 940 and end at 1060.
        /// </summary>
        private void InitUIAreas()
        {
            int x = 10;
            int y = 10;
            int space = 20;

            // file menu
            int width = 130;
            int numButtons = 4;
            // 32 for the title, 25 per button and 5 between buttons: 32 + 100 + 15 = 147 for four
            // buttons.
            int height = 32 + 25 * numButtons + 5 * (numButtons - 1);
            Rect fileArea = new Rect(x, y, width, height);
            uiAreas.Add(fileArea);

            // object type menu
            numButtons = 5;
            // The type menu sits to the right of the file menu, 20 px apart.
            x += width + 20;
            int height2 = 32 + 25 * numButtons + 5 * (numButtons - 1);
            Rect objTypeArea = new Rect(x, y, width, height2);
            uiAreas.Add(objTypeArea);

            // object palette menu

            y += Mathf.Max(height, height2) + space;
            int height3 = 120;
            // Leaves room below for the 120 px settings box and two 20 px gaps.
            height3 = Screen.height - y - height3 - space * 2;
            // The assignment puts x back at the left edge so the palette sits under the file menu,
            // not under the type menu.
            Rect palette = new Rect(x = 10, y, 250, height3);
            uiAreas.Add(palette);

            // settings
            y += height3 + space;
            int height4 = 120;
            Rect settingsArea = new Rect(10, y, 250, height4);
            uiAreas.Add(settingsArea);

            foreach (Rect area in uiAreas)
            {
                InputManager.RegisterUnityGUIArea(this, area);
            }
        }

        /// <summary>
        /// Draws the current item list as a scrolling column of 40 px buttons, highlights the
        /// selected entry, and on a click stores that index or object for the current mode. For 3
        /// items the scroll content is 3*40 + 2*1 = 122 px high.
        /// </summary>
        private void DoObjectMenu()
        {
            Rect palette = uiAreas[2];
            float itemWidth = palette.width - 10;
            GUI.Box(palette, string.Empty);

            // get the items to be displayed
            int numItems = itemNames.Count;
            // paint them onto the viewable area
            int selected = -1;



            switch (currentMode)
            {
                case Mode.Objects:
                    // In Objects mode the selection is the object itself, so its index is looked
                    // up in pickList; a missing object gives -1 and nothing is highlighted.
                    selected = Array.IndexOf(pickList, currentObject);
                    break;
                case Mode.Settlements:
                    selected = currentSettlementIndex;
                    break;
                case Mode.Units:
                    selected = currentUnitIndex;
                    break;
                case Mode.Resources:
                    selected = currentResourceIndex;
                    break;
                case Mode.Players:
                    if (Player.Players != null)
                        selected = Player.Players.IndexOf(currentPlayer);
                    break;
            }
            int space = 1;
            // Content height for the scroll view; the loop steps 41 px per item to match the 1 px
            // gap used here.
            int windowHeight = numItems * 40 + (numItems - 1) * space;
            Rect displayArea = new Rect(palette.x + 5, palette.y + 2, palette.width - 10, palette.height - 4);

            Rect paletteItem = new Rect(0, 0, itemWidth, windowHeight);
            paletteViewVector = GUI.BeginScrollView(displayArea, paletteViewVector, paletteItem);
            int thisY = 0;
            for (int i = 0; i < numItems; i++)
            {
                Rect labelRect = new Rect(0, thisY, itemWidth, 40);
                GUIStyle style = i == selected ? selectedButtonStyle : normalButtonStyle;
                if (GUI.Button(labelRect, itemNames[i], style))
                {
                    switch (currentMode)
                    {
                        case Mode.Objects:
                            // Palette index i maps straight to pickList because InitItemList
                            // filled itemNames from pickList in the same order.
                            currentObject = pickList[i];
                            break;
                        case Mode.Players:
                            currentPlayer = Player.Players[i];
                            break;
                        case Mode.Settlements:
                            currentSettlementIndex = i;
                            break;
                        case Mode.Units:
                            currentUnitIndex = i;
                            break;
                        case Mode.Resources:
                            currentResourceIndex = i;
                            break;
                    }
                }
                thisY += 41;
            }
            GUI.EndScrollView();
        }



        /// <summary>
        /// Rebuilds the template list from the scene and selects its first entry, or none when no
        /// tagged objects exist.
        /// </summary>
        private void InitPickList()
        {
            CreatePickList();
            // get the first item
            if (pickList.Length > 0)
            {
                currentObject = pickList[0];
            }
            else
            {
                currentObject = null;
            }
        }

        /// <summary>
        /// Static so CreateScenarioObjects can build it without an instance. Unity names
        /// instantiated copies with a "(Clone)" suffix, so copies placed by the editor are kept out
        /// of the palette.
        /// </summary>
        private static void CreatePickList()
        {
            // build up a list of things we can place
            pickList = GameObject.FindGameObjectsWithTag("ObjectEditor").Where(x => !x.name.EndsWith("(Clone)")).ToArray();
        }

        #region UI: File Options / Scenario

        /// <summary>
        /// Four buttons in the first UI area; positions are relative to the group, stepping 30 px
        /// down per button.
        /// </summary>
        private void DoFileMenu()
        {
            Rect fileArea = uiAreas[0];
            GUI.Box(fileArea, TextManager.Translate("File Actions"));
            GUI.BeginGroup(fileArea);

            Rect fileButton = new Rect(5, 30, 120, 25);
            if (GUI.Button(fileButton, TextManager.Translate("Clear Objects")))
            {
                ClearObjects();
            }
            fileButton.y += 30;
            if (GUI.Button(fileButton, TextManager.Translate("Save Objects")))
            {
                SaveObjects();
            }
            fileButton.y += 30;

            if (GUI.Button(fileButton, TextManager.Translate("Load Objects")))
            {
                LoadObjects();
            }
            fileButton.y += 30;
            if (GUI.Button(fileButton, TextManager.Translate("Exit Editor")))
            {
                ObjectEditor.Close();
            }

            GUI.EndGroup();
        }

        /// <summary>
        /// Five category buttons in the second UI area; each calls SetMode, which rebuilds the
        /// palette only when the category changes.
        /// </summary>
        private void DoObjectTypeMenu()
        {
            Rect objTypeArea = uiAreas[1];
            GUI.Box(objTypeArea, TextManager.Translate("Object Types"));
            GUI.BeginGroup(objTypeArea);

            Rect objTypeButton = new Rect(5, 30, 120, 25);
            if (GUI.Button(objTypeButton, TextManager.Translate("Settlements")))
            {
                SetMode(Mode.Settlements);
            }
            objTypeButton.y += 30;
            if (GUI.Button(objTypeButton, TextManager.Translate("Units")))
            {
                SetMode(Mode.Units);
            }
            objTypeButton.y += 30;
            if (GUI.Button(objTypeButton, TextManager.Translate("Players")))
            {
                SetMode(Mode.Players);
            }
            objTypeButton.y += 30;
            if (GUI.Button(objTypeButton, TextManager.Translate("Resources")))
            {
                SetMode(Mode.Resources);
            }
            objTypeButton.y += 30;
            if (GUI.Button(objTypeButton, TextManager.Translate("Misc Objects")))
            {
                SetMode(Mode.Objects);
            }
            objTypeButton.y += 30;
            GUI.EndGroup();
        }

        /// <summary>
        /// Only settlements and units have a settings panel; in other modes the fourth UI area
        /// stays blank.
        /// </summary>
        private void DoSettings()
        {
            switch (currentMode)
            {
                case Mode.Settlements:
                    DoSettlementSettings();
                    break;
                case Mode.Units:
                    DoUnitSettings();
                    break;
            }
        }

        /// <summary>
        /// Lays out two toggles and three numeric fields in the fourth UI area, two columns wide.
        /// </summary>
        private void DoSettlementSettings()
        {
            Rect groupRect = uiAreas[3];
            GUI.Box(groupRect, TextManager.Translate("Settings"));
            GUI.BeginGroup(groupRect);
            
            float width = groupRect.width - 10;
            float height = 25;
            float x, y;

            float width2 = (width - 5) / 2;

            y = 30;
            x = 5;
            Rect setting = new Rect(x, y, width2, height);
            UseMoat = GUI.Toggle(setting, UseMoat, TextManager.Translate("Moat"));
            x += width2 + 5;
            setting = new Rect(x, y, width2, height);
            TiledRoof = GUI.Toggle(setting, TiledRoof, TextManager.Translate("Tiled Roof"));

            x = 5;
            y += height + 1;
            setting = new Rect(x, y, 15, height);
            // The field takes at most one character, so levels run 0 to 9; when int.TryParse
            // fails, for example on an empty field, it writes 0 into the level.
            string val = GUI.TextField(setting, WallLevel.ToString(), 1);
            int.TryParse(val, out WallLevel);
            setting.x += setting.width + 3;
            setting.width = width2 - 15 - 3;
            GUI.Label(setting, TextManager.Translate("Wall Level"));
            x += 5 + width2;
            setting = new Rect(x, y, 15, height);
            val = GUI.TextField(setting, WallTechLevel.ToString(), 1);
            int.TryParse(val, out WallTechLevel);
            setting.x += setting.width + 3;
            setting.width = width2 - 15 - 3;
            GUI.Label(setting, TextManager.Translate("Wall Tech"));

            x = 5;
            y += height + 1;
            setting = new Rect(x, y, 15, height);
            val = GUI.TextField(setting, TowerUpgradeLevel.ToString(), 1);
            int.TryParse(val, out TowerUpgradeLevel);
            setting.x += setting.width + 3;
            setting.width = width2 - 15 - 3;
            GUI.Label(setting, TextManager.Translate("Tower Level"));

            GUI.EndGroup();
        }

        /// <summary>
        /// Draws the unit filter toggles and search box; any change rebuilds the unit list at once,
        /// which may shift what currentUnitIndex points to.
        /// </summary>
        private void DoUnitSettings()
        {
            Rect groupRect = uiAreas[3];
            GUI.Box(groupRect, TextManager.Translate("Settings"));
            GUI.BeginGroup(groupRect);

            float width = groupRect.width - 10;
            float height = 20;
            float x, y;

            float width2 = (width - 5) / 2;
            // Three columns with two 5 px gaps plus the 5 px left margin.
            float width3 = (width - 5 - 5 - 5)/3;

            y = 28;
            x = 5;            
            Rect setting = new Rect(x, y, width2, height);
            bool val = GUI.Toggle(setting, testUnitsFilter, "Test Units");
            if(val != testUnitsFilter)
            {
                testUnitsFilter = val;
                InitItemList();
            }
            x += width2 + 5;
            setting = new Rect(x, y, width2, height);
            val = GUI.Toggle(setting, gameUnitsFilter, "Game Units");
            if (val != gameUnitsFilter)
            {
                gameUnitsFilter = val;
                InitItemList();
            } 

            y +=  height + 1;

            

            x = 5;
            setting = new Rect(x, y, width2, height);
            val = GUI.Toggle(setting, SMUnitsFilter, "Soldier Models");
            if (val != SMUnitsFilter)
            {
                SMUnitsFilter = val;
                InitItemList();
            }
            y +=  height + 1;


            x = 5;


            setting = new Rect(x, y, width3, height);
            val = GUI.Toggle(setting, infantryUnitsFilter, "Infantry");
            if (val != infantryUnitsFilter)
            {
                infantryUnitsFilter = val;
                InitItemList();
            }
            x += width3 + 5;
            setting = new Rect(x, y, width3, height);
            val = GUI.Toggle(setting, cavalryUnitsFilter, "Cavalry");
            if (val != cavalryUnitsFilter)
            {
                cavalryUnitsFilter = val;
                InitItemList();
            }
            x += width3;
            setting = new Rect(x, y, width3, height);
            val = GUI.Toggle(setting, miscUnitsFilter, "Other");
            if (val != miscUnitsFilter)
            {
                miscUnitsFilter = val;
                InitItemList();
            }

            y += height + 1;



            x = 5;
            setting = new Rect(x, y, width3, height);
            GUI.Label(setting, "Search");
            x += width3 + 5;
            setting = new Rect(x, y, width3, height);
            // The search text is compared each frame, so every keystroke rebuilds the list.
            string searchText = GUI.TextField(setting, unitSearchFilter);
            if (searchText != unitSearchFilter)
            {
                unitSearchFilter = searchText;
                InitItemList();
            }

            GUI.EndGroup();
        }

        #endregion


        /// <summary>
        /// Ignoring a repeat press keeps the current list and selection index intact.
        /// </summary>
        private void SetMode(Mode newMode)
        {
            if (newMode == currentMode)
                return;

            currentMode = newMode;
            InitItemList();
        }

        /// <summary>
        /// Refills itemNames for the current mode; None clears the list and adds nothing.
        /// </summary>
        private void InitItemList()
        {
            itemNames.Clear();
            switch (currentMode)
            {
                case Mode.Objects:
                    // Objects mode re-reads the scene each time, which also resets the selection
                    // to the first template.
                    InitPickList();
                    foreach (GameObject n in pickList)
                        itemNames.Add(n.name);

                    break;
                case Mode.Players:
                    // get the players
                    if (Player.Players != null)
                    {
                        foreach (Player p in Player.Players)
                        {
                            itemNames.Add(p.Faction.FullName);
                        }
                    }
                    break;
                case Mode.Settlements:
                    // The enumeration order here must match the walk in PlaceSettlement, which
                    // maps the chosen index back to a key.
                    foreach (string s in SettlementDescription.Models.Keys)
                    {
                        itemNames.Add(s);
                    }
                    break;
                case Mode.Resources:
                    foreach (MapResource m in MapResource.Resources)
                    {
                        itemNames.Add(m.ID);
                    }
                    break;
                case Mode.Units:
                    SetUnitList();
                    break;
            }

        }

        /// <summary>
        /// Adds each unit type key that passes every filter. Example: a non-test type whose ID
        /// starts with "SM:" and whose first element is infantry is shown only when the game,
        /// soldier-model and infantry toggles are on and its ID contains the search text.
        /// </summary>
        private void SetUnitList()
        {
            string search = unitSearchFilter.ToLower();

            foreach (string key in UnitType.Types.Keys)
            {
                UnitType ut = UnitType.Types[key];
                // check the filters
                if (ut.Test && !testUnitsFilter)
                    continue;
                if (!ut.Test && !gameUnitsFilter)
                    continue;
                if (!SMUnitsFilter && ut.ID.StartsWith("SM:"))
                    continue;
                // The category comes from the first element only; any type that is neither
                // infantry nor cavalry falls under Other.
                if (ut.Elements[0].Type == UnitType.ElementType.Infantry)
                {
                    if (!infantryUnitsFilter)
                        continue;
                }
                else if (ut.Elements[0].Type == UnitType.ElementType.Cavalry)
                {
                    if (!cavalryUnitsFilter)
                        continue;
                }
                else
                {
                    if (!miscUnitsFilter)
                        continue;
                }

                // Both sides are lowercased, so the search ignores case; an empty search lets
                // every type through.
                if (!string.IsNullOrEmpty(unitSearchFilter) && !ut.ID.ToLower().Contains(search))
                    continue;

                // passed!
                itemNames.Add(key);
            }
        }

        #endregion

        #region Placement Functions

        /// <summary>
        /// Instantiates a copy of the template at the point; a CameraFacingBillboard component, if
        /// present, is pointed at the main camera.
        /// </summary>
        private static void PlaceObject(GameObject obj, Vector3 placementPos)
        {
            if (obj != null)
            {
                GameObject placed = UnityEngine.Object.Instantiate(obj, placementPos, Quaternion.identity) as GameObject;
                CameraFacingBillboard billboard = placed.GetComponent<CameraFacingBillboard>();
                if (billboard != null)
                {
                    billboard.m_Camera = Camera.main;
                }
            }
        }

        /// <summary>
        /// Adds one unit of the selected type to the stack on the square, making a new stack owned
        /// by currentPlayer when none is there. Returns null when the index is outside itemNames,
        /// the square is off the map, no player is set for a new stack, or the stack refuses the
        /// unit type.
        /// </summary>
        private GameUnit PlaceUnit(SPos square)
        {
            if (currentUnitIndex < 0 || currentUnitIndex >= itemNames.Count)
                return null;
            if (!SMap.Current.OnMap(square))
                return null;
            string id = itemNames[currentUnitIndex];
            // The palette label is the UnitType key itself, so it can be used directly for the
            // lookup.
            UnitType ut = UnitType.Types[id];

            // get a player to own the units
            // are there already units on this square?
            bool newStack = false;
            UnitStack us = UnitStack.GetStackAt(square);
            if (us == null)
            {
                // need to bail if no player
                if (currentPlayer == null)
                    return null;

                // make a new stack
                us = new UnitStack(currentPlayer, square, null, ut.IsNaval);

                // set the facing based on the camera facing
                float camFacing = Camera.main.transform.eulerAngles.y;
                // need to modify the facing to fit the 60 degree cardinal angles
                camFacing = (camFacing - 30) % 360;
                // Snaps the camera yaw to a bucket centred on 30 + 60k degrees. Example: yaw 100
                // gives (70 % 360) / 60 = 1.17, floored to 1, so facing 90. Yaw 10 gives -20 / 60,
                // floored to -1, so facing -30, since C# % keeps the sign.
                camFacing /= 60;
                // round down so the angle gets stuck in the correct bucket
                camFacing = Mathf.Floor(camFacing);
                camFacing = camFacing * 60 + 30;
                us.Facing = camFacing;
                newStack = true;
            }

            // make sure we can go here
            if (!us.CanAddUnit(ut))
                return null;

            // create the unit
            GameUnit u = new GameUnit(us.Player, ut, square, -1);
            // Arranging after adding lays out the unit positions within the stack.
            us.AddUnit(u);
            us.ArrangeUnits();

            // A new stack needs its avatar created and the area around it explored for its owner,
            // while an existing stack only has its avatar refreshed.
            if (newStack)
            {
                us.CreateAvatar();
                us.Player.Knowledge.SetExploredRegion(us.LastMapPos, us.GetVisionRadius());
            }
            else
            {
                us.Avatar.OnStackChanged();
            }
            return u;
        }



        /// <summary>
        /// Builds a settlement from the selected model for currentPlayer using the settings panel
        /// values, then gives it starting population, flocks for pastoral owners, a name and an
        /// unrest update. Returns null when nothing is selected, the square is off the map, no
        /// player is set, or PlaceTestSettlement fails.
        /// </summary>
        private Settlement PlaceSettlement(SPos square)
        {
            if (currentSettlementIndex == -1)
                return null;
            if (!SMap.Current.OnMap(square))
                return null;

            // get the name of the settlement
            string modelName = null;
            int index = 0;
            // Dictionary keys have no indexer, so the selected index is found by counting through
            // them in the same order InitItemList listed them.
            foreach (string s in SettlementDescription.Models.Keys)
            {
                if (index == currentSettlementIndex)
                {
                    modelName = s;
                    break;
                }
                index++;
            }
            // need to bail if no player, as PlaceUnit does
            if (currentPlayer == null)
                return null;
            Settlement set = Settlement.PlaceTestSettlement(modelName, currentPlayer, square, TiledRoof, WallLevel, WallTechLevel, TowerUpgradeLevel, currentPlayer.Faction.Architecture);

            if (set == null)
            {
                return null;
            }
            // "Large" is checked first, so a model with both words gets 100; "City" gets 50 and
            // everything else 20.
            if (modelName.Contains("Large"))
            {
                set.PopManager.AddPopulation(100);
            }
            else if (modelName.Contains("City"))
            {
                set.PopManager.AddPopulation(50);
            }
            else
            {
                set.PopManager.AddPopulation(20);
            }
            // add flocks
            if (set.Owner.Capabilities.Has(CapabilityType.Pastoralism))
            {
                // Flocks are derived from the population already added, so population must come
                // first.
                int numFlocks = SettlementHelper.FlocksPerSettlerPop(set.Owner, set.PopManager.TotalPopulation);
                set.PopManager.AddFlocks(numFlocks);
            }

            string name = NameSet.GetName(currentPlayer.Faction.NameSetName);
            // A null name from the name set keeps whatever name PlaceTestSettlement gave.
            if (name != null)
                set.Name = name;

            set.Unrest.UpdateAfterFounding();
            // The avatar is only created when the settlement is visible, so the unrest update runs
            // before any visuals are made.
            SettlementHelper.CreateAvatarIfVisible(set);

            return set;
        }

        private MapResourceInstance PlaceResource(SPos square)
        {
            if (currentResourceIndex == -1)
                return null;

            // The index comes straight from the palette, whose labels were built from
            // MapResource.Resources in this order.
            MapResourceInstance mri = MapResourceInstance.Add(square, MapResource.Resources[currentResourceIndex]);
            // update map symbols
            UIHelper.ShowSpriteMarkersForResources();
            return mri;
        }
        #endregion

        #region Load and Save

        /// <summary>
        /// Opens a load dialog in the folder of the last scenario file or the default folder; the
        /// work continues in LoadObjectsCallback when the dialog closes.
        /// </summary>
        private void LoadObjects()
        {
            dialogOpen = true;

            string folder;
            if (scenarioPath == null)
                folder = defaultObjectFolder;
            else
                folder = Path.GetDirectoryName(scenarioPath);
            FileSelectionPanel.OpenForLoad(folder, "xml", LoadObjectsCallback);
        }

        /// <summary>
        /// Runs when the load dialog closes; a null file name means nothing was chosen. The loaded
        /// scenario becomes current before its objects and factions are built.
        /// </summary>
        private void LoadObjectsCallback(string fileName, string folderName)
        {
            dialogOpen = false;
            skipNextInput = true;

            if (fileName == null)
                return;

            string path = Path.Combine(folderName, fileName);

            // On failure the previous scenario is already replaced by null, and the error is
            // logged.
            scenario = Scenario.ReadDataFromFile(path);
            if (scenario == null)
            {
                Debugging.MyDebug.Error("Scenario", "Failed Loading Objects " + path);
                return;
            }
            Scenario.Current = scenario;
            scenarioPath = path;
            CreateScenarioObjects(scenario);
            Scenario.CreateAllFactions(scenario);
        }

        /// <summary>
        /// Brings the scenario up to date with live stacks and settlements before the dialog opens,
        /// so the file reflects the state at the moment Save was pressed.
        /// </summary>
        private void SaveObjects()
        {
            EnsureScenario();
            
            UpdateScenario();

            dialogOpen = true;

            string folder;
            if (scenarioPath == null)
                folder = defaultObjectFolder;
            else
                folder = Path.GetDirectoryName(scenarioPath);
            // Suggests the last file name; Path.GetFileName returns null when scenarioPath is
            // null.
            FileSelectionPanel.OpenForSave(folder, "xml", SaveObjectsCallback, Path.GetFileName(scenarioPath));
        }

        /// <summary>
        /// Writes the scenario to the chosen path and remembers it for later dialogs; a null file
        /// name means the save was cancelled.
        /// </summary>
        private void SaveObjectsCallback(string fileName, string folderName)
        {
            dialogOpen = false;
            skipNextInput = true;

            if (fileName == null)
                return;

            string path = Path.Combine(folderName, fileName);
            scenario.Save(path);
            scenarioPath = path;
        }

        /// <summary>
        /// Copies live game state into matching scenario entries: stacks match a faction force by
        /// faction ID and last map square, settlements match by founder faction ID and square.
        /// Anything with no matching entry is skipped, not added.
        /// </summary>
        private void UpdateScenario()
        {
            // update all unit stacks
            foreach (UnitStack st in UnitStack.Stacks)
            {
                // find the faction
                Faction f = scenario.Factions.Find(delegate(Faction x) { return x.ID == st.Player.Faction.ID; });
                if (f == null)
                    continue;

                Faction.Force force = f.Forces.Find(delegate(Faction.Force x) { return x.Hex == st.LastMapPos; });
                if (force != null)
                {
                    force.UpdateFromGame(st);
                }
            }

            // update all settlements
            foreach (Settlement set in Settlement.Settlements)
            {
                // find the faction
                Faction f = scenario.Factions.Find(delegate(Faction x) { return x.ID == set.Founder.Faction.ID; });
                if (f == null)
                    continue;
                
                Faction.FacSettlement fs = f.Settlements.Find(delegate(Faction.FacSettlement x) { return x.Hex == set.Square; });
                if (fs != null)
                {
                    fs.UpdateFromGame(set);
                }
            }
        }

        private void ClearObjects()
        {
        }

        /// <summary>
        /// Creates a new scenario named "Objects" with a default save path when none exists
        /// anywhere; otherwise it adopts Scenario.Current, so placements always go into the
        /// globally current scenario.
        /// </summary>
        private void EnsureScenario()
        {
            if (scenario == null && Scenario.Current == null)
            {
                scenario = new Scenario("Objects");
                Scenario.Current = scenario;
                scenarioPath = Path.Combine(PathConfigManager.DefaultScenarioFolder, "DefaultObjects.xml");
            }
            else
            {
                scenario = Scenario.Current;
            }
        }

        #endregion
    }
}
