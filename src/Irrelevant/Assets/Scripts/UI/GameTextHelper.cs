using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Builds the texts that panels and tooltips show: unit and stack summaries, what a technology
    /// unlocks, relationship colours (as NGUI [RRGGBB]...[-] colour tags) and the items of the
    /// difficulty and era drop-downs.
    /// </summary>
    public static class GameTextHelper
    {
        #region Colour

        public static string WrapTextInColor(string text, Color32 col)
        {
            return "[" + col.r.ToString("X2") + col.g.ToString("X2") + col.b.ToString("X2") + "]" + text + "[-]";
        }

        public static string AddUnitColor(string unitName)
        {
            return WrapTextInColor(unitName, UISettings.Instance.ToolTipNumberColor);
        }

        /// <summary>
        /// Own faction green, factions at war red, allies blue, everyone else yellow.
        /// </summary>
        public static Color32 GetColorForRelationship(Player viewer, Player other)
        {
            UISettings s = UISettings.Instance;
            if (viewer == null || other == viewer)
            {
                return s.ListMessageMission;
            }
            if (viewer.Relations.AtWar(other))
            {
                return s.TextColor_Enemy;
            }
            if (viewer.Relations.HasDefensiveOrMarriageAllianceWith(other))
            {
                return s.ListMessageNews;
            }
            return s.ListMessageDiplomacy;
        }

        #endregion

        #region Numbers and lists

        public static string FormatMinutesAndSeconds(int seconds)
        {
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// How far a multiplier is from 1, in whole percent: 1.25 and 0.75 both give 25.
        /// </summary>
        public static int GetModifierAsPercentage(float modifier)
        {
            return Mathf.RoundToInt(Mathf.Abs(modifier - 1f) * 100f);
        }

        public static string GetCommaSeparatedNames(List<string> names)
        {
            return string.Join(", ", names.ToArray());
        }

        #endregion

        #region Units

        /// <summary>
        /// Morale, movement, attack, defence, armour and missile, in that order; "-" where the unit
        /// has no such value. Attack and defence are those of the first fighting element.
        /// </summary>
        public static string[] GetStatsSummaryStrings(UnitType ut)
        {
            UnitType.Element fighter = ut.Elements.Find(x => x.WeaponClass != null);
            UnitType.Element shooter = ut.Elements.Find(x => x.Projectile != null && x.Projectile.AmmoChoices != null && x.Projectile.AmmoChoices.Count > 0);
            string[] stats = new string[6];
            stats[0] = ut.MoraleClass != null ? TextManager.Translate("Morale " + ut.MoraleClass.Name) : "-";
            stats[1] = ut.MoveClass != null ? ut.MoveClass.MovePoints.ToString() : "-";
            stats[2] = fighter != null ? (fighter.WeaponClass.Attack + (fighter.CombatSkillClass != null ? fighter.CombatSkillClass.Attack : 0)).ToString() : "-";
            stats[3] = fighter != null ? (fighter.WeaponClass.Defense + (fighter.CombatSkillClass != null ? fighter.CombatSkillClass.Defense : 0)).ToString() : "-";
            stats[4] = ut.CardArmor.ToString();
            stats[5] = shooter != null ? (shooter.Projectile.AmmoChoices[0].HitDamage + shooter.Projectile.AttackBonus).ToString() : "-";
            return stats;
        }

        /// <summary>
        /// The description followed by what the unit's capabilities do, one per line.
        /// </summary>
        public static string GetExtendedUnitDescription(UnitType ut)
        {
            string s = ut.Description;
            foreach (Capability c in ut.Capabilities)
            {
                s += "\n" + c.Description;
            }
            return s;
        }

        /// <summary>
        /// The number of units of each type, largest first: "3 Spearmen, 1 Archers".
        /// </summary>
        public static string GetShortStackDescription(UnitStack st)
        {
            List<string> parts = st.Units.GroupBy(x => x.UnitType.ScreenName).OrderByDescending(g => g.Count()).Select(g => g.Count() + " " + g.Key).ToList();
            return GetCommaSeparatedNames(parts);
        }

        #endregion

        #region Technology

        public static string GetCapabilitiesEffectsText(Technology tech)
        {
            return string.Join("\n", tech.Capabilities.Select(x => x.Description).ToArray());
        }

        public static void GetUnitsUnlockedText(Technology tech, Player p, out string unlocked, out string needed)
        {
            SplitByTech(tech, p, UnitType.Types.Values.Select(x => new KeyValuePair<string, Requirements>(x.ScreenName, x.Requirements)), out unlocked, out needed);
        }

        public static void GetBuildingsUnlockedText(Technology tech, Player p, out string unlocked, out string needed)
        {
            SplitByTech(tech, p, BuildingType.TypeList.Select(x => new KeyValuePair<string, Requirements>(x.ScreenName, x.Requirements)), out unlocked, out needed);
        }

        public static void GetEdictsUnlockedText(Technology tech, Player p, out string unlocked, out string needed)
        {
            SplitByTech(tech, p, Edict.Edicts.Select(x => new KeyValuePair<string, Requirements>(x.ScreenName, x.Requirements)), out unlocked, out needed);
        }

        public static string GetImprovementsUnlockedText(Technology tech, Player p)
        {
            string unlocked, needed;
            SplitByTech(tech, p, TerrainType.ImprovementPotential.ImprovementsList.Select(x => new KeyValuePair<string, Requirements>(
                ImprovementCompleteMessage.GetNameForImprovement(x.ImprovementType), x.Requirements)), out unlocked, out needed);
            return unlocked;
        }

        /// <summary>
        /// The ammunition whose required technology this is.
        /// </summary>
        public static string GetAmmoUnlockedText(Technology tech)
        {
            return GetCommaSeparatedNames(ProjectileType.Types.Where(x => x.RequiredTechName == tech.ID).Select(x => TextManager.Translate(x.ID)).Distinct().ToList());
        }

        /// <summary>
        /// Of the named items that require the technology, those whose other required technologies
        /// the player already has are unlocked by it; the rest also need more.
        /// </summary>
        private static void SplitByTech(Technology tech, Player p, IEnumerable<KeyValuePair<string, Requirements>> items, out string unlocked, out string needed)
        {
            List<string> unlockedNames = new List<string>();
            List<string> neededNames = new List<string>();
            foreach (KeyValuePair<string, Requirements> item in items)
            {
                List<RequireTechnology> techs = Requirements.AllSimpleRequirements(item.Value).OfType<RequireTechnology>().Where(x => x.RequireTrue).ToList();
                if (!techs.Exists(x => x.Item == tech) || unlockedNames.Contains(item.Key) || neededNames.Contains(item.Key))
                {
                    continue;
                }
                bool othersHeld = p == null || techs.TrueForAll(x => x.Item == tech || p.TechManager.HasTechnology(x.Item));
                (othersHeld ? unlockedNames : neededNames).Add(item.Key);
            }
            unlocked = GetCommaSeparatedNames(unlockedNames);
            needed = GetCommaSeparatedNames(neededNames);
        }

        #endregion

        #region Drop-downs

        /// <summary>
        /// One item per difficulty level, in DifficultyLevel order.
        /// </summary>
        public static void PopulateDifficultyPopup(UIPopupList popup)
        {
            popup.items.Clear();
            popup.items.Add(TextManager.Translate("AI Difficulty Easy"));
            popup.items.Add(TextManager.Translate("AI Difficulty Normal"));
            popup.items.Add(TextManager.Translate("AI Difficulty Hard"));
            popup.items.Add(TextManager.Translate("AI Difficulty Very Hard"));
        }

        /// <summary>
        /// One item per era, so an item's position is its era.
        /// </summary>
        public static void PopulateEraPopup(UIPopupList popup)
        {
            popup.items.Clear();
            for (int i = 0; i < GeneralRules.NumEras; ++i)
            {
                popup.items.Add(TextManager.Translate("ERA Name " + i));
            }
        }

        #endregion
    }
}
