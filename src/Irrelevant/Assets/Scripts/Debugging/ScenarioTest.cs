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
	/// player for each faction in FactionIDs, the first of them human.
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

		public void Setup()
		{
			foreach (string id in FactionIDs)
			{
				Faction baseFaction = Faction.GetFromID(id);
				if (baseFaction == null)
				{
					MyDebug.Error("Scenario", "Unknown test faction " + id);
					continue;
				}
				Player p = Scenario.CreatePlayerForFaction(new Faction(baseFaction, id));
				p.SetActive();
			}
			if (Player.Players.Count == 0)
			{
				return;
			}
			Player.Players[0].IsHuman = true;
			Scenario.EnsurePeasantRebelAndBanditFactions(0);
			foreach (Player p in Player.Players)
			{
				p.InitAferAllPlayersCreated();
			}
		}
	}
}
