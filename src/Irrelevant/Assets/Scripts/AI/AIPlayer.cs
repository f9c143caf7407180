using System;
using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using static Irrelevant.Assets.Scripts.CoreTypes.MapEncounter;
using Irrelevant.Assets.Scripts.Terrain;
using Settlements = Irrelevant.Assets.Scripts.CoreGame.Settlements;


namespace Irrelevant.Assets.Scripts.AI {

/// <summary>
/// This is is the main class for the AI.
/// It is charge of the AI's strategic decisions, and gives orders to the other classes.
/// 
/// AIPlayer doesn't inherit from PlayerData for historical reasons -- it's an old class.
/// </summary>
public class AIPlayer {
	
	public readonly Player Player;
	
	public FastRandom Random;
	public RelationshipManager AIRelations;
	public IntellManager IntellManager;
	public GlobalDirector GlobalDirector;
	public ResearchManager ResearchManager;
	public EdictManager EdictManager;
	public FinanceManager FinanceManager;
	public ArmyAnalyzer ArmyAnalyzer;
	public AICourtManager CourtManager;

	public UnrestSuppressionPlanner UnrestSuppressionPlanner;
	public ColonizationPlanner ColonizationPlanner;
	public DefensePlanner DefensePlanner;
	public AttackPlanner AttackPlanner;
	public GatherUnusedUnitsPlanner GatherUnusedUnitsPlanner;
	public ExplorationPlanner ExplorationPlanner;
	public SettlementPlanner SettlementPlanner;
	public RoadPlanner RoadPlanner;
	public NavalPlanner NavalPlanner;
	
	[NonSerialized] List<StackPlannerBase> stackPlanners;  // list of the above planners
	
	[NonSerialized] List<ProductionRequest> productionRequests = new List<ProductionRequest>();   // a new list is generated each turn
	
	// constructors --------------------------------------------------------
	
	public AIPlayer(Player p) {
		Player = p;

		// in this implementation we always use the game's random number generator as the seed so that games are reproduced
		Random = new FastRandom( (int) GameController.GameRandom.Next() );
		AIRelations = new RelationshipManager(this);
		
		IntellManager = new IntellManager(this);
		GlobalDirector = new GlobalDirector(this);
		ResearchManager = new ResearchManager(this);
		EdictManager = new EdictManager(this);
		FinanceManager = new FinanceManager(this);
		ArmyAnalyzer = new ArmyAnalyzer(this);
		CourtManager = new AICourtManager(this);

		UnrestSuppressionPlanner = new UnrestSuppressionPlanner(this);
		ColonizationPlanner = new ColonizationPlanner(this);
		DefensePlanner = new DefensePlanner(this);
		AttackPlanner = new AttackPlanner(this);
		GatherUnusedUnitsPlanner = new GatherUnusedUnitsPlanner(this);
		ExplorationPlanner = new ExplorationPlanner(this);
		NavalPlanner = new NavalPlanner(this);
		CreatePlannerLists();
		
		SettlementPlanner = new SettlementPlanner(this);
		RoadPlanner = new RoadPlanner(this);
	}	
	
	// for deserialization only
	private AIPlayer() { }
	
	// main method ---------------------------------------------------------------
	
