using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Debugging
{
	/// <summary>
	/// Put in the scene to start straight into a test game when the front end is skipped: with
	/// LoadScenario set, the game starts from the scenario named by scenario (a simple name, as the
	/// scenario screens use) with PlayerFaction as the human; otherwise Setup gives the bare map one
	/// player for each faction in FactionIDs, the first of them human, with a start as in a custom
	/// game.
	/// </summary>
	public class ScenarioTest : MonoBehaviour
	{
		public bool LoadScenario;
		public string scenario;
		public string PlayerFaction;
		public DifficultyLevel Difficulty = DifficultyLevel.Normal;
		public List<string> FactionIDs = new List<string>();

		/// <summary>
		/// The map is the scenario's own, or the one at mapPath (a "Maps/" resource) when the
		/// scenario names none.
		/// </summary>
		public void LoadFromScenario(string mapPath, SeasonType startSeason)
		{
			Scenario scen = Scenario.LoadFromSimpleName(scenario);
			if (scen == null)
			{
				MyDebug.Error("Scenario", "Unable to load test scenario " + scenario);
				return;
			}
			scen.LoadMap(Path.GetFileName(mapPath));
			GameWorldController.InitOnScenarioAndMapLoaded(startSeason, PlayerFaction, Difficulty);
		}

		/// <summary>
		/// Runs once the world is cleared for the new game: the factions start as in a custom game
		/// on the map already loaded, each with a town and a unit.
		/// </summary>
		public void Setup()
		{
			if (FactionIDs.Count == 0)
			{
				return;
			}
			GameSetupData setup = GameSetupData.CreateForCustomGame(Difficulty, 0);
			setup.SetMapConstructionData(GameSetupData.CustomMap, null, null, 0);
			setup.IncludedFactionIDs = new List<string>(FactionIDs);
			setup.PlayerFactionID = FactionIDs[0];
			setup.SetupGame();
		}
	}
}
