/*
 * Holds the state and immediate-mode GUI for one dialog that creates a new leader character with a
 * bodyguard unit or edits an existing leader. OpenForNew or OpenForEdit loads the static fields,
 * and then Display is called every GUI frame until it returns true. Numeric fields are edited
 * through separate "new" copies, and each value is written back to its working field only while it
 * passes its range check. Changes reach the game only when OK is pressed: AddNewLeader runs if no
 * leader was loaded, otherwise UpdateLeader. Cancel just closes the dialog, so the working values
 * are dropped.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Leader=Irrelevant.Assets.Scripts.CoreGame.Leader;

namespace Irrelevant.Assets.Scripts.UI.Editors
{
    static class CharacterEditorPanel
    {
        /// <summary>
        /// Working copies of every editable property, loaded by one of the Open methods and read by
        /// Display and by the OK handlers.
        /// </summary>
        private static string givenName;
        private static string familyName;

        private static int virtue;
        private static int energy;
        private static int authority;
        private static int age;
        private static int portraitIndex;
        private static PortraitSet portraitSet;
        private static PortraitType portraitType;
        private static bool isLeader;
        private static bool isHeir;
        private static UnitType bodyguardType;
        private static SPos characterHex;
        /// <summary>
        /// Null while a new character is being created; OK uses this to choose between creating and
        /// updating.
        /// </summary>
        private static Leader currentLeader;
        /// <summary>
        /// Scenario record for the edited leader, if the faction has one; UpdateLeader refreshes it
        /// after the changes are applied.
        /// </summary>
        private static Faction.LeaderData scenarioData;
        private static Player player;

        private static Texture2D portraitTexture;

        // Editor vars
        private static int newEnergy, newVirtue, newAuthority, newAge;

        /// <summary>
        /// Starts a new character with a random unused name, the next free default portrait from
        /// the current player's set, energy and virtue 1, authority 0 and age 30. The owner is the
        /// player whose stack stands on the hex, or the current player if the hex is empty.
        /// </summary>
        public static void OpenForNew(UnitType bgType, SPos hex)
        {
            CharacterHelper.GetUnusedRandomName(GameController.CurrentPlayer, out familyName, out givenName, false);
            portraitType = PortraitType.Default;
            portraitSet = GameController.CurrentPlayer.Faction.PortraitSet;
            portraitIndex = CharacterHelper.GetNextFreePortraitIndex(portraitSet, portraitType);
            isLeader = isHeir = false;
            virtue = energy = 1;
            authority = 0;
            age = 30;
            bodyguardType = bgType;
            characterHex = hex;
            currentLeader = null;
            scenarioData = null;
            UnitStack stack = UnitStack.GetStackAt(hex);
            if (stack != null)
            {
                player = stack.Player;
            }
            else
            {
                player = GameController.CurrentPlayer;
            }
            SetEditorValues();
            UpdatePortraitTexture();
        }

        /// <summary>
        /// Loads the working fields from an existing leader, taking the owner and hex from its
        /// bodyguard unit's stack, then syncs the number boxes and portrait.
        /// </summary>
        public static void OpenForEdit(Leader ldr)
        {
            familyName = ldr.FirstName;
            givenName = ldr.LastName;
            portraitIndex = ldr.PortraitIndex;
            portraitSet = ldr.PortraitSet;
            portraitType = ldr.PortraitType;
            isLeader = ldr.IsFactionLeader;
            isHeir = ldr.IsFactionHeir;
            virtue = ldr.Virtue;
            energy = ldr.Energy;
            authority = ldr.Authority;
            age = ldr.GetAgeInYears();
            bodyguardType = ldr.BodyguardUnit.UnitType;
            characterHex = ldr.BodyguardUnit.Stack.LastMapPos;
            currentLeader = ldr;
            player = ldr.Player;
            scenarioData = player.Faction.GetLeaderData(ldr);
            SetEditorValues();
            UpdatePortraitTexture();
        }

        /// <summary>
        /// Draws the dialog inside area, with coordinates relative to it, and returns true on the
        /// frame Cancel or OK is pressed. Rows start at y = 40 and each advances by 30 (20 for the
        /// field plus 10 of spacing).
        /// </summary>
        public static bool Display(Rect area)
        {
            bool closeFlag = false;

            GUI.Box(area, TextManager.Translate("UI SE Leader Dialog Title"), ScenarioEditor.StyleOutlinedBox);
            GUI.BeginGroup(area);

            int x = 20;
            int y = 40;
            const int tbH = 20;
            const int lineExtra = 10;
            const int tbW = 130;
            const int labelW = 150;
            const int labelOffset = 10;
            Rect r = new Rect(x, y, area.width - (2 * x), tbH);
            // A name field is drawn only when its name is non-null, and the row space is used only
            // then.
            if (familyName != null)
            {
                familyName = GUIHelper.TextFieldWithLabel("UI SE Family Name Label", familyName, r, labelW, labelOffset);
                y += tbH + lineExtra;
            }

            r.y = y;
            if (givenName != null)
            {
                givenName = GUIHelper.TextFieldWithLabel("UI SE Given Name Label", givenName, r, labelW, labelOffset);
                y += tbH + lineExtra;
            }

            Rect portraitRect;
            if (portraitTexture != null)
            {
                // Draw portrait
                portraitRect =
                    new Rect(area.width/2 - 75, y, portraitTexture.width, portraitTexture.height);
                GUI.Box(portraitRect, portraitTexture);
            }
            else
            {
                // When no texture exists, a 150×190 placeholder rectangle still positions the
                // arrow buttons.
                portraitRect = new Rect(area.width / 2 - 75, y, 150, 190);
            }
            // The row always advances by a fixed 190, whatever the actual texture height.
            y += 190 + lineExtra;

            // Vertically centred arrow buttons sit 40 pixels left of and 10 pixels right of the
            // portrait.
            Rect cycleBtnRect = new Rect(portraitRect.x - 40, portraitRect.y + portraitRect.height/2 - tbH/2, 30, tbH);
            if (GUI.Button(cycleBtnRect, "<"))
            {
                portraitIndex--;
                // Portrait indices run from 1 to the set's portrait count; stepping below 1 wraps
                // to the last one, and stepping past the last one (below) wraps to 1.
                if (portraitIndex < 1)
                {
                    portraitIndex = MaxValidPortraitIndex();
                }
                UpdatePortraitTexture();
            }

            cycleBtnRect = new Rect(portraitRect.xMax + 10, portraitRect.y + portraitRect.height/2 - tbH/2, 30, tbH);
            if (GUI.Button(cycleBtnRect, ">"))
            {
                portraitIndex++;
                if (portraitIndex > MaxValidPortraitIndex())
                {
                    portraitIndex = 1;
                }
                UpdatePortraitTexture();
            }

            r.y = y;
            r.width = area.width/2 - x;
            r.x = x;
            // The validity result is passed to the box for display; the portrait is refreshed only
            // when a valid age actually changes, since the portrait depends on the age. For
            // example, typing 12 leaves age unchanged until a value from 16 to 99 is entered.
            newAge = GUIHelper.IntNumBoxWithLabel("UI SE Age Label", newAge, r, labelW/2, labelOffset, NewAgeValid());
            if (newAge != age && NewAgeValid())
            {
                age = newAge;
                UpdatePortraitTexture();
            }
            y += tbH + lineExtra;

            r.y = y;
            r.width = area.width/2 - x;
            r.x = x;
            bool isleaderNew = GUIHelper.TickBoxldWithLabel("UI SE Is Leader Label", isLeader, r, labelW/2, labelOffset);
            if (isleaderNew != isLeader)
            {
                isLeader = isleaderNew;
                // Leader and heir are mutually exclusive: setting one clears the other, and a
                // change of status may change the available portrait count, so the index is
                // clamped.
                if (isLeader)
                {
                    isHeir = false;
                }
                EnsurePortraitValid();
                UpdatePortraitTexture();
            }

            // Enforced again every frame, so a loaded state with both flags set shows the leader
            // flag only.
            if (isLeader)
            {
                isHeir = false;
            }

            r.x += area.width/2;
            bool isheirNew = GUIHelper.TickBoxldWithLabel("UI SE Is Heir Label", isHeir, r, labelW / 2, labelOffset);
            if (isheirNew != isHeir)
            {
                isHeir = isheirNew;
                if (isHeir)
                {
                    isLeader = false;
                }
                EnsurePortraitValid();
                UpdatePortraitTexture();
            }
            y += tbH + lineExtra;

            r.y = y;
            r.width = area.width/2 - x;
            r.x = x;
            newEnergy = GUIHelper.IntNumBoxWithLabel("UI SE Energy Label", newEnergy, r, labelW/2, labelOffset, NewEnergyValid());
            // Unlike age, energy and virtue are copied on every frame in which the input is in
            // range, 0 to 5.
            if (NewEnergyValid())
            {
                energy = newEnergy;
            }

            r.x += area.width/2;
            newVirtue = GUIHelper.IntNumBoxWithLabel("UI SE Virtue Label", newVirtue, r, labelW/2, labelOffset, NewVirtueValid());
            if (NewVirtueValid())
            {
                virtue = newVirtue;
            }

            y += tbH + lineExtra;

            // Authority is shown only for a leader or heir; the field keeps its previous value
            // otherwise and is still saved.
            if (isLeader || isHeir)
            {
                r.y = y;
                r.x = x;
                r.width = area.width - 2*x;
                newAuthority = GUIHelper.IntNumBoxWithLabel("UI SE Authority Label", newAuthority, r, labelW, labelOffset, NewAuthorityValid());
                if (NewAuthorityValid())
                {
                    authority = newAuthority;
                }
                y += tbH + lineExtra;
            }

            // Centres two buttons with a half-button gap: for a 400-wide area, left = (400 − 260 −
            // 65) / 2 = 37.5, so OK starts at 232.5. Both sit 2 pixels above the bottom edge.
            float left = (area.width - (tbW*2) - (tbW/2))/2;
            Rect buttonRect = new Rect(left, area.height - 25 - 2, tbW, 25);
            if (GUI.Button(buttonRect, TextManager.Translate("UI ME Cancel Button")))
            {
                closeFlag = true;
            }
            buttonRect.x += tbW + (tbW/2);
            if (GUI.Button(buttonRect, TextManager.Translate("UI ME OK")))
            {
                if (currentLeader == null)
                {
                    // Create the leader and its bodyguard
                    AddNewLeader();
                }
                else
                {
                    UpdateLeader();
                }
                // The dialog closes even if AddNewLeader returns early because no unit could be
                // created.
                closeFlag = true;
            }

            GUI.EndGroup();

            return closeFlag;
        }

        /// <summary>
        /// Copies every working value onto the loaded leader. Heir and leader status calls are made
        /// only when the flag differs from the leader's current status, and clearing a status uses
        /// the owning player rather than the leader.
        /// </summary>
        private static void UpdateLeader()
        {
            currentLeader.Energy = energy;
            currentLeader.Virtue = virtue;
            currentLeader.Authority = authority;
            currentLeader.SetAgeInYears(age);
            currentLeader.FirstName = familyName;
            currentLeader.LastName = givenName;
            currentLeader.PortraitIndex = portraitIndex;
            currentLeader.PortraitSet = portraitSet;
            currentLeader.PortraitType = portraitType;
            if (isHeir != currentLeader.IsFactionHeir)
            {
                if (isHeir)
                {
                    Leader.SetNewHeir(currentLeader);
                } else
                {
                    Leader.SetNoHeir(player);
                }
            }
            if (isLeader != currentLeader.IsFactionLeader)
            {
                if (isLeader)
                {
                    Leader.SetNewLeader(currentLeader);
                } else
                {
                    Leader.SetNoLeader(player);
                }
            }
            // Refreshes the leader display and marks the scenario as changed after the edit.
            LeaderDisplay.UpdateLeaderDisplay();
            if (scenarioData != null)
            {
                scenarioData.Update(currentLeader);
            }
            ScenarioEditor.NoteDataChanged();
        }

        /// <summary>
        /// Creates the bodyguard unit on the chosen hex first; if that fails nothing is created.
        /// Otherwise it builds the leader on that unit, applies the edited stats, assigns leader or
        /// heir status, and registers the unit with the current scenario.
        /// </summary>
        private static void AddNewLeader()
        {
            GameUnit unit = null;
            unit = StackHelper.CreateUnit(player, characterHex, bodyguardType, -1, 1);
            if (unit == null)
            {
                return;
            }
            Leader ldr = Leader.CreateLeader(unit, familyName, givenName, portraitIndex, isLeader, isHeir, Leader.NewLeaderAbilities.None);
            ldr.Energy = energy;
            ldr.Virtue = virtue;
            ldr.Authority = authority;
            ldr.SetAgeInYears(age);
            unit.HasLeader = true;
            if (isLeader)
            {
                Leader.SetNewLeader(ldr);
            }
            if (isHeir)
            {
                Leader.SetNewHeir(ldr);
            }
            Scenario.Current.AddUnit(player, characterHex, unit);

            ScenarioEditor.NoteDataChanged();
        }

        private static void UpdatePortraitTexture()
        {
            // The portrait image depends on the age band that Leader.GetPortraitAge derives from
            // the age, as well as on the index, set and type.
            Leader.Age portraitAge = Leader.GetPortraitAge(age);
            portraitTexture =
                PortraitCache.GetPortrait(portraitIndex, portraitAge, portraitSet, portraitType);
        }

        /// <summary>
        /// Copies the working values into the number boxes so the boxes start out showing what was
        /// loaded.
        /// </summary>
        private static void SetEditorValues()
        {
            newEnergy = energy;
            newVirtue = virtue;
            newAuthority = authority;
            newAge = age;
        }

        private static bool NewAuthorityValid()
        {
            // Accepts values from −98 to 99.
            return ((newAuthority > -99) && (newAuthority < 100));
        }

        private static bool NewEnergyValid()
        {
            return ((newEnergy >= 0) && (newEnergy <= 5));
        }

        private static bool NewVirtueValid()
        {
            return ((newVirtue >= 0) && (newVirtue <= 5));
        }

        private static bool NewAgeValid()
        {
            return ((newAge >= 16) && (newAge <= 99));
        }

        private static bool NewPortraitIdxValid(int newPortraitIdx)
        {
            return ((newPortraitIdx >= 1) && (newPortraitIdx <  PortraitCache.GetNumPortraits(portraitSet, portraitType)));
        }

        private static int MaxValidPortraitIndex()
        {
            // Equal to the portrait count, because indices start at 1.
            return PortraitCache.GetNumPortraits(portraitSet, portraitType);
        }

        /// <summary>
        /// Clamps only the upper end, pulling an index above the current count back to the last
        /// portrait.
        /// </summary>
        private static void EnsurePortraitValid()
        {
            int numPortraits = PortraitCache.GetNumPortraits(portraitSet, portraitType);
            if (portraitIndex > numPortraits)
            {
                portraitIndex = numPortraits;
            }
        }

    }
}
