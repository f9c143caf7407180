using System;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// One effect of a court office: BaseValue, plus EffectModifier times the holder's first
    /// efficiency rating (and EffectModifier2 times the second), kept between Min and Max.
    /// </summary>
    public class OfficeEffect
    {
        /// <summary>
        /// Indexes of the effect totals that unrest reads, and of the budget whose corruption it reads.
        /// </summary>
        public const int NobleUnhappinessFromCourt = (int)OfficeEffectType.NobleUnrest;
        public const int PeasantUnhappinessLocal = (int)OfficeEffectType.PeasantUnrest;
        public const int Corruption = (int)BudgetSource.AllIncome;

        public static readonly string[] EffectIconNames = {
            "Effect Recovery", "Effect Melee", "Effect Infantry", "Effect Mounted", "Effect Tax", "Effect Peasant Unrest",
            "Effect Noble Unrest", "Effect Food", "Effect Authority", "Effect Candidates", "Effect Court", "Effect Corruption",
        };

        public OfficeEffectType EffectType;
        public float BaseValue;
        public float EffectModifier;
        public float EffectModifier2;
        public float Min = float.MinValue;
        public float Max = float.MaxValue;

        public OfficeEffect() { }

        public OfficeEffect(IXMLNode node)
        {
            foreach (XMLAttribute a in node.Attributes) {
                switch (a.name) {
                    case "Type": EffectType = (OfficeEffectType)Enum.Parse(typeof(OfficeEffectType), a.value); break;
                    case "Base": BaseValue = XmlHelper.ParseFloat(a.value); break;
                    case "Modifier": EffectModifier = XmlHelper.ParseFloat(a.value); break;
                    case "Modifier2": EffectModifier2 = XmlHelper.ParseFloat(a.value); break;
                    case "Min": Min = XmlHelper.ParseFloat(a.value); break;
                    case "Max": Max = XmlHelper.ParseFloat(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "Office Effect"); break;
                }
            }
        }

        /// <summary>
        /// Multipliers and bonuses are shown as percentages, counts as numbers.
        /// </summary>
        public static bool DisplayAsPercent(OfficeEffectType t)
        {
            return !CourtOffice.IsAdditiveEffect(t) || t == OfficeEffectType.ReduceCorruption;
        }

        public static string GetDesscriptionString(OfficeEffectType t, float value)
        {
            string amount = DisplayAsPercent(t) ? ((int)(value * 100)) + "%" : ((int)value).ToString();
            return TextManager.TranslateFormatted("OFFICE EFFECT " + t, amount);
        }

        /// <summary>
        /// Unrest is good when it falls; every other effect when it rises above its neutral value.
        /// </summary>
        public bool IsGood(float value)
        {
            float neutral = CourtOffice.IsAdditiveEffect(EffectType) ? 0 : 1;
            bool lowerIsBetter = EffectType == OfficeEffectType.PeasantUnrest || EffectType == OfficeEffectType.NobleUnrest;
            return lowerIsBetter ? value <= neutral : value >= neutral;
        }
    }
}
