using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using System;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Holds one spending category read from game data; its ID is the BudgetSource name, so each
    /// source should appear once.
    /// </summary>
    public class OfficeBudget : SerializeByID
    {
		/* Data from Gamedata.xml */
		public BudgetSource Source;
		public int ImmuneAmount; //This much budget amount from tax, population, GDP, etc, they provide for free

		public static List<OfficeBudget> Budgets = new List<OfficeBudget>();



		public OfficeBudget(IXMLNode xr)
		{
			// Registers the lookup by ID for serialization; runs on every construction, so the
			// last registration wins.
			SerializeByID.SetSerializtionData(typeof(OfficeBudget), "Budget", GetFromID);
            string v = xr.GetAttributeValue("Type");
            // Enum.Parse throws if Type is missing or not a BudgetSource name, which stops loading
            // of this entry.
            Source = (BudgetSource)Enum.Parse(typeof(BudgetSource), v);
            v = xr.GetAttributeValue("ImmuneAmount");
            ImmuneAmount = int.Parse(v);
            ID = Source.ToString();
            // Order of Budgets is load order, and CreateIndexTable records positions in this list.
            Budgets.Add(this);
        }

        /// <summary>
        /// Indexed by BudgetSource value; entries must stay in the enum's order, one per source.
        /// </summary>
        public static string[] IconNames = {
			"G_IconR16x16_StatUpkeep_01", //Tax_Corruption 
			"G_Icon_16x16_AllIncome", //Tax_Budget
			"G_Icon_16x16_CivilService", //CivilService
			"G_Icon_16x16_BuildingUpkeep", //BuildingUpkeep
			"G_Icon_16x16_ReligiousBuildingUpkeep", //ReligiousBuildingUpkeep
			"G_Icon_16x16_SoldierRecruitmentCost", //SoldierRecruitmentCost
			"G_Icon_16x16_Tribute", //Tax_Tribute
			"G_Icon_List_UnrestPeasant_01", //Justice
		};

		public static OfficeBudget GetFromID (string id)
		{
			// Returns null when no budget has that source name.
			OfficeBudget b = Budgets.Find(x => x.Source.ToString() == id);
			return b;
        }

        public string GetDescription (int cost, float corruption)
		{
			// Truncates toward zero, e.g. corruption 0.257 gives 25.
			int percent = (int)(corruption * 100);

			string d = TextManager.TranslateFormatted("BS " + Source + " Desc", percent, ImmuneAmount);

			// Justice has no last-turn cost line appended.
			if (Source != BudgetSource.Justice)
			{
				d = d + " " + TextManager.TranslateFormatted("BS Cost Last Turn", cost);
			}
			return d;
		}

		/* 
		 * Indexes are used for efficient calculations so that we don't generate lookups for every item we want
		 * We store where the lookups should be
		 * */

		public static int[] BudgetIdxForEffect;


		/// <summary>
		/// Must run after all budgets are loaded; maps each BudgetSource value to its index in
		/// Budgets, or -1 if absent.
		/// </summary>
		public static void CreateIndexTable()
		{
			// Size 8 matches the icon table; a source value of 8 or more would throw here.
			BudgetIdxForEffect = new int[8];
			for (int i = 0; i < BudgetIdxForEffect.Length; ++i)
			{
				BudgetIdxForEffect[i] = -1;
			}

			for (int i = 0; i < Budgets.Count; ++i)
			{
				OfficeBudget b = Budgets[i];
				// With a duplicate source the later budget's index overwrites the earlier one.
				BudgetIdxForEffect[(int)(b.Source)] = i;
			}
		}
    }
}
