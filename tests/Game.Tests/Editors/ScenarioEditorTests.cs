using System.IO;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;
using Xunit;
using Relationship = Irrelevant.Assets.Scripts.CoreTypes.Faction.DiplomaticRelation.Relationship;

namespace Game.Tests.Editors
{
	/// <summary>
	/// The scenario editor as its entry screen opens it on a shipped map: factions added from the
	/// faction selector, their relations set in the diplomacy dialog, the scenario saved from the
	/// object editor's file menu and opened again as an existing scenario.
	/// </summary>
	[Collection("Game world")]
	public class ScenarioEditorTests
	{
		[Fact]
		public void RelationsSetInTheDiplomacyDialogAreSavedAndLoadBack()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			ScenarioEditor.OpenForNew("China", "@Maps");
			EditorApp.FrameUntil(scene, UIManager.Screen.ScenarioEditor);
			string path = Path.Combine(PathConfigManager.DefaultScenarioFolder, "EditorTest.xml");
			try
			{
				scene.Click("Image Button Add Player");
				scene.Click("Image Button Add Player");
				Assert.Equal(2, Player.Players.Count);
				Player first = Player.Players[0], second = Player.Players[1];
				ScenarioEditor.OnSelectedFactionChanged(first);

				// the diplomacy button of the HUD, then Change Relations on the one row, then War
				scene.Click("Image Button Diplomacy");
				EditorApp.ClickGUI(scene, 340 + 4 + 384 + 50, 110 + 32 + 26 + 10);
				EditorApp.ClickGUI(scene, (Screen.width - 240) / 2 + 100, (Screen.height - 175) / 2 + 60);
				Assert.Equal(Relationship.AtWar, first.Faction.GetRelations(second.Faction).Relations);
				Assert.True(ScenarioEditor.DataChanged);

				// the object editor's Save Objects, then the name in the file panel
				Assert.True(InputManager.SendHotKey(HotKey.HotKeyCommand.ObjectEditor, true));
				EditorApp.ClickGUI(scene, 10 + 5 + 60, 10 + 60 + 12);
				Assert.True(FileSelectionPanel.IsOpen);
				FileSelectionPanel.Select("EditorTest");
				ObjectEditor.Close();
				ScenarioEditor.Close();

				ScenarioEditor.OpenForExisting("EditorTest.xml", PathConfigManager.DefaultScenarioFolder);
				Assert.Equal(2, Player.Players.Count);
				Player loaded = Player.Players.Find(p => p.Faction.ID == first.Faction.ID);
				Faction other = Player.Players.Find(p => p.Faction.ID == second.Faction.ID).Faction;
				Assert.Equal(Relationship.AtWar, loaded.Faction.GetRelations(other).Relations);
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void AScenarioThatCannotBeReadDoesNotOpenTheEditor()
		{
			using GameScene scene = GameScene.Start(frontEnd: true);
			ScenarioEditor.OpenForExisting("EditorMissing.xml", PathConfigManager.DefaultScenarioFolder);
			Assert.False(ScenarioEditor.Active);
			Assert.NotEqual(UIManager.Screen.ScenarioEditor, UIManager.NextScreen);
		}
	}
}
