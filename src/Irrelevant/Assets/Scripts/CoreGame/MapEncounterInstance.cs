/*
 * Keeps the encounters of the current map in a list and in a hex map, which Add and Remove always
 * change together; Remove also drops the hex's marker. GenerateRandom places them at game start.
 * Update runs each turn: it marks a first visit by a stack with a leader, lets the AI accept or
 * sends the human a message, and removes encounters whose time after the first visit has run out.
 * AcceptOffer pays the costs, gives the allowed rewards and removes the encounter. SaveGame and
 * LoadGame carry the list through saves and rebuild the hex map.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Markers;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// An encounter placed on a map hex. A leader whose stack stands on it may accept its offer:
    /// the costs are paid and the rewards given, and the encounter is gone. Once first visited it
    /// stays only for its type's TurnsToPersistAfterVisit turns.
    /// </summary>
    [Serializable]
    public class MapEncounterInstance
    {
        /// <summary>One encounter per this many map hexes, placed at the start of a game.</summary>
        public const int HexesPerEncounter = 400;
        /// <summary>No encounter this close to a settlement or to another encounter.</summary>
        public const int MinDistance = 3;

        /// <summary>
        /// Map must hold these same encounters by their hexes.
        /// </summary>
        public static List<MapEncounterInstance> Encounters = new List<MapEncounterInstance>();
        public static readonly SingleOccupationMap<MapEncounterInstance> Map = new SingleOccupationMap<MapEncounterInstance>();

        public MapEncounter EncounterType;
        public SPos Hex;
        /// <summary>
        /// -1 until a leader first stands on it; saved with the encounter.
        /// </summary>
        public int TurnFirstVisited = -1;

        public MapEncounterInstance(MapEncounter type, SPos hex)
        {
            EncounterType = type;
            Hex = hex;
        }

        public static void ClearForNewMap()
        {
            Encounters.Clear();
            Map.InitForNewMap();
        }

        private static void Add(MapEncounterInstance mei)
        {
            Encounters.Add(mei);
            Map.AddItem(mei, mei.Hex);
        }

        private void Remove()
        {
            Encounters.Remove(this);
            Map.RemoveItem(this, Hex);
            SpriteMarkerManager.RemoveSpriteMarker(Hex, UIHelper.SpriteMarkerTag.encounterMarkersTag);
        }

        public static MapEncounterInstance GetEncounterInHex(SPos pos)
        {
            // The indexer tests occupancy, so Get is called only on a filled hex.
            return Map[pos] ? Map.Get(pos) : null;
        }

        /// <summary>
        /// Places encounters on land hexes away from settlements and from each other, each type
        /// drawn in proportion to its chance. Uses the game's random generator, so every machine
        /// of a multiplayer game places the same ones.
        /// </summary>
        public static void GenerateRandom()
        {
            float totalChance = 0;
            foreach (MapEncounter e in MapEncounter.Encounters)
                totalChance += e.Chance;
            // Nothing is placed when the chances do not add up to more than zero or there is no
            // map.
            if (totalChance <= 0 || SMap.Current == null)
                return;
            // Integer division: an 80 by 60 map gives 4800 / 400 = 12 encounters at most, and a
            // map under 400 hexes gets none.
            int count = SMap.CurWidth * SMap.CurHeight / HexesPerEncounter;
            for (int i = 0; i < count; ++i)
            {
                MapEncounter type = PickType(totalChance);
                // The type is drawn first; if all 20 random hexes fail the rules, this encounter
                // is dropped, so fewer than count may be placed.
                for (int attempt = 0; attempt < 20; ++attempt)
                {
                    SPos pos = new SPos(GameController.GameRandom.Range(SMap.CurWidth), GameController.GameRandom.Range(SMap.CurHeight));
                    if (CanPlaceAt(pos))
                    {
                        Add(new MapEncounterInstance(type, pos));
                        break;
                    }
                }
            }
        }

        private static MapEncounter PickType(float totalChance)
        {
            // Walks the types subtracting their chances. With chances 1 and 3 (total 4), a roll of
            // 2.5 leaves 1.5 after the first and -1.5 after the second, so the second is chosen.
            float r = GameController.GameRandom.NextFloat() * totalChance;
            foreach (MapEncounter e in MapEncounter.Encounters)
            {
                r -= e.Chance;
                if (r < 0)
                    return e;
            }
            // Reached when r is not below zero after every type, which float rounding can cause.
            return MapEncounter.Encounters[MapEncounter.Encounters.Count - 1];
        }

        private static bool CanPlaceAt(SPos pos)
        {
            // OnMap is tested first, so terrain is read only for hexes on the map; a hex with a
            // stack on it is refused too.
            return SMap.Current.OnMap(pos) && !SMap.Current.GetTerrain(pos).IsWater
                && !Settlement.Map.InRange(pos, MinDistance) && !Map.InRange(pos, MinDistance) && !UnitStack.Map[pos];
        }

        /// <summary>
        /// A new settlement takes the ground of the encounters near it.
        /// </summary>
        public static void RemoveEncountersNearNewCity(SPos pos)
        {
            foreach (MapEncounterInstance mei in Map.GetAllInRange(pos, MinDistance))
                mei.Remove();
        }

        /// <summary>
        /// Start of turn: a stack with a leader on an encounter visits it (a human player is told
        /// with a message, the AI decides at once); visited encounters past their time are gone.
        /// </summary>
        public static void Update()
        {
            // Walks a copy because AcceptOffer and Remove take items out of Encounters.
            foreach (MapEncounterInstance mei in Encounters.ToArray())
            {
                UnitStack st = UnitStack.GetStackAt(mei.Hex);
                Leader leader = st != null ? Leader.StackLeader(st) : null;
                if (leader != null)
                {
                    // Only the first visit starts the clock; later visits leave it alone.
                    if (mei.TurnFirstVisited == -1)
                        mei.TurnFirstVisited = GameController.CurrentTurn;
                    // A human gets a new message on every update while the leader stays there.
                    if (st.Player.IsHuman)
                        st.Player.AddMessage(new EncounterMessage(mei));
                    else if (st.Player.AIPlayer != null && st.Player.AIPlayer.WillAcceptEncounter(mei, leader))
                    {
                        mei.AcceptOffer(leader);
                        // The encounter is already removed, so the expiry test is skipped.
                        continue;
                    }
                }
                // An encounter first visited on turn 10 with 3 turns to persist is still there on
                // turn 13 and gone on turn 14. An unvisited encounter never expires.
                if (mei.TurnFirstVisited != -1 && GameController.CurrentTurn > mei.TurnFirstVisited + mei.EncounterType.TurnsToPersistAfterVisit)
                    mei.Remove();
            }
        }

        public bool CanMeetCosts(Leader leader)
        {
            // Costs are checked against the bodyguard's owner and stack, and every cost must be
            // met.
            Player p = leader.BodyguardUnit.OwningPlayer;
            UnitStack st = leader.BodyguardUnit.Stack;
            foreach (var cost in EncounterType.CostItems)
            {
                switch (cost.type)
                {
                    case MapEncounter.CostType.Money:
                        if (!p.CanAfford(cost.value))
                            return false;
                        break;
                    case MapEncounter.CostType.Units:
                        // There must be strictly more units than the cost, so one is left: a cost
                        // of 2 needs 3 units.
                        if (st == null || st.NumUnits <= cost.value)
                            return false;
                        break;
                    case MapEncounter.CostType.Population:
                        Settlement largest = LargestSettlement(p);
                        // Likewise, the largest settlement must hold more people than the cost.
                        if (largest == null || largest.PopManager.TotalPopulation <= cost.value)
                            return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// True when at least one reward can be given: new units need room in the stack, a
        /// technology must not be known yet.
        /// </summary>
        public bool AnyEffectsAllowed(Leader leader)
        {
            for (int i = 0; i < EncounterType.EffectItems.Count; ++i)
            {
                if (EffectAllowed(EncounterType.EffectItems[i], leader))
                    return true;
            }
            return false;
        }

        private static bool EffectAllowed(MapEncounter.Item<MapEncounter.RewardType> item, Leader leader)
        {
            Player p = leader.BodyguardUnit.OwningPlayer;
            switch (item.type)
            {
                case MapEncounter.RewardType.UnitsJoinArmy:
                    UnitStack st = leader.BodyguardUnit.Stack;
                    // Room for one unit of the type is enough, though the reward may create
                    // several.
                    return st != null && st.CanAddUnit(UnitType.GetFromID(item.param));
                case MapEncounter.RewardType.Technology:
                    return !p.TechManager.HasTechnology(Technology.GetItem(item.param));
                case MapEncounter.RewardType.Population:
                    // Population needs a settlement to grow; other rewards, money and experience
                    // among them, are always allowed.
                    return LargestSettlement(p) != null;
                default:
                    return true;
            }
        }

        private static Settlement LargestSettlement(Player p)
        {
            Settlement best = null;
            foreach (Settlement s in Settlement.OfPlayer(p))
            {
                // Strictly greater, so the first of equally large settlements is kept.
                if (best == null || s.PopManager.TotalPopulation > best.PopManager.TotalPopulation)
                    best = s;
            }
            return best;
        }

        /// <summary>
        /// Pays the costs, gives the rewards that are allowed, and removes the encounter.
        /// </summary>
        public void AcceptOffer(Leader leader)
        {
            Player p = leader.BodyguardUnit.OwningPlayer;
            UnitStack st = leader.BodyguardUnit.Stack;
            foreach (var cost in EncounterType.CostItems)
            {
                switch (cost.type)
                {
                    case MapEncounter.CostType.Money:
                        p.SpendMoney(ExpenseSummary.Category.Unknown, cost.value);
                        break;
                    case MapEncounter.CostType.Population:
                        Settlement s = LargestSettlement(p);
                        // With no settlement, the population cost is dropped.
                        if (s != null)
                            s.PopManager.AddPopulation(-cost.value);
                        break;
                    case MapEncounter.CostType.Units:
                        // The smallest units other than the leader's bodyguard go first.
                        for (int i = 0; i < cost.value && st != null && st.NumUnits > 1; ++i)
                        {
                            // Takes the last unit in the stack's list that is not the bodyguard.
                            // The loop ends early once only one unit is left, so the bodyguard
                            // stays.
                            GameUnit gu = st.Units.FindLast(x => x != leader.BodyguardUnit);
                            st.RemoveUnit(gu, true);
                        }
                        break;
                }
            }
            foreach (var item in EncounterType.EffectItems)
            {
                // Each reward is checked again after the costs, which may have freed room in the
                // stack; rewards not allowed are skipped.
                if (!EffectAllowed(item, leader))
                    continue;
                switch (item.type)
                {
                    case MapEncounter.RewardType.Money:
                        p.AddMoney(IncomeSummary.Source.Loot, item.value);
                        break;
                    case MapEncounter.RewardType.UnitsJoinArmy:
                        // At least one unit is made, even for a value of 0.
                        for (int i = 0; i < Math.Max(1, item.value); ++i)
                            StackHelper.CreateUnit(p, Hex, UnitType.GetFromID(item.param));
                        break;
                    case MapEncounter.RewardType.Population:
                        // The largest settlement is looked up again, after any population cost.
                        LargestSettlement(p).PopManager.AddPopulation(item.value);
                        break;
                    case MapEncounter.RewardType.Technology:
                        p.TechManager.AddTechnology(Technology.GetItem(item.param), TechManager.InventionRecord.InventionMethod.Invented);
                        break;
                    case MapEncounter.RewardType.Experience:
                        // Every unit in the stack gains the points, the bodyguard included.
                        if (st != null)
                            foreach (GameUnit gu in st.Units)
                                gu.AddExperiencePoints(item.value);
                        break;
                }
            }
            // Refreshes the largest settlement's entry, since population costs and rewards go
            // there; the encounter is removed last.
            ListDisplay.UpdateSettlement(LargestSettlement(p));
            Remove();
        }

        public string GetEffectText(int index, Leader leader)
        {
            var item = EncounterType.EffectItems[index];
            // The text key is built from the enum name, as in "ENC Reward Money", and filled with
            // the item's name and value.
            return TextManager.TranslateFormatted("ENC Reward " + item.type, ItemName(item.type.ToString(), item.param), item.value);
        }

        public string GetCostItemText(int index)
        {
            var item = EncounterType.CostItems[index];
            return TextManager.TranslateFormatted("ENC Cost " + item.type, ItemName(item.type.ToString(), item.param), item.value);
        }

        private static string ItemName(string kind, string param)
        {
            if (param == null)
                return string.Empty;
            // Only the Technology kind is looked up as a technology; any other parameter is tried
            // as a unit type and shown raw if none matches.
            if (kind == "Technology")
                return Technology.GetItem(param).ScreenName;
            UnitType ut = UnitType.GetFromID(param);
            return ut != null ? ut.ScreenName : param;
        }

        public static void SaveGame(SavedGame sg)
        {
            // A copy of the list, so later changes to Encounters do not alter the saved one; the
            // instances themselves are shared.
            sg.MapEncounters = new List<MapEncounterInstance>(Encounters);
        }

        public static void LoadGame(SavedGame sg)
        {
            // Cleared first, so a save without encounters leaves none; Add then rebuilds the hex
            // map from each saved Hex.
            ClearForNewMap();
            if (sg.MapEncounters == null)
                return;
            foreach (MapEncounterInstance mei in sg.MapEncounters)
                Add(mei);
        }

        public static void RegisterCommands()
        {
            CommandManager.AddCommand("AddEncounter", "Place an encounter\nUsage AddEncounter encounterID x y", CmdAddEncounter);
        }

        private static bool CmdAddEncounter(string args, out string msg)
        {
            // The ID may hold spaces ("Hill Tribe"): x and y are the last two words.
            string[] parts = args.Trim().Split(' ');
            int x, y, n = parts.Length;
            // With fewer than three words the type is null, and the short-circuit then never reads
            // parts[n - 2]. For "Hill Tribe 12 7", n is 4 and words 0 and 1 are joined again as
            // the ID.
            MapEncounter type = n >= 3 ? MapEncounter.GetFromID(string.Join(" ", parts, 0, n - 2)) : null;
            if (type == null || !int.TryParse(parts[n - 2], out x) || !int.TryParse(parts[n - 1], out y) || !SMap.Current.OnMap(x, y))
            {
                msg = "Usage AddEncounter encounterID x y";
                return false;
            }
            SPos pos = new SPos(x, y);
            // Only this hex is checked; unlike random placement, distance, water and stacks are
            // not.
            if (Map[pos])
            {
                msg = "There is an encounter at " + pos;
                return false;
            }
            Add(new MapEncounterInstance(type, pos));
            msg = type.ID + " placed at " + pos;
            return true;
        }
    }
}