	public void DoTurn() {
		// Runs first so a frozen faction that has just been attacked can act this turn; later
		// steps test StateFrozen again and skip construction and recruitment while it stays set.
		if (Player.StateFrozen && Player.Faction.Rules.UnfreezeIfAttacked)
			CheckShouldUnFreeze();
		
		// Requests from an interrupted or earlier pass must not be approved this turn; the list is
		// cleared again after approval so nothing carries over.
		productionRequests.Clear();
		// Orders given this turn go through temp-copy mode, while settlement auto-management below
		// uses immediate mode; any new order-giving path needs the matching mode set first.
		Orders.SetTempCopyOrderMode();
		
		// first update to the current situation: what settlements are safe, what settlements are in trouble, etc
		IntellManager.StartTurn();
		
		// check for high level threats and decide on strategy directions
		GlobalDirector.DoTurn();
		// Runs after GlobalDirector so the analysis sees this turn's strategic mode.
		ArmyAnalyzer.DoStartOfTurnAnalysis();
		
		// change the research priorities, if needed
		ResearchManager.DoTurn();
		
		// change relationship with the other factions, if needed
		// note that this happens before stacks are given to planners because they might declare war
		AIRelations.DoTurn();
		
		// allocate the stacks to their respective planners
		AllocateStacksToPlanners();
		
		// budgeting
		FinanceManager.SetBudgets();
		int consBudget = FinanceManager.ConsturctionBudget;   // this budget is diminished over the turn as consturction projects are bought
		int upkeepIncreaseBudget = FinanceManager.UpkeepIncreaseBudget;   // this budgt is diminished over the turn as projects with upkeep are started
		
		// try to make (legal) edicts that use the surplus, if needed
		EdictManager.DoTurn(ref consBudget, ref upkeepIncreaseBudget);  // this might lower the budgets
		
		if (Player.StateFrozen == false) {   // if we're not frozen we can continue
			
			// settle ongoing court stuff
			CourtManager.DoTurn(ref consBudget, ref upkeepIncreaseBudget);
		
			// change the settlements, if needed
			SettlementPlanner.DoTurn();
			RoadPlanner.DoTurn();
		
			// set max amount we can spend on different things
			int buildingUpkeepBudget = FinanceManager.BuildingUpkeepIncreaseBudget;
			int militaryUpkeepBudget = FinanceManager.MilitaryUpkeepIncreaseBudget;
			// Each category budget is capped by the shared upkeep budget, which EdictManager and
			// CourtManager may already have lowered by ref; e.g. 80 for buildings with 50 left
			// overall becomes 50.
			Utils.ClampMax( ref buildingUpkeepBudget, upkeepIncreaseBudget );
			Utils.ClampMax( ref militaryUpkeepBudget, upkeepIncreaseBudget );
		
			// instruct settlements to build what they should, this generates a list of projects they want to build
			// the manager uses these requests to know which builds the player is going to approve or not
			AISettlementManager.DoAllSettlements(this, consBudget, upkeepIncreaseBudget);
		
			// make requests of new units that we want to make
			MakeRecruitmentRequests(consBudget, militaryUpkeepBudget);
		
			// to pick projects from the list, which gets pared down if the funds aren't available
			// remaining funds are then later used to buy projects
			ProductionManager.ApproveProduction( this, productionRequests, ref consBudget, ref upkeepIncreaseBudget, ref buildingUpkeepBudget, ref militaryUpkeepBudget );
		
			productionRequests.Clear();
		}
		
		// this is disabled when surviving monsters etc remain
		if (Player.Faction.Rules.NoMovement == false)
			OrderStacks();
	}	
	

	public void OnPlayerAdded() {
		AIRelations.OnNumPlayersChanged();
	}
	
	// we have decided to evaluate war declarations all at once after allocating the stacks to their planners
	internal void MakeWarDeclarations() {
		// Filled by AIRelations.DoTurn, which runs before stacks are allocated; an empty list
		// means no war is declared by contact this turn.
		List<Player> attackList = AIRelations.AttackThisTurn;
		if (attackList.Count == 0)
			return;
		
		foreach (UnitStack stack in UnitStack.Stacks) {
			if (stack.Player != Player)  continue;   // only our own stacks' moves can make us declare war
			// Only hexes entered this turn can cause a declaration, so stacks that stay put are
			// skipped.
			if (stack.NumHexesToMoveThisTurn() == 0)  continue;   // no point in declaring war if we're not moving there this turn
			
			// each time we cross the borders of another nation, check to see if we should declare war on them
			foreach (SPos pos in stack.TurnPath) {
				// A unit on the hex takes precedence over a settlement there; the declaration then
				// names the unit's owner and passes no position.
				if (UnitStack.Map[pos]) {
					Player unitOwner = UnitStack.Map.GetFirst(pos).Player;
					// Can run several times per path for the same owner; the AtWar test in
					// CanDeclareWarByContact stops a second declaration once the first has gone
					// through.
					if (CanDeclareWarByContact(unitOwner, attackList))
						Player.Relations.DeclareWar(unitOwner, null, WarRecord.Reason.Attack);
				}
				else if (Settlements.Settlement.Map[pos]) {
					Player settlementOwner = Settlements.Settlement.Map.Get(pos).Owner;
					if (CanDeclareWarByContact(settlementOwner, attackList))
						Player.Relations.DeclareWar(settlementOwner, pos, WarRecord.Reason.Attack);
				}
			}		
		}
	}
	
