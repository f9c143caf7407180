using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Game.Tests
{
	/// <summary>
	/// The game's data, read once per test process the way the game reads it at start
	/// (DataHelper.LoadDataPreGameStart), from the shipped src/Irrelevant/Assets.
	/// Every test that needs game data calls Load, so that no test reads part of it again.
	/// </summary>
	static class ShippedData
	{
		static readonly object gate = new object();

		/// <summary>The project's src/Irrelevant/Assets folder.</summary>
		public static string AssetsPath
		{
			get
			{
				string dir = AppContext.BaseDirectory;
				while (!Directory.Exists(Path.Combine(dir, "src", "Irrelevant", "Assets", "Resources")))
					dir = Path.GetDirectoryName(dir);
				return Path.Combine(dir, "src", "Irrelevant", "Assets");
			}
		}

		public static void Load()
		{
			lock (gate)
			{
				EngineLoop.SetDataPath(AssetsPath);
				// The start scene holds the player's settings; they take effect in their Start.
				if (PlayerSettings.Instance == null)
				{
					new GameObject("Settings").AddComponent<PlayerSettings>();
					EngineLoop.RunFrame(0f);
				}
				// AppController registers the mod folders before it loads the data; tests have none.
				ResourceManager.Init(new List<string>());
				DataHelper.LoadDataPreGameStart();
			}
		}
	}
}
