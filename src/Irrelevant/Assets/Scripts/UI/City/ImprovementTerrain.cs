/*
 * Drives a settlement's land-improvement screen, where the player or the scenario editor places
 * farms, clearings, roads and external buildings on map hexes. Start loads the panels and wires
 * the buttons once. Open and SetCurrentMode then rebuild a set of pooled cards on the map: one for
 * each queued item of the current mode, and one for each hex where a new item could start. A card
 * click either queues or cancels work, or opens a side panel for an external building. In game,
 * changes go through Orders; in the editor, the settlement is edited directly and ScenarioEditor
 * is told. All state is held in static fields: the card pools, currentMode, the selected card and
 * the panel handles.
 */
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
  /// <summary>
  /// Every member is static, so there is one screen per process. Start must run before Open, Close
  /// or any handler, because they all use the panels and controls that Start assigns.
  /// </summary>
  class ImprovementTerrain
  {

    // Improvement locations
    static List<ImprovementCard> freeCardList = new List<ImprovementCard>();
    /// <summary>
    /// Cards currently shown on the map for the current mode. ClearCards hides them all and moves
    /// them back to freeCardList.
    /// </summary>
    static List<ImprovementCard> activeCardList = new List<ImprovementCard>();

    // Making new improvements
    static TerrainImprovement.Type currentMode = TerrainImprovement.Type.Farm;

    /// <summary>
    /// Set at the end of Start so that the panels are loaded and the handlers are subscribed only
    /// once.
    /// </summary>
    static bool initialized = false;

    // Panels
    static GameObject bottomButtonPanel = null;
    /// <summary>
    /// The top and bottom button panels carry the same four mode buttons. EnablePanels shows only
    /// one of the two, depending on the screen shape.
    /// </summary>
    static GameObject extBuildingDescriptionPanel = null;
    static GameObject topButtonPanel = null;
    static GameObject topTitlePanel = null;
    static GameObject topMessageBox = null;
    static GameObject worldPanel = null;

    // Controls on bottom panel
    static GameObject bottomFarmButton = null;
    static GameObject bottomClearButton = null;
    static GameObject bottomRoadButton = null;
    static GameObject bottomBuildingButton = null;

    // Controls on top panel
    static GameObject topFarmButton = null;
    static GameObject topClearButton = null;
    static GameObject topRoadButton = null;
    static GameObject topBuildingButton = null;

    // Controls on the external building panel
    static UIButton constructExternalButton = null;
    static UIButton cancelExternalButton = null;
    static UIButton closeExternalButton = null;
    static UIButton externalAdvancedDetailsButton = null;
    static UILabel extBuildingNameLabel = null;
    static UILabel extBuildingDescLabel = null;
    static UILabel extBuildingCostLabel = null;
    static UILabel extBuildingTurnsLabel = null;
    static UILabel extBuildingUpkeepLabel = null;
    static UISprite extBuildingCostSprite = null;
    static UISprite extBuildingTurnsSprite = null;
    static UISprite extBuildingUpkeepSprite = null;
    /// <summary>
    /// Five effect icons, indexed 0 to 4; SetDescriptionInfo disables all of them each time it
    /// fills the panel.
    /// </summary>
    static UISprite[] extBuildingEffectIcons = null;
    /// <summary>
    /// Size and vertical offset of the panel's background sprite, read once in FindComponents.
    /// OpenExtBuildingPanel uses them to place the panel beside a card, and SetAdvancedDetails uses
    /// them to place the details panel beneath it.
    /// </summary>
    static float extBuildingPanelWidth = 0f;
    static float extBuildingPanelHeight = 0f;
    static float extBuildingPanelOffset = 0f;

    /// <summary>
    /// True while the details panel is considered open. HideAdvancedDetails closes that panel
    /// without clearing this flag, so the next OpenExtBuildingPanel reopens it through
    /// SetAdvancedDetails.
    /// </summary>
    static bool advancedDetailsOpen = false;
    /// <summary>
    /// The card whose external building panel is showing. The construct, cancel and close handlers
    /// act on it. CloseExtBuildingPanel and ClearCards reset it to null.
    /// </summary>
    static ImprovementCard currentlySelectedCard = null;



    static public void Start()
    {
      // Later calls return at once, so the prefabs are loaded and the handlers subscribed only
      // once.
      if (initialized)
        return;

      // The order matters: LoadPanelPrefabs creates the panels that the next three calls search by
      // child name. AddTooltips needs the buttons from LinkupControls and the labels and sprites
      // from FindComponents.
      LoadPanelPrefabs();
      FindComponents();
      TranslateText();
      LinkupControls();
      AddTooltips();

      // Make the panel that holds the improvement markers
      worldPanel = NGUITools.AddChild(CreateHUD.anchor_CC);
      UIPanel upan = worldPanel.AddComponent<UIPanel>();
      // Depth -1 puts this panel before panels at NGUI's default depth of 0 in draw order, so the
      // cards render under the rest of the HUD.
      upan.depth = -1;

      initialized = true;
    }

    static public void Open(bool freshOpen)
    {
      // Shows the button set that suits the screen shape and hides the building panel and the
      // message box. Any details panel left from a previous visit is closed.
      EnablePanels(true);
      HideAdvancedDetails();

      if (GameController.InGame)
      {
        // In game, markers are built only when this settlement can improve terrain for the current
        // player. In the editor they are always built.
        if (CityCommon.CurrentSettlement.CanImproveTerrain(GameController.CurrentPlayer))
        SetImprovementMarkers();
      }
      else    //Editor mode
      {
        SetImprovementMarkers();
      }

      // The disabled colours are recomputed on every open, because capabilities and technologies
      // can change between visits. ModeButtonHandler reads these colours to ignore clicks on
      // disallowed modes.
      SetModeButtonDisabled();
    }

    static public void Close()
    {
      // Pools all cards and hides the screen's panels. advancedDetailsOpen is left as it was.
      CapturedCityActionPanel.Close();
      ClearCards();
      EnablePanels(false);
      HideAdvancedDetails();
    }

    static public void ClearForNewGame()
    {
      // Only the mode is reset here. Pooled cards and loaded panels stay for the next game.
      currentMode = TerrainImprovement.Type.Farm;
    }





    #region EDITOR


    /// <summary>
    /// Returns whether an improvement of the current mode is at the cursor hex and may be removed.
    /// With testOnly true it runs every check but changes nothing and plays no sound. In game only
    /// Road mode gets past the first check; in the editor all modes do.
    /// </summary>
    static public bool AttemptToDeleteImprovementAtCursor(bool testOnly = false)
    {
      // For example, in game in Farm mode this returns false at once; in Road mode, or in the
      // editor in any mode, the checks continue.
      if (currentMode != TerrainImprovement.Type.Road && !GameController.InEditor)
        return false;

      // Figure out which hex the mouse is over
      SPos mouseHex = UIHelper.GetMapSquareUnderCursor();

      // Make sure we are on the map
      if (!SMap.Current.OnMap(mouseHex))
        return false;

      // If in game, make sure we own the hex and we own the improvement.
      Settlement set = ControlMap.ControllingSettlement(mouseHex);
      // A hex controlled by another settlement, or by the current settlement when the current
      // player does not own it, is refused in game. Hexes with no controlling settlement pass this
      // check.
      if (GameController.InGame && set != null)
      {
        if (set != CityCommon.CurrentSettlement || GameController.CurrentPlayer != CityCommon.CurrentSettlement.Owner)
          return false;
      }

      bool foundAndDeleted = false;

      switch (currentMode)
      {
        case TerrainImprovement.Type.Farm:
          // Farm removal needs a controlling settlement that lists the hex. It removes the hex
          // from that list, recomputes which hexes produce food and removes the farm from the
          // world view.
          if (set != null && set.FarmImprovements.Contains(mouseHex))
          {
            if (!testOnly)
            {
              set.FarmImprovements.Remove(mouseHex);
              set.PopManager.UpdateFoodProductionHexes();
              GameWorldController.RemoveTerrainImprovements(mouseHex, TerrainImprovement.Type.Farm);


              // Have to give up control in case this hex belongs to anyone else. Note
              // that it might not be part of this settlement's territory.
              int dist = mouseHex.Distance(set.Square);
              // Hexes within the new-settlement territory radius stay controlled. For example,
              // with a radius of 2, a farm 3 hexes from the settlement square is released and the
              // resource markers are refreshed.
              if (dist > SettlementRules.NewSettlementTerriotirySize)
              {
                set.Territory.RelinquishControl(mouseHex);
                UIHelper.ShowSpriteMarkersForResources();
              }
            }
            foundAndDeleted = true;
          }
          break;

        case TerrainImprovement.Type.Clearing:
          // Clearing removal runs only in the editor. The hex must hold a clearing and no
          // improvement of any other type.
          if (!GameController.InEditor)
            break;

          // Must be a clearing, no other improvement
          if (!GameWorldController.TerrainImprovements.Exists(x => (x.ImprovementType == TerrainImprovement.Type.Clearing && x.Pos == mouseHex)))
            break;
          if (GameWorldController.TerrainImprovements.Exists(x => (x.ImprovementType != TerrainImprovement.Type.Clearing && x.Pos == mouseHex)))
            break;

          // Good, now find the settlement it's in, if any.
          Settlement settlement = null;
          // The owner is searched for in order: the controlling settlement, then the current
          // settlement, then settlements within range 10 of the hex, and the first match wins. If
          // none lists the hex, the clearing is still removed from the world.
          if (set != null && set.ClearanceImprovements.Contains(mouseHex))
            settlement = set;
          else if (CityCommon.CurrentSettlement.ClearanceImprovements.Contains(mouseHex))
            settlement = CityCommon.CurrentSettlement;
          else
          {
            // Look for one.
            List<Settlement> nearbySets = Settlement.Map.GetAllInRange(mouseHex, 10);
            foreach (Settlement s in nearbySets)
            {
              if (s.ClearanceImprovements.Contains(mouseHex))
              {
                settlement = s;
                break;
              }
            }
          }

          if (!testOnly)
          {
            if (settlement != null)
            {
              settlement.ClearanceImprovements.Remove(mouseHex);
            }

            GameWorldController.RemoveTerrainImprovements(mouseHex, TerrainImprovement.Type.Clearing);
          }
          foundAndDeleted = true;
          break;

        case TerrainImprovement.Type.Road:
          // Road removal needs a road on the hex in the road network. Other improvements on the
          // same hex don't block it.
          if (!RoadNetwork.Map[mouseHex])
            break;

          // Don't check for other improvements on the hex.

          // Find the settlement it's in, if any.
          Settlement rd_settlement = null;
          if (set != null && set.RoadImprovements.Contains(mouseHex))
            rd_settlement = set;
          else if (CityCommon.CurrentSettlement.RoadImprovements.Contains(mouseHex))
            rd_settlement = CityCommon.CurrentSettlement;
          else
          {
            // Look for one.
            List<Settlement> nearbySets = Settlement.Map.GetAllInRange(mouseHex, 10);
            foreach (Settlement s in nearbySets)
            {
              if (s.RoadImprovements.Contains(mouseHex))
              {
                rd_settlement = s;
                break;
              }
            }
          }

          // In game, the deletion is refused only when the road's settlement is not the current
          // one and its owner is also not the current player. Roads with no listing settlement are
          // not checked.
          if (rd_settlement != null && GameController.InGame)
          {
            if (rd_settlement != CityCommon.CurrentSettlement && rd_settlement.Owner != GameController.CurrentPlayer)
              break;
          }

          if (!testOnly)
          {
            if (rd_settlement != null)
            {
              rd_settlement.RoadImprovements.Remove(mouseHex);
            }
            GameWorldController.RemoveRoad(mouseHex);

            // The trade manager is told only in game, and only when a settlement listing the road
            // was found.
            if (GameController.InGame && rd_settlement != null)
              rd_settlement.TradeManager.OnRoadRemoved(mouseHex);
          }
          foundAndDeleted = true;
          break;

        // Building cards never set foundAndDeleted here, so this mode always returns false.
        case TerrainImprovement.Type.Building:
          // Buildings can be deleted from within their dialog
          break;


      }

      // The sound, the labour and marker refresh and the editor change flag happen only after a
      // real deletion, never for a test call.
      if (foundAndDeleted && !testOnly)
      {
        // Play the sound
        Sound2D.PlayUI("DisbandUnits");
        UpdateAfterCardChange();
        if (GameController.InEditor)
          ScenarioEditor.NoteDataChanged();
      }
      return foundAndDeleted;
    }


    #endregion






    #region BUTTON CONTROLS



    /// <summary>
    /// Loads the card template and attaches the five screen panels to HUD anchors: button, title
    /// and message panels at top or bottom centre, the building info panel at the centre.
    /// </summary>
    static void LoadPanelPrefabs()
    {
      string extBuildingPrefab = "UI/Panels/UI_ExtConstruction_Template/Panel_ExtConstructionTemplate";
      GameObject go = Resources.Load(extBuildingPrefab) as GameObject;

      // Extract pieces from the template
      ImprovementCardHelper.IdentifyCardTemplateElements(go);

      // The template should be turned off here, or all new cards will be on.
      go.SetActive(false);


      string prefab_name = "UI/Panels/UI_Settlement_Management/Panel_BottomImprovements";
      // Each LoadAndAttachPanel call returns the attached panel, which is kept in a static field
      // for the show and hide calls in EnablePanels.
      bottomButtonPanel = CreateHUD.LoadAndAttachPanel(prefab_name, CreateHUD.anchor_BC);
      bottomButtonPanel.SetLocalZ(1.0f);

      prefab_name = "UI/Panels/UI_Settlement_Management/Panel_TopImprovements";
      topButtonPanel = CreateHUD.LoadAndAttachPanel(prefab_name, CreateHUD.anchor_TC);
      topButtonPanel.SetLocalZ(1.0f);

      prefab_name = "UI/Panels/UI_Settlement_Management/Panel_TopTitleLandImprovements";
      topTitlePanel = CreateHUD.LoadAndAttachPanel(prefab_name, CreateHUD.anchor_TC);

      prefab_name = "UI/Panels/UI_Settlement_Management/Panel_TopMessageBox";
      topMessageBox = CreateHUD.LoadAndAttachPanel(prefab_name, CreateHUD.anchor_TC);

      prefab_name = "UI/Panels/UI_Buildings_Template/Panel_Center_ExternalBuildingInfoSegment";
      extBuildingDescriptionPanel = CreateHUD.LoadAndAttachPanel(prefab_name, CreateHUD.anchor_CC);
    }



    /// <summary>
    /// Each of the eight mode buttons gets a ButtonColorHelper, which later holds its disabled
    /// state. All eight share ModeButtonHandler, which tells them apart by object reference.
    /// </summary>
    static void LinkupControls()
    {
      bottomFarmButton = bottomButtonPanel.GetChildByName("Image Button Farms", true);
      bottomFarmButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(bottomFarmButton.gameObject).onClick += ModeButtonHandler;      

      bottomClearButton = bottomButtonPanel.GetChildByName("Image Button LandClearance", true);
      bottomClearButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(bottomClearButton.gameObject).onClick += ModeButtonHandler;

      bottomRoadButton = bottomButtonPanel.GetChildByName("Image Button Roads", true);
      bottomRoadButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(bottomRoadButton.gameObject).onClick += ModeButtonHandler;

      bottomBuildingButton = bottomButtonPanel.GetChildByName("Image Button Buildings", true);
      bottomBuildingButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(bottomBuildingButton).onClick += ModeButtonHandler;

      topFarmButton = topButtonPanel.GetChildByName("Image Button Farms", true);
      topFarmButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(topFarmButton.gameObject).onClick += ModeButtonHandler;

      topClearButton = topButtonPanel.GetChildByName("Image Button LandClearance", true);
      topClearButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(topClearButton.gameObject).onClick += ModeButtonHandler;

      topRoadButton = topButtonPanel.GetChildByName("Image Button Roads", true);
      topRoadButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(topRoadButton.gameObject).onClick += ModeButtonHandler;

      topBuildingButton = topButtonPanel.GetChildByName("Image Button Buildings", true);
      topBuildingButton.AddComponent<ButtonColorHelper>();
      EventListenerEx.Get(topBuildingButton).onClick += ModeButtonHandler;

      // The four buttons on the building panel are found by child name, so these names must match
      // the prefab hierarchy.
      constructExternalButton = extBuildingDescriptionPanel.GetComponentInChild<UIButton>("Image Button BuildBuilding", true);
      EventListenerEx.Get(constructExternalButton.gameObject).onClick += ConstructButtonHandler;

      cancelExternalButton = extBuildingDescriptionPanel.GetComponentInChild<UIButton>("Image Button Destroy", true);
      EventListenerEx.Get(cancelExternalButton.gameObject).onClick += CancelButtonHandler;

      closeExternalButton = extBuildingDescriptionPanel.GetComponentInChild<UIButton>("Button Exit", true);
      EventListenerEx.Get(closeExternalButton.gameObject).onClick += CloseExternalButtonHandler;

      externalAdvancedDetailsButton = extBuildingDescriptionPanel.GetComponentInChild<UIButton>("Image Button AdvancedDetails", true);
      EventListenerEx.Get(externalAdvancedDetailsButton.gameObject).onClick += ExternalAdvancedDetailsButtonHandler;
    }


    static void FindComponents()
    {
      // Grab handles to the individual controls on the building panel
      extBuildingNameLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Building Type", true);
      extBuildingDescLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Building Description", true);
      extBuildingCostLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Cost", true);
      extBuildingTurnsLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Turns", true);
      extBuildingUpkeepLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Upkeep", true);
      extBuildingCostSprite = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Cost)", true);
      extBuildingTurnsSprite = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Turns)", true);
      extBuildingUpkeepSprite = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Upkeep)", true);
      // The array length of five matches the five named icons below; SetDescriptionInfo loops over
      // Length.
      extBuildingEffectIcons = new UISprite[5];
      extBuildingEffectIcons[0] = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Effect 1)", true);
      extBuildingEffectIcons[1] = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Effect 2)", true);
      extBuildingEffectIcons[2] = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Effect 3)", true);
      extBuildingEffectIcons[3] = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Effect 4)", true);
      extBuildingEffectIcons[4] = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite (Icon Effect 5)", true);

      UISprite backSprite = extBuildingDescriptionPanel.GetComponentInChild<UISprite>("Sprite Background", true);
      // The size and offset are read once here. Later placement depends on them, so changes to the
      // background sprite at run time are not picked up.
      extBuildingPanelWidth = backSprite.width;
      extBuildingPanelHeight = backSprite.height;
      extBuildingPanelOffset = backSprite.transform.localPosition.y;
    }


    /// <summary>
    /// Sets the fixed texts of the building and title panels once, at Start, from the translation
    /// keys.
    /// </summary>
    static void TranslateText()
    {

      UILabel buildButtonLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Build", true);
      buildButtonLabel.text = TextManager.Translate("TI Construct");

      UILabel destroyButtonLabel = extBuildingDescriptionPanel.GetComponentInChild<UILabel>("Label Destroy", true);
      destroyButtonLabel.text = TextManager.Translate("TI Cancel");

      UILabel topTitle = topTitlePanel.GetComponentInChild<UILabel>(true);
      topTitle.text = TextManager.Translate("UI Land Improvements Title");
    }


    static void EnablePanels(bool toggle)
    {
      // On a tall screen the top buttons and the title show; otherwise the bottom buttons show and
      // the title stays hidden.
      if (toggle)
      {
        if (Settings.QualityManager.TallScreen)
        {
          NGUITools.SetActive(bottomButtonPanel, false);
          NGUITools.SetActive(topButtonPanel, true);
          NGUITools.SetActive(topTitlePanel, true);

        }
        else
        {
          NGUITools.SetActive(bottomButtonPanel, true);
          NGUITools.SetActive(topButtonPanel, false);
          NGUITools.SetActive(topTitlePanel, false);
        }
      }
      else
      {
        NGUITools.SetActive(bottomButtonPanel, false);        
        NGUITools.SetActive(topButtonPanel, false);
        NGUITools.SetActive(topTitlePanel, false);
      }

      // The building panel and the message box are hidden on both open and close. A message
      // appears again only when SetImprovementMarkers calls ShowTopMessage.
      NGUITools.SetActive(extBuildingDescriptionPanel, false);
      NGUITools.SetActive(topMessageBox, false);
    }


    /// <summary>
    /// All eight mode buttons share ModeButtonToolTipHandler. The labels and sprites get colliders,
    /// because NGUI sends hover events only to objects that have a collider.
    /// </summary>
    static void AddTooltips()
    {
      EventListenerEx.Get(topFarmButton.gameObject).onTooltip += ModeButtonToolTipHandler;
      EventListenerEx.Get(topRoadButton.gameObject).onTooltip += ModeButtonToolTipHandler;
      EventListenerEx.Get(topClearButton.gameObject).onTooltip += ModeButtonToolTipHandler;
      EventListenerEx.Get(topBuildingButton.gameObject).onTooltip += ModeButtonToolTipHandler;

      EventListenerEx.Get(bottomFarmButton.gameObject).onTooltip += ModeButtonToolTipHandler;
      EventListenerEx.Get(bottomRoadButton.gameObject).onTooltip += ModeButtonToolTipHandler;
      EventListenerEx.Get(bottomClearButton.gameObject).onTooltip += ModeButtonToolTipHandler;
      EventListenerEx.Get(bottomBuildingButton.gameObject).onTooltip += ModeButtonToolTipHandler;

      extBuildingCostLabel.gameObject.AddCollider(false);
      extBuildingCostLabel.AddSimpleToolTipToLabel("TT Cost To Construct");

      extBuildingUpkeepLabel.gameObject.AddCollider(false);
      extBuildingUpkeepLabel.AddSimpleToolTipToLabel("TT Upkeep");

      extBuildingTurnsLabel.gameObject.AddCollider(false);
      extBuildingTurnsLabel.AddSimpleToolTipToLabel("TT Turns To Constrct");

      extBuildingCostSprite.gameObject.AddCollider(false);
      extBuildingCostSprite.AddSimpleToolTipToSprite("TT Cost To Construct");

      extBuildingTurnsSprite.gameObject.AddCollider(false);
      extBuildingTurnsSprite.AddSimpleToolTipToSprite("TT Turns To Constrct");

      extBuildingUpkeepSprite.gameObject.AddCollider(false);
      extBuildingUpkeepSprite.AddSimpleToolTipToSprite("TT Upkeep");

    }



    #endregion



    #region IMPROVEMENTS and CARDS



    /// <summary>
    /// Rebuilds every card for the current mode. It pools the old cards, stops with a message
    /// during turmoil or for a horde, and then shows one card per queued item with running turn
    /// totals. It then adds Available cards for new sites, skipping hexes already covered, and
    /// shows a message if there are none.
    /// </summary>
    static void SetImprovementMarkers()
    {

      // Clear the current card list
      ClearCards();

      // Get current settlement for convenience
      Settlement set = CityCommon.CurrentSettlement;

      // First, check whether we're in Turmoil, in which case we can't build ANY improvements. Tell the player.
      if (set.TurmoilTurnsLeft > 0)
      {
        // During turmoil no cards are shown at all, not even for items already queued.
        ShowTopMessage(TextManager.Translate("UI No Improvements Turmoil"));
        return;
      }

      // Second, check if this is a Horde, in which case it can't build any improvements. 
      if (set.IsHordeSettlement)
      {
        ShowTopMessage(TextManager.Translate("UI No Improvements For Horde"));
        return;
      }

      // Get the covered hexes that may not be built on.
      List<SPos> bannedHexes = set.GetCoveredHexes();




      // Setup before loop. We show existing improvements we own, improvements under construction,
      // and improvements for which we qualify but haven't started work on.
      List<SPos> existingHexes = null;
      BuildingQueue bq = null;
      float ppt = 0f;
      // The labour allocation is indexed by LabourTask. ppt is the labour per turn given to this
      // mode's task, and GetTurnsLeft uses it for each queued item.
      short[] labor = set.PopManager.GetLaborAllocation();
      switch (currentMode)
      {
        case TerrainImprovement.Type.Farm:
          existingHexes = set.FarmImprovements;
          bq = set.FarmImprovementQueue;
          ppt = labor[(int)PopulationManager.LabourTask.FarmImprovements];
          break;

        case TerrainImprovement.Type.Clearing:
          existingHexes = set.ClearanceImprovements;
          bq = set.ClearanceImprovementQueue;
          ppt = labor[(int)PopulationManager.LabourTask.Clearing];
          break;

        case TerrainImprovement.Type.Road:
          existingHexes = set.RoadImprovements;
          bq = set.RoadImprovementQueue;
          ppt = labor[(int)PopulationManager.LabourTask.RoadConstruction];
          break;

        case TerrainImprovement.Type.Building:
          // No hex list is needed in building mode; existing buildings are collected from
          // Facilities below.
          existingHexes = new List<SPos>();      // Send an empty list
          bq = set.ExternalBuildQueue;
          ppt = labor[(int)PopulationManager.LabourTask.ExternalConstruction];
          break;
      }


      // We use these in different ways, so instead of remembering which version of the list is
      // which, let's create a list of positions.
      List<SPos> existingImprovementLocations = new List<SPos>(existingHexes.Count);
      foreach (SPos sq in existingHexes)
      {
        existingImprovementLocations.Add(sq);
      }


      // Check for existing external buildings.
      List<SPos> existingExternalBuildingLocations = new List<SPos>();

      // Squares of existing external buildings. Non-building modes add them to the excluded hexes,
      // and building mode passes them to CreateCardsForExternalBuildings.
      foreach (Facility f in set.Facilities)
      {
        if (f.ExtBuilding != null)
          existingExternalBuildingLocations.Add(f.ExtBuilding.Square);
      }

      List<SPos> allKnownLocationsBelow = new List<SPos>(bq.Items.Count);
      // A running total, so each card shows the turns left for itself plus every earlier item in
      // the queue. For example, items needing 2 and 3 turns show 2 and 5.
      int turns = 0;
      foreach (BuildingQueue.QueueItem qi in bq.Items)
      {
        // First collect all the locations so we can list them as already known traits
        allKnownLocationsBelow.Add(qi.Pos);

        // Calc turns all at once
        turns += qi.GetTurnsLeft(ppt);

        // Now that we know we need to put a card here, let's create one.
        ImprovementCard ic = GetOrCreateImprovementCard();

        // Then, place it on the map
        Vector3 pos = SMap.SquareCenterToWorld(qi.Pos);
        ic.WorldPos = pos;

        // Associate the improvement
        ic.Improvement = qi.Improvement;
        // A stalled queue item shows as Halted; any other queued item shows as Building.
        ic.CurrentStatus = qi.Stalled ? ImprovementCard.Status.Halted : ImprovementCard.Status.Building;

        // The fraction of labour already spent, passed to the card for display.
        float progress = qi.LabourSpent / qi.LabourNeeded;

        // Building-mode cards carry the BuildingType. Other cards carry the improvement potential,
        // and their Building is cleared because the card may be reused.
        if (currentMode == TerrainImprovement.Type.Building)
        {
          ic.Building = qi.Building;
          ImprovementCardHelper.CustomizeCard(ic.gameObject, qi.Building, ic.CurrentStatus, turns, progress, false);
        }
        else
        {
          ic.Building = null;
          ImprovementCardHelper.CustomizeCard(ic.gameObject, qi.Improvement, ic.CurrentStatus, turns, progress, false);
        }

        // Each rebuilt card starts unselected. A reused card may still be marked from an earlier
        // selection.
        ic.Select(false);
      }


      // Copy all the locations we just added, to speed up the next search.
      List<SPos> allKnownHexes = new List<SPos>(allKnownLocationsBelow);

      // Add these to the disallowed locations in the scan.
      if (currentMode == TerrainImprovement.Type.Farm)
        allKnownHexes.Add(set.Square);
      else
        allKnownHexes.AddRange(bannedHexes);


      int newCards = 0;
      // Building mode receives the existing building squares as a separate argument. Other modes
      // add them to the excluded hexes so that nothing else is offered on a building site.
      if (currentMode == TerrainImprovement.Type.Building)
      {
        newCards = CreateCardsForExternalBuildings(set, allKnownHexes, existingExternalBuildingLocations);
      }
      else
      {
        // Add to the disallowed locations in the scan
        allKnownHexes.AddRange(existingExternalBuildingLocations);

        if (currentMode == TerrainImprovement.Type.Road)
        {
          newCards = CreateCardsForPotentialRoads(set, allKnownHexes); 
        }
        else
        {
          newCards = CreateCardsForPotentialImprovements(set, allKnownHexes);
        }
      }

      // The message depends only on new sites. It shows even when cards for queued items are on
      // the map.
      if (newCards == 0)
        ShowMessageForNoActionsAvailable();
      else
        HideTopMessage();
    }




    /// <summary>
    /// Picks the translation key that explains why no new sites exist. For farms the checks run in
    /// order: a missing Agriculture capability, then the farm cap, then a plain lack of sites.
    /// </summary>
    static void ShowMessageForNoActionsAvailable()
    {
      string msg = null;
      if (currentMode == TerrainImprovement.Type.Building)
      {
        msg = "UI No Sites For External Buildings";
      }
      else if (currentMode == TerrainImprovement.Type.Road)
      {
        msg = "UI No Sites For Roads";
      }
      else if (currentMode == TerrainImprovement.Type.Clearing)
      {
        msg = "UI No Sites For Clearing";
      }
      else if (currentMode == TerrainImprovement.Type.Farm)
      {
        Settlement set = CityCommon.CurrentSettlement;

        if (!set.Owner.Capabilities.Has(CapabilityType.Agriculture))
        {
          msg = "UI No Agriculture";
        }
        else if (SettlementHelper.CountFarmHexesExistingOrUnderConstruction(set) >= set.PopManager.TotalPopulation)
        {
          msg = "UI Farm Limit Reached";
        }
        else
        {
          msg = "UI No Sites For Farms";
        }
      }

      ShowTopMessage(TextManager.Translate(msg));

    }



    /// <summary>
    /// Makes one Available card for each (hex, building type) pair that ConstructionHelper allows.
    /// A hex that allows several types gets several cards at the same world position. Returns the
    /// number of cards made, or 0 at once when no type is buildable.
    /// </summary>
    static int CreateCardsForExternalBuildings(Settlement set, List<SPos> disallowedHexes, List<SPos> builtOnHexes)
    {
      int validCount = 0;

      // Get a list of valid building types, given the current settlement state.
      List<BuildingType> valid = ConstructionHelper.GetExternalTypesBuildable(set, set.ExternalBuildQueue);
      if (valid.Count == 0)
        return 0;

      // Determine the hexes that could hold external production.
      List<SPos> potential = ConstructionHelper.GetHexesForPotentialExternalProduction(set);

      // Based on the valid building types, and the valid hexes for these buildings, find all
      // specific instances of building types in a hex that are buildable.
      List<Pair<SPos, BuildingType>> possibilities = ConstructionHelper.GetAllowableExternalBuildings(set, valid, potential);


      // For each possibility, make a card for it.
      foreach (Pair<SPos, BuildingType> p in possibilities)
      {
        // First create the card
        ImprovementCard ic = GetOrCreateImprovementCard();

        // Then, place it on the map
        Vector3 pos = SMap.SquareCenterToWorld(p.first);
        ic.WorldPos = pos;

        // Finally, associate it with the building site.
        ic.Building = p.second;
        ic.Improvement = null;
        ic.CurrentStatus = ImprovementCard.Status.Available;
        // Zero turns and zero progress, because nothing is queued for these sites yet.
        ImprovementCardHelper.CustomizeCard(ic.gameObject, p.second, ic.CurrentStatus, 0, 0f, false);

        ic.Select(false);

        validCount++;
      }

      return validCount;
    }



    /// <summary>
    /// Makes one Available card for each improvable hex that TerrainImprovement returns for the
    /// current mode, and returns the count. Farm cards are limited once the farm count reaches the
    /// population.
    /// </summary>
    static int CreateCardsForPotentialImprovements(Settlement set, List<SPos> disallowedHexes)
    {
      int validCount = 0;

      // Determine these first, to speed up the creation of the cards.
      int minSetRange = (currentMode == TerrainImprovement.Type.Clearing) ? 10 : set.Capabilities.Level(CapabilityType.CityMinRange);


      List<Pair<SPos, TerrainType.ImprovementPotential>> potential = TerrainImprovement.GetImprovableHexes(currentMode, set.Owner, 
        set, set.Square, minSetRange, disallowedHexes);


      // If we are creating farms, and there are enough farms to match the pop, we don't need to create any.
      bool noNewFarms = false;
      // For example, with a population of 5 and 5 farm hexes existing or queued, new farm sites
      // are skipped. Hexes already listed in FarmImprovements still get a card.
      if (currentMode == TerrainImprovement.Type.Farm && SettlementHelper.CountFarmHexesExistingOrUnderConstruction(set) >= set.PopManager.TotalPopulation)
        noNewFarms = true;


      foreach (Pair<SPos, TerrainType.ImprovementPotential> k in potential)
      {
        // If restricted from new farms, skip unless we already own a farm here.
        if (noNewFarms && !set.FarmImprovements.Contains(k.first))
          continue;

        // First create the card
        ImprovementCard ic = GetOrCreateImprovementCard();

        // Then, place it on the map
        Vector3 pos = SMap.SquareCenterToWorld(k.first);
        ic.WorldPos = pos;

        // Finally, associate it with the building site.
        ic.Improvement = k.second;
        ic.Building = null;
        ic.CurrentStatus = ImprovementCard.Status.Available;
        ImprovementCardHelper.CustomizeCard(ic.gameObject, ic.Improvement, ic.CurrentStatus, 0, 0f, false);

        ic.Select(false);

        validCount++;
      }

      return validCount;
    }


    /// <summary>
    /// Makes one Available card for each hex that RoadNetwork offers. Every card shares the single
    /// RoadImprovement potential, and the count is returned.
    /// </summary>
    static int CreateCardsForPotentialRoads(Settlement set, List<SPos> disallowedHexes)
    {
      int validCount = 0;

      List<SPos> potential = RoadNetwork.GetPossibleRoadHexes(set, disallowedHexes);

      foreach (SPos sq in potential)
      {
        // First create the card
        ImprovementCard ic = GetOrCreateImprovementCard();

        // Then, place it on the map
        Vector3 pos = SMap.SquareCenterToWorld(sq);
        ic.WorldPos = pos;

        // Finally, associate it with the building site.
        ic.Improvement = TerrainType.ImprovementPotential.RoadImprovement;
        ic.Building = null;
        ic.CurrentStatus = ImprovementCard.Status.Available;
        ImprovementCardHelper.CustomizeCard(ic.gameObject, ic.Improvement, ic.CurrentStatus, 0, 0f, false);

        ic.Select(false);

        validCount++;
      }

      return validCount;
    }






    // Class methods
    static ImprovementCard GetOrCreateImprovementCard()
    {
      // Reuses the last pooled card when there is one; otherwise it creates a card under
      // worldPanel. Clicked is subscribed only on creation, so reused cards are never subscribed
      // twice.
      ImprovementCard card;

      if (freeCardList.Count == 0)
      {
        // Make a new one
        GameObject go = NGUITools.AddChild(worldPanel);
        go.name = "Improvement Card";
        go.SetLocalZ(10f);

        // Add the card sprites
        ImprovementCardHelper.AddCardSprites(go, -1, true);

        // Make the card and add geometric collider
        card = go.AddComponent<ImprovementCard>();
        BoxCollider col = go.AddComponent<BoxCollider>();
        // The box collider matches the card's width and height, with zero depth, so clicks land on
        // the card's visible area.
        col.size = new Vector3(ImprovementCardHelper.CardWidth, ImprovementCardHelper.CardHeight, 0.0f);

        // Subscribe to its events
        card.Clicked += ic_Clicked;

        // Cards stay fixed at their hex and can't be dragged.
        card.CanDrag = false;
      }
      else
      {
        // Get last one in the free list
        int last = freeCardList.Count - 1;
        card = freeCardList[last];
        // Taking from the end of the list avoids shifting the remaining elements.
        freeCardList.RemoveAt(last);
      }

      // Make sure it's on
      activeCardList.Add(card);
      // Pooled cards were deactivated by ClearCards, so the card and its sprites are switched back
      // on here.
      card.gameObject.EnableObjectAndSprites(true);

      return card;
    }

    static void ClearCards()
    {
      // The selection is dropped but the building panel is not hidden here; callers that need it
      // hidden close it themselves.
      currentlySelectedCard = null;

      foreach (ImprovementCard ic in activeCardList)
      {
        NGUITools.SetActive(ic.gameObject, false);
      }

      // Cards are hidden and kept rather than destroyed, so each rebuild reuses them.
      freeCardList.AddRange(activeCardList);
      activeCardList.Clear();
    }


    static void UpdateAfterCardChange()
    {
      // Labour and settlement details are refreshed before the rebuild, because the turn counts in
      // SetImprovementMarkers depend on the labour allocation.
      CityCommon.UpdateSettlementAfterLaborChange();
      CityCommon.UpdateDetails();

      SetImprovementMarkers();
    }



    #endregion






    #region EVENT HANDLERS


    /// <summary>
    /// Reacts to a card click. The hex is recovered from the card's world position and the queue is
    /// chosen from the improvement type. Building cards toggle the info panel. Available cards
    /// start work. Building or Halted cards are cancelled through Orders. Cards in Existing status
    /// do nothing.
    /// </summary>
    static void ic_Clicked(ImprovementCard ic, bool modifier)
    {

      // Settlement to which the improvement queue belongs
      Settlement s = CityCommon.CurrentSettlement;

      // Which square is it on?
      SPos cPos = SMap.WorldToSquare(ic.WorldPos.x, ic.WorldPos.z);

      // What queue is it in?
      BuildingQueue bq = null;

      // A card with no improvement is a building card and uses the external build queue.
      if (ic.Improvement != null)
      {
        // If the card is for a clearance, farm, or road, we can cancel it with one message.
        // buildings have to be done from the dialog.
        switch (ic.Improvement.ImprovementType)
        {
          case TerrainImprovement.Type.Farm:
            bq = s.FarmImprovementQueue;
            break;

          case TerrainImprovement.Type.Clearing:
            bq = s.ClearanceImprovementQueue;
            break;

          case TerrainImprovement.Type.Road:
            bq = s.RoadImprovementQueue;
            break;
        }
      }
      else
      {
        bq = s.ExternalBuildQueue;
      }


      // Keep track of whether we need to update everything else
      bool madeChange = false;
      // An Available card starts work: through an order in game, or by direct edits in the editor.
      if (ic.CurrentStatus == ImprovementCard.Status.Available)
      {
        // (1) If the card was not started, initiate its construction

        if (ic.Improvement == null)    // Assume external building
        {
          // External here. This opens or closes a new panel, so it doesn't make a change.
          if (ic == currentlySelectedCard)
          {
            ic.Select(false);
            CloseExtBuildingPanel();
          }
          else
            OpenExtBuildingPanel(ic);

        }
        else
        {
          // In Game
          if (GameController.InGame)
          {
            // In game the change goes through Orders rather than editing the settlement directly.
            Orders.ImproveHex(s.Owner, cPos, ic.Improvement, s);
          }
          else
          {
            // In the editor the improvement is added at once. The world marking and the
            // food-producing hexes are refreshed here because no order will do it.
            s.AddExternalImprovement(cPos, ic.Improvement);
            ScenarioEditor.NoteDataChanged();
            GameWorldController.MarkHexUnderImprovement(cPos, false);
            s.PopManager.UpdateFoodProductionHexes();
            madeChange = true;
          }

          madeChange = true;
        }


      }
      else if (ic.CurrentStatus != ImprovementCard.Status.Existing)
      {
        // (2) If the card is in construction or halted, cancel the queue item

        if (ic.Improvement == null)    // Assume external building
        {
          // External here. This opens or closes a new panel, so it doesn't make a change.
          if (ic == currentlySelectedCard)
          {
            ic.Select(false);
            CloseExtBuildingPanel();
          }
          else
            OpenExtBuildingPanel(ic);
        }
        else
        {

          // Find the queue item corresponding to it.
          BuildingQueue.QueueItem qi = bq.Items.Find(x => x.Pos == cPos);
          if (qi != null)
          {
            Orders.CancelQueuedItem(s.Owner, s, qi);
            madeChange = true;
          }
        }
      }

      // Every improvement change in this handler leads to one refresh of labour, details and
      // cards.
      if (madeChange)
        UpdateAfterCardChange();
    }



    #endregion


    #region ADVANCED DETAILS CONTROL BUTTONS

    static void ModeButtonHandler(GameObject go)
    {
      ButtonColorHelper colorHelp = go.GetComponent<ButtonColorHelper>();
      // A button showing disabled colours ignores the click, and no sound plays.
      if (colorHelp != null && colorHelp.DisabledColorsActive)
        return;

      Sound2D.PlayUI("DefaultButton");

      // Close any open panel
      CloseExtBuildingPanel();

      // Determine which mode they're setting
      if (go == bottomFarmButton || go == topFarmButton)
      {
        SetCurrentMode(TerrainImprovement.Type.Farm);
      }
      else if (go == bottomRoadButton || go == topRoadButton)
      {
        SetCurrentMode(TerrainImprovement.Type.Road);

      }
      else if (go == bottomClearButton || go == topClearButton)
      {
        SetCurrentMode(TerrainImprovement.Type.Clearing);
      }
      else if (go == bottomBuildingButton || go == topBuildingButton)
      {
        SetCurrentMode(TerrainImprovement.Type.Building);
      }
    }



    /// <summary>
    /// Builds the building on the selected card. In game it queues an order; in the editor it adds
    /// or upgrades the building at once. It then closes the panel and refreshes labour, details,
    /// the money display and the cards.
    /// </summary>
    static void ConstructButtonHandler(GameObject go)
    {
      Sound2D.PlayUI("DefaultButton");

      ImprovementCard ic = currentlySelectedCard;
      Settlement set = CityCommon.CurrentSettlement;
      SPos icPos = SMap.WorldToSquare(ic.WorldPos.x, ic.WorldPos.z);

      if (GameController.InGame)
        Orders.QueueExternalBuilding(set.Owner, set, ic.Building, icPos);
      else
      {
        // A building type with no UpgradeTo is added as a new building; otherwise the building at
        // the site is upgraded.
        if (ic.Building.UpgradeTo == null)
          set.AddExternalBuilding(ic.Building, icPos);
        else
          set.UpgradeBuilding(ic.Building, icPos);

        ScenarioEditor.NoteDataChanged();
      }

      ic.Select(false);
      CloseExtBuildingPanel();
      CityCommon.UpdateSettlementAfterLaborChange();
      CityCommon.UpdateDetails();
      // The money display is refreshed for the current player after the order or the edit.
      CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
      SetImprovementMarkers();

    }


    /// <summary>
    /// Cancels the construction on the selected card. When the item is paid for and labour has been
    /// spent, a confirmation with the no-refund message appears and the cancel waits for the
    /// answer; otherwise it happens at once.
    /// </summary>
    static void CancelButtonHandler(GameObject go)
    {
      Sound2D.PlayUI("DefaultButton");

      ImprovementCard ic = currentlySelectedCard;

      BuildingQueue.QueueItem qi = FindConstructionQueueItemForBuildingCard(ic);
      if (qi.PaidFor && qi.LabourSpent > 0)
      {
        ConfirmationBox.OpenSmallYesNo(ic.Building.ScreenName, TextManager.Translate("UI Confirm Cancel Construction No Refund"), ConfirmCancelConstructionCallback);
        return;
      }

      ic.Select(false);
      CancelBuildingImprovement(ic);
      CloseExtBuildingPanel();
    }


    /// <summary>
    /// Acts on whichever card is selected when the answer arrives, and only when the answer is yes.
    /// </summary>
    static void ConfirmCancelConstructionCallback(bool ok)
    {
      if (ok)
      {
        ImprovementCard ic = currentlySelectedCard;
        ic.Select(false);
        CancelBuildingImprovement(ic);
        CloseExtBuildingPanel();
      }
    }


    /// <summary>
    /// Deselects the card and hides the building panel and any details panel.
    /// </summary>
    static void CloseExternalButtonHandler(GameObject go)
    {
      Sound2D.PlayUI("DefaultClosePanel");

      currentlySelectedCard.Select(false);
      CloseExtBuildingPanel();
    }


    /// <summary>
    /// Toggles the details panel under the building panel.
    /// </summary>
    static void ExternalAdvancedDetailsButtonHandler(GameObject go)
    {
      if (advancedDetailsOpen)
        CloseAdvancedDetails();
      else
        OpenAdvancedDetails();
    }



    /// <summary>
    /// Shows or hides a mode button's tooltip. Disabled Clear and Road buttons show the technology
    /// they need. Disabled Farm or Building buttons show nothing. Enabled buttons show their mode
    /// text with the first line as a heading.
    /// </summary>
    static void ModeButtonToolTipHandler(GameObject go, bool show)
    {
      if (!show)
      {
        OETooltip.Hide();
        return;
      }

      string ttText = null;
      bool buttonActive = false;

      // Some buttons do not always show tooltips
      ButtonColorHelper colorHelp = go.GetComponent<ButtonColorHelper>();
      if (colorHelp != null && colorHelp.DisabledColorsActive)
      {
        if (go == topClearButton || go == bottomClearButton)
          ttText = "TT Need Tech To Clear";
        else if (go == topRoadButton || go == bottomRoadButton)
          ttText = "TT Need Road Tech";

      }
      else
      {

        buttonActive = true;

        // Farms, Roads, and Clearing buttons have specific tooltips
        if (go == topClearButton || go == bottomClearButton)
          ttText = "TT Mode Clear Land New";
        else if (go == topRoadButton || go == bottomRoadButton)
          ttText = "TT Mode Build Roads New";
        else if (go == topFarmButton || go == bottomFarmButton)
          ttText = "TT Mode Build Farms New";
        else if (go == topBuildingButton || go == bottomBuildingButton)
          ttText = "TT Mode External Buildings New";
      }



      if (ttText != null)
      {
        ttText = TextManager.Translate(ttText);
        if (buttonActive)
          OETooltip.ShowFirstLineAsHeading(ttText);
        else
          OETooltip.ShowText(ttText);
      }
    }



    #endregion







    #region EXTERNAL BUILDING PANEL



    /// <summary>
    /// The flag check prevents a second open sound and a second placement while the panel is
    /// already open.
    /// </summary>
    static void OpenAdvancedDetails()
    {
      if (!advancedDetailsOpen)
      {
        advancedDetailsOpen = true;
        Sound2D.PlayUI("DefaultOpenPanel");

        SetAdvancedDetails();        
      }
    }

    /// <summary>
    /// Closes the details panel only when this screen marked it open, and clears the flag.
    /// </summary>
    static void CloseAdvancedDetails()
    {
      if (advancedDetailsOpen)
      {
        advancedDetailsOpen = false;
        Sound2D.PlayUI("DefaultClosePanel");

        ExternalBuildingDetailsPanel.Close();
      }
    }


    /// <summary>
    /// Opens the details panel for the selected card's building, placed under the building panel.
    /// </summary>
    static void SetAdvancedDetails()
    {
      // Get the building to whom this card belongs
      BuildingType bt = currentlySelectedCard.Building;

      // Get the position of the extension panel.
      Vector3 pos = extBuildingDescriptionPanel.transform.localPosition;
      // For example, a building panel at y 100 with a height of 400 and an offset of 20 puts the
      // details panel at y -280.
      pos.y -= extBuildingPanelHeight;
      pos.y += extBuildingPanelOffset;

      ExternalBuildingDetailsPanel.Open(pos, CityCommon.CurrentSettlement, bt);
    }



    /// <summary>
    /// Closes the details panel but keeps advancedDetailsOpen set, so OpenExtBuildingPanel reopens
    /// it the next time a building panel opens.
    /// </summary>
    static void HideAdvancedDetails()
    {
      if (advancedDetailsOpen)
        ExternalBuildingDetailsPanel.Close();
    }


    #endregion







    #region MODES & MESSAGES



    static void SetCurrentMode(TerrainImprovement.Type newMode)
    {
      // The mode is stored first, because SetImprovementMarkers and SetModeSelectedButton both
      // read it.
      currentMode = newMode;

      CloseExtBuildingPanel();
      SetImprovementMarkers();
      SetModeSelectedButton();
    }





    /// <summary>
    /// Returns whether a mode's button should look enabled. The editor allows every mode. Road
    /// needs the RoadBuilding capability. Clearing needs at least one clearing potential whose
    /// technology requirements the owner all meets; other requirement kinds are ignored. Farm and
    /// Building are always allowed.
    /// </summary>
    static bool ModeAllowed(TerrainImprovement.Type testMode)
    {
      if (GameController.InEditor)
        return true;

      Player share = CityCommon.CurrentSettlement.Owner;

      if (testMode == TerrainImprovement.Type.Road)
      {
        return share.Capabilities.Has(CapabilityType.RoadBuilding);
      }
      else if (testMode == TerrainImprovement.Type.Clearing)
      {
        foreach (TerrainType.ImprovementPotential imp in TerrainType.ImprovementPotential.ImprovementsList)
        {
          // To be valid, there can be no unmet tech requirements. Get all the tech requirements.
          if (imp.ImprovementType == TerrainImprovement.Type.Clearing)
          {
            // For example, a clearing potential with no technology requirements gives an empty
            // list here, and the check below then allows clearing.
            List<Requirement> techs = imp.Requirements.FindAll(x => x is RequireTechnology);
            if (!techs.Exists(x => !share.TechManager.HasTechnology((x as RequireTechnology).Item)))
              return true;
          }
        }
        return false;
      }

      return true;
    }




    static void ShowTopMessage(string msg)
    {
      // If we got an empty string, the message will be hidden
      if (string.IsNullOrEmpty(msg))
      {
        NGUITools.SetActive(topMessageBox, false);
        return;
      }

      UILabel label = topMessageBox.GetComponentInChild<UILabel>(true);

      label.text = msg;
      // ProcessText updates the label's layout right after the text changes.
      label.ProcessText();
      NGUITools.SetActive(topMessageBox, true);

    }


    static void HideTopMessage()
    {
      ShowTopMessage(string.Empty);
    }


    #endregion




    #region BUTTON STATUS




    static void SetModeSelectedButton()
    {
      // Both button sets are updated, so the highlight stays right when EnablePanels shows the
      // other set.
      SetSelectedSpriteOnButton(bottomFarmButton, (currentMode == TerrainImprovement.Type.Farm));
      SetSelectedSpriteOnButton(topFarmButton, (currentMode == TerrainImprovement.Type.Farm));

      SetSelectedSpriteOnButton(bottomRoadButton, (currentMode == TerrainImprovement.Type.Road));
      SetSelectedSpriteOnButton(topRoadButton, (currentMode == TerrainImprovement.Type.Road));

      SetSelectedSpriteOnButton(bottomClearButton, (currentMode == TerrainImprovement.Type.Clearing));
      SetSelectedSpriteOnButton(topClearButton, (currentMode == TerrainImprovement.Type.Clearing));
      
      SetSelectedSpriteOnButton(bottomBuildingButton, (currentMode == TerrainImprovement.Type.Building));
      SetSelectedSpriteOnButton(topBuildingButton, (currentMode == TerrainImprovement.Type.Building));
    }


    static void SetSelectedSpriteOnButton(GameObject button, bool active)
    {
      // Buttons without a "Selected" child are left as they are.
      GameObject child = button.GetChildByName("Selected", false);
      if (child != null)
        NGUITools.SetActive(child, active);
    }





    static void SetModeButtonDisabled()
    {
      // Farm and Building always pass ModeAllowed, so only the Road and Clearing buttons can get
      // disabled colours.
      SetDisabledColorsOnButton(bottomFarmButton, !ModeAllowed(TerrainImprovement.Type.Farm));
      SetDisabledColorsOnButton(topFarmButton, !ModeAllowed(TerrainImprovement.Type.Farm));

      SetDisabledColorsOnButton(bottomRoadButton, !ModeAllowed(TerrainImprovement.Type.Road));
      SetDisabledColorsOnButton(topRoadButton, !ModeAllowed(TerrainImprovement.Type.Road));

      SetDisabledColorsOnButton(bottomClearButton, !ModeAllowed(TerrainImprovement.Type.Clearing));
      SetDisabledColorsOnButton(topClearButton, !ModeAllowed(TerrainImprovement.Type.Clearing));

      SetDisabledColorsOnButton(bottomBuildingButton, !ModeAllowed(TerrainImprovement.Type.Building));
      SetDisabledColorsOnButton(topBuildingButton, !ModeAllowed(TerrainImprovement.Type.Building));
    }



    static void SetDisabledColorsOnButton(GameObject go, bool useDisabledColors)
    {
      // SetColors takes true for normal colours, so the flag is negated. Buttons without a
      // ButtonColorHelper are left as they are.
      ButtonColorHelper colorHelp = go.GetComponent<ButtonColorHelper>();
      if (colorHelp != null)
        colorHelp.SetColors(!useDisabledColors);
    }




    #endregion






    #region EXTERNAL PANEL METHODS



    // A card may be for a new building, for one under construction, or for one in construction but that is
    // stalled, so we need to check for all states. We don't check for EXISTING since the card is never clicked.

    static void OpenExtBuildingPanel(ImprovementCard ic)
    {
      // The previous card is deselected first, so only one card is highlighted while the panel
      // shows.
      if (currentlySelectedCard != null)
        currentlySelectedCard.Select(false);

      // Set the panel as open at this time
      currentlySelectedCard = ic;
      ic.Select(true);
            
      Settlement owner = CityCommon.CurrentSettlement;

      // Set the panel active
      NGUITools.SetActive(extBuildingDescriptionPanel, true);

      // An Available card shows the construct button and hides cancel. A queued card shows cancel
      // instead.
      if (ic.CurrentStatus == ImprovementCard.Status.Available)
      {
        SetDescriptionInfo(ic.Building);

        NGUITools.SetActive(constructExternalButton.gameObject, true);
        NGUITools.SetActive(cancelExternalButton.gameObject, false);

        int price = ConstructionHelper.GetConstructionCostAt(ic.Building, owner);
        bool affordable = owner.Owner.CanAfford(price);

        // Can afford anything with some money already invested
        if (owner.ExternalBuildQueue.Items.Count > 0)
          affordable = true;

        // Can always afford in editor mode
        if (GameController.InEditor)
          affordable = true;

        // The construct button is enabled when the player can pay the cost at this settlement,
        // when the external queue already holds any item, or in the editor. For example, a price
        // of 200 with 150 gold and an empty queue disables it.
        constructExternalButton.isEnabled = affordable;
      }
      else
      {
        SetDescriptionInfo(ic.Building);

        NGUITools.SetActive(constructExternalButton.gameObject, false);
        NGUITools.SetActive(cancelExternalButton.gameObject, true);
      }


      // Move it to the correct position: to the right of the card, or to its left, if the card is on the right
      // side of the screen.
      Vector3 viewPoint = CreateHUD.cameraObject.camera.WorldToViewportPoint(ic.transform.position);
      float icLocW = ic.transform.localPosition.x;
      float locW;
      // A card in the left half of the viewport gets the panel on its right, otherwise on its
      // left. With a card width of 100 and a panel width of 300, the panel's centre is 50 + 10 +
      // 150 = 210 units from the card's.
      if (viewPoint.x < 0.5f)
        locW = icLocW + ImprovementCardHelper.CardWidth / 2 + 10 + extBuildingPanelWidth / 2;
      else
        locW = icLocW - (ImprovementCardHelper.CardWidth / 2 + 10 + extBuildingPanelWidth / 2);

      // Place it relative to the card's height, accounting for the background offset
      float locH = ic.transform.localPosition.y;
      // With the two offset lines together, locH is the card's y plus half the panel height.
      locH += extBuildingPanelHeight / 2 - extBuildingPanelOffset;
      locH += extBuildingPanelOffset;

      // Keep the caption and buttons visible against screen bounds.
      int height = Screen.height / 2;
      // For example, on an 800-pixel screen locH is capped at 300. With a panel height of 400 it
      // is raised to at least 150. The raise comes second, so it wins when the two bounds cross.
      if (locH > height/*half of window height*/- 100)
        locH = height - 100;

      if (locH < extBuildingPanelHeight + 150 - height/*half of window - height*/)
        locH = extBuildingPanelHeight + 150 - height;

      locH -= extBuildingPanelOffset;

      // The background offset is removed last. If the details flag is still set, the details panel
      // is then placed again under the panel's new position.
      extBuildingDescriptionPanel.transform.localPosition = new Vector3(locW, locH, 0);

      // If we have the panel open, reset it
      if (advancedDetailsOpen)
        SetAdvancedDetails();

    }



    /// <summary>
    /// Clears the selection reference and hides the panel. The card's highlight is left alone, so
    /// callers deselect the card themselves.
    /// </summary>
    static void CloseExtBuildingPanel()
    {
      currentlySelectedCard = null;
      NGUITools.SetActive(extBuildingDescriptionPanel, false);

      if (advancedDetailsOpen)
        HideAdvancedDetails();
    }



    /// <summary>
    /// Fills the building panel from the building type. The cost is computed for the current
    /// settlement. The five effect icons are always hidden.
    /// </summary>
    static void SetDescriptionInfo(BuildingType bt)
    {
      // Reset the scroll view before changing the description label.
      UIScrollView sv = extBuildingDescLabel.transform.parent.GetComponent<UIScrollView>();
      // The scroll view is reset before and after the text changes, so a long description starts
      // at its top.
      sv.ResetPosition();

      // Text labels
      extBuildingDescLabel.text = bt.Description;
      extBuildingNameLabel.text = bt.ScreenName;
      extBuildingTurnsLabel.text = bt.MinTurns.ToString();
      extBuildingUpkeepLabel.text = bt.Upkeep.ToString();
      extBuildingCostLabel.text = ConstructionHelper.GetConstructionCostAt(bt, CityCommon.CurrentSettlement).ToString();

      // Cost and turns sprites
      extBuildingTurnsSprite.enabled = true;
      extBuildingCostSprite.enabled = true;
      for (int i = 0; i < extBuildingEffectIcons.Length; i++)
        extBuildingEffectIcons[i].enabled = false;
                

      // Back to the beginning
      sv.ResetPosition();
    }





    #endregion




    #region CANCEL IMPROVEMENT




    /// <summary>
    /// Cancels the queued external building through Orders when one is found at the card's hex. The
    /// labour, details and cards are refreshed either way.
    /// </summary>
    static void CancelBuildingImprovement(ImprovementCard ic)
    {
      Settlement set = CityCommon.CurrentSettlement;
      BuildingQueue.QueueItem qi = FindConstructionQueueItemForBuildingCard(ic);

      if (qi != null)
        Orders.CancelQueuedItem(set.Owner, set, qi);

      UpdateAfterCardChange();
    }



    /// <summary>
    /// Matches by hex position in the external build queue. Returns the first item at that hex, or
    /// null when none is there.
    /// </summary>
    static BuildingQueue.QueueItem FindConstructionQueueItemForBuildingCard(ImprovementCard ic)
    {
      SPos icPos = SMap.WorldToSquare(ic.WorldPos.x, ic.WorldPos.z);
      BuildingQueue.QueueItem qi = CityCommon.CurrentSettlement.ExternalBuildQueue.Items.Find(x => x.Pos == icPos);
      return qi;
    }



    #endregion
  }
}
