/*
 * Works out each turn how much money the AI may spend and how much per-turn upkeep it may add.
 * SetBudgets runs the steps in a fixed order: DecideSavingsNeeded sets the treasury target and
 * savings rate that both budgets subtract, the construction budget adds and then clears any
 * amounts carried over by SaveBudgetForNextTurn, and the upkeep budgets then follow.
 * SetMoneySupplyRatio updates the rolling surplus history behind OffsetForFuture. SetSavingsMode
 * must run after the construction budget because a zero construction budget forces Moderate
 * saving. SetBudgetsForAutomanage skips the savings logic and spends a share of the treasury
 * instead.
 */
using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using static Irrelevant.Assets.Scripts.CoreGame.Settlements.BuildingQueue;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using UnityEngine;
using Cydato;

namespace Irrelevant.Assets.Scripts.AI {
    public class FinanceManager {
        /// <summary>
        /// Overwritten by DecideSavingsNeeded and SetBudgetsForAutomanage, so a value set from
        /// outside lasts only until the next budgeting pass.
        /// </summary>
        public int MaxTurnsToSaveForItem = 4;

        AIPlayer aiPlayer;

        /// <summary>
        /// Not serialised; OnDeserialized restores it together with aiPlayer.
        /// </summary>
        [NonSerialized]
        Player player;
        float moneySupplyRatio;
        int targetTreasury;
        int savingsRate;
        int savedMilitaryBudget;
        int savedConstructionBudget;

        public FinanceManager(AIPlayer ap) {
            aiPlayer = ap;
            player = ap.Player;
            // The three zero entries damp the surplus average early on, so the first real
            // surpluses do not produce an extreme supply ratio.
            pastSurpluses.AddValue(0); //little bit of smoothing as initial is 0
            pastSurpluses.AddValue(0); //little bit of smoothing as initial is 0
            pastSurpluses.AddValue(0); //little bit of smoothing as initial is 0
        }

        // For serialisation...
        private FinanceManager() {
        }

        /// <summary>
        /// Money that may be spent this turn; it never exceeds the current treasury.
        /// </summary>
        public int ConsturctionBudget {
            get;
            private set;
        }

        /// <summary>
        /// How much total per-turn upkeep may grow this turn, before the separate building and
        /// military caps are applied.
        /// </summary>
        public int UpkeepIncreaseBudget {
            get;
            private set;
        }
        private int ReservedForMilitaryUpkeepIncrease {
            get;
            set;
        }
        /// <summary>
        /// UpkeepIncreaseBudget reduced so that building upkeep stays under the strategy's share of
        /// steady income.
        /// </summary>
        public int BuildingUpkeepIncreaseBudget {
            get;
            private set;
        }
        /// <summary>
        /// UpkeepIncreaseBudget reduced so that army and naval upkeep stays under the director's
        /// share of steady income.
        /// </summary>
        public int MilitaryUpkeepIncreaseBudget {
            get;
            private set;
        }

        RollingAverageF pastSurpluses = new RollingAverageF(10);

        public SavingTypes SavingsMode {
            get;
            protected set;
        }

        /// <summary>
        /// Need money to pay for something.
        /// </summary>
        public void SetBudgets() {
            DecideSavingsNeeded();

            SetConstructionBudget();

            // The carried-over amounts have just been added into the construction budget, so they
            // are cleared here to avoid counting them twice.
            savedMilitaryBudget = savedConstructionBudget = 0;

            SetUpkeepIncreaseBudget();

            SetMoneySupplyRatio();


            SetSavingsMode();

            Monitor();
        }

        /// <summary>
        /// This strategy is emphasising taking down barbarians, minimising costs etc.
        /// </summary>
        public void SetBudgetsForAutomanage() {
            this.targetTreasury = 0;
            this.savingsRate = 0;
            this.MaxTurnsToSaveForItem = 2;
            this.moneySupplyRatio = 0;
            this.SavingsMode = SavingTypes.None;

            SetConstructionBudget();

            savedMilitaryBudget = savedConstructionBudget = 0;

            // The automanage budget ignores income and becomes a share of the treasury, never
            // below zero, scaled by the player's automanage spending setting.
            ConsturctionBudget = Math.Max(player.Money, 0);
            ConsturctionBudget = (int)(ConsturctionBudget * player.Automation.AutomanageSpending);

            SetUpkeepIncreaseBudget();
        }

