/*
 * Keeps one faction's state for a game: its treasury with income and expense ledgers, map
 * knowledge, edicts, tech, relations, AI controller and court offices. Every constructed player
 * joins the static Players list, and its Index is its position there at creation. Each turn,
 * StartNewTurnForAll rolls the ledgers and updates the subsystems, then CollectIncomeForAll and
 * PayExpensesForAll move money through AddMoney and SpendMoney, skipping players whose state is
 * frozen. Relations and AIPlayer exist only after InitAferAllPlayersCreated runs. On load,
 * LoadGame rebuilds the non-serialized faction, capital and symbol references from saved IDs, and
 * OnDeserialized then reinitialises the subsystems.
 */
using System.Collections.Generic;
using System.Linq;
using Galaxy;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using UnityEngine;
using Random = System.Random;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    [System.Serializable]
    public class Player
    {
        /// <summary>
        /// Registry of all players. The constructor takes Index from Count before adding, so at
        /// creation Index equals list position; ClearForNewGame empties it so the next game's
        /// indices restart at 0.
        /// </summary>
        public static List<Player> Players = new List<Player>();

        public bool IsLocal = true;
        /// <summary>
        /// Set once at construction. It is encoded into the high bits of GetUniqueItemID results
        /// and compared against message sender indices.
        /// </summary>
        public readonly int Index;

        /// <summary>
        /// Not saved; LoadGame rebuilds it from the faction's colour set and symbol.
        /// </summary>
        [System.NonSerialized] public SymbolSet SymbolSet;
        public bool IsHuman; // e.g. not an AI
        public PlayerContactInfo ContactDetails;

        public readonly PlayerKnowledge Knowledge;
        public readonly CapabilityList Capabilities;
        public readonly PlayerEdictSet Edicts;
        public readonly TechManager TechManager;
        /// <summary>
        /// Null between the constructor and InitAferAllPlayersCreated. ExpectedIncome and
        /// ExpectedProfitPerTurn test for null, and OnDeserialized recreates it when a save lacks
        /// it.
        /// </summary>
        public PlayerRelations Relations;
        public AIPlayer AIPlayer;
        public VPCounter VPCounter;
        public StatsRecorder Stats;

        public AutomationSettings Automation;

        /// <summary>
        /// LoadGame replaces a null list after deserialization so message methods can rely on it.
        /// </summary>
        private List<EventMessage> messages = new List<EventMessage>();

        /// <summary>
        /// Only meaningful when the royal court is in use; OnDeserialized creates an empty list if
        /// it is null and the court is enabled.
        /// </summary>
        public List<OfficeInstance> Offices;

        /// <summary>
        /// Registers the player and builds every subsystem except Relations and AIPlayer. Each
        /// player gets its own Random seeded from randomSeed, so its random stream depends only on
        /// that seed.
        /// </summary>
        public Player(Faction f, int randomSeed)
        {
            _faction = f;
            _factionID = f.ID;
            Index = Players.Count;
            PlayerRandom = new Random(randomSeed);
            Players.Add(this); // so 'Index' of next player will be right       

            string symbol = f.SymbolName;
            // The alternative banner symbol is used only when the setting is on and the faction
            // actually defines a non-empty one; LoadGame repeats the same choice.
            if (PlayerSettings.Instance.UseAltBannerSymbols && !string.IsNullOrEmpty(f.AltSymbolName))
            {
                symbol = f.AltSymbolName;
            }

            SymbolSet = new SymbolSet(f.ColorSetIndex, symbol);
            CurrentEra = f.StartingEra;
            Capabilities = new CapabilityList(50);

            Knowledge = new PlayerKnowledge(SMap.Current);
            // With fog of war disabled the player starts knowing the whole map.
            if (!PlayerSettings.Instance.fogOfWar)
                Knowledge.SetWholeMapExploded();
            Edicts = new PlayerEdictSet(this);
            TechManager = new TechManager(this);
            VPCounter = new VPCounter();
            Stats = new StatsRecorder(this);
            Automation = new AutomationSettings();
            Offices = new List<OfficeInstance>();
            ExpensesInWholeGame = new ExpenseSummary();
            ExpensesThisTurn = new ExpenseSummary();
            ExpensesLastTurn = new ExpenseSummary();
            IncomeInWholeGame = new IncomeSummary();
            IncomeThisTurn = new IncomeSummary();
            IncomeLastTurn = new IncomeSummary();
            GovernmentEffects = new OfficeEffectsManager(this);

            // Must stay after the summaries are created, because AddMoney writes into
            // IncomeInWholeGame and IncomeThisTurn; the start money therefore shows up as Starting
            // income in both ledgers.
            AddMoney(IncomeSummary.Source.Starting, f.StartMoney);
        }

        public bool IsAI
        {
            get { return !IsHuman; }
        }

        public bool IsLocalHuman
        {
            get { return IsHuman && IsLocal; }
        }

        public Faction Faction
        {
            get { return _faction; }
        }

        public IEnumerable<EventMessage> Messages
        {
            get { return messages; }
        }

        public bool HasMessages
        {
            get { return messages.Count > 0; }
        }

        public int Money { get; private set; }

        public IncomeSummary IncomeInWholeGame { get; private set; }

        public IncomeSummary IncomeThisTurn { get; private set; }

        public IncomeSummary IncomeLastTurn { get; private set; }

        public ExpenseSummary ExpensesInWholeGame { get; private set; }

        public ExpenseSummary ExpensesThisTurn { get; private set; }

        public ExpenseSummary ExpensesLastTurn { get; private set; }

        public OfficeEffectsManager GovernmentEffects { get; private set; }

        public Settlement Capital
        {
            get { return _capital; }
            // Keeps _capitalID in step with the reference, using -1 for no capital; only the ID is
            // saved, and LoadGame resolves it back to a settlement.
            private set
            {
                _capital = value;
                _capitalID = value != null ? value.UniqueID : -1;
            }
        }

        /// <summary>
        /// Eliminated is tracked separately; a non-rebel player can be Eliminated while still
        /// Active.
        /// </summary>
        public bool Active { get; private set; } //player has settlements or units

        public bool Eliminated { get; private set; }

        /// <summary>
        /// No sign or range check. Adds to Money and to the whole-game and this-turn ledgers; the
        /// last-turn ledger only changes through StartRecordsForNewTurn.
        /// </summary>
        public void AddMoney(IncomeSummary.Source src, int amount)
        {
            Money += amount;
            IncomeInWholeGame.Add(src, amount);
            IncomeThisTurn.Add(src, amount);
        }

        /// <summary>
        /// Nothing here stops Money going below zero; CanAfford is the separate test.
        /// </summary>
        public void SpendMoney(ExpenseSummary.Category cat, int amount)
        {
            Money -= amount;
            ExpensesThisTurn.Add(cat, amount);
            ExpensesInWholeGame.Add(cat, amount);
        }


        /// <summary>
        /// Swaps the objects instead of allocating, then clears the one now used as this turn. At
        /// the start of turn 6, turn 5's records become LastTurn and the old turn-4 object is
        /// emptied and reused. Whole-game totals are untouched.
        /// </summary>
        public void StartRecordsForNewTurn()
        {
            // move this turn to last turn
            IncomeSummary swapIncome = IncomeThisTurn;
            IncomeThisTurn = IncomeLastTurn;
            IncomeLastTurn = swapIncome;

            ExpenseSummary swapExpense = ExpensesThisTurn;
            ExpensesThisTurn = ExpensesLastTurn;
            ExpensesLastTurn = swapExpense;

            ExpensesThisTurn.Clear();
            IncomeThisTurn.Clear();
        }

        /// <summary>
        /// A zero price is always affordable, even with negative Money; otherwise price must not
        /// exceed Money. With Money 100, a price of 100 passes and 101 fails.
        /// </summary>
        public bool CanAfford(int price)
        {
            if (price == 0) return true;

            if (price > Money)
                return false;

            return true;
        }


        /// <summary>
        /// Projects the same settlement sources CollectIncome pays. It does not apply the
        /// difficulty multiplier to leader and edict income, and it adds payments other players owe
        /// us, which CollectIncome does not. Settlements with turmoil turns left, or whose unrest
        /// blocks collection, contribute nothing.
        /// </summary>
        public int ExpectedIncome()
        {
            int income = 0;
            income += Faction.LeadersIncome;
            income += Edicts.Income;

            foreach (Settlement s in Settlement.OfPlayer(this))
            {
                if (s.TurmoilTurnsLeft == 0)
                {
                    if (!s.Unrest.CanCollectIncome()) continue;

                    income += s.GetFarmingIncome();
                    income += s.GetTaxIncome();
                    income += s.GetSpecialTaxes();
                    income += s.GetMineIncome();
                    income += s.GetResourceIncome();
                    income += s.TradeManager.GetTotalExportValue();
                    income += s.TradeManager.GetInternalTradeValue();
                }
            }

            if (Relations != null)
            {
                income += Relations.GetTotalPaymentsOwedToUs();
            }

            return income;
        }

        /// <summary>
        /// The difficulty multiplier scales only leader and edict income, and the int cast
        /// truncates. With LeadersIncome 15 and a multiplier of 1.5, 22 is added. Edict income is
        /// booked under the Unknown source.
        /// </summary>
        public void CollectIncome()
        {
            float multiplier = Difficulty.GetIncomeModifier(IsHuman);
            AddMoney(IncomeSummary.Source.Basic, (int) (Faction.LeadersIncome * multiplier));
            AddMoney(IncomeSummary.Source.Unknown, (int) (Edicts.Income * multiplier));

            foreach (Settlement s in Settlement.OfPlayer(this))
            {
                if (s.TurmoilTurnsLeft == 0)
                {
                    if (!s.Unrest.CanCollectIncome()) continue;

                    AddMoney(IncomeSummary.Source.Agriculture, s.GetFarmingIncome());
                    AddMoney(IncomeSummary.Source.Tax, s.GetTaxIncome());
                    AddMoney(IncomeSummary.Source.Tax, s.GetSpecialTaxes());
                    AddMoney(IncomeSummary.Source.Mining, s.GetMineIncome());
                    AddMoney(IncomeSummary.Source.Resources, s.GetResourceIncome());
                    AddMoney(IncomeSummary.Source.Trade, s.TradeManager.GetTotalExportValue());
                    AddMoney(IncomeSummary.Source.Trade, s.TradeManager.GetInternalTradeValue());
                }
            }
        }

        /// <summary>
        /// Charges army, naval, facility and edict upkeep every time. Corruption is charged
        /// whenever GovernmentEffects exists, and court upkeep only when the royal court is
        /// enabled.
        /// </summary>
        public void PayExpenses()
        {
            int armyUpkeep, navyUpkeep;
            GetArmyUpkeep(out armyUpkeep, out navyUpkeep, true);

            SpendMoney(ExpenseSummary.Category.ArmyUpkeep, armyUpkeep);
            SpendMoney(ExpenseSummary.Category.NavalUpkeep, navyUpkeep);

            int buildingUpkeep = GetBuildingsUpkeep();
            SpendMoney(ExpenseSummary.Category.FacilitiesUpkeep, buildingUpkeep);

            int edictCost = Edicts.GetCostOfEdicts();
            SpendMoney(ExpenseSummary.Category.Edicts, edictCost);


            if (GovernmentEffects != null)
            {
                int corruption = GovernmentEffects.StoreCorruptionCost();
                SpendMoney(ExpenseSummary.Category.Corruption, corruption);
            }

            if (GameData.Current.UseRoyalCourt)
            {
                int court = CharacterHelper.GetCourtUpkeep(this);

                SpendMoney(ExpenseSummary.Category.Court, court);
            }
        }

        /// <summary>
        /// Units recruited on the current turn cost nothing yet. With two land units costing 3 (one
        /// recruited this turn) and one naval unit costing 5, armyUpkeep is 3, navyUpkeep 5, and 8
        /// is returned.
        /// </summary>
        public int GetArmyUpkeep(out int armyUpkeep, out int navyUpkeep, bool rawValue = false)
        {
            armyUpkeep = navyUpkeep = 0;
            foreach (UnitStack us in UnitStack.OfPlayer(this))
            {
                foreach (GameUnit u in us.Units)
                {
                    if (u.TurnRecruited != GameController.CurrentTurn)
                    {
                        if (u.UnitType.IsNaval)
                        {
                            navyUpkeep += u.UnitType.UpkeepCost;
                        }
                        else
                        {
                            armyUpkeep += u.UnitType.UpkeepCost;
                        }
                    }
                }
            }

            return armyUpkeep + navyUpkeep;
        }

        /// <summary>
        /// Sum of each owned settlement's facility upkeep.
        /// </summary>
        public int GetBuildingsUpkeep()
        {
            int upkeep = 0;
            foreach (Settlement s in Settlement.OfPlayer(this))
            {
                upkeep += s.GetFacilityUpkeep();
            }
            return upkeep;
        }

        /// <summary>
        /// ExpectedIncome minus projected upkeep, including regular payments we owe to other
        /// players. Court upkeep and total corruption are deducted only under the royal court
        /// rules.
        /// </summary>
        public int ExpectedProfitPerTurn()
        {
            int gain = ExpectedIncome();

            int armyUpkeep;
            int navyUpkeep;

            int loss = GetArmyUpkeep(out armyUpkeep, out navyUpkeep);
            loss += GetBuildingsUpkeep();
            loss += Edicts.GetCostOfEdicts();

            if (Relations != null)
            {
                loss += Relations.GetTotalRegularPaymentsWeOwe();
            }

            if (GameData.Current.UseRoyalCourt)
            {
                int court = CharacterHelper.GetCourtUpkeep(this);
                loss += court;
                loss += GovernmentEffects.GetTotalCorruptionCost();
            }

            return gain - loss;
        }

        /// <summary>
        /// Adds edict, capability, leader and succession-crisis authority, then applies the
        /// diplomatic modifiers and a recognition tier bonus. The result is clamped at zero.
        /// </summary>
        public int GetAuthority()
        {
            int authority = 0;

            authority += Edicts.Authority;
            authority += Capabilities.Level(CapabilityType.Authority);
            authority += Capabilities.Level(CapabilityType.PuppetEmperor);
            authority += Capabilities.Level(CapabilityType.ImperialJadeSeal);

            Leader leader = Leader.GetFactionLeader(this);

            if (leader != null)
            {
                authority += leader.Authority;
            }



            authority += SuccessionCrisis;
            // By default the count is players recognizing us as emperor. Being a vassal takes
            // precedence over recognizing another emperor; either penalty also switches the count
            // to our direct and indirect vassals.
            int numRecognizers = Relations.NumRecognizingUsAsEmperor;

            if (Relations.OverlordIndex != -1)
            {
                authority -= GeneralRules.VassalAuthorityPenalty;
                numRecognizers = Relations.GetNumDirectOrIndirectVassals();
            }
            else if (Relations.RecognizedEmperorIndex != -1)
            {
                authority -= GeneralRules.RecognizeOtherEmperorPenalty;
                numRecognizers = Relations.GetNumDirectOrIndirectVassals();
            }


            // Only the highest tier reached applies: 6 recognizers earn the 5-recognizer bonus
            // alone, and 0 earns none.
            if (numRecognizers >= 8)
            {
                authority += GeneralRules.AuthorityBonus8Recognizers;
            }
            else if (numRecognizers >= 5)
            {
                authority += GeneralRules.AuthorityBonus5Recognizers;
            }
            else if (numRecognizers >= 3)
            {
                authority += GeneralRules.AuthorityBonus3Recognizers;
            }
            else if (numRecognizers >= 1)
            {
                authority += GeneralRules.AuthorityBonus1Recognizer;
            }

            if (GameData.Current.UseRoyalCourt)
            {
                // The office effect is stored as a float and truncated when added.
                authority += (int) GovernmentEffects.Effects[(int) OfficeEffectType.AuthorityForEmperor];

                if (leader != null)
                {
                    // The leader's mother adds her authority only when the royal court is on and a
                    // faction leader exists.
                    CourtCharacter mother = leader.CourtCharacter.GetMother();

                    if (mother != null)
                    {
                        authority += mother.Authority;
                    }
                }
                
            }



            // Negative totals, for example from vassal penalties, become 0.
            if (authority < 0)
                authority = 0;

            return authority;
        }

        /// <summary>
        /// Edict culture plus the Culture capability level, clamped at zero.
        /// </summary>
        public int GetCulture()
        {
            int culture = 0;

            culture += Edicts.Culture;
            culture += Capabilities.Level(CapabilityType.Culture);

            if (culture < 0)
                culture = 0;

            return culture;
        }

        /// <summary>
        /// Creates a rebel player split from original mid-game. The seed comes from the original's
        /// Random, so the same game state yields the same rebel. InitAferAllPlayersCreated runs at
        /// once because SetKnown below needs Relations.
        /// </summary>
        public static Player MakeNobleRebelPlayer(Player original)
        {
            Faction f = Faction.CreateNobleRebelFaction(original.Faction);
            Player newPlayer = new Player(f, original.PlayerRandom.Next());
            newPlayer.InitAferAllPlayersCreated();
            GameWorldController.OnNumberOFPlayersChanged();

            // Without fog of war the rebel knows every player; otherwise only the original and the
            // rebel become known to each other.
            if (!PlayerSettings.Instance.fogOfWar) 
                newPlayer.Relations.MakeAllPlayersKnown();
            else
            {
                newPlayer.Relations.SetKnown(original, true);
                original.Relations.SetKnown(newPlayer, true);
            }
                

            // reveal what the parent player knows
            newPlayer.Knowledge.CopyFrom(original.Knowledge);

            //copy tech
            newPlayer.TechManager.CopyTechFrom(original.TechManager);
            return newPlayer;
        }

        /// <summary>
        /// Human players still get settlement auto-management each turn; AI players run a full AI
        /// turn. AIPlayer must already exist.
        /// </summary>
        public void DoAITurn()
        {
            if (IsHuman)
            {
                AIPlayer.DoSettlementAutoManagement();
            }
            else
            {
                AIPlayer.DoTurn();
            }
        }

        /// <summary>
        /// Always stored, but added to the on-screen list only when this player is the current one.
        /// </summary>
        public void AddMessage(EventMessage mes)
        {
            messages.Add(mes);
            if (GameController.CurrentPlayer == this)
            {
                ListDisplay.AddMessage(mes);
            }
        }


        /// <summary>
        /// The on-screen list is told to remove the message whether or not this is the current
        /// player.
        /// </summary>
        public void RemoveMessage(EventMessage mes)
        {
            messages.Remove(mes);
            ListDisplay.RemoveMessage(mes);
        }

        /// <summary>
        /// Checks the Urgent flag on every stored message, of any type.
        /// </summary>
        public bool HasUnhandledDiplomaticMessages()
        {
            foreach (EventMessage mes in messages)
            {
                if (mes.Urgent)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first stored offer whose sender index matches from.Index, or null.
        /// </summary>
        internal DiplomaticOfferMessage GetDiplomaticOfferMsg(Player from)
        {
            foreach (EventMessage mes in messages)
            {
                DiplomaticOfferMessage dipoflmes = mes as DiplomaticOfferMessage;

                if (dipoflmes != null)
                {
                    if (dipoflmes.senderIndex == from.Index)
                    {
                        return dipoflmes;
                    }
                }
            }

            return null;
        }


        public override string ToString()
        {
            return Faction.FullName;
        }


        public void OnEndTurn()
        {
        }

        [System.NonSerialized] private Faction _faction; // shouldn't be referenced in game logic as it's not saved
        /// <summary>
        /// Resolved back to a Faction by GetFactionFromSavedGame during LoadGame.
        /// </summary>
        private string _factionID; // used when faction is not found in static library
        [System.NonSerialized] private Settlement _capital;
        private int _capitalID;

        /// <summary>
        /// Picks the owned settlement with the most people. Starting at int.MinValue means any
        /// settlement qualifies; on a tie the earlier one in the list wins. With no settlements the
        /// capital becomes null.
        /// </summary>
        public void FindNewCapital()
        {
            // find largest settlement
            int population = int.MinValue;
            Settlement biggestSettlement = null;
            foreach (Settlement s in Settlement.OfPlayer(this))
            {
                if (s.Owner != this)
                {
                    // The error is only logged; the unowned settlement still takes part in the
                    // comparison.
                    MyDebug.Error("Settlements", "Found settlement we don't own in list of settlements " + s);
                }

                if (s.PopManager.TotalPopulation > population)
                {
                    population = s.PopManager.TotalPopulation;
                    biggestSettlement = s;
                }
            }

            ChangeCapital(biggestSettlement);
        }

        /// <summary>
        /// Accepts null. Unrest is told about the move after Capital is assigned. The garrison
        /// avatar is released and recreated for both the new and the old capital, but only where an
        /// avatar already exists.
        /// </summary>
        public void ChangeCapital(Settlement newCap)
        {
            Settlement oldCap = Capital;
            Capital = newCap;
            UnrestManager.CapitalMoved(this);

            if (newCap != null &&
                newCap.GarrisonStack != null &&
                newCap.GarrisonStack.Avatar != null)
            {
                newCap.GarrisonStack.ReleaseAvatar();
                newCap.GarrisonStack.CreateAvatar();
            }

            if (oldCap != null &&
                oldCap.GarrisonStack != null &&
                oldCap.GarrisonStack.Avatar != null)
            {
                oldCap.GarrisonStack.ReleaseAvatar();
                oldCap.GarrisonStack.CreateAvatar();
            }
        }

        /// <summary>
        /// A player stays active while it owns a settlement or any unit stack. State changes only
        /// when this result differs from Active.
        /// </summary>
        public void CheckStillActive()
        {
            bool hasSettlements = Settlement.Settlements.Exists(x => x.Owner == this);
            if (!hasSettlements)
            {
                hasSettlements = UnitStack.Stacks.Exists(x => x.Player == this);
            }

            if (hasSettlements != Active)
            {
                // Going inactive here does not set Eliminated.
                if (!hasSettlements)
                {
                    Active = false;
                }
                else
                {
                    SetActive();
                }
            }
        }

        /// <summary>
        /// Reactivating also clears Eliminated. Calls on an already active player change nothing.
        /// </summary>
        public void SetActive()
        {
            if (!Active)
            {
                Active = true;
                Eliminated = false;
            }
        }

        /// <summary>
        /// Only noble or peasant rebel factions also become inactive; other factions stay Active
        /// until CheckStillActive finds nothing left.
        /// </summary>
        public void SetEliminated()
        {
            Eliminated = true;

            if (Faction.IsNobleRebel || Faction.IsPeasantRebel)
            {
                Active = false;
            }
        }

        public void OnPlayerAdded()
        {
            Relations.OnPlayerAdded();
            AIPlayer.OnPlayerAdded();
        }

        /// <summary>
        /// Creates a Player without registering it in Players or building any subsystems.
        /// </summary>
        private Player()
        {
        }

        /// <summary>
        /// Per-player random stream, seeded in the constructor.
        /// </summary>
        public Random PlayerRandom;

        public int CurrentEra;
        public int SuccessionCrisis;

        /// <summary>
        /// Relations and AIPlayer are built here rather than in the constructor; this must run
        /// before anything touches them.
        /// </summary>
        public void InitAferAllPlayersCreated()
        {
            Relations = new PlayerRelations(this);
            AIPlayer = new AIPlayer(this);
        }

        /// <summary>
        /// Starts at 1, so a counter value of 0 is never issued.
        /// </summary>
        private uint nextUniqueItemTag = 1;

        /// <summary>
        /// Counter in the low 23 bits, Index shifted into bit 23 and up. For Index 2 and counter 5:
        /// 2 &lt;&lt; 23 is 16777216, OR 5 gives 16777221. Each call advances the counter.
        /// </summary>
        public int GetUniqueItemID()
        {
            uint id = nextUniqueItemTag++;
            id |= ((uint) Index) << 23; // max number of players currently is ~30 so 5 bits needed at most (future-proof: 7 bits)
            return (int) id;
        }


        /// <summary>
        /// Checksum over index, faction ID, money, automation flags, issued edict IDs, known tech
        /// IDs and the relations checksum. Equal states give equal values only when the edict and
        /// tech lists are in the same order.
        /// </summary>
        public uint GetCRC()
        {
            CRC32 crc = new CRC32();

            crc.Include(Index);
            crc.Include(Faction.ID);
            crc.Include(Money);
            crc.Include(Automation.AutomanageNewSettlements);
            crc.Include(Automation.AutomanageSpending);
            crc.Include(Automation.ManageFarming);
            crc.Include(Automation.ManageTech);

            foreach (Edict e in Edicts.IssuedEdicts)
            {
                crc.Include(e.ID);
            }
            foreach (TechManager.InventionRecord t in TechManager.Tech)
            {
                crc.Include(t.Item.ID);
            }


            crc.Include(Relations.GetCRC());

            return crc.CRC;
        }

        public void MPDebug()
        {
            Relations.MPDebug();
        }

        public static void MPDebugAll()
        {
        }

        /// <summary>
        /// Frozen players are skipped by PayExpensesForAll and CollectIncomeForAll.
        /// </summary>
        public bool StateFrozen
        {
            get { return Faction.Rules.StateFrozen; }
        }

        public static void ClearForNewGame()
        {
            Players.Clear();
            SymbolSet.ClearUsed();
        }

        /// <summary>
        /// Ledgers roll first, then tech, edicts and relations update. Offices and government
        /// effects are advanced only under royal court rules and when the Offices list exists.
        /// </summary>
        public static void StartNewTurnForAll()
        {
            foreach (Player p in Players)
            {
                p.StartRecordsForNewTurn();
                p.TechManager.Update();
                p.Edicts.UpdateForNewTurn();
                p.Relations.UpdateForTurn();

                if (GameData.Current.UseRoyalCourt)
                {
                    if (p.Offices != null)
                    {
                        foreach (OfficeInstance oi in p.Offices)
                        {
                            oi.StartTurn();
                        }

                        p.GovernmentEffects.OnNewTurn();
                    }
                }

                
            }
        }

        public static void PayExpensesForAll()
        {
            foreach (Player p in Players)
            {
                if (!p.StateFrozen)
                {
                    p.PayExpenses();
                }
            }
        }

        public static void CollectIncomeForAll()
        {
            foreach (Player p in Players)
            {
                if (!p.StateFrozen)
                {
                    p.CollectIncome();
                }
            }
        }

        public static void ClearAllMessages()
        {
            foreach (Player p in Players)
            {
                p.messages.Clear();
            }
        }

        /// <summary>
        /// Reads Faction, so it needs the faction references resolved; returns null when no player
        /// matches.
        /// </summary>
        public static Player GetFromFactionID(string id)
        {
            return Players.Find(x => x.Faction.ID == id);
        }

        /// <summary>
        /// Stores a reference to the live list rather than a copy.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.Players = Players;
        }


        /// <summary>
        /// Replaces the static list and restores each player's unsaved references. The faction is
        /// resolved first because every later step reads Faction. A capital ID missing from the
        /// saved settlements yields a null capital. Components absent from the save are created
        /// fresh. Always returns true.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            Players = sg.Players;
            foreach (Player p in Players)
            {
                p._faction = GetFactionFromSavedGame(sg, p);

                if (p._capitalID == -1)
                {
                    p._capital = null;
                }
                else
                {
                    p.Capital = sg.Settlements.Find(x => x.UniqueID == p._capitalID);
                }

                string symbol = p.Faction.SymbolName;
                if (PlayerSettings.Instance.UseAltBannerSymbols &&
                    !string.IsNullOrEmpty(p.Faction.AltSymbolName))
                {
                    symbol = p.Faction.AltSymbolName;
                }

                p.SymbolSet = new SymbolSet(p.Faction.ColorSetIndex, symbol);

                if (p.VPCounter == null)
                    p.VPCounter = new VPCounter();
                if (p.messages == null)
                    p.messages = new List<EventMessage>();
                if (p.Stats == null)
                    p.Stats = new StatsRecorder(p, sg.CurrentTurn);
                if (p.Automation == null)
                    p.Automation = new AutomationSettings();

                if (p.GovernmentEffects == null &&
                    sg.GameData.UseRoyalCourt)
                {
                    p.GovernmentEffects = new OfficeEffectsManager(p);
                }
            }

            return true;
        }

        /// <summary>
        /// Factions listed in the save's non-standard list take priority over the static faction
        /// library with the same ID.
        /// </summary>
        internal static Faction GetFactionFromSavedGame(SavedGame sg, Player p)
        {
            Faction f;
            f = sg.NonStandardFactions.Find(x => x.ID == p._factionID);
            if (f == null)
            {
                f = Faction.GetFromID(p._factionID);
            }
            return f;
        }

        /// <summary>
        /// Matches on the saved _factionID, so it works before _faction has been restored.
        /// </summary>
        internal static Player GetPlayerFromSavedGame(SavedGame sg, string factionID)
        {
            return sg.Players.Find(x => x._factionID == factionID);
        }

        /// <summary>
        /// Runs over the current Players list and reads Faction, so LoadGame must run first. Each
        /// subsystem gets its post-load hook.
        /// </summary>
        public static void OnDeserialized()
        {
            foreach (Player p in Players)
            {
                p.Edicts.OnDeserialized();

                if (p.Relations == null)
                    p.Relations = new PlayerRelations(p);

                p.Relations.OnDeserialized();
                p.TechManager.OnGameLoaded();
                p.AIPlayer.OnDeserialized();


                if (p.Offices != null)
                {
                    foreach (OfficeInstance oi in p.Offices)
                    {
                        oi.OnGameLoaded(p);
                    }
                }
                else if (GameData.Current.UseRoyalCourt)
                {
                    p.Offices = new List<OfficeInstance>();
                }

                // Brings saved rebels into line with SetEliminated: an eliminated rebel is made
                // inactive.
                if (p.Eliminated && p.Active)
                {
                    if (p.Faction.IsNobleRebel || p.Faction.IsPeasantRebel)
                    {
                        p.Active = false;
                    }
                }

                // Only the expense summaries get a post-load hook here; the income summaries do
                // not.
                p.ExpensesThisTurn.OnDeserialized();
                p.ExpensesLastTurn.OnDeserialized();
                p.ExpensesInWholeGame.OnDeserialized();

                if (p.GovernmentEffects != null)
                {
                    p.GovernmentEffects.OnDeserialized();
                }
            }
        }
    }
}
