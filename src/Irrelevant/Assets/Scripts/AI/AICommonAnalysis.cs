using System;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// AICommonAnalysis is a pass at the beginning of the turn that gathers information
	/// that will be commonly useful to all AIs. For example, it looks at all the settlements
	/// and orders which enemies are nearby, if they are threats, and to which settlement.
	/// </summary>
	public static class AICommonAnalysis
	{
		private const int CLOSE_THREAT_RANGE = 8;
		private const int DISTANT_THREAT_RANGE = 20;

		private static int[] militaryStrengths; //index is playerID

		private static int[] economicStrengths;

		/// <summary>
		/// Rebuilds all per-player data and strengths from scratch. It must run before any AI calls
		/// the getters below this turn.
		/// </summary>
		public static void GatherStatsForTurn()
		{
			// Arrays are sized by the player count and indexed by Player.Index, which must stay
			// below that count.
			PerPlayerData = new PlayerData[Player.Players.Count];
			for (int i = 0; i < PerPlayerData.Length; i++)
				PerPlayerData[i] = new PlayerData();
			militaryStrengths = new int[Player.Players.Count];
			economicStrengths = new int[Player.Players.Count];

			foreach (UnitStack arm in UnitStack.Stacks)
			{
				if (arm.NumUnits == 0)
				{
					continue; //skip this one, they're just waiting to die
				}

				militaryStrengths[arm.Player.Index] += AIValuer.GetCombatValue(arm);
			}

			foreach (Settlement set in Settlement.Settlements)
			{
				PlayerData pd = PerPlayerData[set.Owner.Index];
				// Reuses an existing entry, so each settlement keeps a single ThreatData.
				var td = pd.ThreatData.Find(x => x.Settlement == set);
				if (td == null)
				{
					td = new ThreatData(set);
					pd.ThreatData.Add(td);
				}

				foreach (UnitStack arm in UnitStack.Stacks)
				{
					if (arm.NumUnits == 0)
					{
						continue; //skip this one, they're just waiting to die
					}

					// At distance 8 or less a stack counts as close, from 9 to 19 as distant, and
					// at 20 or more it is ignored.
					int dist = set.Square.Distance(arm.LastMapPos); //rough judgement, doesn't do zones of control or anything

					// Stacks of the owner or of players who can fight alongside the owner count as
					// support. Every other stack counts as a threat.
					if (set.Owner == arm.Player || DipHelper.CanFightTogether(set.Owner, arm.Player))
					{
						// we count this as a "free garrison" for our cities in the vicinity
						if (dist <= CLOSE_THREAT_RANGE)
							td.CloseSupport.Add(arm);
						else if (dist < DISTANT_THREAT_RANGE)
							td.DistantSupport.Add(arm);
					}
					else
					{
						// unsupported military nearby individuals are considered to be threats
						if (dist <= CLOSE_THREAT_RANGE)
							td.CloseThreats.Add(arm);
						else if (dist < DISTANT_THREAT_RANGE)
							td.DistantThreats.Add(arm);
					}
				}
			}

			for (int i = 0; i < Player.Players.Count; i++)
			{
				int econVal = Player.Players[i].ExpectedIncome();
				if (Player.Players[i].Money > 0)
				{
					// Only a positive treasury adds a tenth of its money. Income 50 with 300 money
					// gives 80, and 9 money adds 0.
					econVal += Player.Players[i].Money / 10;
					//factor in some amount of liquid treasure, although it's less important than income
				}
				economicStrengths[i] = econVal;
			}

			//alright done gathering, hoping and presuming nobody's been modifying these and screwing things up for everyone else.
			//Summarize the info for the AIs
			foreach (Player p in Player.Players)
			{
				// This runs only after every player's data is complete, so each summary sees the
				// full picture.
				p.AIPlayer.IntellManager.SummarizeInformationFromCommonAnalysis();
			}
		}

		public static void EndTurn()
		{
			// Until the next GatherStatsForTurn, GetThreatToSettlement throws here. The strength
			// arrays are kept, and SaveGame stores them.
			PerPlayerData = null;
		}

		public static PlayerData[] PerPlayerData; //index is playerID

		//being nested, I realize these names really suck. ThreatData is really more of "defensive status"
		public class PlayerData
		{
			public List<ThreatData> ThreatData = new List<ThreatData>();
		}


		public class ThreatData
		{
			public ThreatData(Settlement set)
			{
				Settlement = set;
			}

			public Settlement Settlement;
			public List<UnitStack> CloseThreats = new List<UnitStack>();
			public List<UnitStack> DistantThreats = new List<UnitStack>();
			public List<UnitStack> CloseSupport = new List<UnitStack>();
			public List<UnitStack> DistantSupport = new List<UnitStack>();
		}

		/// <summary>
		/// Returns null for a settlement that was not in Settlement.Settlements at the last gather.
		/// </summary>
		public static ThreatData GetThreatToSettlement(Settlement set)
		{
			return PerPlayerData[set.Owner.Index].ThreatData.Find(x => x.Settlement == set);
		}

		public static ThreatData GetThreatToSettlement(int setID)
		{
			Settlement set = Settlement.FindFromID(setID);
			return PerPlayerData[set.Owner.Index].ThreatData.Find(x => x.Settlement == set);
		}

		public static int GetMilitaryStrength(Player p)
		{
			return militaryStrengths[p.Index];
		}

		public static int GetEconomicStrength(Player p)
		{
			return economicStrengths[p.Index];
		}


		public static StaticMapDataHolder StaticMapData;  //analysis of the map itself, so city sites and stuff

		[Serializable]
		public class StaticMapDataHolder
		{
			public BitArray PatchesThatCanBeSettled;
			public byte[] FarmingsPerPatch, TerracingPerPatch, GrazingPerPatch;
			public int widthInPatches, depthInPatches;

			public static Technology TerracingTech;

			public StaticMapDataHolder(SMap map)
			{
				widthInPatches = map.PatchWidth;
				depthInPatches = map.PatchHeight;
				// One entry per patch, in rows: the index is x + z * widthInPatches.
				PatchesThatCanBeSettled = new BitArray(widthInPatches * depthInPatches);
				FarmingsPerPatch = new byte[widthInPatches * depthInPatches];
				TerracingPerPatch = new byte[widthInPatches * depthInPatches];
				GrazingPerPatch = new byte[widthInPatches * depthInPatches];
				// The field is static, so the lookup happens once and all instances share it.
				if (TerracingTech == null)
				{
					// This probably never happens since AICommonAnalysis.StaticMapData is constructed before the item list is deserialized SavedGame.Deserialize._Startup.
					TerracingTech = Technology.GetItem("Terracing");
				}


			}

			protected StaticMapDataHolder()
			{
				// no-op default constructor for serialization
			}

			public void AnalyzeMapForSettlementLocations(SMap map)
			{
				for (int p = 0; p < depthInPatches; p++)
				{
					for (int x = 0; x < widthInPatches; x++)
					{
						//convert point to a true ingame coordinate, perhaps we should store these in the static part

						SPos truePatchCoordinate = new SPos(x*4, p*4);

						bool settleable = SettlementMapHelper.TerrainAllowsSettlementInPatch(map,truePatchCoordinate);
						PatchesThatCanBeSettled[x + p *widthInPatches] = settleable;
					}
				}
			}

			public void AnalyzeMapForFoodProduction(SMap map)
			{
				for (int p = 0; p < depthInPatches; p++)
				{
					for (int x = 0; x < widthInPatches; x++)
					{	
						SPos truePatchCoordinate = new SPos(x*4, p*4);
						byte farmings, terracings, grazings;
						SettlementMapHelper.GetRawFoodProductionForPatch(truePatchCoordinate, map, out farmings, out terracings, out grazings);
						FarmingsPerPatch[x + p*widthInPatches] = farmings;
						TerracingPerPatch[x + p*widthInPatches] = terracings;
						GrazingPerPatch[x + p*widthInPatches] = grazings;
					}
				}
			}

			internal int GetPatchIndex(SPos patchPos)
			{
				//variable names suffer :(
				int offset_x = patchPos.X/4;
				int offset_z = patchPos.Y/4;
				return offset_x + offset_z*widthInPatches;
			}
		}

		public static void SaveGame(SavedGame sg)
		{
			sg.AICA_MilitaryStrengths = militaryStrengths;
			sg.AICA_EconomicStrengths = economicStrengths;
			sg.AICA_StaticMapData = StaticMapData;

		}

		public static void LoadGame(SavedGame sg)
		{
			militaryStrengths = sg.AICA_MilitaryStrengths;
			economicStrengths = sg.AICA_EconomicStrengths;
			// Only the military array is checked. Both arrays are then replaced together, sized
			// from the save's player list.
			if (militaryStrengths == null)
			{
				//then this was an old, pre-1.6 save
				militaryStrengths = new int[sg.Players.Count];
				economicStrengths = new int[sg.Players.Count];
			}
			StaticMapData = sg.AICA_StaticMapData;
			// When the save lacks map data, it is rebuilt from the current map.
			if (StaticMapData == null)
			{
				//be more robust against the bug where I forgot to save the map changes made by AnalyzeGameStartingCondition
				//sometimes ships disembark in lakes, and a couple other bugs surface
				CreateStaticMapData(SMap.Current);
			}
		}

		public static void CreateStaticMapData(SMap map)
		{
			//look through the map for some stuff
			StaticMapData = new StaticMapDataHolder(map);
			// The constructor sizes the arrays that these two passes then fill, so it must come
			// first.
			StaticMapData.AnalyzeMapForSettlementLocations(map);
			StaticMapData.AnalyzeMapForFoodProduction(map);

		}


	}

}
