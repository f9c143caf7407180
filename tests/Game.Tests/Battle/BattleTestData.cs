using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Game.Tests.Battle
{
	/// <summary>Reads the game's own data files from src/Irrelevant/Assets, as the game does at start.</summary>
	static class BattleTestData
	{
		public static void WithGameAssets(Action read)
		{
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "src", "Irrelevant", "Assets", "Resources")))
				dir = Path.GetDirectoryName(dir);
			string previous = Application.dataPath;
			EngineLoop.SetDataPath(Path.Combine(dir, "src", "Irrelevant", "Assets"));
			try
			{
				read();
			}
			finally
			{
				EngineLoop.SetDataPath(previous);
			}
		}

		static bool loaded;

		/// <summary>
		/// The data a battle needs, read as DataHelper reads it: the rules' combat classes (the
		/// map tests' loader reads the terrain and movement classes and the terrain), animations,
		/// soldier models, projectiles, unit types and factions.
		/// </summary>
		public static void LoadGameData()
		{
			Map.MapTestData.Load();
			if (loaded)
				return;
			WithGameAssets(() =>
			{
				ResourceManager.Init(new List<string>());
				if (PlayerSettings.Instance == null)
					PlayerSettings.Instance = new GameObject("Settings").AddComponent<PlayerSettings>();
				XmlHelper.ReadXmlResource("XML/Rules", node =>
				{
					switch (node.value)
					{
						case "WeaponClass": return CombatRules.ReadWeaponClass(node);
						case "CombatSkillClass": return CombatRules.ReadWeaponSkillClass(node);
						case "ArmorClass": return CombatRules.ReadArmorClass(node);
						case "ShieldClass": return CombatRules.ReadShieldClass(node);
						case "MoraleClass": return MoraleRules.ReadMoraleClass(node);
						case "TerrainCombatEffectClass": return CombatRules.ReadTerrainCombatEffectClass(node);
						case "RecruitmentPool": return SettlementRules.ReadRecruitmentPool(node);
					}
					return true;
				});
				AnimationManager.ReadData();
				AnimSet.LoadData();
				ProjectileType.LoadData();
				SoldierModel.ReadData();
				UnitType.ReadData();
				UnitType.OnAllDataLoaded();
				SymbolSet.LoadData();
				Faction.ReadData();
			});
			loaded = true;
		}
	}
}