        /// <summary>
        /// An amount saved up for over the longest time we save for an item.
        /// </summary>
        public int OffsetForFuture(int amount) {
            return OffsetForFuture(amount, MaxTurnsToSaveForItem);
        }

        /// <summary>
        /// Discounts a cost by expected income growth; for example a ratio of 0.5 over 2 turns
        /// gives 1 + 0.5 + 0.25 = 1.75, so 100 becomes 57.
        /// </summary>
        public int OffsetForFuture(int amount, int turns) {
            // No turns, or a zero supply ratio after a non-positive surplus, leaves the amount as
            // it is.
            if(turns == 0)
                return amount;

            if(moneySupplyRatio == 0)
                return amount;

            float tmp = 1f;
            float pm = moneySupplyRatio;
            for(int i = 0; i < turns; i++) {
                tmp += pm;
                pm *= pm;
            }
            return (int)(amount / tmp);
        }

        internal float ModifyAmountForFinancialPolicy(float val) {
            // The multiplier rises with the severity of saving: 1, 1.2, 1.5 and 2.
            switch(this.SavingsMode) {
            case SavingTypes.Extreme:
                return val *= 2f; //it needs to be BIG to chance a purchase when desperate for cash
            case SavingTypes.Deep:
                return val * 1.5f;
            case SavingTypes.Moderate:
                return val * 1.2f;
            case SavingTypes.None:
                return val;
            default:
                MyDebug.Assert(false, "AI", "Unknown savings mode ");
                return val;
            }
        }

        /// <summary>
        /// These amounts add up until the next SetBudgets, where they join the construction budget
        /// and are then cleared.
        /// </summary>
        internal void SaveBudgetForNextTurn(int militaryAmount, int constructionAmount) {
            savedMilitaryBudget += militaryAmount;
            savedConstructionBudget += constructionAmount;
        }

        internal void OnDeserialized(AIPlayer ap) {
            aiPlayer = ap;
            player = ap.Player;
        }

        void DecideSavingsNeeded() {
            switch(aiPlayer.GlobalDirector.StrategicMode) {

            case GlobalDirector.StrategyMode.Opening:
                targetTreasury = 0;
                savingsRate = 0;
                MaxTurnsToSaveForItem = 2; //prefer saving up for useful stuff early on
                break;
            case GlobalDirector.StrategyMode.Survival:
            case GlobalDirector.StrategyMode.AllOutWar:
                targetTreasury = 0;
                savingsRate = 0;
                MaxTurnsToSaveForItem = 2;
                break;

            case GlobalDirector.StrategyMode.PreparingForWar:
                // Example: on turn 50 with a steady income of 600, the target is 300; with 200 in
                // the treasury, savingsRate is 600 / 15 = 40 per turn.
                if(GameController.CurrentTurn < 100) {
                    targetTreasury = player.IncomeLastTurn.SteadyTotal / 2;
                } else {
                    targetTreasury = player.IncomeLastTurn.SteadyTotal;
                }
                if(player.Money < targetTreasury) {
                    savingsRate = player.IncomeLastTurn.SteadyTotal / 15;
                } else {
                    savingsRate = 0;
                }
                MaxTurnsToSaveForItem = 4;
                break;
            case GlobalDirector.StrategyMode.First:
                if(GameController.CurrentTurn < 100) {
                    targetTreasury = player.IncomeLastTurn.SteadyTotal * 2;
                } else {
                    targetTreasury = player.IncomeLastTurn.SteadyTotal * 3;
                }
                if(player.Money < targetTreasury) {
                    savingsRate = player.IncomeLastTurn.SteadyTotal / 15;
                } else {
                    savingsRate = 0;
                }

                MaxTurnsToSaveForItem = 4;
                break;
            default:
                MyDebug.Assert(false, "AI", "Unknown ai strategy mode " + player.AIPlayer.GlobalDirector.StrategicMode);
                // An unknown mode is reported and then handled like First.
                goto case GlobalDirector.StrategyMode.First;
            }

            if(savingsRate < 0)
                savingsRate = 0;

            // The target is capped at 10000, and once the treasury is past the cap no more is
            // saved.
            if(targetTreasury > 10000) {
                targetTreasury = 10000;
                //can just accept sitting in savings mode until it runs out..
                if(player.Money > targetTreasury) {
                    savingsRate = 0;
                }
            }
        }

