/*
 * Runs the royal court and research rules on players built from the game data. The helpers make
 * players as a new game does and clear the static registries of players, characters and
 * settlements around a small empty world. Some tests drive a whole custom game through the scene
 * with keys, clicks and frames. Others call the court helpers directly on hand-made characters.
 * Tests of the Game world collection share that static state, so each one resets it first.
 */
using System;
using System.IO;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests.Model
{
	/// <summary>
	/// Players made from the game data on a small empty map, as a new game makes them, running the
	/// court through its own code.
	/// </summary>
	[Collection("Game world")]
	public class CourtAndTechTests
	{
		/// <summary>
		/// Players of the factions, set up as a new game sets them up once all exist.
		/// </summary>
		static Player[] NewPlayers(params string[] factionIDs)
		{
			// Every player is constructed before any is initialised, since
			// InitAferAllPlayersCreated runs only once the whole array exists; each player gets
			// the same second argument, 7.
			Player[] players = Array.ConvertAll(factionIDs, id => new Player(Faction.GetFromID(id), 7));
			foreach (Player p in players)
				p.InitAferAllPlayersCreated();
			return players;
		}

		static Player NewPlayer(string factionID)
		{
			return NewPlayers(factionID)[0];
		}

		/// <summary>The game started to its front end, then an empty world of the game data on a small map.</summary>
		static GameScene NewWorld()
		{
			// The front end is started first; then the registries are cleared, the game data and
			// the 40 by 40 map are made current, and settlements are cleared last.
			GameScene scene = GameScene.Start(frontEnd: true);
			Player.ClearForNewGame();
			CourtCharacter.ClearForNewGame();
			GameData.CreateForCustom();
			SMap.SetCurrent(new SMap(40, 40));
			Settlement.ClearForNewGame();
			return scene;
		}

		[Fact]
		public void EachCharacterOfANewGameHasItsPortraitInTheDefaultSet()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			// A character's message shows the portrait of its index, age, set and kind; indices run from 1.
			Assert.NotEmpty(CourtCharacter.All);
			// Each portrait is looked up by index, the age bracket from Leader.GetPortraitAge, set
			// and kind, and its first pixel must be white.
			foreach (CourtCharacter cc in CourtCharacter.All)
				Assert.Equal(Color.white, PortraitCache.GetPortrait(cc.PortraitIndex, Leader.GetPortraitAge(cc.AgeInYears), cc.PortraitSet, cc.PortraitType).GetPixel(0, 0));
		}

		[Fact]
		public void AtTwiceTheResearchRateATechTakesHalfItsTurns()
		{
			using GameScene scene = GameScene.BeginCustomGame();
			Player player = GameController.CurrentPlayer;
			// 200%, as the research spinner of the settings opened in a game sets it
			GameData.Current.ResearchRate = 2f;
			// F6 opens the tech screen, and the frame counts let each panel open before the next
			// click.
			scene.Key(KeyCode.F6);
			scene.Frames(90);
			scene.Click("Tab Power");
			scene.Frames(10);
			UICamera.Click(GameObject.Find("Tech Card").transform.Find("Sprite (Background)").gameObject);
			scene.Frames(10);
			scene.Click("Image Button Select tech");
			// Bronze Working takes 6 turns at 100%
			Assert.Contains(UnityEngine.Object.FindObjectsOfType(typeof(UILabel)), x => x.name == "Label (Turns)" && ((UILabel)x).text == "3");
			scene.Click("Image Button Tick");
			scene.Frames(60);
			// With 3 turns shown, the tech is still missing after two ends of turn and is present
			// after the third.
			scene.EndTurn();
			scene.EndTurn();
			Assert.False(player.TechManager.HasTechnology(Technology.GetItem("Bronze Working")));
			scene.EndTurn();
			Assert.True(player.TechManager.HasTechnology(Technology.GetItem("Bronze Working")));
		}

		[Fact]
		public void ALeaderCannotHoldAnOfficeNorAChildNorAPrisoner()
		{
			using GameScene scene = NewWorld();
			Player p = NewPlayer("Qin");
			CourtOffice office = OfficeInstance.Create("Treasurer", p).Office;
			string why;
			CourtCharacter leader = CourtCharacter.Create(p, "Li", "Bo", CourtCharacter.CharacterGender.Male,
				CourtCharacter.CharacterRole.FactionLeader, 40, PortraitType.General, 0);
			CourtCharacter child = CourtCharacter.Create(p, "Li", "Tao", CourtCharacter.CharacterGender.Male,
				CourtCharacter.CharacterRole.Family, 10, PortraitType.General, 1);
			// The leader is refused for its role and the 10-year-old child for its age. Once the
			// child is set to 20 years, converted to turns, it qualifies until it is marked a
			// prisoner.
			Assert.False(CharacterHelper.CanBeAssignedToOffice(office, leader, out why));
			Assert.False(CharacterHelper.CanBeAssignedToOffice(office, child, out why));
			child.AgeInTurns = Leader.AgeInYearsToAgeInTurns(20);
			Assert.True(CharacterHelper.CanBeAssignedToOffice(office, child, out why));
			child.IsPrisoner = true;
			Assert.False(CharacterHelper.CanBeAssignedToOffice(office, child, out why));
		}

		[Fact]
		public void MarriedCharactersCannotMarryAgainAndTheBrideJoinsHerHusbandsCourt()
		{
			using GameScene scene = NewWorld();
			Player[] both = NewPlayers("Qin", "Zhao");
			Player qin = both[0], zhao = both[1];
			CourtCharacter groom = CourtCharacter.Create(qin, "Wang", "Hao", CourtCharacter.CharacterGender.Male,
				CourtCharacter.CharacterRole.FactionHeir, 20, PortraitType.General, 0);
			CourtCharacter bride = CourtCharacter.Create(zhao, "Chen", "Mei", CourtCharacter.CharacterGender.Female,
				CourtCharacter.CharacterRole.Family, 18, PortraitType.FemaleNoble, 0);
			Assert.True(CharacterHelper.CanMarry(groom, bride));

			// Marry takes the bride first; she then belongs to the groom's player, and the groom,
			// now with a spouse, cannot marry another Zhao character.
			CharacterHelper.Marry(bride, groom, false);

			Assert.Same(qin, bride.Player);
			Assert.Same(bride, groom.GetSpouse(false));
			Assert.False(CharacterHelper.CanMarry(groom, CourtCharacter.Create(zhao, "Li", "Lan",
				CourtCharacter.CharacterGender.Female, CourtCharacter.CharacterRole.Family, 18, PortraitType.FemaleNoble, 1)));
		}

		[Fact]
		public void APrisonerGoesHomeWhenReleased()
		{
			using GameScene scene = NewWorld();
			Player[] both = NewPlayers("Qin", "Zhao");
			Player qin = both[0], zhao = both[1];
			CourtCharacter general = CourtCharacter.Create(zhao, "Zhao", "Lei", CourtCharacter.CharacterGender.Male,
				CourtCharacter.CharacterRole.Courtier, 35, PortraitType.General, 0);
			// Taking Zhao's capital makes its one courtier a prisoner of Qin. ReleasePrisoner
			// returns him to Zhao and clears both his flag and Qin's list.
			CharacterHelper.CapturePrisonersWhenTakingCapital(qin, zhao);
			Assert.Equal(1, CharacterHelper.GetNumPrisonersHeld(qin, zhao));

			CharacterHelper.ReleasePrisoner(general);

			Assert.Same(zhao, general.Player);
			Assert.False(general.IsPrisoner);
			Assert.Empty(CharacterHelper.GetPrisonersHeld(qin, zhao));
		}
	}
}