	/// <summary>
	/// Every rule must pass: target picked for attack, not already at war, attackable, not our
	/// vassal, not under the same ultimate overlord, and no non-aggression pact with our highest
	/// overlord.
	/// </summary>
	private bool CanDeclareWarByContact(Player target, List<Player> attackList) {
		if (attackList.Contains(target) == false)  return false;  // only if we've decided to attack them
		if (Player.Relations.AtWar(target))  return false;    // we're already at war
		if (target.Faction.Rules.CannotBeAttacked)  return false;    // this faction can't be attacked
		if (target.Relations.IsDirectOrIndirectVassalOf(Player))  return false;  // we don't declare war on vassals
		if (DipHelper.HaveSameUltimateOverlord(Player, target))   return false;   // we also don't declare war on our brothers, if we have the same ultimate overlord
		Player HighestOverlordHaveNAPactWith = DipHelper.GetHighestOverlordHaveNAPactWith(Player, target);
		if (HighestOverlordHaveNAPactWith != null)  return false;  // we don't declare war on people who have a non-aggression pact with our highest overlord
		
		return true;
	}
	
	public void AddProductionRequest(ProductionRequest pr) {
		productionRequests.Add(pr);
	}
	
	/// <summary>
	/// In non-LAN games every AI orders locally; in LAN a human's automation runs only on that
	/// player's own machine.
	/// </summary>
	public bool OrderOnThisMachine() {
		if (GameController.MultiplayerType != GameController.GameType.LAN)
			return true;
		
		if (Player.IsHuman)	return Player.IsLocal;
		else				return true;
	}
	
	public void DoSettlementAutoManagement() {
		productionRequests.Clear();
		Orders.SetImmediateOrderMode();

		// first update to the current situation: what settlements are safe, what settlements are in trouble, etc
		IntellManager.StartTurn();
		
		// check for high level threats and decide on strategy directions
		GlobalDirector.DoTurn();
		
		// Automanage budgets come from a separate setup, and the upkeep limit here is the building
		// upkeep budget rather than the general one used in DoTurn.
		FinanceManager.SetBudgetsForAutomanage();
		int consBudget = FinanceManager.ConsturctionBudget;   // this budget is diminished over the turn as consturction projects are bought
		int upkeepIncreaseBudget = FinanceManager.BuildingUpkeepIncreaseBudget;   // this budget is diminished over the turn as projects with upkeep are started

		// change the settlements, if needed
		SettlementPlanner.DoTurn();

		// automanage settlements; set worked tiles etc
		if (Player.IsLocalHuman) {
			foreach (var settl in Settlements.Settlement.OfPlayer(Player)) {
				// Settlements in turmoil are left untouched until the turmoil ends.
				if (settl.TurmoilTurnsLeft > 0)  continue;
				
				// build farms etc
				if (Player.Automation.ManageFarming)
					AISettlementManager.BuildFarms(this, settl);
				
				// remove unused buildings etc
				if (settl.AutoManagement != Settlements.AutoManageSetting.None)
					AISettlementManager.DoConstruction(this, settl, consBudget, upkeepIncreaseBudget);
			}
		}
		
		int militaryUpkeepBudget = FinanceManager.MilitaryUpkeepIncreaseBudget;
		int buildingUpkeepBudget = FinanceManager.BuildingUpkeepIncreaseBudget;
		int unitUpkeepBudget = FinanceManager.UpkeepIncreaseBudget;
		// Unit upkeep gets the general upkeep budget here, not the reduced upkeepIncreaseBudget
		// passed to DoConstruction above.
		ProductionManager.ApproveProduction( this, productionRequests, ref consBudget, ref unitUpkeepBudget, ref buildingUpkeepBudget, ref militaryUpkeepBudget );


		productionRequests.Clear();		
	}

