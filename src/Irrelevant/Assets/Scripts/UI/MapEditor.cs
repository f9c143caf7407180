/*
 * Runs an in-game editor that paints terrain and climate onto the shared current map. Three static
 * entry points record where the editor was opened from. Each frame it draws an immediate-mode GUI:
 * a bottom toolbar, pop-up menus and at most one modal dialog. Taps on the world paint or sample
 * squares through an EditorTools object that is rebuilt whenever the map is replaced, and paired
 * undo/redo stacks hold the reversible edits. New, random, loaded, imported, cropped and expanded
 * maps all become current, reinitialise the game world and clear undo history. File panels and
 * workshop calls report back through callbacks, and a static screen-change handler opens or closes
 * the editor as screens switch.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;
using Irrelevant.Assets.Scripts.BackendService;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Cydato;
using Object=UnityEngine.Object;

namespace Irrelevant.Assets.Scripts.UI
{
    // The McM Map editor
    internal class MapEditor : EditorBase, InputManager.ITapEventConsumer
    {
        /// <summary>
        /// Selects which modal dialog OnGUI draws; None means the pop-up menus are drawn instead.
        /// Only one dialog is open at a time, and OpenDialog ignores a request for the dialog
        /// already open.
        /// </summary>
        private enum DialogType
        {
            None,
            NewMapDialog,
            RandomMapDialog,
            CropDialog,
            ExpandDialog,
            QuitSave,
            UploadToWorkshopDialog,
            StandardOk,
            StandardOngoingAction,
            QueryNewOrUpdate
        }

        /// <summary>
        /// Passed through the crop/expand dialog to CheckAdjustedSizeOk and AdjustMapSize to choose
        /// between removing and adding the amount on each ticked edge.
        /// </summary>
        private enum SizeChangeType
        {
            Crop,
            Expand
        }

        /// <summary>
        /// Top of the brush-size slider. PositionBrush covers a square of side 2*radius-1, so 5
        /// gives 9x9 = 81 squares, within the 121 markers CreateBrush makes.
        /// </summary>
        private const int maxBrushSize = 5;

        /// <summary>
        /// The single editor component, added on the first OpenCommon and reused on every later
        /// opening; the static entry points and CloseImmediate act through it.
        /// </summary>
        private static MapEditor instance;

        /// <summary>
        /// Gates Update and OnGUI; set in OpenCommon and cleared in CloseImmediate.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// Pool of marker cylinders; PositionBrush activates one per on-map square under the brush
        /// and deactivates the rest.
        /// </summary>
        private GameObject[] brushObjects;

        /// <summary>
        /// Tracks whether the view shows a colour overlay rather than the normal look; Init reads
        /// it from the display mode and the Color Mode toggle flips both together.
        /// </summary>
        private bool colorMode;
        /// <summary>
        /// When set, taps paint climate, Alt-clicks sample climate and the palette lists climates;
        /// otherwise all three work on terrain.
        /// </summary>
        private bool climateMode;
        private SeasonType currentSeason;
        private EditorTools editTools;
        private TerrainType currentTerrainType;
        private ClimateType currentClimateType;
        /// <summary>
        /// Radius used both by PositionBrush for the marker square and by the EditorTools paint
        /// calls; the slider keeps it in 1..maxBrushSize.
        /// </summary>
        private int brushRadius = 1;
        /// <summary>
        /// Palette scroll offset, kept across frames because GUI.BeginScrollView returns the
        /// updated offset on every call.
        /// </summary>
        private Vector2 paletteViewVector = new Vector2(0.0f, 0.0f);
        /// <summary>
        /// Border display state captured on opening, because OpenCommon turns borders off;
        /// CloseImmediate turns them back on only if they were on.
        /// </summary>
        private static bool bordersWereEnabled;

        /// <summary>
        /// Left edge and width of the palette box, set in InitUIAreas from the screen width. The
        /// brush slider, mode buttons, Undo/Redo and season buttons are all placed relative to
        /// these.
        /// </summary>
        private float paletteX;
        private float paletteWidth;
        /// <summary>
        /// Terrain types listed in the palette: the default types with AllowInEditor set. The list
        /// is built once and kept for later openings.
        /// </summary>
        private static List<TerrainType> editorTerrainTypes;

        /// <summary>
        /// Reference colours for image import, matched by FindNearestItemToColor. Entry i pairs
        /// with importTerrainNames[i], so both arrays must keep the same length and order.
        /// </summary>
        static readonly Color32[] importColors = { new Color32(0x00, 0x00, 0x00, 0x01),
                                                    new Color32(0x8E, 0xDE, 0x8E, 0x01),
                                                    new Color32(0xC4, 0xF6, 0xFD, 0x01),
                                                    new Color32(0x5C, 0xCF, 0xB2, 0x01),
                                                    new Color32(0xE3, 0xDE, 0xC7, 0x01),
                                                    new Color32(0xF2, 0xEF, 0xDC, 0x01),
                                                    new Color32(0xCC, 0xDE, 0x8B, 0x01),
                                                    new Color32(0xB4, 0xA7, 0x5C, 0x01) };

        /// <summary>
        /// Terrain IDs looked up for each import colour, parallel to importColors; two of the
        /// colours map to the same ID.
        /// </summary>
        static readonly string[] importTerrainNames = { "OffMap", "Fertile Plain",
                                                        "Coastal", "Unnavigable River",
                                                        "Mountains", "Mountains",
                                                        "Dry Plain", "Steep Hills"};

        /// <summary>
        /// Each entry is a reversible edit. Undoing an entry returns its reverse, which goes onto
        /// redoStack, and redoing works the same way in the other direction. Both stacks are
        /// emptied whenever the map is replaced or resized.
        /// </summary>
        private Stack<EditorTools.UndoAction> undoStack = new Stack<EditorTools.UndoAction>();
        private Stack<EditorTools.UndoAction> redoStack = new Stack<EditorTools.UndoAction>();

        /// <summary>
        /// The map being edited. Every path that replaces it also makes it SMap.Current, so the two
        /// stay in step.
        /// </summary>
        private SMap CurrentMap;
        /// <summary>
        /// Set by painting, undo, redo, resizing and workshop ID or name changes, and cleared by a
        /// completed save or a map replacement. While it is set, CloseWithSavedCheck asks before
        /// leaving.
        /// </summary>
        private bool unsavedChanges;

        private DialogType currentDialog = DialogType.None;
        /// <summary>
        /// Screen rectangle of the open dialog. OpenDialog centres it and registers it as a GUI
        /// area so taps over it don't reach the map, and CloseCurrentDialog releases it.
        /// </summary>
        private Rect currentDialogArea;

        /// <summary>
        /// Shared by the new-map and random-map dialogs, so a size typed in one shows up in the
        /// other.
        /// </summary>
        private int newMapWidth = 100;
        private int newMapHeight = 100;

        /// <summary>
        /// Indices into MapGenerationData.MapTypes and MapGenerationData.ClimateSets, chosen in the
        /// random-map dialog.
        /// </summary>
        private int randomMapTypeIndex;
        private int randomMapGeographyIndex;

        /// <summary>
        /// Name and description edited in the upload dialog; BeginItemUpdate sends them and copies
        /// the name onto the map.
        /// </summary>
        private static string uploadedMapName;
        private static string uploadedMapDescription;

        /// <summary>
        /// True from OpenCommon until CloseImmediate. The screen-opening handler checks it so it
        /// neither opens the editor twice nor closes it when it is already closed.
        /// </summary>
        private static bool open;
        /// <summary>
        /// Record which entry point opened the editor. Close uses them to pick where to return. The
        /// scenario-editor case also trims the file menu and leaves the display mode and editor
        /// state untouched on close.
        /// </summary>
        private static bool openedFromFrontEnd;
        private static bool openedFromScenarioEditor;

        /// <summary>
        /// Visibility of the three pop-up menus. The New Map and Map Actions menus share one
        /// position, so opening either one hides the other.
        /// </summary>
        private bool showFileMenu = true;
        private bool showMapActionsMenu;
        private bool showNewMapMenu;

        private static List<Pair<string, System.Action>> fileMenuItems;
        private static List<Pair<string, System.Action>> newMapMenuItems;
        private static List<Pair<string, System.Action>> mapActionMenuItems;

        /// <summary>
        /// Edges the crop/expand dialog acts on; each ticked edge gets the same amount.
        /// </summary>
        private bool adjustMapLeft = true;
        private bool adjustMapRight;
        private bool adjustMapTop;
        private bool adjustMapBottom;
        /// <summary>
        /// Text of the adjustment amount field. It is parsed every frame and reset to 4 whenever
        /// the crop or expand dialog opens.
        /// </summary>
        private string sizeAdjustAmountStr;

        /// <summary>
        /// Message shown by the standard OK and ongoing-action dialogs.
        /// </summary>
        private string dialogMessage;

        /// <summary>
        /// Guards the static constructor's subscription so the screen-opening handler is added only
        /// once.
        /// </summary>
        private static bool handlersInitiialized;

        /// <summary>
        /// Hooks screen changes before any editor instance exists, so showing the map editor screen
        /// can create and open the editor through UIManager_ScreenOpening.
        /// </summary>
        static MapEditor()
        {
            if (!handlersInitiialized)
            {
                UIManager.ScreenOpening += UIManager_ScreenOpening;
                handlersInitiialized = true;
            }
        }

        /// <summary>
        /// Button placed at a fixed Rect and drawn with the selected style when selected is true;
        /// it returns true on the frame it is clicked.
        /// </summary>
        bool SelectableButton(Rect r, string text, bool selected)
        {
            var style = selected ? selectedButtonStyle : normalButtonStyle;
            return UnityEngine.GUI.Button(r, text, style);
        }

        /// <summary>
        /// GUILayout variant for the season column, where positions come from the layout instead of
        /// a Rect.
        /// </summary>
        bool SelectableButton(string text, bool selected)
        {
            GUIStyle style = selected ? selectedButtonStyle : normalButtonStyle;
            return GUILayout.Button(text, style);
        }

        /// <summary>
        /// Acts only on a single-finger tap from button 0 or -1. Returning false leaves the tap to
        /// other consumers; returning true marks it as used, and taps that land off the map count
        /// as used too.
        /// </summary>
        bool InputManager.ITapEventConsumer.OnTap(int numDown, int button, Vector2 fingerPos)
        {
            if (numDown != 1)
                return false;

            if (button != 0 && button != -1)
                return false;

            // While a file panel is up, taps are left alone.
            if (dialogOpen)
                return false;

            // File-panel callbacks set skipNextInput so the click that closed the panel doesn't
            // paint. That tap is swallowed here and the flag is cleared.
            if (skipNextInput)
            {
                skipNextInput = false;
                return true;
            }

            // Projects the tap onto the terrain and converts the hit point to a map square; a
            // square off the map is ignored.
            Ray ray = Camera.main.ScreenPointToRay(fingerPos);

            Vector3 intersection = CurrentMap.GetRayIntersection(ray);

            Vector3 terrainPos = intersection;
            SPos targetSq = SMap.WorldToSquare(terrainPos.x, terrainPos.z);

            if (CurrentMap.OnMap(targetSq))
            {
                // Holding either Alt key copies the square into the current palette selection
                // instead of painting it.
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    Pick(targetSq);
                }
                else
                {
                    // Set before the edit's result is known, so even a click that changes no
                    // square marks the map as changed.
                    unsavedChanges = true;

                    if (climateMode)
                    {
                        // Only edits that actually changed squares are pushed, so undo never steps
                        // through no-op clicks. A new edit clears redoStack, since its entries no
                        // longer apply.
                        EditorTools.UndoAction edit = editTools.SetClimate(currentClimateType, targetSq, brushRadius);

                        if (edit.Count > 0)
                        {
                            undoStack.Push(edit);
                            redoStack.Clear();
                        }
                    }
                    else
                    {
                        EditorTools.UndoAction edit = editTools.SetTerrain(currentTerrainType, targetSq, brushRadius, true);

                        if (edit.Count > 0)
                        {
                            undoStack.Push(edit);
                            redoStack.Clear();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Opens over whatever map is current without changing screen. Neither origin flag is set,
        /// so Close later falls through to CloseImmediate.
        /// </summary>
        public static void OpenFromDevMenu()
        {
            openedFromFrontEnd = false;
            openedFromScenarioEditor = false;
            OpenCommon();
        }

        /// <summary>
        /// Starts from a fresh 72x72 map named Unnamed and filled with off-map terrain, then resets
        /// the world, game and custom game data for editing. It doesn't call OpenCommon itself:
        /// changing to the editor screen raises ScreenOpening, and the handler opens the editor
        /// because open is still false.
        /// </summary>
        public static void OpenFromFrontEnd()
        {
            SMap newMap = new SMap(72, 72);
            newMap.Name = "Unnamed";
            newMap.Fill(TerrainType.OffMapTT, ClimateType.Types[0]);
            SMap.SetCurrent(newMap);

            GameWorldController.InitForNewMap(SeasonType.Spring);
            GameWorldController.ClearForNewGame();
            GameWorldController.InitForNewGame();

            GameController.ResetForEditor();

            GameData.CreateForCustom();

            CentreCameraToMap();

            openedFromFrontEnd = true;
            openedFromScenarioEditor = false;
            UIManager.ChangeScreen(UIManager.Screen.MapEditor);
        }

        /// <summary>
        /// OpenCommon runs first, so open is already true when ChangeScreen raises ScreenOpening
        /// and the handler doesn't open the editor a second time.
        /// </summary>
        public static void OpenFromScenarioEditor()
        {
            openedFromFrontEnd = false;
            openedFromScenarioEditor = true;
            OpenCommon();
            UIManager.ChangeScreen(UIManager.Screen.MapEditor);
        }

        /// <summary>
        /// Returns to wherever the editor was opened from. The dev-menu route calls CloseImmediate
        /// directly; the other two hand control back to the front end or the scenario editor.
        /// </summary>
        public static void Close()
        {
            if (openedFromFrontEnd)
                FrontEnd.MainMenu.Open();
            else if (openedFromScenarioEditor)
                ScenarioEditor.ReturnFromMapEditor();
            else
                CloseImmediate();
        }

        /// <summary>
        /// Opening steps shared by all entry points. The component, its map and its brush are set
        /// up only on first use. Init runs on every opening to reset tools, menus, stacks and input
        /// registration. EnterEditor runs only if the game isn't already in editor mode, and
        /// borders are switched off after their state is saved for CloseImmediate.
        /// </summary>
        private static void OpenCommon()
        {
            if (instance == null)
            {
                GameObject editorObj = GetEditorObject();
                instance = editorObj.AddComponent<MapEditor>();
                instance.CurrentMap = SMap.Current;
                instance.CreateBrush();
            }

            instance.Init();
            Active = true;
            open = true;
            instance.unsavedChanges = false;

            if (!GameController.InEditor)
                EnterEditor();

            bordersWereEnabled = MapPatch.BordersEnabled;
            MapPatch.SetBordersEnabled(false);
        }

        /// <summary>
        /// Builds the sections shown in the map file panel: built-in maps from resources, .bytes
        /// files from the user map folder, and downloaded workshop maps when a workshop interface
        /// exists.
        /// </summary>
        public static List<FileSelectionPanel.FileSection> GetAvailableMapSections()
        {
            List<FileSelectionPanel.FileSection> retVal = new List<FileSelectionPanel.FileSection>();

            List<string> builtinMaps = DataHelper.GetBuiltInMapNames();
            FileSelectionPanel.FileSection systemFiles = new FileSelectionPanel.FileSection(builtinMaps, TextManager.Translate("UI FS Game Items"), FileLocation.Resource);
            retVal.Add(systemFiles);

            FileSelectionPanel.FileSection userFiles = new FileSelectionPanel.FileSection(PathConfigManager.DefaultMapFolder, "bytes", TextManager.Translate("UI FS User Files"), FileLocation.Local);
            retVal.Add(userFiles);

            IWorkshopInterface workshopInterface = BackEndManager.GetWorkshopInterface();
            if (workshopInterface != null)
            {
                List<string> workshopAvailable = workshopInterface.GetSingleFileDownloadedItems("Map", "bytes");
                FileSelectionPanel.FileSection workshopFiles = new FileSelectionPanel.FileSection(workshopAvailable, TextManager.Translate("UI FS Workshop Items"), FileLocation.Workshop);
                retVal.Add(workshopFiles);
            }

            return retVal;
        }

        /// <summary>
        /// Public entry to ExportMap; it returns the path of the PNG that was written.
        /// </summary>
        public static string ExportMapToPNG()
        {
            return ExportMap();
        }

        /// <summary>
        /// Per-opening reset. CreateMenus must run before InitUIAreas, because the menu rectangles
        /// are sized from the menu item counts. EditorTools is rebuilt for the current map before
        /// the editor registers for tap events.
        /// </summary>
        private void Init()
        {
            Reset();

            // On a reopening, the instance may still hold the map from its last session, so it
            // switches to whichever map is current now.
            if (CurrentMap != SMap.Current)
                CurrentMap = SMap.Current;

            undoStack.Clear();
            redoStack.Clear();
            unsavedChanges = false;

            // Any display mode other than Normal counts as colour mode, so the toggle starts in
            // step with the view.
            colorMode = GameWorldController.CurrentMapDisplayMode != MapDisplayMode.Normal;
            climateMode = false;
            currentTerrainType = TerrainType.OffMapTT;
            currentClimateType = ClimateType.Types[0];
            currentSeason = GameWorldController.CurrentSeason;

            CreateMenus();
            InitUIAreas();
            currentDialog = DialogType.None;

            if (editorTerrainTypes == null)
                InitEditorTerrainTypes();

            editTools = new EditorTools(CurrentMap);

            InputManager.RegisterForTapEvents(this, 30);
        }

        private void InitEditorTerrainTypes()
        {
            editorTerrainTypes = new List<TerrainType>();
            foreach (TerrainType tt in TerrainType.DefaultTypes)
            {
                if (tt.AllowInEditor)
                    editorTerrainTypes.Add(tt);
            }
        }

        /// <summary>
        /// Draws the whole GUI on each GUI event unless a file panel is up or the editor is
        /// inactive. The toolbar, brush slider, seasons and palette are always drawn. Menus show
        /// only when no dialog is open; otherwise only the current dialog is drawn, so menu buttons
        /// can't fire underneath it.
        /// </summary>
        void OnGUI()
        {
            if (dialogOpen || !Active)
                return;

            SetGuiStyles();

            // uiAreas[0] is the bottom strip added first by InitUIAreas; the toolbar, brush
            // slider, season and palette methods all lay themselves out from it.
            UnityEngine.GUI.Box(uiAreas[0], string.Empty);

            DoGUIButtons();
            DoGuiBrush();
            DoSeasons();
            DoGUIPalette();

            if (currentDialog == DialogType.None)
            {
                if (showFileMenu)
                    DoFileMenu();

                if (showMapActionsMenu)
                    DoMenu(3, TextManager.Translate("UI ME Map Actions Title"), mapActionMenuItems);

                if (showNewMapMenu)
                    DoMenu(2, TextManager.Translate("UI ME New Map Menu Title"), newMapMenuItems);
            }
            else
            {
                switch (currentDialog)
                {
                    case DialogType.NewMapDialog:
                        DoNewMapDialog();
                        break;
                    case DialogType.RandomMapDialog:
                        DoRandomMapDialog();
                        break;
                    case DialogType.CropDialog:
                        DoCropExpandDialog(SizeChangeType.Crop);
                        break;
                    case DialogType.ExpandDialog:
                        DoCropExpandDialog(SizeChangeType.Expand);
                        break;
                    case DialogType.QuitSave:
                        DoQuitSaveDialog();
                        break;
                    case DialogType.UploadToWorkshopDialog:
                        DoUploadToWorkshopDialog();
                        break;
                    case DialogType.StandardOngoingAction:
                        GUIHelper.DoStandardOngoingActionDialog(currentDialogArea, dialogMessage);
                        break;
                    case DialogType.StandardOk:
                        // The notification stays up until its OK button is pressed.
                        bool ok = GUIHelper.DoStandardOkDialog(currentDialogArea, dialogMessage);
                        if (ok)
                            CloseCurrentDialog();
                        break;
                    case DialogType.QueryNewOrUpdate:
                        DoQueryNewOrUpdateDialog();
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the brush markers to follow the mouse each frame. The mouse y is flipped to GUI
        /// coordinates, which start at the top, to test against uiAreas. The brush hides while the
        /// pointer is over any toolbar, menu or dialog area, while a file panel is open, or while
        /// skipNextInput is pending.
        /// </summary>
        void Update()
        {
            if (!Active)
                return;

            Camera cam = Camera.main;

            Vector3 mousePos = Input.mousePosition;
            Vector3 mousePosInverted = mousePos;
            mousePosInverted.y = Screen.height - mousePosInverted.y;

            bool useMouse = true;

            SPos centerPos = new SPos(-1, -1);

            foreach (Rect r in uiAreas)
            {
                if (r.Contains(mousePosInverted))
                    useMouse = false;
            }

            if (dialogOpen)
                useMouse = false;

            // Clears skipNextInput once the mouse button is up, so a press that began on a closing
            // panel never shows the brush; OnTap also clears it on the next tap.
            if (skipNextInput)
            {
                useMouse = false;
                if (!Input.GetMouseButton(0))
                    skipNextInput = false;
            }

            if (!useMouse)
            {
                DisableBrush();
            }
            else
            {
                Ray ray = cam.ScreenPointToRay(mousePos);

                // Uses the unflipped mouse position, because ScreenPointToRay expects screen
                // coordinates with y counted from the bottom.
                centerPos = CurrentMap.GetRayIntersectionSquare(ray);

                PositionBrush(centerPos);
            }
        }

        /// <summary>
        /// Copies the square's climate or terrain into the current selection. A terrain with a
        /// BaseType is replaced by that base, so the selection holds the base type rather than the
        /// square's own type.
        /// </summary>
        private void Pick(SPos targetSq)
        {
            if (climateMode)
            {
                currentClimateType = CurrentMap.GetClimate(targetSq);
            }
            else
            {
                TerrainType t = CurrentMap.GetTerrain(targetSq);
                if (t.BaseType != null)
                    t = t.BaseType;
                currentTerrainType = t;
            }
        }

        /// <summary>
        /// Registers the screen rectangles that block map input: the 100-pixel bottom strip, then
        /// the file, New Map and Map Actions menus. Each menu is 32 pixels of header plus 30 per
        /// item, minus 5 for the last gap, so six items give 32 + 180 - 5 = 207. The New Map and
        /// Map Actions areas share one spot beside the file menu and stay registered even while
        /// hidden.
        /// </summary>
        private void InitUIAreas()
        {
            Rect bottomArea = new Rect(0, Screen.height - 100, Screen.width, 100);
            uiAreas.Add(bottomArea);

            Rect fileMenuRect = new Rect(10, 10, 170, 32 + ((25 + 5) * fileMenuItems.Count) - 5);

            uiAreas.Add(fileMenuRect);

            Rect newMapRect = new Rect(fileMenuRect.xMax + 10, 10, 170, 32 + ((25 + 5) * newMapMenuItems.Count) - 5);

            uiAreas.Add(newMapRect);

            Rect mapActionsRect = new Rect(fileMenuRect.xMax + 10, 10, 170, 32 + ((25 + 5) * mapActionMenuItems.Count) - 5);

            uiAreas.Add(mapActionsRect);

            paletteX = 264;
            // Leaves 264 pixels on each side of the palette for the controls around it; a
            // 1920-pixel-wide screen gives 1920 - 264 - 240 - 14 - 10 = 1392.
            paletteWidth = Screen.width - paletteX - 240 - 14 - 10;

            foreach (Rect r in uiAreas)
            {
                InputManager.RegisterUnityGUIArea(this, r);
            }
        }

        /// <summary>
        /// Draws the Terrain and Climate mode buttons and the Color Mode toggle on the left, and
        /// Undo and Redo to the right of the palette. Three 25-pixel rows spaced 30 pixels apart
        /// take 85 pixels, centred in the 100-pixel strip by starting 7.5 pixels down.
        /// </summary>
        private void DoGUIButtons()
        {
            Rect bottomArea = uiAreas[0];

            const float buttonWidth = 120;
            float buttonStartX = 10;
            float buttonStartY = bottomArea.yMin;
            buttonStartY += (bottomArea.height - 75 - 10)/2;

            string text = TextManager.Translate("Terrain");
            // Switching mode changes the overlay only when an overlay is already showing, so the
            // coloured view follows the layer being painted while the normal view stays normal.
            if (SelectableButton(new Rect(buttonStartX, buttonStartY, buttonWidth, 25), text, !climateMode))
            {
                climateMode = false;
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.ClimateType)
                    GameWorldController.SetMapDisplayMode(MapDisplayMode.TerrainType);
            }
            text = TextManager.Translate("Climate");
            buttonStartY += 30;
            if (SelectableButton(new Rect(buttonStartX, buttonStartY, buttonWidth, 25), text, climateMode))
            {
                climateMode = true;
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.TerrainType)
                    GameWorldController.SetMapDisplayMode(MapDisplayMode.ClimateType);
            }
            buttonStartY += 30;

            bool ok = UnityEngine.GUI.Toggle(new Rect(buttonStartX, buttonStartY, buttonWidth, 25), colorMode, TextManager.Translate("Color Mode"));
            // Toggle returns the new value every frame, so this acts only on a change. Turning
            // colour on picks the overlay for the current mode; turning it off from any overlay
            // returns to Normal.
            if (ok != colorMode)
            {
                colorMode = ok;
                if (GameWorldController.CurrentMapDisplayMode == MapDisplayMode.Normal)
                {
                    if (climateMode)
                        GameWorldController.SetMapDisplayMode(MapDisplayMode.ClimateType);
                    else
                        GameWorldController.SetMapDisplayMode(MapDisplayMode.TerrainType);
                }
                else
                {
                    GameWorldController.SetMapDisplayMode(MapDisplayMode.Normal);
                }
            }

            buttonStartX = paletteX + paletteWidth + 2 + 5;
            buttonStartY = bottomArea.yMin;
            buttonStartY += (bottomArea.height - 75 - 10) / 2;

            text = TextManager.Translate("Undo");
            if (UnityEngine.GUI.Button(new Rect(buttonStartX, buttonStartY, buttonWidth, 25), text))
            {
                // Undo applies the action's stored changes through editTools and gets back the
                // action that reverses them. That reverse goes onto redoStack so Redo can reapply
                // the edit. With an empty stack the button does nothing.
                if (undoStack.Count > 0)
                {
                    unsavedChanges = true;
                    EditorTools.UndoAction edit = undoStack.Pop();
                    EditorTools.UndoAction reverse = edit.Undo(editTools);
                    redoStack.Push(reverse);
                }
            }
            text = TextManager.Translate("Redo");
            buttonStartY += 30;
            if (UnityEngine.GUI.Button(new Rect(buttonStartX, buttonStartY, buttonWidth, 25), text))
            {
                // Redo mirrors Undo: the popped action's reverse goes back onto undoStack. Edits
                // can be stepped back and forth any number of times until a new paint clears
                // redoStack.
                if (redoStack.Count > 0)
                {
                    unsavedChanges = true;
                    EditorTools.UndoAction edit = redoStack.Pop();
                    EditorTools.UndoAction reverse = edit.Undo(editTools);
                    undoStack.Push(reverse);
                }
            }
        }

        /// <summary>
        /// Places the Brush Size label along the bottom, with a vertical slider above it, just left
        /// of the palette.
        /// </summary>
        private void DoGuiBrush()
        {
            Rect bottomArea = uiAreas[0];

            float buttonStartX = paletteX - 7 - 120;
            float buttonStartY = bottomArea.yMax - 2 - 25;

            UnityEngine.GUI.Label(new Rect(buttonStartX, buttonStartY, 120, 25), TextManager.Translate("Brush Size"));
            buttonStartX += 35 + 19;
            buttonStartX -= 20;

            float height = buttonStartY - bottomArea.yMin - 10;

            Rect r = new Rect(buttonStartX, bottomArea.yMin + 5, 12, height);
            // VerticalSlider takes the top value first, so maxBrushSize sits at the top and 1 at
            // the bottom. The float result is truncated, so the radius reaches 5 only with the
            // handle at the very top.
            brushRadius = (int)UnityEngine.GUI.VerticalSlider(r, brushRadius, maxBrushSize, 1);
        }

        /// <summary>
        /// Draws one 120-pixel button per climate or editor terrain type in a horizontal scroll
        /// view inside a box. The content width is count*120 plus one pixel between items, so ten
        /// types give 10*120 + 9 = 1209 pixels; when that is wider than the area, the view scrolls.
        /// </summary>
        private void DoGUIPalette()
        {
            Rect bottomArea = uiAreas[0];

            float y = 90;
            UnityEngine.GUI.Box(new Rect(paletteX, bottomArea.yMin + ((bottomArea.height - y) / 2), paletteWidth, y), string.Empty);

            int count = climateMode ? ClimateType.Types.Count : editorTerrainTypes.Count;
            int viewWidth = count * 120 + (count - 1) * 1;

            Rect paletteAreaRect = new Rect(paletteX + 5, bottomArea.yMin + ((bottomArea.height - 80) / 2), paletteWidth - 10, 80);
            Rect paletteScrollRect = new Rect(0, 0, viewWidth, 35);
            // Stores the returned scroll offset so the position persists between frames; each
            // BeginScrollView must be closed by the EndScrollView below.
            paletteViewVector = UnityEngine.GUI.BeginScrollView(paletteAreaRect, paletteViewVector, paletteScrollRect);

            int curX = 0;
            const int itemWidth = 120;
            const int itemSpacing = 1;

            if (climateMode)
            {
                foreach (ClimateType climate in ClimateType.Types)
                {
                    Rect r = new Rect(curX, 0, itemWidth, 35);
                    GUIStyle style = currentClimateType == climate ? selectedButtonStyle : normalButtonStyle;
                    bool ok = UnityEngine.GUI.Button(r, climate.ScreenName, style);
                    if (ok)
                    {
                        currentClimateType = climate;
                    }
                    curX += itemWidth + itemSpacing;
                }
            }
            else
            {
                foreach (TerrainType terrain in editorTerrainTypes)
                {
                    Rect r = new Rect(curX, 0, itemWidth, 35);
                    GUIStyle style = currentTerrainType == terrain ? selectedButtonStyle : normalButtonStyle;
                    bool ok = UnityEngine.GUI.Button(r, terrain.ScreenName, style);
                    if (ok)
                    {
                        currentTerrainType = terrain;
                    }
                    curX += itemWidth + itemSpacing;
                }
            }

            UnityEngine.GUI.EndScrollView();
        }

        /// <summary>
        /// Stacks four season buttons with GUILayout in a column to the right of Undo/Redo, which
        /// end 127 pixels past the palette. The current season is drawn as selected.
        /// </summary>
        private void DoSeasons()
        {
            Rect area = uiAreas[0];

            float areaWidth = 100;
            float areaX = paletteX + paletteWidth + 14 + 120;
            float areaY = area.yMin + 2;
            float areaHeight = area.height - 4;

            Rect r = new Rect(areaX, areaY, areaWidth, areaHeight);

            GUILayout.BeginArea(r);
            if (SelectableButton(TextManager.Translate("Winter"), currentSeason == SeasonType.Winter))
            {
                SetSeason(SeasonType.Winter);
            }
            if (SelectableButton(TextManager.Translate("Spring"), currentSeason == SeasonType.Spring))
            {
                SetSeason(SeasonType.Spring);
            }
            if (SelectableButton(TextManager.Translate("Summer"), currentSeason == SeasonType.Summer))
            {
                SetSeason(SeasonType.Summer);
            }
            if (SelectableButton(TextManager.Translate("Autumn"), currentSeason == SeasonType.Autumn))
            {
                SetSeason(SeasonType.Autumn);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Only the world's season changes here; unsavedChanges is left as it was.
        /// </summary>
        private void SetSeason(SeasonType newSeason)
        {
            currentSeason = newSeason;
            GameWorldController.ChangeSeason(newSeason);
        }

        /// <summary>
        /// Tears the editor down: closes any dialog, stops Update and OnGUI, hides the brush,
        /// releases GUI areas and input registrations, and restores borders. When the scenario
        /// editor opened the editor, the display mode and editor state are left alone because
        /// control returns to it; otherwise the view goes back to Normal and ExitEditor runs. It
        /// needs instance, so it must follow an OpenCommon.
        /// </summary>
        internal static void CloseImmediate()
        {
            instance.CloseCurrentDialog();

            Active = false;

            if (!openedFromScenarioEditor)
                GameWorldController.SetMapDisplayMode(MapDisplayMode.Normal);

            instance.DisableBrush();

            InputManager.ReleaseAllUnityGUIAreas(instance);
            InputManager.UnregisterAll(instance);

            if (bordersWereEnabled)
                MapPatch.SetBordersEnabled(true);

            if (!openedFromScenarioEditor)
                ExitEditor();
            open = false;
        }

        #region Load/Save

        /// <summary>
        /// Rebuilds the three menus as label/action pairs for DoMenu. When opened from the scenario
        /// editor, the file menu holds only Save Map and Exit Editor. Otherwise it also holds Load,
        /// New Map and Map Actions, plus Upload when a workshop interface exists. Exit goes through
        /// CloseWithSavedCheck.
        /// </summary>
        private void CreateMenus()
        {
            fileMenuItems = new List<Pair<string, System.Action>>();
            fileMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("Save Map"), SaveMap));
            if (!openedFromScenarioEditor)
            {
                fileMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("Load Map"), LoadMap));
                fileMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME New Map"), OpenNewMapMenu));
                fileMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME Map Actions"), OpenMapActionsMenu));

                if (BackEndManager.GetWorkshopInterface() != null)
                    fileMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME UploadToWorkshop"), UploadToWorkshopCmd));
            }
            fileMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("Exit Editor"), CloseWithSavedCheck));

            newMapMenuItems = new List<Pair<string, System.Action>>();
            newMapMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME New Map Menu"), OpenNewMapDialog));
            newMapMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME Random Map"), OpenRandomMapDialog));
            newMapMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("Import from Image"), ImportMap));
            newMapMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME Cancel Menu"), CancelNewMapMenu));

            mapActionMenuItems = new List<Pair<string, System.Action>>();
            mapActionMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("Clear Map"), ClearMap));
            mapActionMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME Expand Map"), ExpandMap));
            mapActionMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME Crop Map"), CropMap));
            mapActionMenuItems.Add(new Pair<string, System.Action>(TextManager.Translate("UI ME Cancel Menu"), CancelMapActionsMenu));
        }

        /// <summary>
        /// Centres a width x height dialog on screen and blocks map input under it; for example,
        /// 300x350 on a 1920x1080 screen lands at (810, 365). Asking for the dialog already open
        /// does nothing, so its area isn't registered twice.
        /// </summary>
        private void OpenDialog(DialogType dialog, int width, int height)
        {
            if (currentDialog != dialog)
            {
                currentDialog = dialog;
                currentDialogArea = new Rect((Screen.width - width)/2, (Screen.height - height)/2, width, height);
                InputManager.RegisterUnityGUIArea(this, currentDialogArea);
            }
        }

        /// <summary>
        /// The release uses currentDialogArea, so it must run before another OpenDialog replaces
        /// that rectangle.
        /// </summary>
        private void CloseCurrentDialog()
        {
            InputManager.ReleaseUnityGUIArea(this, currentDialogArea);
            currentDialog = DialogType.None;
        }

        private void OpenStandardNotification(string msg)
        {
            dialogMessage = msg;
            OpenDialog(DialogType.StandardOk, 200, 140);
        }

        private void OpenStandardOngoingActionDialog(string msg)
        {
            dialogMessage = msg;
            OpenDialog(DialogType.StandardOngoingAction, 200, 140);
        }

        /// <summary>
        /// Toggles the New Map menu and hides Map Actions, which sits in the same place.
        /// </summary>
        private void OpenNewMapMenu()
        {
            showNewMapMenu = !showNewMapMenu;
            showMapActionsMenu = false;
        }

        private void CancelNewMapMenu()
        {
            showNewMapMenu = false;
        }

        private void OpenRandomMapDialog()
        {
            OpenDialog(DialogType.RandomMapDialog, 300, 350);
        }

        private void OpenNewMapDialog()
        {
            OpenDialog(DialogType.NewMapDialog, 350, 300);
        }

        /// <summary>
        /// Lays out the width and height fields, a column of map-type buttons on the left, a column
        /// of climate-set buttons on the right, a size hint, and Create/Cancel. The fields are
        /// parsed every frame straight into newMapWidth and newMapHeight.
        /// </summary>
        private void DoRandomMapDialog()
        {
            Rect wholeArea = currentDialogArea;
            UnityEngine.GUI.Box(wholeArea, TextManager.Translate("UI ME Random Map Generator"));
            UnityEngine.GUI.BeginGroup(wholeArea);

            int fieldHeight = 22;
            int leftX, rightX;
            int curY = 30;
            int itemSpacing = fieldHeight + 2;
            int dialogItemWidth = 130;
            const int buttonWidth = 130;
            const int xPad = 5;

            leftX = xPad;
            Rect r = new Rect(leftX, curY, 50, fieldHeight);
            UnityEngine.GUI.Label(r, "Width");
            r.x += 80;
            string newWidthString = UnityEngine.GUI.TextField(r, newMapWidth.ToString(), 3);
            #pragma warning disable 168
            int.TryParse(newWidthString, out newMapWidth);
            #pragma warning restore 168

            // The height field starts at the dialog's horizontal middle, 150 pixels in the
            // 300-wide dialog.
            rightX = (int) (wholeArea.width/2);
            r = new Rect(rightX, curY, 50, fieldHeight);
            UnityEngine.GUI.Label(r, "Height");
            r.x += 80;
            string newHeightString = UnityEngine.GUI.TextField(r, newMapHeight.ToString(), 3);
            #pragma warning disable 168
            int.TryParse(newHeightString, out newMapHeight);
            #pragma warning restore 168

            leftX = xPad;
            curY += itemSpacing;

            int topY = curY;

            // Clicking a type or climate button only stores its index; the selection is used when
            // Create Map is pressed.
            for (int iii = 0; iii < MapGenerationData.MapTypes.Count; iii++)
            {
                Rect r2 = new Rect(xPad, curY, buttonWidth, 25);
                GUIStyle style = iii == randomMapTypeIndex ? selectedButtonStyle : normalButtonStyle;
                if (UnityEngine.GUI.Button(r2, MapGenerationData.MapTypes[iii].ID, style))
                    randomMapTypeIndex = iii;
                curY += itemSpacing;
            }

            rightX = (int) (wholeArea.width/2);
            curY = topY;

            for (int iii = 0; iii < MapGenerationData.ClimateSets.Count; iii++)
            {
                Rect r2 = new Rect(rightX, curY, buttonWidth, 25);
                GUIStyle style = iii == randomMapGeographyIndex ? selectedButtonStyle : normalButtonStyle;
                if (UnityEngine.GUI.Button(r2, MapGenerationData.ClimateSets[iii].ID, style))
                    randomMapGeographyIndex = iii;
                curY += itemSpacing;
            }

            // The size must divide by 4 on both sides or Create Map is ignored. The TextFields
            // hold at most 3 characters, so sizes stop at 999; clearing a field fails TryParse,
            // which sets the size to 0, and a size of 0 or less is rejected.
            bool badMapSize = (newMapHeight <= 0 || newMapWidth <= 0 || newMapHeight%4 != 0 || newMapWidth%4 != 0);

            curY += itemSpacing*3;
            Rect hintRect = new Rect(10, curY, wholeArea.width - 20, 80);
            // The hint is always shown; an invalid size only turns it red and word-wrapped.
            if (badMapSize)
            {
                GUIStyle style = new GUIStyle();
                GUIStyleState state = new GUIStyleState();
                state.textColor = Color.red;
                style.normal = state;
                style.wordWrap = true;
                UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Map Size Warning"), style);
            }
            else
            {
                UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Map Size Warning"));
            }
            curY += itemSpacing;

            int buttonGroupStart = 15;
            Rect cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, "Create Map"))
            {
                if (badMapSize == false)
                {
                    // The dialog closes before the map is generated, so its input area is released
                    // first.
                    CloseCurrentDialog();

                    CreateRandomMap();
                    CentreCameraToMap();
                }
            }

            buttonGroupStart = (int) (wholeArea.width - dialogItemWidth - 15);
            cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME Cancel Button")))
            {
                CloseCurrentDialog();
            }

            UnityEngine.GUI.EndGroup();
        }

        /// <summary>
        /// Same fields, size rule and hint as the random-map dialog, without the type and climate
        /// columns. Create builds a blank map filled with the current palette selection.
        /// </summary>
        private void DoNewMapDialog()
        {
            Rect wholeArea = currentDialogArea;
            UnityEngine.GUI.Box(wholeArea, TextManager.Translate("UI ME New Map Dialog Title"));
            UnityEngine.GUI.BeginGroup(wholeArea);

            int fieldHeight = 22;
            int leftX, rightX;
            int curY = 30;
            int itemSpacing = fieldHeight + 2;
            int dialogItemWidth = 130;

            leftX = 5;
            Rect r = new Rect(leftX, curY, 50, fieldHeight);
            UnityEngine.GUI.Label(r, TextManager.Translate("UI ME Width Label"));
            r.x += 80;
            string newWidthString = UnityEngine.GUI.TextField(r, newMapWidth.ToString(), 3);
            #pragma warning disable 168
            int.TryParse(newWidthString, out newMapWidth);
            #pragma warning restore 168

            rightX = (int) (wholeArea.width/2);
            r = new Rect(rightX, curY, 50, fieldHeight);
            UnityEngine.GUI.Label(r, TextManager.Translate("UI ME Height Label"));
            r.x += 80;
            string newHeightString = UnityEngine.GUI.TextField(r, newMapHeight.ToString(), 3);
            #pragma warning disable 168
            int.TryParse(newHeightString, out newMapHeight);
            #pragma warning restore 168

            bool badMapSize = (newMapHeight <= 0 || newMapWidth <= 0 || newMapHeight%4 != 0 || newMapWidth%4 != 0);

            curY += itemSpacing*3;
            Rect hintRect = new Rect(10, curY, wholeArea.width - 20, 80);
            if (badMapSize)
            {
                GUIStyle style = new GUIStyle();
                GUIStyleState state = new GUIStyleState();
                state.textColor = Color.red;
                style.normal = state;
                style.wordWrap = true;
                UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Map Size Warning"), style);
            }
            else
            {
                UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Map Size Warning"));
            }
            curY += itemSpacing;

            int buttonGroupStart = 15;
            Rect cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME New Map Button")))
            {
                if (badMapSize == false)
                {
                    CloseCurrentDialog();

                    CreateNewMap();
                    CentreCameraToMap();
                }
            }

            buttonGroupStart = (int) (wholeArea.width - dialogItemWidth - 15);
            cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME Cancel Button")))
            {
                CloseCurrentDialog();
            }
            UnityEngine.GUI.EndGroup();
        }

        /// <summary>
        /// Toggles the Map Actions menu and hides the New Map menu, which shares its position.
        /// </summary>
        private void OpenMapActionsMenu()
        {
            showMapActionsMenu = !showMapActionsMenu;
            showNewMapMenu = false;
        }

        private void CancelMapActionsMenu()
        {
            showMapActionsMenu = false;
        }

        /// <summary>
        /// Opens the crop dialog with the amount reset to 4; the edge toggles keep their last
        /// values.
        /// </summary>
        private void CropMap()
        {
            sizeAdjustAmountStr = "4";
            OpenDialog(DialogType.CropDialog, 320, 260);
        }

        private void ExpandMap()
        {
            sizeAdjustAmountStr = "4";
            OpenDialog(DialogType.ExpandDialog, 320, 260);
        }

        /// <summary>
        /// Shows the current size, four edge toggles and an amount field, and validates the result
        /// every frame. If the field doesn't parse as a number, badMapSize stays true and Apply
        /// does nothing; otherwise CheckAdjustedSizeOk decides.
        /// </summary>
        void DoCropExpandDialog(SizeChangeType mode)
        {
            Rect wholeArea = currentDialogArea;
            if (mode == SizeChangeType.Crop)
                UnityEngine.GUI.Box(wholeArea, TextManager.Translate("UI ME Crop Dialog Title"));
            else
                UnityEngine.GUI.Box(wholeArea, TextManager.Translate("UI ME Expand Dialog Title"));

            UnityEngine.GUI.BeginGroup(wholeArea);

            int xPad = 20;
            int elementHeight = 22;
            int curY = 30;

            int itemSpacing = elementHeight + 2;
            const float buttonWidth = 130;

            Rect r = new Rect(xPad, curY, wholeArea.width - 10, elementHeight);

            string mapSizeInfo = TextManager.TranslateFormatted("UI ME Map Size Info", CurrentMap.Width, CurrentMap.Height);
            UnityEngine.GUI.Label(r, mapSizeInfo);
            curY += (elementHeight*2);

            const int padding = 8;

            int leftX = xPad;

            Rect r2 = new Rect(leftX, curY, 150, elementHeight);
            adjustMapLeft = UnityEngine.GUI.Toggle(r2, adjustMapLeft, TextManager.Translate("UI ME West Edge"));

            // The right-hand toggles sit half the dialog width further right; West and East share
            // one row, South and North the next.
            r2.x += wholeArea.width/2;
            adjustMapRight = UnityEngine.GUI.Toggle(r2, adjustMapRight, TextManager.Translate("UI ME East Edge"));

            curY += itemSpacing + padding;

            r2.x = leftX;
            r2.y = curY;

            adjustMapBottom = UnityEngine.GUI.Toggle(r2, adjustMapBottom, TextManager.Translate("UI ME South Edge"));
            r2.x += wholeArea.width/2;
            adjustMapTop = UnityEngine.GUI.Toggle(r2, adjustMapTop, TextManager.Translate("UI ME North Edge"));
            curY += itemSpacing + padding;

            Rect inputRect = new Rect(xPad, curY, 150, elementHeight);
            UnityEngine.GUI.Label(inputRect, TextManager.Translate("UI ME Adjust By"));
            inputRect.x += 150 + 20;
            inputRect.width = 25;
            sizeAdjustAmountStr = UnityEngine.GUI.TextField(inputRect, sizeAdjustAmountStr);
            curY += itemSpacing + padding;

            curY += padding;

            bool badMapSize = true;

            int sizeCheck = 0;
            if (int.TryParse(sizeAdjustAmountStr, out sizeCheck))
                badMapSize = !CheckAdjustedSizeOk(sizeCheck, mode);

            Rect hintRect = new Rect(xPad, curY, wholeArea.width - (xPad*2), elementHeight*2);
            if (badMapSize)
            {
                GUIStyle style = new GUIStyle();
                GUIStyleState state = new GUIStyleState();
                state.textColor = Color.red;
                style.normal = state;
                style.wordWrap = true;
                UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Map Size Warning"), style);
            }
            else
            {
                UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Map Size Warning"));
            }

            curY += elementHeight*2 + padding;

            int buttonGroupStart = 15;

            Rect cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 20, buttonWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME Apply Adjustment Button")))
            {
                if (badMapSize == false)
                {
                    CloseCurrentDialog();

                    // sizeCheck holds the parsed amount, which is valid here because badMapSize is
                    // false only after a successful parse.
                    AdjustMapSize(mode, sizeCheck);
                }
            }

            buttonGroupStart = (int) (wholeArea.width - buttonWidth - 15);
            cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 20, buttonWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME Cancel Button")))
            {
                CloseCurrentDialog();
            }

            UnityEngine.GUI.EndGroup();
        }

        /// <summary>
        /// Crops or expands each ticked edge by the same amount, in the order West, East, North,
        /// South, using the map's own Crop and Expand. The world is then reinitialised for the
        /// changed map. Both stacks are dropped because their edits were recorded against the old
        /// layout, and editTools is rebuilt for the resized map.
        /// </summary>
        private void AdjustMapSize(SizeChangeType mode, int adjustSize)
        {
            if (mode == SizeChangeType.Crop)
            {
                if (adjustMapLeft)
                    CurrentMap.Crop(Dir8.West, adjustSize);
                if (adjustMapRight)
                    CurrentMap.Crop(Dir8.East, adjustSize);
                if (adjustMapTop)
                    CurrentMap.Crop(Dir8.North, adjustSize);
                if (adjustMapBottom)
                    CurrentMap.Crop(Dir8.South, adjustSize);
            }
            else
            {
                if (adjustMapLeft)
                    CurrentMap.Expand(Dir8.West, adjustSize);
                if (adjustMapRight)
                    CurrentMap.Expand(Dir8.East, adjustSize);
                if (adjustMapTop)
                    CurrentMap.Expand(Dir8.North, adjustSize);
                if (adjustMapBottom)
                    CurrentMap.Expand(Dir8.South, adjustSize);
            }

            GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
            GameWorldController.ClearForNewGame();
            GameWorldController.InitForNewGame();

            undoStack.Clear();
            redoStack.Clear();

            editTools = new EditorTools(CurrentMap);

            unsavedChanges = true;
        }

        /// <summary>
        /// Works out the size AdjustMapSize would produce without touching the map. On a 100x100
        /// map, cropping 4 from West and East gives 92x100, which passes; expanding only North by 3
        /// gives 100x103, which fails. An amount of 0, or no ticked edge, passes whenever the
        /// current size is already valid.
        /// </summary>
        private bool CheckAdjustedSizeOk(int adjustSize, SizeChangeType mode)
        {
            if (adjustSize < 0)
                return false;

            int w = CurrentMap.Width;
            int h = CurrentMap.Height;

            if (mode == SizeChangeType.Crop)
            {
                if (adjustMapLeft)
                    w -= adjustSize;
                if (adjustMapRight)
                    w -= adjustSize;
                if (adjustMapTop)
                    h -= adjustSize;
                if (adjustMapBottom)
                    h -= adjustSize;
            }
            else
            {
                if (adjustMapLeft)
                    w += adjustSize;
                if (adjustMapRight)
                    w += adjustSize;
                if (adjustMapTop)
                    h += adjustSize;
                if (adjustMapBottom)
                    h += adjustSize;
            }


            return CheckMapDimensions(w, h);
        }

        /// <summary>
        /// Both sides must be positive multiples of 4, the same rule the new-map dialogs apply.
        /// </summary>
        private bool CheckMapDimensions(int w, int h)
        {
            if (w <= 0 || h <= 0)
                return false;

            if (w%4 != 0)
                return false;

            if (h%4 != 0)
                return false;

            return true;
        }

        private void DoFileMenu()
        {
            DoMenu(1, TextManager.Translate("File Actions"), fileMenuItems);
        }

        /// <summary>
        /// Writes the current map's terrain to a PNG with one pixel per square, coloured by each
        /// terrain's MapColor.
        /// </summary>
        private static string ExportMap()
        {
            Texture2D exportTex = new Texture2D(SMap.CurWidth, SMap.CurHeight, TextureFormat.RGB24, false);

            for (int yyy = 0; yyy < SMap.CurHeight; yyy++)
            {
                for (int xxx = 0; xxx < SMap.CurWidth; xxx++)
                {
                    TerrainType terrainID = SMap.Current.GetTerrain(xxx, yyy);
                    // MapColor packs red, green and blue in bits 16-23, 8-15 and 0-7; for 0x336699
                    // the channels come out as 0x33/255 = 0.2, 0x66/255 = 0.4 and 0x99/255 = 0.6.
                    int c = terrainID.MapColor;
                    float r = (c >> 16)/255.0f;
                    float g = ((c >> 8) & 0xFF)/255.0f;
                    float b = (c & 0xFF)/255.0f;
                    Color color = new Color(r, g, b);
                    // SetPixel counts y from the bottom of the texture, so map row 0 becomes the
                    // bottom row of the image.
                    exportTex.SetPixel(xxx, yyy, color);
                }
            }

            // The file takes the map's name with its extension replaced by .png and is written to
            // the save-game folder; a map named Coast gives Coast.png.
            string filename = Path.GetFileNameWithoutExtension(SMap.Current.Name);

            filename = Path.ChangeExtension(filename, "png");

            string path = Path.Combine(PathConfigManager.SaveGameFolder, filename);
            byte[] bytes = exportTex.EncodeToPNG();
            // If a file of that name already exists, FileMode.CreateNew throws IOException to the
            // caller.
            using (FileStream file = new FileStream(path, FileMode.CreateNew))
            {
                file.Write(bytes, 0, bytes.Length);
            }

            return path;
        }

        /// <summary>
        /// Lets the user pick a .png from the default scenario folder, and ImportMapCallback builds
        /// the map from it. dialogOpen stops OnGUI and map input while the panel is up, until the
        /// callback clears it.
        /// </summary>
        private void ImportMap()
        {
            dialogOpen = true;
            List<FileSelectionPanel.FileSection> mapSections = GetAvailableMapSections();

            FileSelectionPanel.OpenForLoad(PathConfigManager.DefaultScenarioFolder, "png", ImportMapCallback);
        }

        /// <summary>
        /// Opens the multi-section load panel over built-in, user and workshop maps;
        /// LoadMapCallback does the loading.
        /// </summary>
        private void LoadMap()
        {
            dialogOpen = true;
            List<FileSelectionPanel.FileSection> mapSections = GetAvailableMapSections();

            FileSelectionPanel.OpenForLoadMultiSet(mapSections, LoadMapCallback);
        }

        /// <summary>
        /// The panel starts in the user map folder with the map's name as the default.
        /// SaveMapCallback always saves into DefaultMapFolder and uses only the file name it gets
        /// back.
        /// </summary>
        private void SaveMap()
        {
            dialogOpen = true;

            string startFolder = PathConfigManager.DefaultMapFolder;
            FileSelectionPanel.OpenForSave(startFolder, "bytes", SaveMapCallback, CurrentMap.Name);
        }

        /// <summary>
        /// An empty name means the panel was cancelled: nothing is saved and unsavedChanges keeps
        /// its value. Either way, input resumes and the click that closed the panel is skipped.
        /// </summary>
        private void SaveMapCallback(string filename, string folderName)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                string savePath = Path.Combine(PathConfigManager.DefaultMapFolder, filename);
                CurrentMap.SaveMap(savePath);

                unsavedChanges = false;
            }
            dialogOpen = false;
            skipNextInput = true;
        }

        /// <summary>
        /// Loads the chosen map into a temporary first, so if the load throws, the empty catch
        /// leaves the editor working on the old map.
        /// </summary>
        private void LoadMapCallback(string filename, string fileFolder)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    SMap tmp;
                    // A folder starting with @ names a built-in resource. The @ is dropped, folder
                    // and file are joined with '/', and the extension is cut, so @Maps with
                    // Alpha.bytes becomes Maps/Alpha for LoadFromBinaryResource. Any other folder
                    // is read as a file path.
                    if (fileFolder.StartsWith("@"))
                    {
                        string localFilename = fileFolder.Substring(1) + "/" + filename;
                        int lastDot = localFilename.LastIndexOf(".");
                        if (lastDot != -1)
                            localFilename = localFilename.Substring(0, lastDot);
                        tmp = SMap.LoadFromBinaryResource(localFilename);
                    }
                    else
                    {
                        string loadPath = Path.Combine(fileFolder, filename);
                        tmp = new SMap(loadPath);
                    }
                    // The old map is disposed only after a successful load. The world, viewer,
                    // stacks and tools are then rebound to the new map, in the same way as
                    // SetNewMap.
                    CurrentMap.Dispose();
                    CurrentMap = tmp;
                    SMap.SetCurrent(CurrentMap);
                    unsavedChanges = false;
                    GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
                    GameWorldController.ClearForNewGame();
                    GameWorldController.InitForNewGame();

                    MapViewer mv = MapViewer.current;
                    mv.SMap = CurrentMap;

                    undoStack.Clear();
                    redoStack.Clear();

                    editTools = new EditorTools(CurrentMap);
                }
                catch
                {
                }
            }
            // Runs whether or not a file was chosen and whether or not the load succeeded.
            dialogOpen = false;
            skipNextInput = true;
        }

        /// <summary>
        /// Turns an image into a new map of the same pixel size. Each pixel gets the terrain whose
        /// import colour is nearest, and every square keeps the climate set by the initial Fill.
        /// The image is read through WWW, which is polled with 1 ms sleeps until done, holding the
        /// calling thread meanwhile.
        /// </summary>
        private void ImportMapCallback(string filename, string fileFolder)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    Texture2D importTex = null;

                    string fullpath = Path.Combine(fileFolder, filename);
                    string path = UIHelper.GetWWWFilePath(fileFolder, filename, "png");

                    WWW www = new WWW(path);
                    if (www != null)
                    {
                        while (www.isDone == false)
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        importTex = www.texture;
                        www.Dispose();
                    }

                    // As in LoadMapCallback, the old map is disposed only after the image has
                    // loaded, and the new map's size follows the image.
                    SMap tmp = new SMap(importTex.width, importTex.height);
                    CurrentMap.Dispose();
                    CurrentMap = tmp;
                    SMap.SetCurrent(CurrentMap);
                    unsavedChanges = false;

                    // The fill gives every square the current climate selection; terrain is then
                    // overwritten pixel by pixel.
                    CurrentMap.Fill(currentTerrainType, currentClimateType);

                    for (int yyy = 0; yyy < importTex.height; yyy++)
                    {
                        for (int xxx = 0; xxx < importTex.width; xxx++)
                        {
                            Color c = importTex.GetPixel(xxx, yyy);

                            // Pixel (x, y) becomes square (x, y), with image row 0 at the bottom,
                            // as in ExportMap.
                            int terrainIndex = FindNearestItemToColor(c);

                            string id = importTerrainNames[terrainIndex];

                            TerrainType newType = TerrainType.GetTerrainTypeFromID(id);

                            // SetTerrain takes an index into TerrainType.DefaultTypes here, so the
                            // looked-up type is converted to its position in that list.
                            int testIndex = TerrainType.DefaultTypes.IndexOf(newType);
                            tmp.SetTerrain(xxx, yyy, testIndex);
                        }
                    }

                    GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
                    GameWorldController.ClearForNewGame();
                    GameWorldController.InitForNewGame();

                    MapViewer mv = MapViewer.current;
                    mv.SMap = CurrentMap;

                    undoStack.Clear();
                    redoStack.Clear();

                    editTools = new EditorTools(CurrentMap);
                }
                catch
                {
                }
            }
            dialogOpen = false;
            skipNextInput = true;
        }

        /// <summary>
        /// Finds the nearest entry by squared distance in RGB, ignoring alpha; the Color32 entries
        /// become 0..1 floats when assigned to Color. Because the comparison is strict, a tie keeps
        /// the earlier entry.
        /// </summary>
        private int FindNearestItemToColor(Color c)
        {
            int bestIndex = 0;
            float bestDistance = float.MaxValue;

            for (int iii = 0; iii < importColors.Length; iii++)
            {
                Color testColor = importColors[iii];
                float dr = testColor.r - c.r;
                float dg = testColor.g - c.g;
                float db = testColor.b - c.b;

                float dsq = (dr*dr) + (dg*dg) + (db*db);
                if (dsq < bestDistance)
                {
                    bestDistance = dsq;
                    bestIndex = iii;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Coroutine that waits five frames and then clears dialogOpen.
        /// </summary>
        private IEnumerator PauseBeforeEnableUI()
        {
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            yield return null;
            dialogOpen = false;
        }

        #endregion

        #region Map Actions

        /// <summary>
        /// Fills the whole map with the current terrain and climate selection without replacing it,
        /// then invalidates the height-map cache and map patches so the view is rebuilt. The stacks
        /// are emptied and the map counts as saved, so the clear can't be undone.
        /// </summary>
        private void ClearMap()
        {
            CurrentMap.Fill(currentTerrainType, currentClimateType);

            HeightMapManager.InvalidateCache();
            MapPatch.InvalidateAll();
            undoStack.Clear();
            redoStack.Clear();
            unsavedChanges = false;
        }

        /// <summary>
        /// Generates a map of the dialog's width and height from the chosen climate set and map
        /// type. The map in the returned data replaces the current one through SetNewMap.
        /// </summary>
        private void CreateRandomMap()
        {
            MapGenerationData.ClimateSet cSet = MapGenerationData.ClimateSets[randomMapGeographyIndex];
            MapGenerationData.MapType mapType = MapGenerationData.MapTypes[randomMapTypeIndex];

            const bool fastCoast = false;

            MapGenerator.GeneratedMapData data = MapGenerator.GenerateMap(newMapWidth, newMapHeight, cSet, mapType, 0, fastCoast);

            SetNewMap(data.Map);
        }

        /// <summary>
        /// Shared replacement path for new and random maps: dispose the old map, make the new one
        /// current, reinitialise the world, point the MapViewer at it, drop undo history and
        /// rebuild editTools. The new map starts with no unsaved changes.
        /// </summary>
        private void SetNewMap(SMap newMap)
        {
            CurrentMap.Dispose();
            CurrentMap = newMap;
            SMap.SetCurrent(CurrentMap);

            GameWorldController.InitForNewMap(GameWorldController.CurrentSeason);
            GameWorldController.ClearForNewGame();
            GameWorldController.InitForNewGame();

            MapViewer mv = MapViewer.current;
            mv.SMap = CurrentMap;

            undoStack.Clear();
            redoStack.Clear();

            editTools = new EditorTools(CurrentMap);

            unsavedChanges = false;

            undoStack.Clear();
            redoStack.Clear();
        }

        /// <summary>
        /// Blank map of the dialog's size, filled with the current palette terrain and climate and
        /// named Unnamed.
        /// </summary>
        private void CreateNewMap()
        {
            SMap newMap = new SMap(newMapWidth, newMapHeight);
            newMap.Fill(currentTerrainType, currentClimateType);
            newMap.Name = "Unnamed";
            SetNewMap(newMap);
        }

        #endregion

        #region Save on Quit

        /// <summary>
        /// Exit menu action: asks first when there are unsaved changes, otherwise closes straight
        /// away through Close.
        /// </summary>
        private void CloseWithSavedCheck()
        {
            if (unsavedChanges)
            {
                OpenQuitSaveDialog();
            }
            else
            {
                Close();
            }
        }

        private void OpenQuitSaveDialog()
        {
            OpenDialog(DialogType.QuitSave, 450, 160);
        }

        /// <summary>
        /// Offers three buttons: Save Map on the left, Cancel in the middle, Quit on the right.
        /// Save opens the save panel and keeps the editor open, so leaving takes another Exit; Quit
        /// closes without saving.
        /// </summary>
        private void DoQuitSaveDialog()
        {
            const int buttonWidth = 130;
            Rect wholeArea = currentDialogArea;
            UnityEngine.GUI.Box(wholeArea, TextManager.Translate("UI ME Quit Save Title"));
            UnityEngine.GUI.BeginGroup(wholeArea);

            int fieldHeight = 22;
            int curY = 30 + fieldHeight;
            int itemSpacing = fieldHeight + 2;

            Rect hintRect = new Rect(10, curY, wholeArea.width - 20, 80);
            UnityEngine.GUI.Label(hintRect, TextManager.Translate("UI ME Unsaved Warning"));
            curY += itemSpacing;

            int buttonGroupStart = 15;
            Rect quitRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, buttonWidth, 25);
            if (UnityEngine.GUI.Button(quitRect, TextManager.Translate("Save Map")))
            {
                CloseCurrentDialog();
                SaveMap();
            }

            buttonGroupStart = (int) ((wholeArea.width - buttonWidth)/2);
            Rect cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, buttonWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME Cancel Button")))
            {
                CloseCurrentDialog();
            }

            buttonGroupStart = (int) (wholeArea.width - buttonWidth - 15);
            Rect saveRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, buttonWidth, 25);
            if (UnityEngine.GUI.Button(saveRect, TextManager.Translate("UI ME Quit Button")))
            {
                CloseCurrentDialog();
                Close();
            }

            UnityEngine.GUI.EndGroup();
        }

        #endregion

        #region Workshop Upload

        /// <summary>
        /// Prepares the upload dialog. The name defaults to the map's name and the description to
        /// translated text showing the map size. A map with no workshop ID is matched to an owned
        /// item of type Map with the same name; if one is found, its ID is stored, which counts as
        /// an unsaved change. If the user owns or has downloaded the item with that ID, its
        /// workshop name and description replace the defaults.
        /// </summary>
        private void UploadToWorkshopCmd()
        {
            IWorkshopInterface workshopInterface = BackEndManager.GetWorkshopInterface();
            if (workshopInterface == null)
                return;

            uploadedMapName = CurrentMap.Name;
            string defaultDescription = TextManager.TranslateFormatted("UI ME Default Description", CurrentMap.Width, CurrentMap.Height);
            uploadedMapDescription = defaultDescription;

            //Check if the user owns this map and if it has been uploaded before
            if (CurrentMap.WorkshopID == 0)
            {
                ulong ownedID = workshopInterface.GetOwnedItemID(uploadedMapName, "Map");
                if (ownedID != 0)
                {
                    CurrentMap.WorkshopID = ownedID;
                    unsavedChanges = true;
                }
            }

            if (CurrentMap.WorkshopID != 0)
            {
                if (workshopInterface.OwnsItem(CurrentMap.WorkshopID))
                {
                    uploadedMapName = workshopInterface.GetItemName(CurrentMap.WorkshopID);
                    uploadedMapDescription = workshopInterface.GetItemDescription(CurrentMap.WorkshopID);
                }
                else if (workshopInterface.HasDownloadedItem(CurrentMap.WorkshopID))
                {
                    uploadedMapName = workshopInterface.GetItemName(CurrentMap.WorkshopID);
                    uploadedMapDescription = workshopInterface.GetItemDescription(CurrentMap.WorkshopID);
                }
            }

            OpenDialog(DialogType.UploadToWorkshopDialog, 420, 480);
        }

        /// <summary>
        /// Shows a name field, a multi-line description, agreement text with a link button, then
        /// Upload and Cancel. Upload does nothing while the name is empty.
        /// </summary>
        private void DoUploadToWorkshopDialog()
        {
            Rect wholeArea = currentDialogArea;
            UnityEngine.GUI.Box(wholeArea, TextManager.Translate("UI ME Upload Dialog Title"));

            UnityEngine.GUI.BeginGroup(wholeArea);

            int fieldHeight = 22;

            int xPad = 20;
            float curY = 30;
            int itemSpacing = fieldHeight + 2;
            const int dialogItemWidth = 130;

            Rect labelRect = new Rect(xPad, curY, wholeArea.width - (xPad*2), fieldHeight);
            UnityEngine.GUI.Label(labelRect, TextManager.Translate("UI ME Uploaded Map Name"));
            curY += (fieldHeight + 2);

            labelRect.y = curY;
            uploadedMapName = UnityEngine.GUI.TextField(labelRect, uploadedMapName);
            curY += (fieldHeight*2);

            labelRect = new Rect(xPad, curY, wholeArea.width - (xPad*2), fieldHeight + 2);
            UnityEngine.GUI.Label(labelRect, TextManager.Translate("UI ME Uploaded Map Description"));
            curY += fieldHeight + 2;

            labelRect.y = curY;
            labelRect.height = (fieldHeight*7);

            uploadedMapDescription = UnityEngine.GUI.TextArea(labelRect, uploadedMapDescription);
            curY += (labelRect.height + (fieldHeight*2));

            Rect legalRect = new Rect(xPad, curY, wholeArea.width - (xPad*2), fieldHeight*2);
            UnityEngine.GUI.Label(legalRect, TextManager.Translate("UI ME Upload Legal Text"));
            curY += legalRect.height + 2;

            Rect linkRect = new Rect((wholeArea.width - dialogItemWidth)/2, curY, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(linkRect, TextManager.Translate("UI ME Legal Button Link")))
            {
                // Opens the workshop agreement page in the system browser.
                Application.OpenURL("http://steamcommunity.com/sharedfiles/workshoplegalagreement");
            }
            curY += fieldHeight*2;

            int buttonGroupStart = 15;
            Rect uploadRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(uploadRect, TextManager.Translate("UI ME Upload Button")))
            {
                if (!string.IsNullOrEmpty(uploadedMapName))
                {
                    IWorkshopInterface workshopInterface = BackEndManager.GetWorkshopInterface();
                    bool needNew = false;

                    // A new item is needed when the map has no ID or its ID belongs to an item the
                    // user doesn't own. An owned item with the typed name is then taken over
                    // instead of creating another.
                    if (CurrentMap.WorkshopID == 0 || !workshopInterface.OwnsItem(CurrentMap.WorkshopID))
                        needNew = true;

                    if (needNew)
                    {
                        ulong newWorkshopID = workshopInterface.GetOwnedItemID(uploadedMapName, "Map");
                        if (newWorkshopID != 0)
                        {
                            CurrentMap.WorkshopID = newWorkshopID;
                            unsavedChanges = true;
                            needNew = false;
                        }
                    }

                    // When updating an existing item whose workshop name differs from the typed
                    // one, the user is asked whether to update it or create a new item. The upload
                    // dialog closes first so the query dialog's area replaces it.
                    if (!needNew && uploadedMapName != workshopInterface.GetItemName(CurrentMap.WorkshopID))
                    {
                        CloseCurrentDialog();
                        OpenDialog(DialogType.QueryNewOrUpdate, dialogItemWidth*2 + 30, 150);
                    }
                    else if (needNew)
                    {
                        BeginUploadToWorkshop();
                    }
                    else
                    {
                        BeginUpdateWorkshopItem();
                    }
                }
            }

            buttonGroupStart = (int) (wholeArea.width - dialogItemWidth - 15);
            Rect cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, dialogItemWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME Cancel Button")))
            {
                CloseCurrentDialog();
            }

            UnityEngine.GUI.EndGroup();
        }

        /// <summary>
        /// Offers Update Current on the left and New Workshop Item on the right, with no cancel;
        /// both paths end in BeginItemUpdate.
        /// </summary>
        private void DoQueryNewOrUpdateDialog()
        {
            Rect wholeArea = currentDialogArea;
            UnityEngine.GUI.Box(wholeArea, string.Empty);

            UnityEngine.GUI.BeginGroup(wholeArea);

            int fieldHeight = 22;

            int curY = 30 + fieldHeight;
            int itemSpacing = fieldHeight + 2;
            int itemWidth = 130;

            Rect labelRect = new Rect(10, curY, wholeArea.width - 20, 80);
            UnityEngine.GUI.Label(labelRect, TextManager.Translate("UI ME Update New Dialog Msg"));

            int buttonGroupStart = 15;
            Rect uploadRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, itemWidth, 25);
            if (UnityEngine.GUI.Button(uploadRect, TextManager.Translate("UI ME Update Current Button")))
            {
                BeginUpdateWorkshopItem();
            }

            buttonGroupStart = (int) (wholeArea.width - itemWidth - 15);
            Rect cancelRect = new Rect(buttonGroupStart, wholeArea.height - 25 - 2, itemWidth, 25);
            if (UnityEngine.GUI.Button(cancelRect, TextManager.Translate("UI ME New Workshop Item Button")))
            {
                BeginUploadToWorkshop();
            }

            UnityEngine.GUI.EndGroup();
        }

        /// <summary>
        /// Asks the workshop to create an item and continues in ItemCreatedCallack, so the open
        /// dialog stays up until that callback runs.
        /// </summary>
        private void BeginUploadToWorkshop()
        {
            BackEndManager.GetWorkshopInterface().CreateItem(ItemCreatedCallack);
        }

        private void BeginUpdateWorkshopItem()
        {
            CloseCurrentDialog();
            BeginItemUpdate();
        }

        /// <summary>
        /// An item ID of 0 is treated as failure and only closes the dialog. Otherwise the new ID
        /// is stored on the map, which counts as an unsaved change when it differs, and the content
        /// update starts. userNeedsToAcceptTerms isn't read here.
        /// </summary>
        private void ItemCreatedCallack(ulong itemID, bool userNeedsToAcceptTerms)
        {
            if (itemID == 0)
            {
                CloseCurrentDialog();
                return;
            }

            if (CurrentMap.WorkshopID != itemID)
            {
                CurrentMap.WorkshopID = itemID;
                unsavedChanges = true;
            }

            CloseCurrentDialog();
            BeginItemUpdate();
        }

        /// <summary>
        /// Runs the update against the map's workshop ID: begin, set details, prepare the content,
        /// set the preview, finish. The map is renamed to the upload name first, so the saved file
        /// carries that name. The upload folder is created if needed and emptied, so it holds only
        /// this map's .bytes file. FinishUpdate reports to UploadFinishedHandler while an
        /// ongoing-action dialog shows.
        /// </summary>
        private void BeginItemUpdate()
        {
            if (CurrentMap.Name != uploadedMapName)
            {
                CurrentMap.Name = uploadedMapName;
                unsavedChanges = true;
            }

            IWorkshopInterface workshopInterface = BackEndManager.GetWorkshopInterface();

            workshopInterface.BeginUpdate(CurrentMap.WorkshopID);

            List<string> tags = new List<string>();
            tags.Add("Map");
            string type = "Map";
            workshopInterface.SetItemDetails(uploadedMapName, uploadedMapDescription, tags, type);

            PathConfigManager.EnsureWorkshopUploadPathExists();
            PathConfigManager.ClearWorkshopUploadFolder();

            // The file is named after the upload name, so an upload named Coast is saved as
            // Coast.bytes.
            string exportPath = Path.Combine(PathConfigManager.WorkshopUploadFolder, uploadedMapName + ".bytes");

            CurrentMap.SaveMap(exportPath);

            workshopInterface.SetItemContentFolder(PathConfigManager.WorkshopUploadFolder);

            // The preview is always the default image under StreamingAssets/Workshop.
            string previewPath = PathConfigManager.StreamingAssetsFolder;
            previewPath = Path.Combine(previewPath, "Workshop");
            previewPath = Path.Combine(previewPath, "DefaultMapPreviewImg.png");
            workshopInterface.SetItemPreview(previewPath);

            workshopInterface.FinishUpdate(UploadFinishedHandler);

            OpenStandardOngoingActionDialog(TextManager.Translate("UI ME Uploading Map"));
        }

        /// <summary>
        /// Replaces the ongoing-action dialog with an OK notification; on success it also opens the
        /// item's workshop page.
        /// </summary>
        private void UploadFinishedHandler(bool ok, ulong itemID)
        {
            if (ok)
            {
                OpenStandardNotification(TextManager.Translate("UI ME Upload Ok"));
                BackEndManager.GetWorkshopInterface().OpenWorkshopPageForItem(itemID);
            }
            else
            {
                OpenStandardNotification(TextManager.Translate("UI ME Upload Failed"));
            }
        }

        #endregion

        #region Brush Shape

        /// <summary>
        /// Creates 121 cylinders, enough for an 11x11 square, though the slider limit of 5 needs at
        /// most 81. Each is scaled to 20 units tall and placed once around square (5, 5).
        /// </summary>
        private void CreateBrush()
        {
            int numBubbles = 121;

            brushObjects = new GameObject[numBubbles];

            for (int iii = 0; iii < numBubbles; iii++)
            {
                GameObject cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                cylinder.transform.localScale = new Vector3(1, 20, 1);

                brushObjects[iii] = cylinder;
            }
            PositionBrush(new SPos(5, 5));
        }

        /// <summary>
        /// Hides every brush marker; used while the pointer is over UI and when the editor closes.
        /// </summary>
        private void DisableBrush()
        {
            foreach (GameObject g in brushObjects)
            {
                ObjectHelper.Deactivate(g);
            }
        }

        /// <summary>
        /// Places a marker on each on-map square within brushRadius-1 of the centre in both x and
        /// y, so radius 3 covers a 5x5 square of 25. Off-map squares get no marker and leftover
        /// markers are hidden, so fewer markers show near an edge.
        /// </summary>
        private void PositionBrush(SPos center)
        {
            int count = brushRadius - 1;

            int nextObj = 0;

            for (int yyy = center.Y - count; yyy <= center.Y + count; ++yyy)
            {
                for (int xxx = center.X - count; xxx <= center.X + count; ++xxx)
                {
                    SPos s = new SPos(xxx, yyy);
                    if (CurrentMap.OnMap(s))
                    {
                        Vector3 pos = SMap.SquareToWorld(s);
                        // Each marker's y is set to the terrain height at its square, and x and z
                        // get fixed offsets from the square's world position.
                        pos.y = HeightMapManager.GetTrueHeightAtPoint(pos.x, pos.z);
                        pos.x += 32f;
                        pos.z += 27.712812f;
                        brushObjects[nextObj].transform.position = pos;

                        ObjectHelper.Activate(brushObjects[nextObj]);
                        nextObj++;
                    }
                }
            }

            for (; nextObj < brushObjects.Length; nextObj++)
            {
                ObjectHelper.Deactivate(brushObjects[nextObj]);
            }
        }

        #endregion

        /// <summary>
        /// When the MapEditor screen opens and the editor isn't open yet, this enables the map
        /// display, opens the editor and starts the ambient sound. When any other screen opens
        /// while the editor is open, it closes the editor immediately. Showing the editor's own
        /// screen again while it is open does nothing.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.MapEditor)
            {
                if (!open)
                {
                    UIManager.MapDisplayEnabled = true;
                    OpenCommon();
                    SoundManager.StartSetIfNotPlaying("Ambient", string.Empty, true, false);
                }
            }
            else if (open)
            {
                CloseImmediate();
            }
        }
    }
}
