/*
 * Draws a scenario-editor panel where one player's diplomatic standing toward every other active
 * player can be viewed and edited with Unity's immediate-mode GUI. Open must run first: it stores
 * the edited player and builds the list of rows that Display then redraws on every GUI pass.
 * Display shows per-row toggles for capital knowledge and emperor recognition, a relations label
 * and a button that raises a modal menu; the menu's choices go through the helper methods that
 * edit the Faction relation records on one or both sides. State is shared through static fields,
 * and changes are reported with ScenarioEditor.NoteDataChanged.
 */
using UnityEngine;
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.UI.Editors
{
    /// <summary>
    /// All state is static, so there is one panel at a time: calling Open again replaces the edited
    /// player and the row list.
    /// </summary>
    static class SEDiplomacyPanel
    {
        /// <summary>
        /// Call this whenever you want to (re) display the Diplomacy Panel for a player
        /// </summary>
        public static void Open(Irrelevant.Assets.Scripts.CoreGame.Players.Player player)
        {
            currentPlayer = player;

			// The list is cleared so that reopening rebuilds it rather than appending duplicate
			// rows.
			knownFactions.Clear();
			// Every player except the edited one gets a row, apart from bandit factions,
			// peasant-rebel factions and eliminated players.
			foreach(Player f in Player.Players)
			{
				if(f == player)
					continue;
				if(f.Faction.IsBandit || f.Faction.IsPeasantRebel)
					continue;
				if(f.Eliminated)
					continue;
				
				knownFactions.Add(f);
			}

            // Reopening always starts scrolled to the top.
            scrollPosition = Vector2.zero;
        }

        /// <summary>
        /// Unified function to display and handle the diplomacy panel for the current Player.
        /// </summary>
        public static bool Display(Rect area)
        {
            // relationsBoxStyle stays null until InitStyles has run, so it serves as the flag for
            // creating the style and the four relation colors on the first Display.
            if (relationsBoxStyle == null)
            {
                InitStyles();
            }

            bool doneButtonPressed = false;
            // The colors in use before this call are saved so that each row's tinting can be
            // undone.
            Color lastBackgroundColor = GUI.backgroundColor;
            Color lastContentColor = GUI.contentColor;

            // The menu is drawn at the start of the pass, so a Change Relations click only makes
            // it appear on the next Display call.
            if (showRelationsMenu)
            {
                int width = 240, height = 175;
                // Centered on screen with integer division, e.g. a 1920x1080 screen gives x = 840
                // and y = (1080-175)/2 = 452. The height of 175 matches the seven 25-pixel buttons
                // in RelationsMenuProc.
                Rect relationsMenuArea = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
                GUI.ModalWindow(0, relationsMenuArea, RelationsMenuProc, string.Empty);
            }

            GUI.Box(area, TextManager.Translate("UI SE Diplomacy Dialog Titlte"), ScenarioEditor.StyleOutlinedBox);
            GUI.BeginGroup(area);

            // ScrollView and List for factions
            const int spacer = 56, buttonSpacer = 22 + 4;
            // spacer is the height of one row; buttonSpacer is the offset of the second line of
            // controls inside that row.
            int y;
            // Content height grows with the number of rows, e.g. 5 factions give 280 pixels; the
            // content is 24 pixels narrower than the panel.
            Rect scrollArea = new Rect(0, 0, area.width - 24, knownFactions.Count * spacer);
            // The box starts 30 pixels down, below the title, and stops 40 pixels above the panel
            // bottom to leave space for the OK button.
            Rect scrollBox = new Rect(2, 30, area.width - 4, area.height - 70);
            GUI.Box(scrollBox, string.Empty);

            // The scroll view is inset by 2 pixels on every side so its content sits inside the
            // drawn box.
            scrollBox.x += 2;
            scrollBox.y += 2;
            scrollBox.width -= 4;
            scrollBox.height -= 4;

            scrollPosition = GUI.BeginScrollView(scrollBox, scrollPosition, scrollArea);

            // Each control column is a third of the content width less 5 pixels, e.g. a 600-wide
            // panel gives 576/3 - 5 = 187.
            float fifthOfArea = scrollArea.width / 3 - 5;

            for (int i = 0; i < knownFactions.Count; i++)
            {
                Player knownPlayer = knownFactions[i];
                // This is the edited faction's record toward the row's faction. It is null when
                // none exists, and the null-conditional reads below then show both toggles
                // unchecked.
                Faction.DiplomaticRelation  relations = currentPlayer.Faction.GetRelations(knownPlayer.Faction);

                // Row i starts at i*56 and its second line starts 26 pixels lower, e.g. row 2 uses
                // y = 112 and y2 = 138.
                y = (i * spacer);

                int y2 = y + buttonSpacer;

                // The box is one pixel shorter than the row, which leaves a one-pixel gap between
                // rows.
                Rect boxRect = new Rect(0, y, scrollArea.width, spacer - 1);
                // The white-textured style makes the tint show as the relation color itself.
                GUI.backgroundColor = GetColorForRelations(currentPlayer.Faction, knownPlayer.Faction);
                GUI.Box(boxRect, string.Empty, relationsBoxStyle);

                int bannerSize = spacer - 3;
                // The banner is a 53-pixel square at x = 20. It is drawn twice: first as a box
                // filled with the primary color, then with the symbol tinted by the secondary
                // color, and both GUI colors are restored afterwards.
                Rect bannerRect = new Rect(20, y + 1, bannerSize, bannerSize);
                GUI.backgroundColor = knownPlayer.SymbolSet.PrimaryColor;
                GUI.Box(bannerRect, string.Empty, relationsBoxStyle);
                GUI.backgroundColor = lastBackgroundColor;
                GUI.contentColor = knownPlayer.SymbolSet.SecondaryColor;
                GUI.Box(bannerRect, knownPlayer.SymbolSet.BannerSymbol, ScenarioEditor.StyleNoBackgroundIcon);
                GUI.contentColor = lastContentColor;

                // The name starts 20 pixels after the banner (x = 93). Its width comes from the
                // outer area width rather than the scroll content width.
                Rect nameRect = new Rect(bannerRect.xMax + 20, y, area.width / 3.0f - 20 - bannerRect.xMax, 25);
                GUI.Label(nameRect, knownPlayer.Faction.FullName);

                bool knowsCapital = relations?.KnowsCapital ?? false;
                float x = scrollArea.width / 3.0f;
                Rect knowsCapitalRect = new Rect(x, y, fifthOfArea, 22);
                // The update runs only when the toggle changes, so in calls from here a null
                // record can only arrive together with newValue true.
                bool knowsCapitalAfterGUI = GUI.Toggle(knowsCapitalRect, knowsCapital, TextManager.Translate("UI SE Knows Capital Label"));
                if (knowsCapitalAfterGUI != knowsCapital)
                    AttemptToUpdateKnowsCapitalValue(knownPlayer.Faction, relations, knowsCapitalAfterGUI);

                bool isEmperor = relations?.RecognizeThemAsEmperor ?? false;
                Rect isEmperorRect = new Rect(x, y2, fifthOfArea, 22);
                // The row's faction is passed as the emperor and the edited faction as the
                // recognizer.
                bool isEmperorAfterGUI = GUI.Toggle(isEmperorRect, isEmperor, TextManager.Translate("UI SE Is Emperor Label"));
                if (isEmperorAfterGUI != isEmperor)
                    AttemptToUpdateRecognizeEmperorValue(knownPlayer.Faction, currentPlayer.Faction, isEmperorAfterGUI);

                // Third column, holding the relation label above the Change Relations button.
                float x2 = x + (scrollArea.width / 3.0f);
                Rect relationsLabelRect = new Rect(x2, y, fifthOfArea, 22);
                // The key is chosen first and translated afterwards, so the label uses the same
                // keys as the menu buttons.
                GUI.Label(relationsLabelRect, TextManager.Translate(GetUntranslatedRelationsString(knownPlayer.Faction, relations)));

                Rect changeRelationsButtonRect = new Rect(x2, y2, fifthOfArea, 22);
                if (GUI.Button(changeRelationsButtonRect, TextManager.Translate("UI SE Change Relations Label")))
                {
                    // Remembers which faction the modal menu will act on once it opens.
                    showRelationsMenu = true;
                    relationsFaction = knownPlayer.Faction;
                }
            }
            GUI.EndScrollView();

            // Centers the 130-pixel OK button and places it 2 pixels above the panel's bottom
            // edge.
            float halfOfArea = (area.width - 130) / 2;
            // OK button
            Rect okButtonRect = new Rect(halfOfArea, area.height - 25 - 2, 130, 25);
            if (GUI.Button(okButtonRect, TextManager.Translate("UI ME OK")))
            {
                doneButtonPressed = true;
            }
            
            GUI.EndGroup();

            // Returns true only on the GUI pass in which OK was clicked.
            return doneButtonPressed;
        }

        /// <summary>
        /// Checks the first faction's own record first. War gives red, and a defensive pact or
        /// TheirVassal gives green; green is also used when the second faction's record says
        /// TheirVassal. Any other value, including FraternalPact, gives neutral gray. The second
        /// faction's record is used only when the first has none, and with neither record the color
        /// is the darker unknown gray.
        /// </summary>
        private static Color GetColorForRelations(Faction f1, Faction f2)
        {
            Faction.DiplomaticRelation r1 = f1.GetRelations(f2);
            Faction.DiplomaticRelation r2 = f2.GetRelations(f1);

            if (r1 != null)
            {
                if (r1.Relations == Faction.DiplomaticRelation.Relationship.AtWar)
                {
                    return warRelationsColor;
                }
                else if (r1.Relations == Faction.DiplomaticRelation.Relationship.DefensivePact || 
                        r1.Relations == Faction.DiplomaticRelation.Relationship.TheirVassal)
                {
                    return alliedRelationsColor;
                }
                else if (r2 != null && r2.Relations == Faction.DiplomaticRelation.Relationship.TheirVassal)
                {
                    return alliedRelationsColor;
                }
                else
                {
                    return neutralRelationsColor;
                }
            }
            else if (r2 != null)
            {
                if (r2.Relations == Faction.DiplomaticRelation.Relationship.AtWar)
                {
                    return warRelationsColor;
                }
                else if (r2.Relations == Faction.DiplomaticRelation.Relationship.DefensivePact ||
                        r2.Relations == Faction.DiplomaticRelation.Relationship.TheirVassal)
                {
                    return alliedRelationsColor;
                }
                else
                {
                    return neutralRelationsColor;
                }
            }
            else
            {
                return unknownRelationsColor;
            }
        }

        /// <summary>
        /// Returns a text key, not display text. A null record gives Unknown even if the other side
        /// has a record. Otherwise the edited faction's own value is used, and when it is none of
        /// the four listed values the other side's view is tried.
        /// </summary>
        private static string GetUntranslatedRelationsString(Faction other, Faction.DiplomaticRelation dr)
        {
            if (dr == null)
            {
                return "UI SE Relations Unknown";
            }
            else
            {
                Faction.DiplomaticRelation.Relationship relations = dr.Relations;
                if (relations == Faction.DiplomaticRelation.Relationship.AtWar)
                {
                    return "UI SE Relations War";
                }

                if (relations == Faction.DiplomaticRelation.Relationship.FraternalPact)
                {
                    return "UI SE Fraternal Harmony";
                }

                if (relations == Faction.DiplomaticRelation.Relationship.DefensivePact)
                {
                    return "UI SE Defensive Pact";
                }

                if (relations == Faction.DiplomaticRelation.Relationship.TheirVassal)
                {
                    return "UI SE Their Vassal";
                }

                Faction.DiplomaticRelation otherRelations = other.GetRelations(currentPlayer.Faction);
                if (otherRelations != null)
                {
                    relations = otherRelations.Relations;
                    if (relations == Faction.DiplomaticRelation.Relationship.AtWar)
                    {
                        return "UI SE Relations War";
                    }

                    if (relations == Faction.DiplomaticRelation.Relationship.FraternalPact)
                    {
                        return "UI SE Fraternal Harmony";
                    }

                    if (relations == Faction.DiplomaticRelation.Relationship.DefensivePact)
                    {
                        return "UI SE Defensive Pact";
                    }

                    if (relations == Faction.DiplomaticRelation.Relationship.TheirVassal)
                    {
                        // From the other side, TheirVassal means they are our vassal, hence the
                        // different key.
                        return "UI SE Our Vassal";
                    }
                }

                return "UI SE Relations None";
            }
        }

        /// <summary>
        /// Clearing only touches an existing record and never creates one. Setting creates the
        /// record if needed, refuses while at war, and then clears the flag in the recognizer's
        /// records toward every other player's faction, so only one emperor is recognized among
        /// them.
        /// </summary>
        private static void AttemptToUpdateRecognizeEmperorValue(Faction emperor, Faction recognizer, bool newValue)
        {
            Faction.DiplomaticRelation dr = recognizer.GetRelations(emperor);
            if (!newValue)
            {
                // if you can't find a dr, simply exit
                if (dr != null)
                {
                    dr.RecognizeThemAsEmperor = false;
                    ScenarioEditor.NoteDataChanged();
                }
                return;
            }

            // find or create the dr
            if (dr == null)
            {
                dr = recognizer.AddDiplomaticRelations(emperor);
            }

            // disallow the update if the recognizer is at war with the emperor
            if (newValue && dr.Relations == Faction.DiplomaticRelation.Relationship.AtWar)
            {
                // This return skips NoteDataChanged even when a record was just added above.
                return;
            }

            // update the recognize emperor flag for this dr
            dr.RecognizeThemAsEmperor = newValue;

            // then turning it off for all other factions
            foreach (Player player in Player.Players)
            {
                if (player.Faction == emperor || player.Faction == recognizer)
                {
                    continue;
                }

                dr = recognizer.GetRelations(player.Faction);
                if (dr != null)
                {
                    dr.RecognizeThemAsEmperor = false;
                }
            }

            ScenarioEditor.NoteDataChanged();
        }

        /// <summary>
        /// With newValue true and no record, a record is added toward f and marked. Otherwise the
        /// existing record is updated in place, which relies on dr being non-null whenever newValue
        /// is false.
        /// </summary>
        private static void AttemptToUpdateKnowsCapitalValue(Faction f, Faction.DiplomaticRelation dr, bool newValue)
        {
            if (newValue && dr == null)
            {
                dr = currentPlayer.Faction.AddDiplomaticRelations(f);
                dr.KnowsCapital = true;
                ScenarioEditor.NoteDataChanged();
                return;
            }
            else
            {
                dr.KnowsCapital = newValue;
            }

            ScenarioEditor.NoteDataChanged();
        }

        /// <summary>
        /// Sets the edited faction's record, creating it if needed. The other side's record is
        /// changed to match only when it already exists; it is never created here.
        /// </summary>
        private static void AttempToChangeRelations(Faction f, Faction.DiplomaticRelation.Relationship relationship)
        {
            Faction.DiplomaticRelation dr = currentPlayer.Faction.GetRelations(f);
            if (dr == null)
            {
                dr = currentPlayer.Faction.AddDiplomaticRelations(f);
            }

            dr.Relations = relationship;

            Faction.DiplomaticRelation otherdr = f.GetRelations(currentPlayer.Faction);

            if (relationship == Faction.DiplomaticRelation.Relationship.AtWar)
            {
                // Going to war also ends emperor recognition in both directions.
                dr.RecognizeThemAsEmperor = false;
                if (otherdr != null)
                {
                    otherdr.Relations = Faction.DiplomaticRelation.Relationship.AtWar;
                    otherdr.RecognizeThemAsEmperor = false;
                }
            }
            else if (relationship == Faction.DiplomaticRelation.Relationship.FraternalPact)
            {
                // lua source code sets our dip relation to fraternal pact even if they didn't agree
                if (otherdr != null)
                {
                    otherdr.Relations = Faction.DiplomaticRelation.Relationship.FraternalPact;
                }
            }
            else if (relationship == Faction.DiplomaticRelation.Relationship.DefensivePact)
            {
                if (otherdr != null)
                {
                    otherdr.Relations = Faction.DiplomaticRelation.Relationship.DefensivePact;
                }
            }
            else if (relationship == Faction.DiplomaticRelation.Relationship.TheirVassal)
            {
                // The selected faction becomes overlord of the edited faction; MakeVassal also
                // sets this record to TheirVassal again.
                MakeVassal(f, currentPlayer.Faction);
            }
            else if (relationship == Faction.DiplomaticRelation.Relationship.None)
            {
                if (otherdr != null)
                {
                    otherdr.Relations = Faction.DiplomaticRelation.Relationship.None;
                }
            }

            ScenarioEditor.NoteDataChanged();
        }

        /// <summary>
        /// knownFactions is not rebuilt, so the row remains, because Open lists players regardless
        /// of relation records.
        /// </summary>
        private static void MakeFactionUnknown(Faction f)
        {
			currentPlayer.Faction.ForgetFaction(f);

            ScenarioEditor.NoteDataChanged();
        }

        /// <summary>
        /// Makes sure both records exist. The overlord's record is reset to None with no emperor
        /// recognition, and the vassal's record becomes TheirVassal and recognizes the overlord as
        /// emperor.
        /// </summary>
        private static void MakeVassal(Faction overlord, Faction vassal)
        {
            Faction.DiplomaticRelation dr = overlord.GetRelations(vassal);
            if (dr == null)
            {
                dr = overlord.AddDiplomaticRelations(vassal);
            }
            dr.Relations = Faction.DiplomaticRelation.Relationship.None;
            dr.RecognizeThemAsEmperor = false;

            Faction.DiplomaticRelation otherdr = vassal.GetRelations(overlord);
            if (otherdr == null)
            {
                otherdr = vassal.AddDiplomaticRelations(overlord);
            }
            otherdr.RecognizeThemAsEmperor = true;
            otherdr.Relations = Faction.DiplomaticRelation.Relationship.TheirVassal;

            // then turning it off for all other factions
            foreach (Player player in Player.Players)
            {
                // For every other player's faction, the vassal stops recognizing it as emperor and
                // drops any TheirVassal link, leaving the overlord as its only overlord.
                if (player.Faction == overlord || player.Faction == vassal)
                {
                    continue;
                }

                otherdr = vassal.GetRelations(player.Faction);
                if (otherdr != null)
                {
                    otherdr.RecognizeThemAsEmperor = false;
                    if (otherdr.Relations == Faction.DiplomaticRelation.Relationship.TheirVassal)
                    {
                        otherdr.Relations = Faction.DiplomaticRelation.Relationship.None;
                    }
                }
            }

            ScenarioEditor.NoteDataChanged();
        }

        private static void InitStyles()
        {
            // The style is copied from the current skin's box with a white background, so
            // GUI.backgroundColor alone decides the fill.
            relationsBoxStyle = new GUIStyle(GUI.skin.box);
            GUIStyleState relationsBoxStyleState = new GUIStyleState();
            relationsBoxStyleState.background = GUIHelper.MakeSmallTexture(new Color(1, 1, 1, 1));
            relationsBoxStyle.normal = relationsBoxStyleState;
            relationsBoxStyle.stretchWidth = relationsBoxStyle.stretchHeight = true;
            unknownRelationsColor = new Color(0.45f, 0.45f, 0.45f, 1);
            warRelationsColor = new Color(0.6f, 0.2f, 0.2f, 1);
            alliedRelationsColor = new Color(0.4f, 0.6f, 0.2f, 1);
            neutralRelationsColor = new Color(0.7f, 0.7f, 0.7f, 1);
        }

        /// <summary>
        /// Window function for the modal menu. Seven buttons are stacked 25 pixels apart from y = 0
        /// to 150, and each one applies its choice to relationsFaction and closes the menu.
        /// </summary>
        private static void RelationsMenuProc(Int32 id)
        {
            Rect textLabelArea = new Rect(0, 0, 240, 25);

            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Relations Unknown")))
            {
                MakeFactionUnknown(relationsFaction);
                showRelationsMenu = false;
            }
            textLabelArea.y += 25;

            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Relations None")))
            {
                AttempToChangeRelations(relationsFaction, Faction.DiplomaticRelation.Relationship.None);
                showRelationsMenu = false;
            }
            textLabelArea.y += 25;

            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Relations War")))
            {
                AttempToChangeRelations(relationsFaction, Faction.DiplomaticRelation.Relationship.AtWar);
                showRelationsMenu = false;
            }
            textLabelArea.y += 25;

            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Fraternal Harmony")))
            {
                AttempToChangeRelations(relationsFaction, Faction.DiplomaticRelation.Relationship.FraternalPact);
                showRelationsMenu = false;
            }
            textLabelArea.y += 25;

            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Defensive Pact")))
            {
                AttempToChangeRelations(relationsFaction, Faction.DiplomaticRelation.Relationship.DefensivePact);
                showRelationsMenu = false;
            }
            textLabelArea.y += 25;

            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Their Vassal")))
            {
                AttempToChangeRelations(relationsFaction, Faction.DiplomaticRelation.Relationship.TheirVassal);
                showRelationsMenu = false;
            }
            textLabelArea.y += 25;

            // Unlike the Their Vassal button, this one calls MakeVassal directly with the edited
            // faction as overlord.
            if (GUI.Button(textLabelArea, TextManager.Translate("UI SE Our Vassal")))
            {
                MakeVassal(currentPlayer.Faction, relationsFaction);
                showRelationsMenu = false;
            }
        }

        /// <summary>
        /// Kept across GUI passes; Open resets it to zero.
        /// </summary>
        private static Vector2 scrollPosition;
        private static GUIStyle relationsBoxStyle;
        /// <summary>
        /// Set by Open; every helper reads or edits this player's faction.
        /// </summary>
        private static Irrelevant.Assets.Scripts.CoreGame.Players.Player currentPlayer;
        // the color for a faction we have no relations with
        private static Color unknownRelationsColor;
        private static Color warRelationsColor;
        private static Color alliedRelationsColor;
        private static Color neutralRelationsColor;

		/// <summary>
		/// Rows shown by Display, rebuilt by each Open call in Player.Players order.
		/// </summary>
		private static System.Collections.Generic.List<Irrelevant.Assets.Scripts.CoreGame.Players.Player> 
			knownFactions = new System.Collections.Generic.List<Irrelevant.Assets.Scripts.CoreGame.Players.Player>();

        /// <summary>
        /// True from a Change Relations click until any menu button is clicked; while it is true,
        /// Display draws the modal menu.
        /// </summary>
        private static bool showRelationsMenu;
        /// <summary>
        /// Faction whose row last opened the menu; the menu choices act on it.
        /// </summary>
        private static Faction relationsFaction;
    }
}