	// should we accept the encounter - called on AI client/server -------------------------
	internal bool WillAcceptEncounter(MapEncounterInstance enc, Leader ldr) {
		// human-only games don't need this
		if (!Player.Players.Exists(x => x.IsAI))  return false;
			
		// the AI usually doesn't want to recruit a lot of units
		if (enc.EncounterType.EffectItems.Exists(x => x.type == RewardType.UnitsJoinArmy)) {
			// too early
			if (GameController.CurrentTurn < 30)
				return false;
			
			// we're having a hard time right now
			if (GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival)
				return false;
			
			// we can't afford it
			if (FinanceManager.UpkeepIncreaseBudget < 50)
				return false;
		}
		
		return true;
	}
		
		
	// deserialization ----------------------------------------------------------------
		
	public void OnDeserialized() {
		// The field is NonSerialized, so it is null after loading and must be recreated before any
		// request is added.
		productionRequests = new List<ProductionRequest>();
		// Each manager is rebuilt if the save lacks it and is otherwise given its owner back
		// through OnDeserialized.
		if (AIRelations == null)
			AIRelations = new RelationshipManager(this);
		else
			AIRelations.OnDeserialized(this);

		if (IntellManager == null)
			IntellManager = new IntellManager(this);
		else
			IntellManager.OnDeserialized(this);
		
		if (GlobalDirector == null)
			GlobalDirector = new GlobalDirector(this);
		else
			GlobalDirector.OnDeserialized(this);

		if (ResearchManager == null)
			ResearchManager = new ResearchManager(this);
		else
			ResearchManager.OnDeserialized(this);
		
		if (EdictManager == null)
			EdictManager = new EdictManager(this);
		else
			EdictManager.OnDeserialized(this);
		
		if (FinanceManager == null)
			FinanceManager = new FinanceManager(this);
		else
			FinanceManager.OnDeserialized(this);
		
		if (CourtManager == null)
			CourtManager = new AICourtManager(this);
		else
			CourtManager.OnDeserialized(this);
		
		if (ArmyAnalyzer == null)
			ArmyAnalyzer = new ArmyAnalyzer(this);
		else
			ArmyAnalyzer.OnDeserialized(this);
			
		
		// First build covers planners that were saved; null entries are skipped because older
		// saves may lack some planners.
		CreatePlannerLists();
		foreach (var sp in stackPlanners) {
			if (sp != null)
				sp.OnDeserialized(this);
		}
			
		
		// to support adding the NavalPlanner, 2013-09-17
		if (UnrestSuppressionPlanner == null)
			UnrestSuppressionPlanner = new UnrestSuppressionPlanner(this);
		if (ColonizationPlanner == null)
			ColonizationPlanner = new ColonizationPlanner(this);
		if (DefensePlanner == null)
			DefensePlanner = new DefensePlanner(this);
		if (AttackPlanner == null)
			AttackPlanner = new AttackPlanner(this);
		if (GatherUnusedUnitsPlanner == null)
			GatherUnusedUnitsPlanner = new GatherUnusedUnitsPlanner(this);
		if (ExplorationPlanner == null)
			ExplorationPlanner = new ExplorationPlanner(this);
		if (NavalPlanner == null)
			NavalPlanner = new NavalPlanner(this);
		// Rebuilt after the missing planners are created so the list holds no nulls; the new
		// planners are not passed to OnDeserialized since their constructors already set them up.
		CreatePlannerLists();


		if (SettlementPlanner == null) {
			SettlementPlanner = new SettlementPlanner(this);
		} else {
			SettlementPlanner.OnDeserialized(this);
		}
		
		if ( RoadPlanner == null ) {
			RoadPlanner = new RoadPlanner(this);
		} else {
			RoadPlanner.OnDeserialized(this);
		}
	}
	
	
	
	#region - Helpers ----------------------------------
	
