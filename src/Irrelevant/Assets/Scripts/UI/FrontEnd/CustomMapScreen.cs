/*
 * Runs the custom-map setup screen of the front end through static state. Open runs Init once,
 * which loads three panels, caches their widgets, subscribes to UIManager.ScreenOpening and fills
 * the drop-downs. Open then asks UIManager to switch screens, and the ScreenOpening handler shows
 * or hides the panels and tracks the open flag. The choices stay in the widgets and in
 * selectedMapStyleIndex, and the Get accessors read them back. Loading a map file replaces
 * SMap.Current and sets UsingCustomMap, so the chosen size then comes from the loaded map rather
 * than from the drop-down.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{

	class CustomMapScreen
	{

		/// <summary>
		/// Holds the seed field's UIInput and refreshes that input's label whenever OnInputChanged
		/// is invoked.
		/// </summary>
		private class ValueChangeListener : MonoBehaviour {
			[SerializeField] public UIInput input;
			
			public void OnInputChanged() {
				input.UpdateLabel();
			}
		}
		
		private static bool initialized;
		/// <summary>
		/// Changed only in UIManager_ScreenOpening, so it follows whether the panels are actually
		/// shown.
		/// </summary>
		private static bool open;
		/// <summary>
		/// Recorded by Open and passed on to the faction select screen by both the play path and
		/// the load-map path.
		/// </summary>
		private static bool openedForMP;

		private static GameObject bottomButtonPanel;
		private static GameObject mapSetupPanel;
		private static GameObject topPanel;

		private static UIButton playButton;
		private static UIButton backButton;
		private static UIButton loadMapButton;
		private static UIButton mapLeftButton;
		private static UIButton mapRightButton;
		private static GameObject increaseSeedButton;
		private static GameObject decreaseSeedButton;

		private static UIPopupList climateDropDown;
		private static UIPopupList mapSizeDropDown;

		private static UILabel randomSeedLabel;
		private static UILabel mapStyleName;
		private static UISprite mapStyleImage;
		private static UITexture climatePictureTex;

		/// <summary>
		/// Index into MapGenerationData.MapTypes; it starts at 0, and the left and right handlers
		/// wrap it around both ends.
		/// </summary>
		private static int selectedMapStyleIndex;
		/// <summary>
		/// Holds the last requested picture path, so that SetClimatePicture skips reloading an
		/// unchanged image.
		/// </summary>
		private static string lastClimatePictureName;

		private static MapGenerationData.MapSize customMapSizeData;
		public static bool UsingCustomMap = false;

		/// <summary>
		/// If the screen is already open, nothing changes, including openedForMP and
		/// UsingCustomMap.
		/// </summary>
		public static void Open(bool multiplayer) {
			if (!initialized) Init();

			if (!open) {
				openedForMP = multiplayer;
				UsingCustomMap = false; //reset this to false, when we open the screen. If we come back we want to have a clean slate.
				UIManager.ChangeScreen(UIManager.Screen.FE_CustomMapSetup);
			}
		}

		public static MapGenerationData.MapSize GetSelectedMapSize() {
			if (UsingCustomMap) {
				return customMapSizeData;
			}

			string selected = mapSizeDropDown.value;
			// The drop-down items were added in StandardMapSizes order by FillDropdowns, so the
			// item's position is also its index in that list.
			int idx = mapSizeDropDown.items.IndexOf(selected);

			return MapGenerationData.StandardMapSizes[idx];
		}

		public static MapGenerationData.ClimateSet GetSelectedClimateSet() {
			string selected = climateDropDown.value;
			return MapGenerationData.ClimateSets.Find(x => x.ScreenName == selected);
		}

		public static MapGenerationData.MapType GetSelectedMapStyle() {
			return MapGenerationData.MapTypes[selectedMapStyleIndex];
		}

		/// <summary>
		/// TryParse leaves 0 when the label text is not a valid integer.
		/// </summary>
		public static int GetRandomSeedValue() {
			int randomSeed = 0;
			int.TryParse(randomSeedLabel.text, out randomSeed);
			return randomSeed;
		}

		#region Init

		/// <summary>
		/// The order matters: InitComponents reads the panels that LoadPrefabs created, and
		/// FillDropdowns uses the drop-downs that InitComponents cached.
		/// </summary>
		static public void Init() {
			LoadPrefabs();
			InitComponents();
			LinkToEvents();
			FillDropdowns();

			// Set last, so the change handlers fired by setting drop-down values in FillDropdowns
			// return early.
			initialized = true;
		}

		private static void LinkToEvents() {
			UIManager.ScreenOpening += UIManager_ScreenOpening;
		}

		private static void LoadPrefabs() {

			//add the map setup panel at CC
			string panelName = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterMapSelect";
			mapSetupPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_CC);

			//add the bottom button panel at BR
			string panelName1 = "UI/Panels/UI_FrontEndFactionSelect/Panel_BottomButtons";
			bottomButtonPanel = CreateHUD.LoadAndAttachPanel(panelName1, CreateHUD.anchor_BR);

			//add the title panel at TC
			string panelName2 = "UI/Panels/UI_FrontEndFactionSelect/Panel_TopFactionSelectTitle";
			topPanel = CreateHUD.LoadAndAttachPanel(panelName2, CreateHUD.anchor_TC);

		}

		private static void InitComponents() {
			playButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button PlayGame");
			backButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button Back");
			loadMapButton = mapSetupPanel.GetComponentInChild<UIButton>("Image Button LoadMap");

			mapLeftButton = mapSetupPanel.GetComponentInChild<UIButton>("Image Button MapLeft");
			mapRightButton = mapSetupPanel.GetComponentInChild<UIButton>("Image Button MapRight");
			increaseSeedButton = mapSetupPanel.GetChildByName("Sprite (Increase)");
			decreaseSeedButton = mapSetupPanel.GetChildByName("Sprite (Decrease)");

			mapStyleImage = mapSetupPanel.GetComponentInChild<UISprite>("Sprite_MapPosition");
			climatePictureTex = mapSetupPanel.GetComponentInChild<UITexture>("Sprite_ClimatePosition");

			climateDropDown = mapSetupPanel.GetComponentInChild<UIPopupList>("Drop Down Climate");
			mapSizeDropDown = mapSetupPanel.GetComponentInChild<UIPopupList>("Drop Down MapSize");

			randomSeedLabel = mapSetupPanel.GetComponentInChild<UILabel>("NumberField_Misc");
			// Attaches the listener to the seed label's object and gives it the UIInput on that
			// same object.
			var evt = randomSeedLabel.gameObject.AddComponent<ValueChangeListener>();
			evt.input = randomSeedLabel.gameObject.GetComponent<UIInput>();

			mapStyleName = mapSetupPanel.GetComponentInChild<UILabel>("Label (Style)");

			UILabel mapStyleTitle = mapSetupPanel.GetComponentInChild<UILabel>("Label (MapStyle)");
			mapStyleTitle.text = TextManager.Translate("FE Map Style");

			UILabel mapSzizeLabel = mapSetupPanel.GetComponentInChild<UILabel>("Label (Map Size)");
			mapSzizeLabel.text = TextManager.Translate("FE Map Size Label");

			UILabel randomSeedTitle = mapSetupPanel.GetComponentInChild<UILabel>("Label (RandomSeed)");
			randomSeedTitle.text = TextManager.Translate("FE Random Seed Label");

			UILabel loadMapTitle = mapSetupPanel.GetComponentInChild<UILabel>("Label (Load Map)");
			loadMapTitle.text = TextManager.Translate("FE Load Map");

			UILabel climateLabel = mapSetupPanel.GetComponentInChild<UILabel>("Label (Climate)");
			climateLabel.text = TextManager.Translate("FE Climate Label");
			
			//change button names
			playButton.gameObject.GetComponentInChild<UILabel>(false).text = TextManager.Translate("FE Next Button");
			backButton.gameObject.GetComponentInChild<UILabel>(false).text = TextManager.Translate("FE Back");
			topPanel.GetComponentInChild<UILabel>("Label (SelectedFactionName)").text = TextManager.Translate("FE Customize Map");

			//add events
			EventListenerEx.Get(playButton.gameObject).onClick += PlayButtonHandler;
			EventListenerEx.Get(backButton.gameObject).onClick += BackButtonHandler;
			EventListenerEx.Get(mapLeftButton.gameObject).onClick += MapLeftButtonHandler;
			EventListenerEx.Get(mapRightButton.gameObject).onClick += MapRightButtonHandler;
			EventListenerEx.Get(increaseSeedButton.gameObject).onClick += IncreaseSeedButtonHandler;
			EventListenerEx.Get(decreaseSeedButton.gameObject).onClick += DecreaseSeedButtonHandler;
			EventListenerEx.Get(loadMapButton.gameObject).onClick += LoadMapButtonHandler;
			// These delegates run whenever a drop-down's value is set, whether by the player or by
			// code.
			climateDropDown.onChange.Add(new EventDelegate(ClimateTypeChangeHandler));
			mapSizeDropDown.onChange.Add(new EventDelegate(MapSizeChangeHandler));
			
		}

		private static void FillDropdowns() {
			mapSizeDropDown.items.Clear();
			foreach (MapGenerationData.MapSize size in MapGenerationData.StandardMapSizes) {
				// Each entry is the translated text for the size ID, formatted with its width and
				// height.
				mapSizeDropDown.items.Add(TextManager.TranslateFormatted("FE Map Size " + size.ID, size.Width, size.Height));
			}

			// Index 3 selects the fourth standard size, so StandardMapSizes needs at least four
			// entries.
			int defaultIndex = 3;
			mapSizeDropDown.value = mapSizeDropDown.items[defaultIndex];

			// The climate list depends on the selected size, so it is filled only after the size
			// value is set.
			PopulateClimateDropDown();
			climateDropDown.value = climateDropDown.items[0];
		}

		private static void PopulateClimateDropDown() {
			MapGenerationData.MapSize curMapSize = GetSelectedMapSize();
			// Area example: a 100 by 80 map has area 8000, so a set with MinMapArea 8000 is listed
			// and one with 8001 is not.
			int mapSize = curMapSize.Width * curMapSize.Height;
			climateDropDown.items.Clear();
			foreach (MapGenerationData.ClimateSet set in MapGenerationData.ClimateSets) {
				if (mapSize >= set.MinMapArea) {
					climateDropDown.items.Add(set.ScreenName);
				}
			}
		}
		#endregion

		#region Event Handler

		/// <summary>
		/// Called on every screen change: switching to this screen shows the panels and refreshes
		/// the style name and climate picture, while switching to any other screen hides them if
		/// they were open.
		/// </summary>
		private static void UIManager_ScreenOpening(UIManager.Screen next) {
			if (next == UIManager.Screen.FE_CustomMapSetup) {
				if (!open) {
					EnablePanels(true);
					UIManager.MapDisplayEnabled = false;

					SetSelectedMapStyleName();
					SetClimatePicture();

					open = true;
				}
			} else if (open) {
				EnablePanels(false);
				open = false;
			}
		}

		private static void PlayButtonHandler(GameObject go) {
			Sound2D.PlayUI("DefaultButton");
			// UsingCustomMap stays false here unless a map was loaded earlier in this visit to the
			// screen.
			FactionSelectScreen.OpenForCustom(openedForMP);
		}

		private static void BackButtonHandler(GameObject go) {
			Sound2D.PlayUI("Cancel");
			UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
		}

		private static void LoadMapButtonHandler(GameObject go) {
			Sound2D.PlayUI("DefaultButton");
			List<FileSelectionPanel.FileSection> availableMapSections = MapEditor.GetAvailableMapSections();

			FileSelectionPanel.OpenForLoadMultiSet(availableMapSections, LoadMapHandler);
		}
		private static void LoadMapHandler(string selectedFileName, string selectedFileFolder) {
			
			// With no file name, the current map and settings are left unchanged.
			if (string.IsNullOrEmpty(selectedFileName)) return;

			LoadMap(selectedFileName, selectedFileFolder);

			// Must run after LoadMap, because it scores positions on SMap.Current.
			int maxPlayersForMap = GetMaxPlayersForLoadedMap();
			// The size entry is built from the loaded map's width and height, with a player count
			// derived from its terrain.
			customMapSizeData = new MapGenerationData.MapSize("Custom", SMap.CurWidth, SMap.CurHeight, maxPlayersForMap);
			UsingCustomMap = true;
			FactionSelectScreen.OpenForCustom(openedForMP);
		}

		/// <summary>
		/// Makes the map file (or, in a folder starting with "@", the embedded resource) the current map.
		/// </summary>
		public static void LoadMap(string selectedFileName, string selectedFileFolder) {
			//typically, map files are .smap files in a full path
			//some test maps are embedded as resources, and have a folder prefix of @, and have no extensions
			SMap selectedMap;
			if (!selectedFileFolder.StartsWith("@")) {
				string fullPath = Path.Combine(selectedFileFolder, selectedFileName);
				selectedMap = new SMap(fullPath);
			} else {
				// Example: folder "@TestMaps" and file "small.smap" become the resource name
				// "TestMaps/small".
				string resName = selectedFileFolder.Substring(1) + "/" + selectedFileName;
				//strip the file extension
				int dotLoc = resName.LastIndexOf(".");
				// LastIndexOf removes only the final extension, so "a.b.smap" becomes "a.b".
				if (dotLoc != -1) resName = resName.Substring(0, dotLoc);
				selectedMap = SMap.LoadFromBinaryResource(resName);
			}

			//dispose the current map before setting the new one
			if (SMap.Current != null) SMap.Current.Dispose();

			SMap.SetCurrent(selectedMap);
		}

		/// <summary>
		/// Takes the best position in each block, keeps those scoring at least 10, and thins them
		/// to well-separated positions, allowing one player per four of them. Examples: 20
		/// positions give 5 players; 9 give 9/4 = 2, raised to min(9, 4) = 4; 3 give 0, raised to
		/// 3. With 1 position the result is below 2, so the search is repeated with threshold 1 and
		/// that count, capped at 4, is used.
		/// </summary>
		private static int GetMaxPlayersForLoadedMap() {
			BitArray locationArray = SettlementMapHelper.GetLocationsAllowedByTerrain(SMap.Current);
			List<SPos> bestFarmPositions = SettlementMapHelper.GetBestLocationInEachBlock(locationArray, SMap.Current, 4, false);

			List<SPos> goodFarmingPositions = GetGoodFarmingPositions(bestFarmPositions, 10);
			goodFarmingPositions = SettlementMapHelper.GetSufficientlySeparatedPositions(goodFarmingPositions, SMap.Current);

			int maxPlayers = goodFarmingPositions.Count / 4;
			//limit to at least 4 if we found that many, or the max farmable positions if not
			if (maxPlayers < 4) maxPlayers = Math.Min(goodFarmingPositions.Count, 4);

			//if fewer than two good positions were found, lower the score threshold to 1 and see how many players we can fit on the map
			if (maxPlayers < 2) {
				goodFarmingPositions = GetGoodFarmingPositions(bestFarmPositions, 1);
				goodFarmingPositions = SettlementMapHelper.GetSufficientlySeparatedPositions(goodFarmingPositions, SMap.Current);
				maxPlayers = goodFarmingPositions.Count;

				//if it rounds up to more than 4, set it back to 4 because that is the max we support at this time
				if (maxPlayers > 4) maxPlayers = 4;
			}

			return maxPlayers;
		}

		/// <summary>
		/// Keeps, in the original order, the positions whose score reaches the threshold.
		/// </summary>
		private static List<SPos> GetGoodFarmingPositions(List<SPos> bestFarmPositions, int threshold) {
			List<SPos> goodFarmingPositions = new List<SPos>();
			foreach (SPos p in bestFarmPositions) {
				int farmScore = SettlementMapHelper.ScoreLocation(p, SMap.Current, false);
				if (farmScore >= threshold)
					goodFarmingPositions.Add(p);
			}
			return goodFarmingPositions;
		}
		private static void MapLeftButtonHandler(GameObject go) {
			Sound2D.PlayUI("DefaultButton");
			// Going left from index 0 wraps to the last map type.
			if (selectedMapStyleIndex == 0) {
				selectedMapStyleIndex = MapGenerationData.MapTypes.Count - 1;
			} else {
				selectedMapStyleIndex--;
			}
			SetSelectedMapStyleName();
		}

		private static void MapRightButtonHandler(GameObject go) {
			Sound2D.PlayUI("DefaultButton");
			selectedMapStyleIndex++;
			if (selectedMapStyleIndex >= MapGenerationData.MapTypes.Count) {
				selectedMapStyleIndex = 0;
			}
			SetSelectedMapStyleName();
		}


		private static void IncreaseSeedButtonHandler(GameObject go) {
			Sound2D.PlayUI("DefaultButton");
			int randomSeedValue = 0;
			int.TryParse(randomSeedLabel.text, out randomSeedValue);
			// The seed is capped at 999999999, and text that cannot be parsed counts as 0, so it
			// becomes 1.
			if (randomSeedValue < 999999999) {
				randomSeedValue++;
			}
			UIInput input = randomSeedLabel.GetComponent<UIInput>();
			// The new value is written through the UIInput, not straight into the label text.
			input.value = randomSeedValue.ToString();
		}

		private static void DecreaseSeedButtonHandler(GameObject go) {
			Sound2D.PlayUI("DefaultButton");
			int randomSeedValue = 0;
			int.TryParse(randomSeedLabel.text, out randomSeedValue);
			// The seed never goes below 0.
			if (randomSeedValue > 0) {
				randomSeedValue--;
			}
			UIInput input = randomSeedLabel.GetComponent<UIInput>();
			input.value = randomSeedValue.ToString();
		}

		private static void ClimateTypeChangeHandler() {
			if (!initialized) return;
			SetClimatePicture();

		}

		/// <summary>
		/// Saves the current climate before the list is rebuilt for the new size, then reselects it
		/// if it is still allowed, or falls back to the first entry, which requires at least one
		/// allowed set.
		/// </summary>
		private static void MapSizeChangeHandler() {
			if (!initialized) return;

			MapGenerationData.ClimateSet curClimate = GetSelectedClimateSet();

			PopulateClimateDropDown();

			int idx = climateDropDown.items.IndexOf(curClimate.ScreenName);
			if (idx == -1) {
				climateDropDown.value = climateDropDown.items[0];
			} else {
				climateDropDown.value = climateDropDown.items[idx];
			}

		}
		#endregion


		private static void EnablePanels(bool toggle) {
			// FECommon.EnablePanels is called only when showing the screen, never when hiding it.
			if (toggle) FECommon.EnablePanels(toggle);

			NGUITools.SetActive(bottomButtonPanel, toggle);
			NGUITools.SetActive(topPanel, toggle);
			NGUITools.SetActive(mapSetupPanel, toggle);

			// Runs after the setup panel is activated, so the load-map button stays hidden unless
			// the map editor is enabled.
			if (!AppController.MapEditorEnabled())
				NGUITools.SetActive(loadMapButton.gameObject, false);


		}

		private static void SetSelectedMapStyleName() {
			MapGenerationData.MapType style = MapGenerationData.MapTypes[selectedMapStyleIndex];
			// The translation key and the sprite both come from the chosen style, so the name and
			// the image always match.
			mapStyleName.text = TextManager.Translate("FE Map Style " + style.ID);
			mapStyleImage.spriteName = style.PictureName;
		}

		private static void SetClimatePicture() {
			MapGenerationData.ClimateSet climate = GetSelectedClimateSet();

			string pf = PathConfigManager.StreamingAssetsFolder;
			string pff = Path.Combine(pf, "FrontEnd");
			pff = Path.Combine(pff, "Low_Resolution");
			// Builds the image path from the climate's picture name as a .png under
			// StreamingAssets/FrontEnd/Low_Resolution.
			string wwwpath = UIHelper.GetWWWFilePath(pff, climate.PictureName, ".png");

			//don't update the texture if there is no need
			if (lastClimatePictureName == wwwpath) return;
			lastClimatePictureName = wwwpath;

			UIHelper.LoadTextureInBackground(wwwpath, climatePictureTex, true);
		}
	}
}
