using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts
{
    /// <summary>
    /// A player's technologies: those known (Tech) and those being researched, one queue per
    /// branch (Research). Each turn the first item of every queue gains a turn of work.
    /// </summary>
    [Serializable]
    public class TechManager
    {
        [Serializable]
        public class InventionRecord
        {
            public enum InventionMethod { Start, Invented, Captured }

            public Technology Item;
            public InventionMethod Method;
            public int Turn;
        }

        [Serializable]
        public class ResearchInstance
        {
            public Technology Item;
            public float TurnsDone;
        }

        public List<InventionRecord> Tech = new List<InventionRecord>();
        public List<ResearchInstance>[] Research;
        int playerIdx;

        TechManager() { }

        public TechManager(Player p)
        {
            playerIdx = p.Index;
            Research = new List<ResearchInstance>[(int)Technology.Branch.Num];
            for (int i = 0; i < Research.Length; i++)
                Research[i] = new List<ResearchInstance>();
        }

        Player Player { get { return Player.Players[playerIdx]; } }

        public bool HasTechnology(Technology t)
        {
            return t != null && Tech.Exists(x => x.Item == t);
        }

        /// <summary>
        /// Records the technology and gives the player its capabilities.
        /// </summary>
        public void AddTechnology(Technology t, InventionRecord.InventionMethod method)
        {
            if (HasTechnology(t)) return;
            Tech.Add(new InventionRecord { Item = t, Method = method, Turn = GameController.CurrentTurn });
            Research[(int)t.TechBranch].RemoveAll(x => x.Item == t);
            Player.Capabilities.AddList(t.Capabilities);
        }

        /// <summary>
        /// True when p lacks the technology but knows its prerequisites and meets its requirements.
        /// </summary>
        public static bool CanBeginResearch(Technology t, Player p)
        {
            if (p.TechManager.HasTechnology(t)) return false;
            if (!t.PrerequisiteTech.TrueForAll(p.TechManager.HasTechnology)) return false;
            return t.StaticRequirements.Met(p) && t.Requirements.Met(p);
        }

        /// <summary>
        /// Puts the technology at the head of its branch's queue.
        /// </summary>
        public void MakeActiveResearchItem(Technology t)
        {
            List<ResearchInstance> queue = Research[(int)t.TechBranch];
            ResearchInstance ri = queue.Find(x => x.Item == t) ?? new ResearchInstance { Item = t };
            queue.Remove(ri);
            queue.Insert(0, ri);
        }

        public Technology GetCurrentItem(Technology.Branch b)
        {
            List<ResearchInstance> queue = Research[(int)b];
            return queue.Count > 0 ? queue[0].Item : null;
        }

        /// <summary>
        /// The tech's turns, shortened 10% per level of the player's boost to its branch and area
        /// and lengthened 10% per level of reduction, then divided by the game's research rate
        /// (200% halves them, 50% doubles them); never below one turn.
        /// </summary>
        public int GetCurrentTurnsNeeded(Technology t)
        {
            CapabilityList caps = Player.Capabilities;
            int boost = caps.Level(Technology.GetCapabilityToBoostBranch(t.TechBranch)) - caps.Level(Technology.GetCapabilityToReduceBranch(t.TechBranch));
            CapabilityType areaBoost = Technology.GetCapabilityToBoostArea(t.Area);
            if (areaBoost != null)
                boost += caps.Level(areaBoost) - caps.Level(Technology.GetCapabilityToReduceArea(t.Area));
            return Math.Max(1, (int)Math.Ceiling(t.TurnsNeeded * (1 - 0.1f * boost) / GameData.Current.ResearchRate));
        }

        /// <summary>
        /// The share of the research done, from 0 to 1 (1 once known).
        /// </summary>
        public float GetAmountCompleted(Technology t)
        {
            if (HasTechnology(t)) return 1;
            ResearchInstance ri = Research[(int)t.TechBranch].Find(x => x.Item == t);
            if (ri == null) return 0;
            return Math.Min(1f, ri.TurnsDone / (float)GetCurrentTurnsNeeded(t));
        }

        /// <summary>
        /// A turn of research on the head of each queue; a finished item becomes known, and the
        /// player has a message of it.
        /// </summary>
        public void Update()
        {
            if (Player.Faction.Rules.NoTechnology) return;
            foreach (List<ResearchInstance> queue in Research) {
                if (queue.Count == 0) continue;
                ResearchInstance ri = queue[0];
                ri.TurnsDone += 1;
                if (ri.TurnsDone >= GetCurrentTurnsNeeded(ri.Item)) {
                    AddTechnology(ri.Item, InventionRecord.InventionMethod.Invented);
                    Player.AddMessage(new TechnologyMessage(ri.Item));
                }
            }
        }

        /// <summary>
        /// Takes a random technology the other player knows and this one could research; null
        /// when there is none.
        /// </summary>
        public Technology AttemptToCaptureTech(Player other)
        {
            List<Technology> possible = new List<Technology>();
            foreach (InventionRecord r in other.TechManager.Tech)
                if (CanBeginResearch(r.Item, Player)) possible.Add(r.Item);
            if (possible.Count == 0) return null;
            Technology t = possible[(int)(GameController.GameRandom.Next() % (uint)possible.Count)];
            AddTechnology(t, InventionRecord.InventionMethod.Captured);
            return t;
        }

        public void CopyTechFrom(TechManager other)
        {
            foreach (InventionRecord r in other.Tech)
                AddTechnology(r.Item, InventionRecord.InventionMethod.Start);
        }

        public void OnGameLoaded()
        {
            if (Research == null || Research.Length != (int)Technology.Branch.Num) {
                Research = new List<ResearchInstance>[(int)Technology.Branch.Num];
                for (int i = 0; i < Research.Length; i++)
                    Research[i] = new List<ResearchInstance>();
            }
        }
    }
}