        void SetConstructionBudget() {
            // Example: income 500, expenses 400 and savingsRate 40 give 60; with 1000 in the
            // treasury and a target of 300, the spare 700 replaces it, then carried-over budgets
            // are added and the total is capped at the treasury.
            ConsturctionBudget = player.IncomeLastTurn.Total - player.ExpensesLastTurn.Total;
            ConsturctionBudget -= savingsRate;
            ConsturctionBudget = Math.Max(ConsturctionBudget, 0);
            if(player.Money - targetTreasury > ConsturctionBudget) {
                ConsturctionBudget = player.Money - targetTreasury;
            }
            ConsturctionBudget += savedMilitaryBudget + savedConstructionBudget;
            if(ConsturctionBudget > player.Money) {
                ConsturctionBudget = player.Money; //ideally would lose something!
            }
        }

        void SetUpkeepIncreaseBudget() {
            // Includes buildings still queued, so upkeep that is already committed counts against
            // the new budget.
            int bldgupkeep = GetExpectedBuildingUpkeep();
            int military = player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.NavalUpkeep) + player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ArmyUpkeep);
            int upkeep = bldgupkeep + military;

            upkeep += player.Relations.GetTotalRegularPaymentsWeOwe();
            upkeep += player.Edicts.GetCostOfEdicts();

            int willTake = upkeep + savingsRate;

            // Example: income 1000, combined upkeep 700 and savingsRate 40 give 0.9 * 260 = 234.
            UpkeepIncreaseBudget = (int)((player.IncomeLastTurn.Total - willTake) * 0.9);

            if(player.Money > targetTreasury && GameController.CurrentTurn > 1) {
                // Treasury above target adds a fifteenth of the excess, from turn 2 onwards: 1300
                // against a target of 400 adds 60.
                UpkeepIncreaseBudget += (player.Money - targetTreasury) / 15;
            }

            if(UpkeepIncreaseBudget < 0) {
                UpkeepIncreaseBudget = 0;
            }

