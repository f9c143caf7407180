/*
 * Loads court office definitions from one XML resource into a static list and looks them up by ID.
 * The same file also supplies the budgets, which LoadData builds and indexes in the same pass.
 * Each office carries up to two efficiency ratings, its effects and the budgets it oversees. The
 * static helpers say how amounts of each effect type combine, so a caller totalling effects over
 * offices starts each slot from the right neutral value.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// A post at court (chancellor, general...): the effects its holder brings, how well a
    /// character fills it, and the budgets it manages. Read from Resources/XML/CourtOffices.
    /// </summary>
    public class CourtOffice : SerializeByID
    {
        public class OfficeEffect : CoreTypes.OfficeEffect
        {
            public OfficeEffect(IXMLNode node) : base(node) { }
        }

        /// <summary>
        /// A budget whose spending the office oversees.
        /// </summary>
        public class BudgetEffect
        {
            public BudgetSource Source;
        }

        /// <summary>
        /// How well a character fills the office, from 0 to 1: the named quality (plus
        /// seniority) over Max; "Corruption" rates honesty with money.
        /// </summary>
        public class EfficiencyRating
        {
            public string Attribute;
            public float Max = 5;

            public float CalculateEfficiency(CourtCharacter cc)
            {
                if (cc == null) return 0;
                float v;
                switch (Attribute) {
                    case "Corruption": return OfficeEffectsManager.GetAntiCorruptionEffectiveness(cc);
                    case "Energy": v = cc.Energy; break;
                    case "Authority": v = cc.Authority; break;
                    // Any other attribute name, including none, rates Virtue.
                    default: v = cc.Virtue; break;
                }
                // Seniority is added to the quality and the result is clamped to 0..1. For
                // example, Energy 3 plus seniority 1 over Max 5 gives 0.8, while 7 over 5 gives 1.
                return Math.Max(0, Math.Min(1, (v + cc.Seniority) / Max));
            }
        }

        static readonly List<CourtOffice> offices = new List<CourtOffice>();

        public string ScreenName;
        public bool IsAdvisor;
        public int MaxSeniority = 3;
        public int NumYearsToIncreaseSeniority = 5;
        public EfficiencyRating[] Effectiveness = new EfficiencyRating[2];
        public List<OfficeEffect> Effects = new List<OfficeEffect>();
        public List<BudgetEffect> BudgetEffects = new List<BudgetEffect>();

        CourtOffice(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "ID": ID = a.value; break;
                    case "Advisor": IsAdvisor = bool.Parse(a.value); break;
                    case "MaxSeniority": MaxSeniority = int.Parse(a.value); break;
                    case "SeniorityYears": NumYearsToIncreaseSeniority = int.Parse(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "CourtOffice " + ID); break;
                }
            }
            int ratings = 0;
            XmlHelper.ReadXmlElements(xr, node => {
                switch (node.value) {
                    case "Efficiency":
                        // Ratings fill the two slots in file order; a third or later Efficiency
                        // element is dropped.
                        if (ratings < Effectiveness.Length)
                            Effectiveness[ratings++] = new EfficiencyRating {
                                Attribute = node.GetAttributeValue("Attribute"),
                                Max = XmlHelper.ParseFloat(node.GetAttributeValue("Max") ?? "5"),
                            };
                        return true;
                    case "Effect": Effects.Add(new OfficeEffect(node)); return true;
                    case "Budget":
                        BudgetEffects.Add(new BudgetEffect { Source = (BudgetSource)Enum.Parse(typeof(BudgetSource), node.GetAttributeValue("Source")) });
                        return true;
                }
                return false;
            });
            // An office with no Efficiency element gets a default rating (Virtue over 5), so the
            // first slot is never null after loading.
            if (Effectiveness[0] == null) Effectiveness[0] = new EfficiencyRating();
            ScreenName = TextManager.Translate("OFFICE " + ID);
        }

        public static void LoadData()
        {
            // Registers GetFromID as the lookup for CourtOffice references during serialization.
            SetSerializtionData(typeof(CourtOffice), "CourtOffice", GetFromID);
            // Both lists are cleared, so a reload does not keep earlier entries.
            offices.Clear();
            OfficeBudget.Budgets.Clear();
            // The budgets that offices manage are read from the same file.
            XmlHelper.ReadXmlResource("XML/CourtOffices", node => {
                if (node.value == "Budget") new OfficeBudget(node);
                else if (node.value == "Office") offices.Add(new CourtOffice(node));
                else return false;
                return true;
            });
            // Runs after every budget has been read, so the index covers all of them.
            OfficeBudget.CreateIndexTable();
        }

        public static CourtOffice GetFromID(string id)
        {
            // Linear search that returns null for an unknown ID.
            return offices.Find(x => x.ID == id);
        }

        /// <summary>
        /// Multipliers (recovery, tax, food) combine by multiplying and start at 1; the rest add
        /// up from 0.
        /// </summary>
        public static bool IsAdditiveEffect(OfficeEffectType t)
        {
            return t != OfficeEffectType.RecoveryRate && t != OfficeEffectType.IncreaseTax && t != OfficeEffectType.FoodProduction;
        }

        public static void InitOfficeEffectAmounts(float[] amounts)
        {
            for (int i = 0; i < amounts.Length; i++)
                amounts[i] = IsAdditiveEffect((OfficeEffectType)i) ? 0 : 1;
        }
    }
}
