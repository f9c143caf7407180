/*
 * Gathers the whole running game into one object that Newtonsoft.Json can write out, and pushes it
 * back into the game on load. GetGameState first stamps platform, language and version data, then
 * passes itself to each subsystem's static SaveGame so that each one fills its own fields here.
 * LoadGameState passes it to each subsystem's LoadGame in a different order, then rebuilds
 * settlement control of every territory hex and calls Player.OnDeserialized last. WriteToStream
 * writes a one-line text header with the magic string and save version, then the indented JSON
 * body.
 */
#region Using Statements
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.Debugging;
using Newtonsoft.Json;
#endregion

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
	/// <summary>
	/// OptOut makes every public member serialized unless it is marked to be ignored; whether the
	/// internal and private fields below are written depends on the serializer that SaveHelper
	/// builds.
	/// </summary>
	[Serializable()]	[JsonObject(MemberSerialization.OptOut)]	 
	public class SavedGame
	{
		/// <summary>
		/// Written both into SaveVersion as a string and as the second token of the stream header.
		/// </summary>
		public const int LATEST_VERSION = 3;
		/// <summary>
		/// The header line is this string, one space, then LATEST_VERSION, followed by a newline
		/// before the JSON starts.
		/// </summary>
		public const string MAGIC_STRING = "OE-OE-SV";
		public const string GAME_VERSION = "0.1";

		#region Save Data
		// variables included in field are saved in that order
		public string Platform;
		public string Language;
		public string GameVersion;
		public string SaveVersion;
		public string LastSaveBuildID;

		public GameData GameData;
		
		public GameController.GameType GameType;
		public int CurrentTurn;
		public SeasonType CurrentSeason;
		public GameController.GamePhase CurrentPhase;
		public int CurrentPlayerIdx;
		public int PhaseLogicFrame;
		public int TotalLogicFrameCount;
		public float EllapsedGameTime;
		public FastRandom GameRandom;
		public Vector3 CameraPosition;
		public Quaternion CameraRotation;
		public bool FogOfWar;
		public bool DisableAI;
		/// <summary>
		/// Private and filled from QualityManager.CurrentLevel in GetGameState; LoadGameState does
		/// not read it.
		/// </summary>
		QualityManager.QualityLevel QualityLevel;

		public SMap StrategyMap;
		public List<MapResourceInstance> MapResources;
		public List<MapEncounterInstance> MapEncounters;
		public List<Faction> NonStandardFactions;
		public List<Player> Players;
		public List<TradeRoute> TradeRoutes;
		public List<TradeManager> ResourceTradeNetworks;
		public int TotalSettlementsCreated;

		public List<Settlement> Settlements;
		public List<RoadNetwork> RoadNetworks;
		public int NextRoadNetworkID;

		public List<UnitStack> UnitStacks;
		public int UnitStacksNextTag;
		public int GameUnitNextID;

		public List<Leader> Leaders;
		public List<Leader> DeadLeaders;
		public int LeadersNextID;

		internal List<Orders> LocalOrders;
		internal List<Orders> TempOrders;
		internal Orders.Action OrderAction;

		internal List<TerrainImprovement> TerrainImprovements;
		internal List<GameWorldController.TemporaryTerrainChange> TemporaryTerrainChanges;
		internal List<HordeSettlement> HordeSettlements;
		internal List<Settlement> packedSettlement;
		internal int numHordesCreated;

		internal List<string> NameSetNames;	// list of loaded name set names
		internal List<BitArray> UsedNames;		// a BitArray for each name set, true if the name is already assigned to a settlement

		public int[] AICA_MilitaryStrengths;
		public int[] AICA_EconomicStrengths;
		public AICommonAnalysis.StaticMapDataHolder AICA_StaticMapData;

		public Achievement.AchievementGameProgress AchievementProgress; // serialized, achievement will be either activated or deactivated, count info saved regardless.

		public List<PlayerMission> currentMissions;
		public List<PlayerMission> completedMissions;

		public Dictionary<string, int> ScriptTriggerCounts;

		public List<CourtCharacter> CourtCharacters;								// All loaded characters owned by a faction
		public List<CourtCharacter> DeadCourtCharacters;							// characters marked as dead
		public Dictionary<int, List<Faction.FacCourtCharacter>> ReserveCharacters;	// characters not loaded into the game, lets the AI take any characters not used
		public List<float> GlobalReputaions;										
		#endregion

		public SavedGame() { }

		#region Magic
		/// <summary>
		/// Each SaveGame call receives this object and writes its subsystem's data into the
		/// matching fields. The version stamp goes first so it reflects the save format being
		/// written now, not one read from an earlier file.
		/// </summary>
		public void GetGameState()
		{
			SetPlatformAndVersionData(); // do this at the current save version

			GameController.SaveGame( this );
			GameData.SaveGame( this );
			PlayerSettings.SaveGame( this );
			GameWorldController.SaveGame( this );
			SaveCameraData();
			QualityLevel = QualityManager.CurrentLevel;

			// Stores the current map object itself rather than building a separate copy here.
			StrategyMap = SMap.Current;
			MapResourceInstance.SaveGame( this );
			MapEncounterInstance.SaveGame( this );
			Faction.SaveGame( this );
			Player.SaveGame( this );
			GlobalReputation.SaveGame( this );
			TradeManager.SaveGame( this );
			TradeRoute.SaveGame( this );

			Settlement.SaveGame( this );
			HordeSettlement.SaveGame( this );
			RoadNetwork.SaveGame( this );

			UnitStack.SaveGame( this );
			GameUnit.SaveGame( this );

			Leader.SaveGame( this );

			CourtCharacter.SaveGame( this );
			ReserveCharacterManager.SaveGame( this );

			Orders.SaveGame( this );

			AICommonAnalysis.SaveGame( this );
			NameSet.SaveGame( this );
			Achievement.SaveGame( this );
			PlayerMission.SaveGame( this );

			ScriptManager.SaveGame( this );
		}


		/// <summary>
		/// Requires CameraController.Instance to exist, so this can only run while the game scene's
		/// camera is set up.
		/// </summary>
		private void SaveCameraData()
		{
			CameraController cam = CameraController.Instance;
			this.CameraPosition = cam.camera.transform.position;
			this.CameraRotation = cam.camera.transform.rotation;
		}

		private void SetPlatformAndVersionData()
		{
			this.Platform = Application.platform.ToString();
			this.Language = Application.systemLanguage.ToString();
			this.GameVersion = GAME_VERSION;
			this.SaveVersion = LATEST_VERSION.ToString();
			this.LastSaveBuildID = AppController.buildIDString;
		}
	
		/// <summary>
		/// Expects the fields to be filled already, usually by deserializing a file written by
		/// WriteToStream. GameData loads first because the next line reads GameData.Current, and
		/// the control map is rebuilt only after settlements are loaded.
		/// </summary>
		public bool LoadGameState()
		{
			bool fullLoadDone = true;

			GameData.LoadGame(this);
			// The banner folder has to be set before Faction.LoadGame runs, since it comes from
			// the GameData that was just restored.
			SymbolSet.BannerTextureSearchFolder = GameData.Current.GetFactionSymbolFolder(); 

			PlayerSettings.LoadGame(this);

			MapEncounterInstance.LoadGame(this);
			MapResourceInstance.LoadGame(this);
			Faction.LoadGame(this);
			Player.LoadGame(this);
			GlobalReputation.LoadGame(this);
			TradeManager.LoadGame(this);
			TradeRoute.LoadGame(this);
			Settlement.LoadGame(this);
			RoadNetwork.LoadGame(this);
			UnitStack.LoadGame(this);
			GameUnit.LoadGame(this);
			Leader.LoadGame(this);

			CourtCharacter.LoadGame(this);
			ReserveCharacterManager.LoadGame(this);

			HordeSettlement.LoadGame(this);
			Orders.LoadGame(this);	
			AICommonAnalysis.LoadGame(this);
			NameSet.LoadGame(this);
			Achievement.LoadGame(this);
			PlayerMission.LoadGame(this);

			ScriptManager.LoadGame(this);

			// Control of hexes is derived data: each settlement's territory hexes are assigned
			// back to it in ControlMap instead of being read from the save.
			foreach (var set in Settlement.Settlements)
			{
				foreach (var hex in set.Territory.hexes)
				{
					ControlMap.SetControl(set, hex);
				}
			}

			// Runs after all subsystems and the control map are restored, so player fix-ups can
			// rely on that state.
			Player.OnDeserialized();
			
			return fullLoadDone;
		}

		/// <summary>
		/// StreamWriter.Close also closes the underlying stream, so the caller's stream cannot be
		/// used after this returns. The result is true whenever no exception is thrown.
		/// </summary>
		public bool WriteToStream(Stream fs)
		{
			StreamWriter sw = new StreamWriter(fs);

			// header
			sw.Write (MAGIC_STRING);
			sw.Write (" ");
			sw.Write (LATEST_VERSION);
			sw.WriteLine ();

			// The JSON body is written through the same StreamWriter that wrote the header, so it
			// starts on the line right after it.
			var serializer = SaveHelper.GetSavedGameSerializer();
			var jsonWriter = new JsonTextWriter(sw);
			jsonWriter.Formatting = Formatting.Indented;
			serializer.Serialize(jsonWriter, this);

			sw.Close();
			return true;
		}
		#endregion
	}
}