            int army = player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ArmyUpkeep) + player.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.NavalUpkeep);

            ReservedForMilitaryUpkeepIncrease = 0;

            if(ReservedForMilitaryUpkeepIncrease > 0) {
                if(ReservedForMilitaryUpkeepIncrease > UpkeepIncreaseBudget) {
                    ReservedForMilitaryUpkeepIncrease = UpkeepIncreaseBudget;
                    UpkeepIncreaseBudget = 0;
                } else {
                    UpkeepIncreaseBudget -= ReservedForMilitaryUpkeepIncrease;
                }
            } else {
                ReservedForMilitaryUpkeepIncrease = 0;
            }

            if(GameController.CurrentTurn == 1) {
                // On turn 1 the budget comes from the treasury alone and all three budgets are the
                // same.
                UpkeepIncreaseBudget = player.Money / 5; //immediate builds at the start are usually vitally important    
                BuildingUpkeepIncreaseBudget = UpkeepIncreaseBudget;
                MilitaryUpkeepIncreaseBudget = UpkeepIncreaseBudget;
                ReservedForMilitaryUpkeepIncrease = 0;
            } else {
                BuildingUpkeepIncreaseBudget = UpkeepIncreaseBudget;
                float maxUp = player.IncomeLastTurn.SteadyTotal * aiPlayer.GlobalDirector.Strategy.MaxBuildingUpkeep;
                // Example: building upkeep 400 plus a budget of 294 against a cap of 500 is over
                // by 194, leaving 100 for buildings.
                if((bldgupkeep + UpkeepIncreaseBudget) > maxUp) {
                    int overBy = (int)(bldgupkeep + UpkeepIncreaseBudget - maxUp);
                    if(overBy > 0) {
                        BuildingUpkeepIncreaseBudget -= overBy;
                        if(BuildingUpkeepIncreaseBudget < 0) {
                            BuildingUpkeepIncreaseBudget = 0;
                        }
                    }
                }

                MilitaryUpkeepIncreaseBudget = UpkeepIncreaseBudget;

                float maxArmyUpkeep = player.IncomeLastTurn.SteadyTotal * aiPlayer.GlobalDirector.MaxArmyUpkeepProportion;
                // The same rule caps army and naval upkeep, using last turn's military spending
                // and the director's proportion.
                if((military + UpkeepIncreaseBudget) > maxArmyUpkeep) {
                    int overBy = (int)(military + UpkeepIncreaseBudget - maxArmyUpkeep);
                    if(overBy > 0) {
                        MilitaryUpkeepIncreaseBudget -= overBy;
                        if(MilitaryUpkeepIncreaseBudget < 0) {
                            MilitaryUpkeepIncreaseBudget = 0;
                        }
                    }
                }
            }
        }

        void SetMoneySupplyRatio() {
            int currentSurplus = player.IncomeLastTurn.SteadyTotal - player.ExpensesLastTurn.Total;

            // The average is read before the current surplus is added, so the ratio compares this
            // turn with earlier turns; an average of 100 with a current surplus of 150 gives 1.5.
            float average = pastSurpluses.Average;
            pastSurpluses.AddValue(currentSurplus);

            // A non-positive surplus or history sets the ratio to zero, which turns off the
            // discount in OffsetForFuture.
            if(average <= 0 || currentSurplus <= 0) {
                moneySupplyRatio = 0; //no future
            } else {
                moneySupplyRatio = currentSurplus / average;                
            }

            if(moneySupplyRatio > 1.5f) //no more than 50% imporvement per turn (ludicourous results otherwise)
                moneySupplyRatio = 1.5f;
        }

        void SetSavingsMode() {
            int surplus = player.IncomeLastTurn.SteadyTotal - player.ExpensesLastTurn.Total;
            float numTurnFunds;

            if(player.IncomeLastTurn.SteadyTotal > 0) {
                // Funds are the treasury measured in turns of steady income, so it goes negative
                // only when the treasury does.
                numTurnFunds = (float)player.Money / (float)player.IncomeLastTurn.SteadyTotal;
            } else {
                // With no steady income, turn 1 counts as well funded, and later turns get the
                // lowest float, which falls into Extreme if the surplus is not positive and
                // Moderate otherwise.
                numTurnFunds = GameController.CurrentTurn == 1 ? float.MaxValue : float.MinValue; //have enough money to last < 1 turn
            }

            // Example: a treasury of -4000 with a steady income of 1000 is -4 turns of funds,
            // which gives Deep when the surplus is not positive.
            if(numTurnFunds < -10 && surplus <= 0) {
                SavingsMode = SavingTypes.Extreme;
            } else if(numTurnFunds < -3 && surplus <= 0) {
                SavingsMode = SavingTypes.Deep; //make sure surplus is - if not could end up swapping back and forth and repeatedly bankrupting itself
            } else if(numTurnFunds < 2 || ConsturctionBudget == 0) {
                SavingsMode = SavingTypes.Moderate;
            } else {
                SavingsMode = SavingTypes.None;
            }
        }

        int GetExpectedBuildingUpkeep() {
            int upkeep = 0;
            foreach(Settlement sett in Settlement.OfPlayer(player)) {
                foreach(Facility fac in sett.Facilities) {
                    upkeep += fac.Type.Upkeep;
                }

                // Items in both build queues add their upkeep as if already built.
                foreach(QueueItem item in sett.InternalBuildQueue.Items) {
                    upkeep += item.Building.Upkeep;
                }

                foreach(QueueItem item in sett.ExternalBuildQueue.Items) {
                    upkeep += item.Building.Upkeep;
                }
            }

            return upkeep;
        }

        void Monitor() {
        }

        /// <summary>
        /// The modes are listed from least to most severe saving.
        /// </summary>
        public enum SavingTypes {
            None,
            Moderate,
            Deep,
            Extreme
        }
    }
}
