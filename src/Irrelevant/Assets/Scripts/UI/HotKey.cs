/*
 * Keeps one static table of keyboard shortcuts, one HotKey per command. Each entry has a primary
 * key, an optional alternate key, and modifier sets written as symbol strings. The static
 * constructor fills the table with defaults the first time the class is used, and picks some
 * alternate camera letters from the player's language code. CreateHotKey, RemapHotKey and
 * RemapAltHotKey find entries by command and rewrite their keys. SetKey and SetAltKey turn the
 * symbol strings into EventModifiers flags, which TestMatches then compares against an incoming
 * key and modifier set.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.UI
{
    public class HotKey
    {
        /// <summary>
        /// FirstDebugCommand and ObjectEditor share one value, so every member from ObjectEditor
        /// onward sorts after all ordinary commands; Num is last, one past ToggleDevMenu.
        /// </summary>
        public enum HotKeyCommand
        {
            // position camera
            CameraLeft,
            CameraRight,
            CameraForward,
            CameraBack,
            CameraZoomIn,
            CameraZoomOut,
            ToggleGrid,
            ToggleUI,
            ToggleBanner,

            EndTurn,
            MaxSpeed,
            Pause,
            Mute,
            ShowHelp,
            PauseMenu,
            SaveGame,
            LoadGame,

            BattleFormation1,
            BattleFormation2,
            BattleFormation3,
            BattleFormation4,
            BattlePlan1,
            BattlePlan2,
            BattlePlan3,
            BattlePlan4,
            BattlePlan5,
            BattlePlan6,
            BattlePlan7,
            BattlePlan8,

            UnitSleep,
            UnitDisband,
            UnitAutoExplore,
            CancelOrders,

            DiplomacyScreen,
            TechScreen,
            EdictsScreen,
            FinanceScreen,
            PlayerScreen,
            StatsScreen,
            RoyalCourtScreen,

            NextItem,
            PreviousItem,

            Recruit,
            Construct,

            // debug commands
            FirstDebugCommand,
            ObjectEditor = FirstDebugCommand,
            BattleDebugWindow,
            ToggleDevMenu,

            Num
        }

        public KeyCode KeyCode;
        /// <summary>
        /// Symbol string for the primary key's modifiers: '^' is Control, '&amp;' Alt, '#' Shift
        /// and '%' Command, and symbols combine, so "^&amp;" means Control plus Alt; modifierBits
        /// is derived from it by SetKey.
        /// </summary>
        public string Modifiers;
        /// <summary>
        /// Stays KeyCode.None unless RemapAltHotKey sets it, and TestMatches and TestKeyDown skip
        /// the alternate key in that case.
        /// </summary>
        public KeyCode AltKeyCode;
        public string AltModifiers;

        public HotKeyCommand Command;
        public bool NotifyOnKeyDown;
        public bool AutoRepeat;
        /// <summary>
        /// Set only through the constructor, where any nonzero value also turns AutoRepeat on; the
        /// camera keys use 1/30, about 0.033.
        /// </summary>
        public float RepeatTime;

        /// <summary>
        /// Flag form of Modifiers and AltModifiers, cached so that each match compares flags
        /// instead of parsing the strings again.
        /// </summary>
        private EventModifiers modifierBits;
        private EventModifiers altModifierBits;

        /// <summary>
        /// Shared table of bindings; CreateHotKey adds an entry only when none with that command is
        /// already present.
        /// </summary>
        public static List<HotKey> HotKeys = new List<HotKey>();

        private HotKey(HotKeyCommand command, KeyCode key, string modifiers, bool notifyDown, float repeatTime)
        {
            Command = command;
            NotifyOnKeyDown = notifyDown;
            // SetKey writes KeyCode, Modifiers and modifierBits together, so the cached flags
            // follow the string.
            SetKey(key, modifiers);
            RepeatTime = repeatTime;
            if (repeatTime != 0.0f)
            {
                AutoRepeat = true;
            }
        }

        /// <summary>
        /// Runs once, on first use of HotKey, and reads PlayerSettings.Instance, so player settings
        /// must exist by then. Each alternate camera key is remapped right after its CreateHotKey
        /// call because RemapAltHotKey only logs an error for a command not yet in the table.
        /// </summary>
        static HotKey()
        {
            // default camera movement
            string langCode = PlayerSettings.Instance.LanguageCode;
            string control = "^";
            string alt = "&";

            CreateHotKey(HotKeyCommand.CameraLeft, KeyCode.LeftArrow, "", true, 1.0f / 30.0f);
            // Alternate camera letters depend on the language code: with "fr", left is Q, forward
            // Z and zoom-in W; with "de", zoom-in is Y; otherwise they are A, W and Z.
            if (langCode == "fr") RemapAltHotKey(HotKeyCommand.CameraLeft, KeyCode.Q, "");
            else RemapAltHotKey(HotKeyCommand.CameraLeft, KeyCode.A, "");

            CreateHotKey(HotKeyCommand.CameraRight, KeyCode.RightArrow, "", true, 1.0f / 30.0f);
            RemapAltHotKey(HotKeyCommand.CameraRight, KeyCode.D, "");

            CreateHotKey(HotKeyCommand.CameraForward, KeyCode.UpArrow, "", true, 1.0f / 30.0f);
            if (langCode == "fr") RemapAltHotKey(HotKeyCommand.CameraForward, KeyCode.Z, "");
            else RemapAltHotKey(HotKeyCommand.CameraForward, KeyCode.W, "");

            CreateHotKey(HotKeyCommand.CameraBack, KeyCode.DownArrow, "", true, 1.0f / 30.0f);
            RemapAltHotKey(HotKeyCommand.CameraBack, KeyCode.S, "");

            CreateHotKey(HotKeyCommand.CameraZoomIn, KeyCode.PageUp, "", true, 1.0f / 30.0f);
            if (langCode == "fr") RemapAltHotKey(HotKeyCommand.CameraZoomIn, KeyCode.W, "");
            else if (langCode == "de") RemapAltHotKey(HotKeyCommand.CameraZoomIn, KeyCode.Y, "");
            else RemapAltHotKey(HotKeyCommand.CameraZoomIn, KeyCode.Z, "");

            CreateHotKey(HotKeyCommand.CameraZoomOut, KeyCode.PageDown, "", true, 1.0f / 30.0f);
            RemapAltHotKey(HotKeyCommand.CameraZoomOut, KeyCode.X, "");

            // Some letters serve two commands and are told apart only by modifiers: plain S is
            // CameraBack's alternate key while Control+S saves, and plain B is Construct while
            // Alt+B toggles the banner.
            CreateHotKey(HotKeyCommand.ToggleUI, KeyCode.U, alt, false, 0.0f);
            CreateHotKey(HotKeyCommand.ToggleGrid, KeyCode.G, alt, false, 0.0f);
            CreateHotKey(HotKeyCommand.ToggleBanner, KeyCode.B, alt, false, 0.0f);
            CreateHotKey(HotKeyCommand.LoadGame, KeyCode.L, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.SaveGame, KeyCode.S, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.EndTurn, KeyCode.Return, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.MaxSpeed, KeyCode.Space, "", false, 0.0f);

            CreateHotKey(HotKeyCommand.Pause, KeyCode.P, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.Mute, KeyCode.F11, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.ShowHelp, KeyCode.F1, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.PauseMenu, KeyCode.Escape, "", false, 0.0f);

            // Each digit key carries two commands: Control+1 gives BattleFormation1 and plain 1
            // gives BattlePlan1, because TestMatches needs the modifier flags to be exactly equal.
            CreateHotKey(HotKeyCommand.BattleFormation1, KeyCode.Alpha1, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.BattleFormation2, KeyCode.Alpha2, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.BattleFormation3, KeyCode.Alpha3, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.BattleFormation4, KeyCode.Alpha4, control, false, 0.0f);

            CreateHotKey(HotKeyCommand.BattlePlan1, KeyCode.Alpha1, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan2, KeyCode.Alpha2, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan3, KeyCode.Alpha3, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan4, KeyCode.Alpha4, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan5, KeyCode.Alpha5, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan6, KeyCode.Alpha6, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan7, KeyCode.Alpha7, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.BattlePlan8, KeyCode.Alpha8, "", false, 0.0f);

            CreateHotKey(HotKeyCommand.UnitSleep, KeyCode.Z, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.UnitDisband, KeyCode.Delete, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.UnitAutoExplore, KeyCode.X, control, false, 0.0f);
            CreateHotKey(HotKeyCommand.CancelOrders, KeyCode.Backspace, "", false, 0.0f);

            CreateHotKey(HotKeyCommand.DiplomacyScreen, KeyCode.F5, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.TechScreen, KeyCode.F6, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.EdictsScreen, KeyCode.F7, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.FinanceScreen, KeyCode.F8, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.PlayerScreen, KeyCode.F9, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.StatsScreen, KeyCode.F10, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.RoyalCourtScreen, KeyCode.F3, "", false, 0.0f);

            CreateHotKey(HotKeyCommand.NextItem, KeyCode.Period, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.PreviousItem, KeyCode.Comma, "", false, 0.0f);

            CreateHotKey(HotKeyCommand.Recruit, KeyCode.R, "", false, 0.0f);
            CreateHotKey(HotKeyCommand.Construct, KeyCode.B, "", false, 0.0f);

            // The debug binding is added only when TestItemsInBuild is set; it binds
            // FirstDebugCommand, the same value as ObjectEditor, to Control+Alt+O.
            if (PlayerSettings.Instance.TestItemsInBuild)
            {
                CreateHotKey(HotKeyCommand.FirstDebugCommand, KeyCode.O, "^&", false, 0.0f);
            }
        }

        public static void CreateHotKey(HotKeyCommand command, KeyCode key, string modifiers, bool notifyDown, float repeatTime)
        {
            // For a command already in the table, only the primary key and modifiers change:
            // notifyDown and repeatTime are ignored here and the alternate key is kept.
            HotKey hotKey = HotKeys.Find(x => x.Command == command);

            if (hotKey == null)
            {
                hotKey = new HotKey(command, key, modifiers, notifyDown, repeatTime);
                HotKeys.Add(hotKey);
            }
            else
            {
                hotKey.SetKey(key, modifiers);
            }
        }

        public static void RemapHotKey(HotKeyCommand command, KeyCode key, string modifiers)
        {
            HotKey hotKey = HotKeys.Find(x => x.Command == command);
            if (hotKey == null)
            {
                // An unknown command is only logged, so remapping never adds entries to the table.
                MyDebug.Error("UI", "Remapping hot key for unknown command " + command);
            }
            else
            {
                hotKey.SetKey(key, modifiers);
            }
        }

        public static void RemapAltHotKey(HotKeyCommand command, KeyCode key, string modifiers)
        {
            HotKey hotKey = HotKeys.Find(x => x.Command == command);
            if (hotKey == null)
            {
                MyDebug.Error("UI", "Remapping alt hot key for unknown command " + command);
            }
            else
            {
                hotKey.SetAltKey(key, modifiers);
            }
        }

        /// <summary>
        /// Modifier flags must be equal, not just contained. For Control+S, modifierBits is
        /// Control; pressing S with Control and Shift gives Control|Shift, which differs, so there
        /// is no match. The alternate key is tried only when one is set.
        /// </summary>
        public bool TestMatches(KeyCode kc, EventModifiers modifiers)
        {
            if (kc == KeyCode && modifierBits == modifiers)
            {
                return true;
            }

            if (AltKeyCode != KeyCode.None && AltKeyCode == kc && altModifierBits == modifiers)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Polls the held state with Input.GetKey, which stays true while the key is down, and
        /// ignores modifiers; holding Control with S therefore still reports CameraBack's alternate
        /// key as down.
        /// </summary>
        public bool TestKeyDown()
        {
            if (Input.GetKey(KeyCode))
            {
                return true;
            }

            if (AltKeyCode != KeyCode.None && Input.GetKey(AltKeyCode))
            {
                return true;
            }

            return false;
        }

        private void SetKey(KeyCode key, string modifiers)
        {
            KeyCode = key;
            Modifiers = modifiers;

            modifierBits = SetModifiersFromString(Modifiers);
        }

        private void SetAltKey(KeyCode key, string modifiers)
        {
            // The alternate key has its own modifier set, independent of the primary key's.
            AltKeyCode = key;
            AltModifiers = modifiers;

            altModifierBits = SetModifiersFromString(AltModifiers);
        }

        /// <summary>
        /// Each symbol is tested with Contains, so order and repeats don't matter and other
        /// characters are ignored; a string with none of the four symbols yields
        /// EventModifiers.None.
        /// </summary>
        private EventModifiers SetModifiersFromString(string modifiers)
        {
            EventModifiers eventModifiers = EventModifiers.None;

            if (modifiers.Contains("&"))
            {
                eventModifiers |= EventModifiers.Alt;
            }

            if (modifiers.Contains("^"))
            {
                eventModifiers |= EventModifiers.Control;
            }

            if (modifiers.Contains("#"))
            {
                eventModifiers |= EventModifiers.Shift;
            }

            if (modifiers.Contains("%"))
            {
                eventModifiers |= EventModifiers.Command;
            }

            return eventModifiers;
        }
    }
}