	private void MakeRecruitmentRequests(int budget, int upkeepBudgetIncrease) {
		bool fullyUpkeepBudget = false;
		
		// very important: check how much of our empire's funds are spent on military upkeep -- if too high, then only replace, don't expand
		int hp, dip;
		int armyUpkeepCost = Player.GetArmyUpkeep(out hp, out dip);
		int balance = Player.ExpectedIncome();
		
		// Zero income would throw DivideByZeroException below; the whole recruitment step is
		// skipped for that turn instead.
		if (balance == 0)  return;  // this can happen at start of play, forces a div by zero (bad)
		// Integer division, so this is a whole ratio and not a percentage: upkeep 120 with income
		// 400 gives 0, upkeep 800 with income 400 gives 2. Any upkeep below income rounds to 0.
		int upkeepAsPercentageOfIncome = armyUpkeepCost / balance;
		
		// With upkeep at or above the limit, only defense, colonization and unrest suppression may
		// recruit; attack, naval and standing-army growth are skipped.
		if (upkeepAsPercentageOfIncome >= GlobalDirector.MaxArmyUpkeepProportion) {
			fullyUpkeepBudget = true;
		}
		
		// how much we're willing to spend on recruitment, before any strategic calls are made
		float baseAmountWeCanSpend = 50;
		GlobalDirector.StrategyMode mode = GlobalDirector.StrategicMode;
		if (mode == GlobalDirector.StrategyMode.Survival)
			baseAmountWeCanSpend = 300;
		else if (mode == GlobalDirector.StrategyMode.AllOutWar)
			baseAmountWeCanSpend = 200;
		else if (mode == GlobalDirector.StrategyMode.PreparingForWar)
			baseAmountWeCanSpend = 100;
		
		// these planners will request units based on their needs
		RecruitmentSource.InitForPlayerTurn(this);
		DefensePlanner.RequestRecruitment(baseAmountWeCanSpend);
		ColonizationPlanner.RequestRecruitment();
		UnrestSuppressionPlanner.RequestRecruitment();
		
		// if our balance if very negative, we don't increase offensive power
		// also don't have an army if we're defending our backs
		if (fullyUpkeepBudget == false && mode != GlobalDirector.StrategyMode.Survival) {
			AttackPlanner.RequestRecruitment(baseAmountWeCanSpend);
			NavalPlanner.RequestRecruitment(baseAmountWeCanSpend);
			
			// 16 July 2012 - if we don't have the minimum strategic strength to deter attacks,
			//                add the rest of MilitaryUpkeepIncreaseBudget as a standing-army expander
			if (GlobalDirector.ArmyBelowMinimumStrength) {
				// Standing-army spending is 80% of the base amount, e.g. 200 in AllOutWar gives
				// 160, with its own upkeep limit taken straight from the military upkeep budget.
				var recr = new StandingArmyRecruiter(this, baseAmountWeCanSpend * 0.8f, FinanceManager.MilitaryUpkeepIncreaseBudget );
				recr.PlanRecruitment();   // internally, we make a production request for standing army units
			}
		}
	}

	/// <summary>
	/// Order matters: allocation and ordering both walk this list, so earlier planners are served
	/// first.
	/// </summary>
	private void CreatePlannerLists() {
		stackPlanners = new List<StackPlannerBase>();
		stackPlanners.Add(AttackPlanner);
		stackPlanners.Add(DefensePlanner);
		stackPlanners.Add(ExplorationPlanner);
		stackPlanners.Add(UnrestSuppressionPlanner);
		stackPlanners.Add(ColonizationPlanner);
		stackPlanners.Add(GatherUnusedUnitsPlanner);
		stackPlanners.Add(NavalPlanner);   // do this after attackplanner so sea transport attempts to protect the most useful attacks
	}
	
	
	
	private void AllocateStacksToPlanners() {
		foreach (var planner in stackPlanners)
			planner.PrepareForResourceAllocation();
		
		StackPlannerBase.AllocateExistingUnitsToPlanners(this, stackPlanners);
	}
	
	
	private void OrderStacks() {
		foreach (var planner in stackPlanners)
			planner.OrderUnits(false);
	}
	
	
	private void CheckShouldUnFreeze() {
		foreach (var ap in Player.Players) {
			if (ap == Player || ap.Faction.IsBandit || ap.Faction.IsPeasantRebel)  continue;
			
			// if we're at war with anyone and have conquered colonies or won a battle, then the freezing is ended
			if (Player.Relations.AtWar(ap)) {
				WarRecord war = Player.Relations.GetWarRecord(ap);
				// Battles or lost colonies in that war end the freeze by restoring normal faction
				// rules.
				if (war != null)
					if (war.NumBattles > 0 || war.OwnColoniesTakenIDs.Count > 0)
						Player.Faction.Rules.SetNormal();
				// Stops at the first war found; any other wars are never checked.
				break;  // can only be at war with one player
			}
		}
	}
	#endregion
}
}
