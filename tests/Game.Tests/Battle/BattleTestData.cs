using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Game.Tests.Battle
{
	/// <summary>Reads the game's own data files from src/Irrelevant/Assets as the game does at start.</summary>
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

		/// <summary>All the data DataHelper reads before a game starts (once: later calls do nothing).</summary>
		public static void LoadGameData()
		{
			WithGameAssets(() =>
			{
				ResourceManager.Init(new List<string>());
				if (PlayerSettings.Instance == null)
					PlayerSettings.Instance = new GameObject("Settings").AddComponent<PlayerSettings>();
				DataHelper.LoadDataPreGameStart();
			});
		}
	}
}
