using System;
using System.Linq;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Xunit;

namespace Game.Tests.Settlements
{
	/// <summary>
	/// Settlements, research, edicts and finance as a player runs them: a custom game from the
	/// front end, the town opened by a right click on its HUD row, the screens' own buttons, and
	/// End Turn.
	/// </summary>
	[Collection("Game world")]
	public class SettlementJobTests
	{
		[Fact]
		public void TownWithFarmsGrowsOverTurns()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				int farms = town.FarmImprovements.Count;
				PlaceFarms(scene);
				Assert.NotEmpty(town.FarmImprovementQueue.Items);
				scene.Click("Image Button Tick");
				scene.Frames(60);
				int lowest = town.PopManager.TotalPopulation;
				bool grew = false;
				for (int turn = 0; turn < 10 && !grew; turn++)
				{
					EndTurn(scene);
					grew = town.PopManager.TotalPopulation > lowest;
					lowest = Math.Min(lowest, town.PopManager.TotalPopulation);
				}
				Assert.True(grew);
				EndTurnsUntil(scene, () => town.FarmImprovements.Count > farms);
			}
		}

		[Fact]
		public void TwoKindsOfUnitAreRecruitedIntoTheTownsStack()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				var before = UnitStack.Stacks.SelectMany(x => x.Units).ToList();
				scene.Key(KeyCode.R);
				scene.Frames(30);
				// The advanced details, opened before any were attached, list the chosen kind's description.
				scene.Click("Recruitable Type Card 1");
				scene.Frames(30);
				scene.Click("Image Button AdvancedDetails");
				scene.Frames(30);
				Assert.Contains(UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>(),
					l => l.gameObject.activeInHierarchy && l.transform.parent.name == "Unit Details Panel" && l.text.EndsWith(UnitType.GetFromID("Archers").Description));
				scene.RecruitTwoKinds();
				// The recruits stand together in one stack of the town's owner.
				var recruited = UnitStack.Stacks.SelectMany(x => x.Units).Except(before).ToList();
				Assert.Equal(new[] { "Spearmen", "Archers" }, recruited.Select(x => x.UnitType.ID));
				Assert.Single(recruited.Select(x => x.Stack).Distinct());
				Assert.Equal(town.Owner, recruited[0].Stack.Player);
			}
		}

		[Fact]
		public void ATradeRouteFormsBetweenTwoTowns()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				Player player = town.Owner;
				// A market first gives the town its trade distance; a palace is refused for want of money.
				scene.Key(KeyCode.B);
				scene.Frames(10);
				int money = player.Money;
				scene.Click("Building Market");
				Assert.Equal(money - 100, player.Money);
				scene.Click("Building Palace");
				Assert.True(player.Money < 200);
				Assert.DoesNotContain(town.InternalBuildQueue.Items, x => x.Building.ID == "Palace");
				Assert.Equal(BuildingType.IDToType("Market").ScreenName, Label("Queued Market").text);
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurnsUntil(scene, () => HasBuilding(town, "Market"));
				OpenTown(scene);
				UnitStack settlers = RecruitSettlers(scene);
				SPos site = Enumerable.Range(0, SMap.Current.Width * SMap.Current.Height).Select(i => new SPos(i % SMap.Current.Width, i / SMap.Current.Width))
					.Where(x => x.Distance(town.Square) >= 5 && x.Distance(town.Square) <= 6 && SettlementHelper.CanFoundSettlement(player, x))
					.OrderBy(x => x.Distance(settlers.LastMapPos)).First();
				Settlement second = FoundTown(scene, settlers, site);
				Assert.Equal(player, second.Owner);
				EndTurn(scene);
				// The first town's goods go to the second along it.
				Assert.Contains(town.TradeManager.OutgoingRoutes, x => x.Destination.Settlement == second && x.Active && x.TradeVolume > 0);
			}
		}

		[Fact]
		public void AQueuedBuildingIsCancelledFromItsRowAskingFirstOnceLabourIsSpentOnIt()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Assert.True(CommandManager.ProcessCommand("AddMoney 2000"));
				Settlement town = OpenTown(scene);
				Player player = town.Owner;
				scene.Key(KeyCode.B);
				scene.Frames(10);
				foreach (string id in new[] { "Market", "Wooden Walls", "Palace" })
					scene.Click("Building " + id);
				// Only the head, the Market, is paid for: the walls go with nothing to give back.
				int money = player.Money;
				scene.Click("Queued Wooden Walls");
				Assert.Equal(new[] { "Market", "Palace" }, town.InternalBuildQueue.Items.Select(x => x.Building.ID));
				Assert.Equal(money, player.Money);
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurn(scene);
				OpenTown(scene);
				scene.Key(KeyCode.B);
				scene.Frames(10);
				// The Market, worked on, asks first: No keeps it, Yes takes it out with no refund.
				money = player.Money;
				scene.Click("Queued Market");
				scene.Click("Image Button PaperCross");
				scene.Frames(20);
				Assert.Equal(2, town.InternalBuildQueue.Items.Count);
				scene.Click("Queued Market");
				scene.Click("Image Button PaperTick");
				scene.Frames(20);
				// The Palace, the new head, is paid for, and cancelled before any labour its cost comes back.
				Assert.Equal(money - 200, player.Money);
				scene.Click("Queued Palace");
				Assert.Empty(town.InternalBuildQueue.Items);
				Assert.Equal(money, player.Money);
				Assert.Contains(money.ToString(), Labels("Label Money").Select(x => x.text));
			}
		}

		[Fact]
		public void AMineCardShowsItsCostAndTheMineIsRefusedWithoutTheMoneyAndBuiltWithIt()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				// A market and two units leave less than a mine's 60: the card's Build takes no click.
				scene.Key(KeyCode.B);
				scene.Frames(10);
				scene.Click("Building Market");
				scene.Key(KeyCode.R);
				scene.Frames(30);
				scene.RecruitTwoKinds();
				scene.Click("Button Exit");
				scene.Frames(30);
				Action build = () =>
				{
					scene.Click("Image Button Buildings");
					scene.Frames(30);
					scene.Click("Improvement Card");
					scene.Frames(10);
					Assert.Equal(new[] { "Mine", "60", "3", "1" }, new[] { "Label Building Type", "Label Cost", "Label Turns", "Label Upkeep" }.Select(x => Label(x).text));
					scene.Click("Image Button BuildBuilding");
					scene.Click("Image Button Tick");
					scene.Frames(60);
				};
				build();
				Assert.Empty(town.ExternalBuildQueue.Items);
				EndTurnsUntil(scene, () => town.Owner.Money >= 60);
				OpenTown(scene);
				build();
				Assert.Single(town.ExternalBuildQueue.Items);
				EndTurnsUntil(scene, () => HasBuilding(town, "Mine"));
			}
		}

		/// <summary>Two mines queued: the second, begun when the first is done, leaves its square free for improvements once built.</summary>
		[Fact]
		public void TheSquareOfAMineBuiltAfterAnotherIsNoLongerUnderImprovement()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				scene.Click("Image Button Buildings");
				scene.Frames(30);
				for (int i = 1; i <= 2; i++)
				{
					scene.Click("Improvement Card", i);
					scene.Frames(10);
					scene.Click("Image Button BuildBuilding");
					scene.Frames(10);
				}
				SPos[] mines = town.ExternalBuildQueue.Items.Select(x => x.Pos).ToArray();
				Assert.Equal(2, mines.Length);
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurnsUntil(scene, () => mines.All(x => Settlement.ExternalBuildingMap[x]));
				Assert.DoesNotContain(mines, GameWorldController.IsUnderImprovement);
			}
		}

		[Fact]
		public void BronzeWorkingAndWritingAreResearchedAndAnUnavailableTechIsRefused()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Player player = GameController.CurrentPlayer;
				scene.Key(KeyCode.F6);
				scene.Frames(90);
				foreach (string[] choice in new[] { new[] { "Tab Power", "Bronze Working" }, new[] { "Tab Thought", "Writing" }, new[] { "Tab Knowledge", "Philosophy" } })
				{
					scene.Click(choice[0]);
					scene.Frames(10);
					UICamera.Click(TechCard(choice[1]));
					scene.Frames(10);
					scene.Click("Image Button Select tech");
				}
				Assert.Equal(new[] { "Bronze Working", "Writing" }, player.TechManager.Research.SelectMany(x => x).Select(x => x.Item.ID).OrderBy(x => x));
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurnsUntil(scene, () => Has(player, "Bronze Working") && Has(player, "Writing"));
				// Writing gives its capability and opens Philosophy
				Assert.Equal(1, player.Capabilities.Level(CapabilityType.Culture));
				Assert.True(TechManager.CanBeginResearch(Technology.GetItem("Philosophy"), player));
				Assert.False(Has(player, "Philosophy"));
			}
		}

		[Fact]
		public void AfterMasonryARoadIsQueuedFromTheTownItsSquareIsNotOfferedAgainAndTheRoadIsBuilt()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Player player = GameController.CurrentPlayer;
				ChooseTech(scene, "Tab Craft", "Masonry");
				EndTurnsUntil(scene, () => Has(player, "Masonry"));
				Settlement town = OpenTown(scene);
				scene.Click("Image Button Roads");
				scene.Frames(10);
				scene.Click("Improvement Card");
				SPos road = Assert.Single(town.RoadImprovementQueue.Items).Pos;
				// The queued road's card is the only card on its square.
				var squares = UnityEngine.Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().Where(x => x.gameObject.activeInHierarchy).Select(x => x.WorldPos).ToList();
				Assert.Equal(squares.Count, squares.Distinct().Count());
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurnsUntil(scene, () => town.RoadImprovements.Contains(road));
			}
		}

		[Fact]
		public void AFinishedTechIsShownInAMessageNamingIt()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Player player = GameController.CurrentPlayer;
				ChooseTech(scene, "Tab Thought", "Writing");
				for (int turn = 0; turn < 8 && !Has(player, "Writing"); turn++)
					scene.EndTurn();
				Assert.Equal("Writing", Label("Label NotificationHeader").text);
			}
		}

		[Fact]
		public void TheLateEraLineCountsTheTechsItsEdictNeeds()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				scene.Key(KeyCode.F6);
				scene.Frames(90);
				// Late Era asks for one tech of the Imperial Era, which the player has not.
				Assert.Contains(Labels("Label (Era)"), x => x.text == "Late Era  (1 more items needed)");
			}
		}

		[Fact]
		public void HotKeysOpenTheirScreensAfterAnEdictsBoxIsClosedWithItsTick()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				scene.Key(KeyCode.F7);
				scene.Frames(90);
				IssueEdict(scene, "Conscription");
				scene.Key(KeyCode.F6);
				scene.Frames(90);
				Assert.Equal(UIManager.Screen.Tech, UIManager.CurrentScreen);
			}
		}

		[Fact]
		public void ConscriptionsUpkeepIsChargedAndListedInFinance()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				scene.Key(KeyCode.F7);
				scene.Frames(90);
				IssueEdict(scene, "Conscription");
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurn(scene);
				scene.Key(KeyCode.F8);
				scene.Frames(90);
				scene.Click("Tab NextTurn");
				scene.Frames(10);
				// Its cost of 50 when issued, and its upkeep of 10 at the end of the turn.
				Assert.Equal(60, Amount("Edicts"));
			}
		}

		[Fact]
		public void AnEdictIsIssuedASecondRefusedAndItsEffectSeenNextTurn()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Player player = GameController.CurrentPlayer;
				int culture = player.GetCulture();
				scene.Key(KeyCode.F7);
				scene.Frames(90);
				IssueEdict(scene, "Festival");
				ClickEdict(scene, "Conscription");
				scene.Click("Image Button IssueEdict");
				scene.Frames(10);
				Assert.Equal(new[] { "Tax Collection", "Festival" }, player.Edicts.IssuedEdicts.Select(x => x.ID));
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurn(scene);
				Assert.True(player.GetCulture() > culture);
			}
		}

		[Fact]
		public void AfterTheTownScreenIsClosedThePointerOnTheGarrisonsBannerTellsOfIt()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EngineLoop.SetMousePosition(Camera.main.WorldToScreenPoint(town.GarrisonStack.Avatar.GetBannerWorldPos()));
				scene.Frames(60);
				Assert.Contains(TextManager.Translate("TT Your Garrison"), Label("Header").text);
			}
		}

		[Fact]
		public void TheLabourTooltipCountsTheTownsPeopleInWords()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				UICamera.Hover(GameObject.Find("Dummy_Farming_Collider"));
				scene.Frames(30);
				string text = GameObject.Find("Simple Tooltip").transform.Find("Body").GetComponent<UILabel>().text;
				UICamera.Hover(null);
				// One line a kind of work, e.g. "20 people without work", that together count the town's people.
				string[] lines = text.Split('\n');
				Assert.All(lines, x => Assert.Matches(@"^\d+ people \w", x));
				Assert.Equal(town.PopManager.TotalPopulation, lines.Sum(x => int.Parse(x.Split(' ')[0])));
			}
		}

		[Fact]
		public void FinanceIncomeLessExpensesIsTheMoneyChange()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				int before = int.Parse(Label("Label Money").text);
				EndTurn(scene);
				int after = int.Parse(Label("Label Money").text);
				scene.Key(KeyCode.F8);
				scene.Frames(90);
				// What the ended turn spent, and what the new turn has brought in at its start.
				scene.Click("Tab NextTurn");
				scene.Frames(10);
				int spent = Amount("Expenses");
				scene.Click("Tab CurrentTurn");
				scene.Frames(10);
				Assert.Equal(after - before, Amount("Income") - spent);
			}
		}

		[Fact]
		public void TheHudShowsTheMoneyLeftAfterAManagedTownBuysAtTheTurnsStart()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				scene.Click("Image Button ManageRight");
				scene.Click("Image Button Tick");
				scene.Frames(60);
				EndTurn(scene);
				Assert.Contains(town.InternalBuildQueue.Items, x => x.Building.ID == "Wooden Walls");
				Assert.Equal(town.Owner.Money.ToString(), Label("Label Money").text);
			}
		}

		[Fact]
		public void TheFinanceListKeepsIncomeAboveExpensesEachTimeItFills()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				scene.Key(KeyCode.F8);
				scene.Frames(90);
				foreach (string tab in new[] { "Tab NextTurn", "Tab CurrentTurn", null })
				{
					Assert.True(Row("Other Income").localPosition.y > Row("Expenses").localPosition.y);
					Assert.True(Row("Expenses").localPosition.y > Row("Army Upkeep").localPosition.y);
					if (tab != null)
						scene.Click(tab);
					scene.Frames(10);
				}
			}
		}

		[Fact]
		public void AHarboursShipCarriesAnArmyAlongTheCoast()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				(UnitStack ship, UnitStack army, SPos shore) = ShipAndArmyOnTheShore(scene, 1);
				// The army boards the ship by a click on it.
				ClickMap(scene, shore);
				ClickStack(scene, ship);
				Assert.DoesNotContain(army, UnitStack.Stacks);
				Assert.Equal(1, ship.Units[0].NumEmbarkedUnits);
				// The ship sails along the coast; the army lands on the shore beside it.
				SPos bay = Enumerable.Range(0, SMap.CurWidth * SMap.CurHeight).Select(i => new SPos(i % SMap.CurWidth, i / SMap.CurWidth))
					.First(x => SMap.Current.GetTerrain(x).ID == "Coastal" && x.Distance(ship.LastMapPos) == 5 && x.Neighbours(SMap.CurWidth, SMap.CurHeight).Any(n => !SMap.Current.GetTerrain(n).IsWater));
				ClickMap(scene, bay);
				EndTurnsUntil(scene, () => ship.LastMapPos == bay);
				// (a square whose centre another banner covers takes no click: the next one is tried)
				SPos landing = bay.Neighbours(SMap.CurWidth, SMap.CurHeight).Where(x => !SMap.Current.GetTerrain(x).IsWater && UnitStack.GetStackAt(x) == null)
					.First(x => { ClickStack(scene, ship); ClickMap(scene, x); return UnitStack.GetStackAt(x) != null; });
				Assert.Equal("Spearmen", UnitStack.GetStackAt(landing).Units.Single().UnitType.ID);
				Assert.Equal(0, ship.Units[0].NumEmbarkedUnits);
			}
		}

		/// <summary>
		/// Two of three Spearmen picked on their cards board the ship; the one ashore shows one card and takes a move
		/// order. The ship lands the two onto him by a right click on his square: three cards, and End Turn passes
		/// twice with his order kept.
		/// </summary>
		[Fact]
		public void PartOfAnArmyBoardsTheShipAndLandsOntoTheRestAgain()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				(UnitStack ship, UnitStack army, SPos shore) = ShipAndArmyOnTheShore(scene, 3);
				ClickMap(scene, shore);
				scene.Click("Unit Card 0");
				EngineLoop.SetKey(KeyCode.LeftControl, true);
				scene.Click("Unit Card 1");
				EngineLoop.SetKey(KeyCode.LeftControl, false);
				ClickStack(scene, ship);
				Assert.Equal(2, ship.Units[0].NumEmbarkedUnits);
				Assert.Equal(1, UnitCards());
				SPos inland = shore.Neighbours(SMap.CurWidth, SMap.CurHeight).First(x => !SMap.Current.GetTerrain(x).IsWater && UnitStack.GetStackAt(x) == null && !Settlement.Map[x]);
				ClickMap(scene, inland);
				Assert.Equal(inland, army.HexPath.End);
				// (a click on the ship would take him aboard: the town's garrison is selected first)
				ClickStack(scene, UnitStack.Stacks.Single(x => x.InGarrison && x.Player == army.Player));
				ClickStack(scene, ship);
				ClickMap(scene, shore, 1);
				Assert.Equal(3, army.NumUnits);
				ClickStack(scene, army);
				Assert.Equal(3, UnitCards());
				Assert.Equal(inland, army.HexPath.End);
				EndTurn(scene);
				EndTurn(scene);
				Assert.Equal(inland, army.LastMapPos);
			}
		}

		/// <summary>A town's new Harbour, a ship from its Ships pool and that many Spearmen, who march to the shore beside the ship.</summary>
		static (UnitStack ship, UnitStack army, SPos shore) ShipAndArmyOnTheShore(GameScene scene, int spearmen)
		{
			Settlement town = OpenTown(scene);
			// Harbour cards stand only on land beside the coast; the town has no naval pool yet.
			scene.Click("Image Button Buildings");
			scene.Frames(10);
			var cards = UnityEngine.Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().Where(x => x.gameObject.activeInHierarchy).ToList();
			SPos Square(ImprovementCard c) => SMap.WorldToSquare(c.WorldPos.x, c.WorldPos.z);
			Assert.All(cards.Where(c => c.Building.ID == "Harbour"), c => Assert.Contains(Square(c).Neighbours(SMap.CurWidth, SMap.CurHeight), n => SMap.Current.GetTerrain(n).AllowAdjacentPort));
			Assert.Equal(new SPos(-1, -1), SettlementHelper.FindNavalRecruitmentPosition(town));
			UICamera.Click(cards.First(c => c.Building.ID == "Harbour").gameObject);
			scene.Frames(5);
			scene.Click("Image Button BuildBuilding");
			scene.Click("Image Button Tick");
			scene.Frames(60);
			EndTurnsUntil(scene, () => HasBuilding(town, "Harbour"));
			// A ship from the Ships pool, and spearmen at the recruitment ground.
			OpenTown(scene);
			scene.Key(KeyCode.R);
			scene.Frames(30);
			var before = UnitStack.Stacks.SelectMany(x => x.Units).ToList();
			scene.Click("Recruitable Type Card 0", 3);
			scene.Frames(30);
			scene.Click("Image Button BuildUnit");
			scene.Frames(30);
			scene.Click("Recruitable Type Card 0", 1);
			scene.Frames(30);
			for (int i = 0; i < spearmen; i++)
				scene.Click("Image Button BuildUnit");
			scene.Click("Image Button Tick");
			scene.Frames(60);
			UnitStack ship = UnitStack.Stacks.Single(x => x.IsNaval);
			Assert.Equal("Coastal", SMap.Current.GetTerrain(ship.LastMapPos).ID);
			UnitStack army = UnitStack.Stacks.Single(x => !x.IsNaval && x.Units.Except(before).Any());
			// The army marches to the shore beside the ship.
			SPos shore = ship.LastMapPos.Neighbours(SMap.CurWidth, SMap.CurHeight).First(x => !SMap.Current.GetTerrain(x).IsWater);
			ClickMap(scene, army.LastMapPos);
			ClickMap(scene, shore);
			EndTurnsUntil(scene, () => army.LastMapPos == shore);
			return (ship, army, shore);
		}

		/// <summary>
		/// A chancellor appointed (the Chancellery edict, then the court's appointment) calms the nobles through the
		/// offices' factor, in the towns of the next turn and in a town founded then, and is not counted again in the
		/// royal court's factor.
		/// </summary>
		[Fact]
		public void AChancellorsCalmingOfTheNoblesCountsOnceInTheTownsAndInATownFoundedAfter()
		{
			using (GameScene scene = GameScene.BeginCustomGame())
			{
				Settlement town = OpenTown(scene);
				Player me = town.Owner;
				UnitStack settlers = RecruitSettlers(scene);
				scene.Click("Image Button Edicts");
				scene.Frames(60);
				UICamera.Click(GameObject.Find("Available Scroll Panel").GetComponentsInChildren<UILabel>().First(l => l.text == "Chancellery").gameObject);
				scene.Frames(1);
				scene.Click("Image Button IssueEdict");
				scene.Click("Image Button Tick");
				scene.Frames(60);
				scene.Click("Image Button Royal Court");
				scene.Frames(60);
				scene.Click("Selection Trigger");
				scene.Frames(5);
				scene.Click("Image Button PaperTick1");
				scene.Frames(60);
				UICamera.Click(GameObject.Find("Panel_RightBacktoGame").GetComponentInChildren<UIButton>().gameObject);
				scene.Frames(120);
				float calming = me.GovernmentEffects.Effects[(int)OfficeEffectType.NobleUnrest];
				Assert.True(calming < 0);

				SPos site = Enumerable.Range(0, SMap.Current.Width * SMap.Current.Height).Select(i => new SPos(i % SMap.Current.Width, i / SMap.Current.Width))
					.Where(x => SettlementHelper.CanFoundSettlement(me, x))
					.OrderBy(x => x.Distance(settlers.LastMapPos)).First();
				Settlement second = FoundTown(scene, settlers, site);
				Assert.Equal(me, second.Owner);
				// the first town as the turn's start left it, the second as founded
				foreach (Settlement set in new[] { town, second })
				{
					Assert.Equal(calming, set.Unrest.NobleFactors[(int)UnrestManager.NobleUnrestFactors.Offices]);
					float court = CharacterHelper.GetNobleUnhappinessFromCourt(me) + CharacterHelper.GetUnhappinessFromSettlementNobles(set);
					Assert.Equal(court, set.Unrest.NobleFactors[(int)UnrestManager.NobleUnrestFactors.RoyalCourt]);
				}
			}
		}

		/// <summary>In the open town's recruitment (R), one unit of settlers (the second pool) built and the screen closed.</summary>
		static UnitStack RecruitSettlers(GameScene scene)
		{
			var before = UnitStack.Stacks.SelectMany(x => x.Units).ToList();
			scene.Key(KeyCode.R);
			scene.Frames(30);
			scene.Click("Recruitable Type Card 0", 2);
			scene.Frames(30);
			scene.Click("Image Button BuildUnit");
			scene.Frames(30);
			scene.Click("Image Button Tick");
			scene.Frames(60);
			return UnitStack.Stacks.SelectMany(x => x.Units).Except(before).Single().Stack;
		}

		/// <summary>The settlers sent to the site by clicks, turns ended till they stand there, and the town founded (Settlement).</summary>
		static Settlement FoundTown(GameScene scene, UnitStack settlers, SPos site)
		{
			ClickMap(scene, settlers.LastMapPos);
			ClickMap(scene, site);
			EndTurnsUntil(scene, () => settlers.LastMapPos == site);
			ClickMap(scene, site);
			scene.Click("Image Button Settlement");
			scene.Frames(30);
			return Settlement.GetSettlementAt(site);
		}

		/// <summary>A right click on the player's town in the HUD's list opens the settlement screen.</summary>
		internal static Settlement OpenTown(GameScene scene)
		{
			EngineLoop.SetMouseButton(1, true);
			EngineLoop.SetMouseButton(1, false);
			scene.Click("ButtonBG");
			scene.Frames(60);
			// A new player is shown the settlement's help page the first time.
			if (GameObject.Find("Image Button Close") != null)
				scene.Click("Image Button Close");
			Assert.Equal(UIManager.Screen.Settlement, UIManager.CurrentScreen);
			return Settlement.OfPlayer(GameController.CurrentPlayer).First();
		}

		/// <summary>End Turn, then the player closes the papers the next turn opens with (the turn's event messages) with their ticks.</summary>
		static void EndTurn(GameScene scene)
		{
			int turn = GameController.CurrentTurn;
			scene.EndTurn();
			Assert.Equal(turn + 1, GameController.CurrentTurn);
			for (int i = 0; i < 10 && GameObject.Find("Image Button PaperTick") != null; i++)
				scene.Click("Image Button PaperTick");
			scene.Frames(20); // the last paper's dimmer fades out
		}

		internal static void EndTurnsUntil(GameScene scene, Func<bool> done)
		{
			for (int turn = 0; turn < 12 && !done(); turn++)
				EndTurn(scene);
			Assert.True(done());
		}

		/// <summary>Farms on up to four of the sites that the map's terrain offers around the open town.</summary>
		static void PlaceFarms(GameScene scene)
		{
			scene.Click("Image Button Farms");
			scene.Frames(10);
			int sites = UnityEngine.Object.FindObjectsOfType(typeof(ImprovementCard)).Cast<ImprovementCard>().Count(x => x.gameObject.activeInHierarchy);
			for (int i = 0; i < Math.Min(4, sites); i++)
			{
				scene.Click("Improvement Card", i + 1);
				scene.Frames(5);
			}
		}

		/// <summary>A left (or other button's) click on the map at the square (the mouse down one frame, up the next).</summary>
		static void ClickMap(GameScene scene, SPos square, int button = 0)
		{
			ScrollTo(scene, () => SMap.SquareCenterToWorld(square));
			EngineLoop.SetMousePosition(Camera.main.WorldToScreenPoint(SMap.SquareCenterToWorld(square)));
			EngineLoop.SetMouseButton(button, true);
			scene.Frames(1);
			EngineLoop.SetMouseButton(button, false);
			scene.Frames(2);
		}

		/// <summary>The unit cards the stack display shows.</summary>
		static int UnitCards()
		{
			return UnityEngine.Object.FindObjectsOfType(typeof(UnitCard)).Cast<UnitCard>().Count(x => x.gameObject.activeInHierarchy);
		}

		/// <summary>A left click on the stack's banner, where no other banner covers it.</summary>
		static void ClickStack(GameScene scene, UnitStack stack)
		{
			ScrollTo(scene, () => stack.Avatar.GetBannerWorldPos());
			Vector3 banner = Camera.main.WorldToScreenPoint(stack.Avatar.GetBannerWorldPos());
			EngineLoop.SetMousePosition(Enumerable.Range(0, 400).Select(i => banner + new Vector3((i % 20 - 10) * 20, (i / 20 - 10) * 20, 0))
				.First(x => UIHelper.GetObjectAt(new Vector2(x.x, x.y)) == stack));
			EngineLoop.SetMouseButton(0, true);
			scene.Frames(1);
			EngineLoop.SetMouseButton(0, false);
			scene.Frames(2);
		}

		/// <summary>The camera keys held until the point is well inside the screen.</summary>
		static void ScrollTo(GameScene scene, Func<Vector3> point)
		{
			for (int i = 0; i < 600; i++)
			{
				Vector3 p = Camera.main.WorldToScreenPoint(point());
				KeyCode key = p.z < 0 || p.y > Screen.height - 100 ? KeyCode.UpArrow : p.y < 100 ? KeyCode.DownArrow : p.x < 100 ? KeyCode.LeftArrow : p.x > Screen.width - 100 ? KeyCode.RightArrow : KeyCode.None;
				if (key == KeyCode.None)
					return;
				EngineLoop.SetKey(key, true);
				scene.Frames(1);
				EngineLoop.SetKey(key, false);
			}
		}

		static bool HasBuilding(Settlement town, string id)
		{
			return town.Facilities.Exists(x => x.Type.ID == id);
		}

		static bool Has(Player player, string tech)
		{
			return player.TechManager.Tech.Exists(x => x.Item.ID == tech);
		}

		static UILabel Label(string name)
		{
			return UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().First(x => x.name == name && x.gameObject.activeInHierarchy);
		}

		static UILabel[] Labels(string name)
		{
			return UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().Where(x => x.name == name && x.gameObject.activeInHierarchy).ToArray();
		}

		/// <summary>On the tech screen (F6): the tech picked on its tab and chosen for research, and the screen closed with its tick.</summary>
		static void ChooseTech(GameScene scene, string tab, string tech)
		{
			scene.Key(KeyCode.F6);
			scene.Frames(90);
			scene.Click(tab);
			scene.Frames(10);
			UICamera.Click(TechCard(tech));
			scene.Frames(10);
			scene.Click("Image Button Select tech");
			scene.Click("Image Button Tick");
			scene.Frames(60);
		}

		static GameObject TechCard(string tech)
		{
			UILabel name = UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().First(x => x.name == "Label (Name)" && x.text == tech && x.gameObject.activeInHierarchy);
			return name.transform.parent.Find("Sprite (Background)").gameObject;
		}

		static void ClickEdict(GameScene scene, string edict)
		{
			UILabel item = UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().First(x => x.name == "Edict Item Template" && x.text == edict && x.gameObject.activeInHierarchy);
			UICamera.Click(item.gameObject);
			scene.Frames(10);
		}

		/// <summary>On the Edicts screen: the edict picked, issued, and its box closed with the tick.</summary>
		static void IssueEdict(GameScene scene, string edict)
		{
			ClickEdict(scene, edict);
			scene.Click("Image Button IssueEdict");
			scene.Frames(10);
			scene.Click("Image Button PaperTick");
			scene.Frames(20); // the box's dimmer fades out
		}

		/// <summary>The amount beside a finance row's label.</summary>
		static int Amount(string row)
		{
			return int.Parse(Row(row).Find("Label Financial").GetComponent<UILabel>().text);
		}

		/// <summary>The finance row with that label.</summary>
		static Transform Row(string row)
		{
			return Labels("Label Text").First(x => x.text == row).transform.parent;
		}
	}
}
