/*
 * Builds the heading and body strings for tooltips about things on the game map, plus a few
 * standalone stat tooltips. ShowMapItemToolTip is the entry point: it asks UIHelper what lies
 * under the mouse and dispatches on the object's runtime type. Each builder returns body text,
 * fills the heading through an out parameter, and the pair goes to the tooltip widget. With no
 * object under the mouse, it falls back to describing the terrain, which also appends trade route
 * lines. The builders read the current player from GameController, and several treat a null
 * current player as having no faction. Text comes from TextManager keys, with numbers and relation
 * colours wrapped by GameTextHelper.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Contains various bits of code that creates the actual text of tooltips.
    /// </summary>
    static class ToolTipHelper
    {
        /// <summary>
        /// Returns true when a tooltip was shown. Object types are tested in order and the first
        /// match wins. An object of an unhandled type still shows a placeholder and counts as
        /// shown. Terrain is described only during the player's turn phase or when no game is
        /// running, and only if the terrain builder returns non-null.
        /// </summary>
        public static bool ShowMapItemToolTip(Vector2 mousePosition)
        {
            bool showingToolTip = false;

            string toolTipText;
            string heading;

            // Check if over a map object
            object mapObject = UIHelper.GetObjectAt(mousePosition);
            if (mapObject != null)
            {
                // Is this over a unit?
                if (mapObject is UnitStack)
                {
                    UnitStack stack = mapObject as UnitStack;
                    toolTipText = GetStackToolTipText(stack, out heading);
                    // The stack builder returns the body text and sets the heading, which may be a
                    // bare faction name when there is no current player.
                    Custom.NGUI.OETooltip.Show(heading, toolTipText);
                }
                else if (mapObject is GameUnit)
                {
                    GameUnit gu = mapObject as GameUnit;
                    // A single unit is passed to the widget as it is, so its content is built by
                    // the widget overload rather than by a heading and text pair from this class.
                    Custom.NGUI.OETooltip.Show(gu);
                }
                else if (mapObject is SpriteMarker)
                {
                    SpriteMarker sp = mapObject as SpriteMarker;
                    toolTipText = GetSpriteMarkerToolTip(sp, out heading);
                    Custom.NGUI.OETooltip.Show(heading, toolTipText);
                }
                else if (mapObject is SettlementAvatar)
                {
                    SettlementAvatar sa = mapObject as SettlementAvatar;
                    toolTipText = GetSettlementTabToolTipText(sa, out heading);
                    Custom.NGUI.OETooltip.Show(heading, toolTipText);
                }
                else
                {
                    // Placeholder for any map object type not matched above; showingToolTip is
                    // still set to true after this branch.
                    toolTipText = "### Unknown Object ###";
                    Custom.NGUI.OETooltip.ShowText(toolTipText);
                }
                showingToolTip = true;
            }

            // No map object, see if over the map with terrain to describe
            else if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn ||
                !GameController.InGame)
            {
                // The terrain builder returns null when the cursor is off the map or, under fog of
                // war, on an unexplored square. In that case nothing is shown and false is
                // returned.
                toolTipText = GetToolTipForTerrain(out heading);
                if (toolTipText != null)
                {
                    Custom.NGUI.OETooltip.Show(heading, toolTipText);
                    showingToolTip = true;
                }
            }

            return showingToolTip;
        }

        /// <summary>
        /// For the current player's own settlement, builds a relation-coloured heading by level and
        /// a body with population, income, peasant unrest, noble unrest, an optional unrest warning
        /// and a click hint. For anyone else's settlement, the heading gives the level name, the
        /// owner's faction and the relation, and the body gives only population; with no current
        /// player the body stays empty. In both cases, terror details are appended when the terror
        /// level is above zero.
        /// </summary>
        private static string GetSettlementTabToolTipText(SettlementAvatar sa, out string heading)
        {
            string toolTip = string.Empty;
            heading = string.Empty;

            Settlement s = sa.Settlement;
            Player oper = s.Owner;
            // Level 0 is treated as a town and 1 as a city; any other value, including negatives
            // and values above 2, falls to the large-city key in both branches below.
            int level = s.SettlementDescription.Level;
            Player uiPlayer = GameController.CurrentPlayer;

            // One colour is used for every number in the body, so the values stand out from the
            // translated labels.
            Color32 numberCol = UISettings.Instance.ToolTipNumberColor;

            // Our settlement
            if (oper == GameController.CurrentPlayer)
            {
                // Heading
                if (level == 0)
                    heading = "TT Your Town";
                else if (level == 1)
                    heading = "TT Your City";
                else
                    heading = "TT Your Large City";
                // The key is chosen first and translated once, after the level test.
                heading = TextManager.Translate(heading);

                // Here uiPlayer and oper are the same player, so this is the colour the
                // relationship helper gives a player for itself.
                Color32 relCol = GameTextHelper.GetColorForRelationship(uiPlayer, oper);
                heading = GameTextHelper.WrapTextInColor(heading, relCol);


                // Simple info about the city
                toolTip =
                    TranslateAndColorNumber("TT SetTab Population", s.PopManager.TotalPopulation, numberCol) + "\n" +
                    TranslateAndColorNumber("TT SetTab Income", s.GetTotalIncome(false), numberCol) + "\n" +
                    TranslateAndColorNumber("TT SetTab Peasant Unrest", s.Unrest.PeasantUnrest, numberCol) + "\n" +
                    TranslateAndColorNumber("TT SetTab Noble Unrest", s.Unrest.NobleUnrest, numberCol) + "\n";


                // Unrest
                if (s.Unrest.AnyNobleEffects() || s.Unrest.AnyPeasantEffects())
                    toolTip += TextManager.Translate("TT SetTab Unrest Problems") + "\n";

                // Only the owner's tooltip gets the open hint, placed after a blank line.
                toolTip += "\n" + TextManager.Translate("TT Click of Tap to open");
            }

            // Other player's settlement
            else
            {
                // Name of level
                string level_name = null;
                if (level == 0)
                    level_name = "TT Others Town";
                else if (level == 1)
                    level_name = "TT Others City";
                else
                    level_name = "TT Others Large City";
                // The translated level name is either the whole heading (no current player) or is
                // prefixed to the coloured faction text.
                level_name = TextManager.Translate(level_name);

                // Relations
                if (uiPlayer == null)
                {
                    // No faction so can't get relations
                    heading = level_name;
                }
                else
                {
                    // The relation key is computed from uiPlayer's point of view, which is why
                    // this branch requires a non-null uiPlayer. The key stays untranslated until
                    // basicText is built.
                    string relationsText = GetRelationsText(oper, uiPlayer);

                    Color32 relCol = GameTextHelper.GetColorForRelationship(uiPlayer, oper);

                    // [b] and [/b] are bold markup inside the tooltip text; the relation follows
                    // in brackets, e.g. a bold faction name followed by its translated relation.
                    string basicText = "[b]" + oper.Faction.FullName +
                        "[/b] (" + TextManager.Translate(relationsText) + ")";

                    heading = level_name + " " + GameTextHelper.WrapTextInColor(basicText, relCol);
                    // Foreign settlements reveal only population; income and unrest are left out.
                    toolTip = TranslateAndColorNumber("TT SetTab Population", s.PopManager.TotalPopulation, numberCol);
                }
            }


            // Terror
            if (s.TerrorTracker.GetTerrorLevel() > 0)
            {
                // The surrender chance is a fraction scaled to percent and truncated by the int
                // cast, e.g. 0.375 shows as 37. When the body was empty (no current player), the
                // text starts with the blank lines added here.
                toolTip += "\n\n" + TextManager.TranslateFormatted("TT Settlement Surrender Text", (int)(TerrorTracker.GetSurrendorChance(s) * 100));
                toolTip += "\n";

                // Each applicable terror factor adds its own line, so several can appear together.
                if (s.TerrorTracker.AffectedByFactor(TerrorTracker.TerrorEffects.DestroyedCity))
                    toolTip += "\n" + TextManager.Translate("TT Terror Factors 1");
                if (s.TerrorTracker.AffectedByFactor(TerrorTracker.TerrorEffects.TerrorProjectiles))
                    toolTip += "\n" + TextManager.Translate("TT Teror Factors 2");
                if (s.TerrorTracker.AffectedByFactor(TerrorTracker.TerrorEffects.TerrorUnits))
                    toolTip += "\n" + TextManager.Translate("TT Teror Factors 3");
                if (s.TerrorTracker.AffectedByFactor(TerrorTracker.TerrorEffects.Siege))
                    toolTip += "\n" + TextManager.Translate("TT Terror Factors 4");

                // Searches every leader for the highest virtue among those on the settlement's
                // square. Starting at -1 lets a virtue of 0 qualify, but a leader whose virtue is
                // -1 or lower is never picked. Because only a strictly greater value replaces the
                // current pick, ties keep the first leader in list order.
                Leader biggestVirtue = null;
                int highestVirtue = -1;

                foreach (Leader le in Leader.Leaders)
                {
                    if (le.Square == s.Square)
                    {
                        if (le.Virtue > highestVirtue)
                        {
                            highestVirtue = le.Virtue;
                            biggestVirtue = le;
                        }
                    }
                }

                // The virtue line appears only when some leader stands on the settlement's square.
                if (biggestVirtue != null)
                    toolTip += "\n\n" + TextManager.TranslateFormatted("TT Terror Factors 5", biggestVirtue.Name);
            }


            return toolTip;
        }

        /// <summary>
        /// Produces "Label: N" with the translated label and the number wrapped in the given
        /// colour; callers pass a Color32, which Unity converts implicitly to Color.
        /// </summary>
        private static string TranslateAndColorNumber(string untranslatedText, int num, Color col)
        {
            string s = TextManager.Translate(untranslatedText) + ": " + GameTextHelper.WrapTextInColor(num.ToString(), col);
            return s;
        }

        /// <summary>
        /// Chooses heading and body from the marker's tag. Battle-in-progress markers get a heading
        /// only. Mission markers take both strings from the matching reminder message. Resource,
        /// found-settlement and encounter markers delegate to their own lookups. The result can be
        /// empty, and it stays null for an encounter marker whose hex has no encounter.
        /// </summary>
        private static string GetSpriteMarkerToolTip(SpriteMarker sp, out string heading)
        {
            string toolTip = null;
            heading = string.Empty;
            // The tag is cast to SpriteMarkerTag; any value not named in a case reaches the
            // default placeholder.
            UIHelper.SpriteMarkerTag tag = (UIHelper.SpriteMarkerTag)sp.tag;
            switch (tag)
            {
                case UIHelper.SpriteMarkerTag.battleInProgressTag:
                    heading = TextManager.Translate("TT Battle In Progress");
                    toolTip = string.Empty;
                    break;
                case UIHelper.SpriteMarkerTag.battleLocationTag:
                    heading = TextManager.Translate("TT Battle Location Marker");
                    toolTip = TextManager.Translate("TT Battle Location Marker Desc");
                    break;
                case UIHelper.SpriteMarkerTag.missionLocationTag:
                    toolTip = string.Empty;

                    // Find this mission message
                    PlayerMissionReminderMessage mmmsg = null;
                    // Every message of the current player is scanned without breaking, so if
                    // several reminder messages share the marker's hex, the last one wins.
                    foreach (EventMessage em in GameController.CurrentPlayer.Messages)
                    {
                        if (em is PlayerMissionReminderMessage &&
                            (em as PlayerMissionReminderMessage).Position == sp.hex)
                        {
                            mmmsg = em as PlayerMissionReminderMessage;
                        }
                    }

                    // Get tooltip from message
                    if (mmmsg != null)
                    {
                        // Title and text come straight from the message, with no translation here.
                        heading = mmmsg.msgTitle;
                        toolTip = mmmsg.msgText;
                    }
                    break;
                case UIHelper.SpriteMarkerTag.foundSettlementsTag:
                    heading = TextManager.Translate("TT Found Settlement Marker");
                    toolTip = GetFoundSettlementMarkerTT(sp.hex);
                    break;
                case UIHelper.SpriteMarkerTag.resourceMarkersTag:
                    // A resource marker with no resource in its hex logs an error and shows a
                    // fixed debug heading with an empty body.
                    MapResourceInstance mir = MapResourceInstance.GetResourceInHex(sp.hex);
                    if (mir == null)
                    {
                        heading = "Sprite resource marker, but no resource in hex";
                        toolTip = string.Empty;
                        MyDebug.Error("UI", "Resource marker in hex, but no resource at " + sp.hex);
                    }
                    else
                    {
                        heading = mir.Resource.ScreenName;
                        toolTip = GetMapResourceTT(mir);
                    }
                    break;
                case UIHelper.SpriteMarkerTag.encounterMarkersTag:
                    // When the hex holds no encounter, the heading stays empty and the body stays
                    // null.
                    MapEncounterInstance mei = MapEncounterInstance.GetEncounterInHex(sp.hex);
                    if (mei != null)
                    {
                        heading = TextManager.Translate("TT Encounter Site");
                        // A TurnFirstVisited of -1 is taken as never visited. Both that case and a
                        // first visit this turn show the plain instructions; otherwise the
                        // remaining turns are shown.
                        if (mei.TurnFirstVisited == -1 ||
                            mei.TurnFirstVisited == GameController.CurrentTurn)
                        {
                            toolTip = mei.EncounterType.ToolTipText + "\n\n" +
                                TextManager.Translate("TT Encounter Instructions");
                        }
                        else
                        {
                            // Turns left = first visit + persistence - current turn; e.g. first
                            // visited on turn 10, persisting 5 turns, now turn 12 gives 3.
                            int daysLeft = mei.TurnFirstVisited + mei.EncounterType.TurnsToPersistAfterVisit -
                                GameController.CurrentTurn;
                            toolTip = mei.EncounterType.ToolTipText + "\n\n" +
                                TextManager.TranslateFormatted("TT Encounter Instructions 2", daysLeft);
                        }
                    }
                    break;
                default:
                    heading = "### Unknown Marker ###";
                    toolTip = string.Empty;
                    break;
            }
            return toolTip;
        }

        /// <summary>
        /// Starts from the resource description key "MR &lt;ID&gt; Desc", formatted with the
        /// resource's value. For network resources, it then appends what the matching trade network
        /// supplies and what it demands.
        /// </summary>
        private static string GetMapResourceTT(MapResourceInstance mir)
        {
            // Start with translated, but unformatted description of resource
            string s = TextManager.TranslateFormatted("MR " + mir.Resource.ID + " Desc", mir.Resource.Value);

            // Add details of trade networks
            if (mir.Resource.UseType == MapResource.Use.Network)
            {
                // Find the network
                ResourceTradeNetwork network = ResourceTradeNetwork.Networks.Find(x => x.ResourceID == mir.Resource.ID);
                // Find returns the first network whose ResourceID matches; if none matches, only
                // the description is returned.
                if (network != null)
                {
                    // Supplier
                    if (network.ItemsSupplied.Count > 0)
                    {
                        // Supplied item names follow the header on the same line, each preceded by
                        // a space.
                        s += "\n\n" + TextManager.Translate("TT Trade Network Supply");
                        foreach (TradeItem ii in network.ItemsSupplied)
                            s += " " + ii.ScreenName;
                    }

                    // Consumers
                    if (network.ItemsRequired.Count > 0)
                    {
                        // Find lowest level of consumer
                        string buildingName = "?";
                        // Takes the first level-0 building type with the TradeDistance capability,
                        // in whatever order the dictionary's Values enumerate. "?" remains if no
                        // type qualifies.
                        foreach (BuildingType bt in BuildingType.Types.Values)
                        {
                            if (bt.Has(CapabilityType.TradeDistance) && bt.BuildingLevel == 0)
                            {
                                buildingName = bt.ScreenName;
                                break;
                            }
                        }

                        // The chosen building name fills the demand text, and the required item
                        // names follow, space-separated.
                        s += "\n\n" + TextManager.TranslateFormatted("TT Trade Network Demand", buildingName);
                        foreach (TradeItem ii in network.ItemsRequired)
                            s += " " + ii.ScreenName;
                    }
                }
            }

            return s;
        }

        /// <summary>
        /// Lists three things for a prospective settlement hex: nearby unowned, explored resources;
        /// settlements that could export here; and settlements this site could trade to. uiPlayer
        /// is read without a null check, so a current player is needed whenever anything is in
        /// range.
        /// </summary>
        private static string GetFoundSettlementMarkerTT(SPos hex)
        {
            Player uiPlayer = GameController.CurrentPlayer;
            string s = TextManager.Translate("TT Found Settlement Marker Desc");

            // The search radius is three beyond the new territory size, but money, trade, network
            // and HK resources count only within one beyond it. With basicRange 2, for example,
            // the search covers 5 hexes while those four resource types must lie within 3; other
            // types count anywhere in the 5.
            int basicRange = SettlementRules.NewSettlementTerriotirySize;
            int clickRange = basicRange + 3;

            // Resources nearby
            List<MapResourceInstance> resources = MapResourceInstance.Map.GetAllInRange(hex, clickRange);
            List<string> resourceNames = new List<string>();
            // Resources already owned by a settlement and resources on hexes the player has not
            // explored are skipped before the range test.
            foreach (MapResourceInstance mir in resources)
            {
                // Don't count ones that have some sort of owner
                if (mir.OwningSettlement != null)
                    continue;

                // Don't count ones that the player doesn't know about
                if (!uiPlayer.Knowledge.Explored(mir.Hex))
                    continue;

                MapResource mapRes = mir.Resource;

                if (mapRes.UseType == MapResource.Use.HK ||
                    mapRes.UseType == MapResource.Use.Money ||
                    mapRes.UseType == MapResource.Use.Trade ||
                    mapRes.UseType == MapResource.Use.Network)
                {
                    // Check if this resource is in range
                    int distance = hex.Distance(mir.Hex);
                    if (distance <= basicRange + 1)
                        resourceNames.Add(mapRes.ScreenName);
                }
                else
                    resourceNames.Add(mapRes.ScreenName);
            }
            // The resource line is added only when at least one name survived the filters, joined
            // by commas.
            if (resourceNames.Count > 0)
            {
                s += "\n\n" + TextManager.Translate("TT Resources In Range") + " : ";
                s += GameTextHelper.GetCommaSeparatedNames(resourceNames);
            }


            // Settlements in range
            List<Settlement> settlements = Settlement.Map.GetAllInRange(hex,  TradeManager.MaxTradeDistance);
            // First pass (inbound): an explored settlement within the maximum trade distance
            // qualifies if its owner may trade with the player, its own trade distance is
            // non-zero, and a route path from it to this hex exists within that distance.
            List<string> settlementNames = new List<string>();
            foreach (Settlement se in settlements)
            {
                // Explored?
                if (!uiPlayer.Knowledge.Explored(se.Square))
                    continue;

                // Player to player trade possible
                if (!DipHelper.CanTrade(se.Owner, uiPlayer))
                    continue;

                // Long distance trade possible
                int distance = se.TradeManager.TradeDistance;
                // A settlement trade distance of 0 means no long-distance trade, so that
                // settlement is skipped.
                if (distance == 0)
                    continue;

                // Path clear
                if (TradeRoute.GetRoutePath(se.Square, hex, distance, false, uiPlayer, false) != null)
                    settlementNames.Add(se.Name);
            }
            // Settlement names are appended after a blank line and joined by commas; nothing is
            // added if the list is empty.
            if (settlementNames.Count > 0)
            {
                s += "\n\n" + TextManager.Translate("TT Settlements Can Export To Location") + " : ";
                s += GameTextHelper.GetCommaSeparatedNames(settlementNames);
            }


            // Settlements I can send trade to
            settlements = Settlement.Map.GetAllInRange(hex, TradeManager.StartingTradeDistance);
            // Second pass (outbound): only the starting trade distance is searched. CanTrade is
            // called with the player first, and the route path runs from this hex to the
            // settlement, the reverse of the first pass.
            List<string> settlementNames2 = new List<string>();
            foreach (Settlement se in settlements)
            {
                // Explored?
                if (!uiPlayer.Knowledge.Explored(se.Square))
                    continue;

                // Player to player trade possible
                if (!DipHelper.CanTrade(uiPlayer, se.Owner))
                    continue;

                // Path clear
                if (TradeRoute.GetRoutePath(hex, se.Square, TradeManager.StartingTradeDistance, false, uiPlayer, false) != null)
                    settlementNames2.Add(se.Name);
            }
            if (settlementNames2.Count > 0)
            {
                s += "\n\n" + TextManager.Translate("TT Settlements In Trade Range") + " : ";
                s += GameTextHelper.GetCommaSeparatedNames(settlementNames2);
            }

            return s;
        }

        /// <summary>
        /// The heading is the bare faction name when there is no current player. The player's own
        /// stack gets a coloured garrison or army label, and other stacks get the bold faction name
        /// with their relation. The body lists unit counts per screen name and, outside a garrison,
        /// adds a block for each travelling horde unit.
        /// </summary>
        private static string GetStackToolTipText(UnitStack st, out string heading)
        {
            string toolTip;
            Player uiPlayer = GameController.CurrentPlayer;

            // Construct heading        
            if (uiPlayer == null)
                // Map editor, no one is playing
                heading = st.Player.Faction.FullName;
            else
            {
                // The relation colour is worked out once and used by both heading branches below.
                Color32 col = GameTextHelper.GetColorForRelationship(uiPlayer, st.Player);
                if (uiPlayer == st.Player)
                {
                    // Our units!
                    if (st.InGarrison)
                        heading = TextManager.Translate("TT Your Garrison");
                    else
                        heading = TextManager.Translate("TT Your Army");
                    heading = GameTextHelper.WrapTextInColor(heading, col);
                }
                else
                {
                    // Not our units!
                    string relations = GetRelationsText(st.Player, uiPlayer);
                    string basicText = "[b]" + st.Player.Faction.FullName + "[/b] (" +
                        TextManager.Translate(relations) + ")";
                    heading = GameTextHelper.WrapTextInColor(basicText, col);
                }
            }


            // Contents of tool tip
            if (st.NumUnits == 0)
                toolTip = TextManager.Translate("TT Empty Garrison");
            else
            {
                // Units are grouped by equal ScreenName strings, so different types sharing a
                // screen name merge into one line. For example, three Spearmen and one Archer give
                // "Spearmen x 3" and "Archer x 1" on separate lines, in the order the grouping
                // returns them.
                toolTip = string.Empty;

                // Put all the same type of units into a stack
                List< List<GameUnit> > lists = Cydato.Utils.Group(st.Units,
                    (GameUnit x, GameUnit y) => x.UnitType.ScreenName == y.UnitType.ScreenName);


                // Count up each list item
                foreach (List<GameUnit> lg in lists)
                {
                    // Take the first item
                    GameUnit gu = lg[0];

                    // If not the first item, new line
                    if (toolTip != string.Empty)
                        toolTip += "\n";

                    // Add it to the list - name x num
                    toolTip += gu.UnitType.ScreenName + " x " + lg.Count.ToString();
                }


                // Travelling hordes in stack
                if (!st.InGarrison)
                {
                    // Horde text applies only to stacks outside a garrison; each travelling horde
                    // unit adds its own block after a blank line.
                    foreach (GameUnit gu in st.Units)
                    {
                        if (gu.UnitType.Has(CapabilityType.TravellingHorde))
                            toolTip += "\n\n" + HordeSettlement.GetToolTipForTravellingHorde(gu);
                    }
                }
            }
            return toolTip;
        }

        /// <summary>
        /// Returns an untranslated key for how player sees owningPlayer; callers translate it. The
        /// first matching test decides, so war outranks vassalage, overlordship, a recognized
        /// emperor and a defensive alliance. Zero turns left to keep the peace is labelled hostile,
        /// and everything else is labelled neutral. The same keys are used for settlements.
        /// </summary>
        private static string GetRelationsText(Player owningPlayer, Player player)
        {
            string relations = string.Empty;

            if (player.Relations.AtWar(owningPlayer))
                relations = "TT Enemy Army";
            else if (player.Relations.IsDirectOrIndirectOverlordOf(owningPlayer))
                relations = "TT Vassal Army";
            else if (player.Relations.IsDirectOrIndirectVassalOf(owningPlayer))
                relations = "TT Overlord Army";
            else if (player.Relations.RecognizedEmperorIndex == owningPlayer.Index)
                relations = "TT Emperor Army";
            else if (player.Relations.IsAlliedDefensively(owningPlayer))
                relations = "TT Friendly Army";
            else if (player.Relations.TurnsToKeepPeace(owningPlayer) == 0)
                relations = "TT Hostile Army";
            else
                relations = "TT Neutal Army";

            return relations;
        }

		
		/// <summary>
		/// Gets a description of the terrain the mouse is hovering over.
		/// </summary>
        private static string GetToolTipForTerrain(out string heading)
		{			
			// Default tool tip is just the terrain type
            heading = null;
			// The current player may be null here; each check below allows for that case.
			Player uiPlayer = GameController.CurrentPlayer;

			// Get mouse position
            SPos mouseSquare = UIHelper.GetMapSquareUnderCursor();
			
			// If we are off the map, return
			if (!SMap.Current.OnMap(mouseSquare))
				return null;
			
			// If we don't know what it is, return
            if (uiPlayer != null && PlayerSettings.FogOfWar &&
                !GameController.CurrentPlayer.Knowledge.Explored(mouseSquare))
				return null;
			
			// Get terrain type description
            TerrainType tt = SMap.Current.GetTerrain(mouseSquare);
			// The heading is always the terrain's screen name; outside a game, the square's X and
			// Y coordinates are appended.
			heading = tt.ScreenName;


            // More info on the terrain
            string s = string.Empty;
            

            // Position (outside a game only) -----------------------------
            if (!GameController.InGame)
                heading += "   " + mouseSquare.X.ToString() + " : " + mouseSquare.Y.ToString();


            // Water squares get no food or grazing lines.
            if (!tt.IsWater)
            {
                // Food production -----------------------------
                if (uiPlayer == null || uiPlayer.Capabilities.Has(CapabilityType.Agriculture))
                {
                    // The food line appears when there is no player or the player has Agriculture.
                    // A positive FoodProduction2 shows the amount; otherwise the line says the
                    // land is farmable only if a farm improvement is allowed.
                    if (tt.FoodProduction2 > 0)
                        s = string.Format(TextManager.Translate("TT Basic Food"), tt.FoodProduction2);
                    else if (tt.AllowedImprovements.Exists(x=> x.ImprovementType == TerrainImprovement.Type.Farm))
                        s = TextManager.Translate("TT Farmable");
                }


                // HK production ------------
                if (uiPlayer == null || uiPlayer.Capabilities.Has(CapabilityType.Pastoralism))
                {
                    // The grazing line needs Pastoralism (or no player) and a positive Grazing
                    // value, and is placed on a new line if food text exists.
                    if (tt.Grazing > 0)
                    {
                        if (s != string.Empty)
                            s += "\n";
                        s += string.Format(TextManager.Translate("TT Grazing"), tt.Grazing);
                    }
                }
            }


            // Trade route --------------------------------------
            string desc = GetTradeRouteToolTip(uiPlayer, mouseSquare);
            // The trade route text is null or empty unless a visible route crosses an explored
            // square, so it is appended only when present.
            if (!string.IsNullOrEmpty(desc))
            {
                if (s != string.Empty)
                    s += "\n";
                s += desc;
            }

            
            // Special reminders for map editor
            if (UIManager.CurrentScreen == UIManager.Screen.MapEditor)
            {
                // The map editor reminder is always added after a blank line, so it can start the
                // body with two line breaks when nothing came before it.
                string s2 = TextManager.Translate("TT ME Alt Key Use");
                s += "\n\n" + s2;
            }


            // Can we delete the improvement in this hex?
            if (UIManager.CurrentScreen == UIManager.Screen.Settlement &&
                CityCommon.CurrentMode == CityCommon.Mode.MapModification &&
                ImprovementTerrain.AttemptToDeleteImprovementAtCursor(true))
            {
                // Reached only on the settlement screen in map modification mode, when the
                // improvement deletion call at the cursor returns true.
                if (s != string.Empty)
                    s += "\n";
                s += TextManager.Translate("TT Settlement Delete Improvement");
            }
            
            // An empty string rather than null is returned here, so ShowMapItemToolTip still shows
            // the terrain heading with an empty body.
            return s;
		}

        /// <summary>
        /// Returns null unless all of these hold: a current player exists and has explored the
        /// square, trade routes are enabled and visible, the square's map patch has route data
        /// listing the square, and at least one route in that patch passes through it.
        /// </summary>
        private static string GetTradeRouteToolTip(Player uiPlayer, SPos mouseSquare)
        {
            if (uiPlayer == null || !uiPlayer.Knowledge.Explored(mouseSquare))
                return null;

            if (!MapPatch.TradeRoutesEnabled || !TradeRoutePatch.TradeRoutesVisible)
                return null;

            // Route data is looked up by the top-left square of the map patch containing the
            // cursor.
            RoutePatchData rpd = TradeRoute.GetPatchData(MapPatch.SquareToPatchTopLeft(mouseSquare));
            if (rpd == null)
                return null;

            // A quick membership test on the patch data, made before scanning the individual
            // routes.
            if (!rpd.HexesWithRoute.Contains(mouseSquare))
                return null;

            List<TradeRoute> routes = new List<TradeRoute>();
            foreach (TradeRoute route in rpd.RoutesInPatch)
            {
                // The route's hexes are copied into a list so that Contains can run a linear
                // search for the cursor square.
                List<SPos> hexes = new List<SPos>(route.RouteHexes);
                if (hexes.Contains(mouseSquare))
                    routes.Add(route);
            }

            if (routes.Count == 0)
                return null;

            // With exactly one route, a blocked route also gets an explanation line. With several
            // routes, each gets one line and no explanation is added.
            if (routes.Count == 1)
            {
                TradeRoute tr = routes[0];
                string txt = GetTTForOneTradeRoute(tr, uiPlayer);

                if (!tr.IsOpen)
                    txt += "\n" +
                        TextManager.Translate("TT Blocked Trade Explanation");

                return txt;
            }

            // Many trade route, build multiple line tooltip
            string s = null;
            // The first route's text starts the string and each later route is joined with a line
            // break.
            for (int i = 0; i < routes.Count; ++i)
            {
                TradeRoute route = routes[i];

                string toolTip = GetTTForOneTradeRoute(route, uiPlayer);

                if (i == 0)
                    s = toolTip;
                else
                    s += "\n" + toolTip;
            }

            return s;
        }

        /// <summary>
        /// A blocked route always shows the blocked text, whoever owns it. A route from the current
        /// player's settlement shows export text with the settlement name and trade volume, using
        /// the off-map wording when there is no destination settlement and the domestic or foreign
        /// wording otherwise. Routes from other players' settlements get a generic line, and routes
        /// with no source settlement are described as coming from off the map.
        /// </summary>
        private static string GetTTForOneTradeRoute(TradeRoute tr, Player uiPlayer)
        {
            // Blocked
            if (!tr.IsOpen)
                return TextManager.Translate("TT Blocked Trade Route");

            // Trade route FROM a settlement
            if (tr.Source.Settlement != null)
            {
                if (tr.Source.Settlement.Owner == uiPlayer)
                {
                    Settlement src = tr.Source.Settlement;

                    if (tr.Destination.Settlement == null)
                        return TextManager.TranslateFormatted("TT Off Map Export Route",
                            src.Name, tr.TradeVolume);

                    if (tr.IsDomestic)
                        return TextManager.TranslateFormatted("TT Domestic Export Route",
                            src.Name, tr.TradeVolume);
                    else
                        return TextManager.TranslateFormatted("TT Foregin Export Route",
                            src.Name, tr.TradeVolume);
                }

                return TextManager.Translate("TT Other Player Trade Route");
            }

            // Trade route from off map
            return TextManager.Translate("TT Off Map Trade Route");
        }


        /// <summary>
        /// Translates both keys and returns "Text (HK text)", with the second key's translation in
        /// brackets.
        /// </summary>
        public static string TranslateTextAndAddHK(string untranslatedText, string untranslatedHKText)
        {
            string translatedText = TextManager.Translate(untranslatedText);

            string hkTrans = TextManager.Translate(untranslatedHKText);

            return translatedText + " (" + hkTrans + ")";
        }

        public static string GetEnergyToolTip(int energy)
        {
            // The percentage is energy times the attack modifier times 100, truncated by the int
            // cast; for instance, energy 3 with a modifier of 0.05 gives 15.
            int percent = (int)(energy * CombatRules.LeaderQiAttackModifier * 100);

            return TextManager.TranslateFormatted("TT Energy", percent);
        }

        public static string GetVirtueToolTip(int virtue)
        {
            // unrestMod is truncated by the cast. moraleFactor is computed in int arithmetic, so
            // dividing by 10 truncates toward zero, e.g. virtue 7 with a factor of 3 gives 21 / 10
            // = 2.
            int unrestMod = (int)(virtue * SettlementRules.PeasantUnrestLeaderFactor);
            int moraleFactor = virtue * CombatRules.LeaderVirtueMoraleFactor / 10;

            return TextManager.TranslateFormatted("TT Virtue", unrestMod, moraleFactor);
        }

        /// <summary>
        /// Gets an plain text list of the units involved in this stack, and includes the distance/direction to the nearest
        /// known landmark to the receiver.
        /// </summary>
        public static string GetToolTipForOffereedStack(UnitStack st, Player receiver)
        {
            // Units in stack
            string s = string.Empty;

            // Put all the same type of units into a stack
            List< List<GameUnit> > lists = Cydato.Utils.Group(st.Units,
                (GameUnit x, GameUnit y) => x.UnitType.ScreenName == y.UnitType.ScreenName);

            // Count up each list item
            foreach (List<GameUnit> lg in lists)
            {
                // Take the first item
                GameUnit gu = lg[0];

                // If not the first item, new line
                if (s != string.Empty)
                    s += "\n";

                // Add it to the list - name x num
                s += gu.UnitType.ScreenName + " x " + lg.Count.ToString();
            }


            // Closest known landmarks
            Leader closestLeader = Leader.GetNearestLeader(receiver, st.LastMapPos);
            // Compares the nearest leader with the nearest known settlement, measured from the
            // stack's last map position; int.MaxValue stands for "none". A leader is used only
            // when strictly nearer, so a tie (say both 4 hexes away) picks the settlement. If
            // neither exists, only the unit list is returned.
            Settlement closestSettlement = SettlementHelper.GetNearestKnownSettlement(receiver, st.LastMapPos);
            int sttDist = closestLeader == null ? int.MaxValue : closestLeader.Square.Distance(st.LastMapPos);
            int toSetDist = closestSettlement == null ? int.MaxValue :
                closestSettlement.Square.Distance(st.LastMapPos);
            if (sttDist < toSetDist)
                s = DescribeLocationRelativeToItem(closestLeader.Name, closestLeader.Square, st.LastMapPos) +
                    "\n\n" + s;
            else if (closestSettlement != null)
                s = DescribeLocationRelativeToItem(closestSettlement.Name, closestSettlement.Square, st.LastMapPos) +
                    "\n\n" + s;


            return s;
        }

        private static string DescribeLocationRelativeToItem(string translatedName, SPos itemPos, SPos pos)
        {
            // The rough direction between the two positions selects one of eight direction keys,
            // each formatted with the item name. Any other Dir8 value gives an empty string, and
            // the caller then prefixes the unit list with just two line breaks.
            Dir8 dir = itemPos.GetRoughDirection(pos);

            switch (dir)
            {
                case Dir8.East:
                    return TextManager.TranslateFormatted("DIR East of", translatedName);
                case Dir8.NorthEast:
                    return TextManager.TranslateFormatted("DIR North East of", translatedName);
                case Dir8.SouthEast:
                    return TextManager.TranslateFormatted("DIR South East of", translatedName);
                case Dir8.SouthWest:
                    return TextManager.TranslateFormatted("DIR South West of", translatedName);
                case Dir8.NorthWest:
                    return TextManager.TranslateFormatted("DIR North West of", translatedName);
                case Dir8.West:
                    return TextManager.TranslateFormatted("DIR West of", translatedName);
                case Dir8.South:
                    return TextManager.TranslateFormatted("DIR South of", translatedName);
                case Dir8.North:
                    return TextManager.TranslateFormatted("DIR North of", translatedName);
                default:
                    return string.Empty;
            }
        }
    }
}
