using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// Lays out one tech branch for the tech screen: the branch's technologies that the player's
    /// faction may have, in rows by
    /// level (at most MainColumns to a row, in data order), the technologies of other branches
    /// that they need in the foreign column beside the row of their first dependant, and the
    /// links from each shown prerequisite down to the technology that needs it.
    /// </summary>
    internal class TechDisplayFormatter
    {
        public const int MainColumns = 7;
        public const int ForeignColumn = 7;

        public class Link
        {
            public enum Direction
            {
                Horizontal,
                Vertical,
            }

            public Direction direction;
            public Vector2 startPos;
            public Vector2 endPos;

            public Link(Direction dir, Vector2 start, Vector2 end)
            {
                direction = dir;
                startPos = start;
                endPos = end;
            }
        }

        public class ItemEntry
        {
            public Technology item;
            public int row;
            public int col;
            public readonly List<Link> links = new List<Link>();
        }

        public readonly Technology.Branch TechBranch;
        public readonly List<ItemEntry> items = new List<ItemEntry>();
        public TechDisplayFormatter(Technology.Branch branch, Player p)
        {
            TechBranch = branch;
            foreach (Technology t in Technology.Items)
            {
                if (t.TechBranch == branch && (t.StaticRequirements == null || t.StaticRequirements.Met(p)))
                    items.Add(new ItemEntry { item = t });
            }
        }

        private ItemEntry Find(Technology t)
        {
            return items.Find(x => x.item == t);
        }

        public void ArrangeItems()
        {
            List<ItemEntry> main = new List<ItemEntry>(items);
            main.Sort((a, b) => a.item.Level != b.item.Level ? a.item.Level.CompareTo(b.item.Level) : a.item.Index.CompareTo(b.item.Index));
            int row = -1, col = MainColumns, level = int.MinValue;
            foreach (ItemEntry e in main)
            {
                if (e.item.Level != level || col >= MainColumns)
                {
                    ++row;
                    col = 0;
                    level = e.item.Level;
                }
                e.row = row;
                e.col = col++;
            }

            // Prerequisites from other branches go in the foreign column.
            foreach (ItemEntry e in main)
            {
                foreach (Technology pre in e.item.PrerequisiteTech)
                {
                    if (pre.TechBranch != TechBranch && Find(pre) == null)
                        items.Add(new ItemEntry { item = pre, row = e.row, col = ForeignColumn });
                }
            }
        }

        /// <summary>
        /// A link runs down from the prerequisite to the half row below it, across, and down to
        /// the technology; foreign prerequisites are not linked.
        /// </summary>
        public void CreateLinks()
        {
            foreach (ItemEntry e in items)
            {
                if (e.col == ForeignColumn)
                    continue;
                foreach (Technology pre in e.item.PrerequisiteTech)
                {
                    ItemEntry from = Find(pre);
                    if (from == null || from.col == ForeignColumn || from.row >= e.row)
                        continue;
                    float x1 = TechScreen.GetXPos(from.col * 2, 0);
                    float x2 = TechScreen.GetXPos(e.col * 2, 0);
                    float yFrom = TechScreen.GetYPos(from.row * 2, 0);
                    float yMid = TechScreen.GetYPos(e.row * 2 - 1, 0);
                    float yTo = TechScreen.GetYPos(e.row * 2, 0);
                    from.links.Add(new Link(Link.Direction.Vertical, new Vector2(x1, yFrom), new Vector2(x1, yMid)));
                    if (x1 != x2)
                        from.links.Add(new Link(Link.Direction.Horizontal, new Vector2(Mathf.Min(x1, x2), yMid), new Vector2(Mathf.Max(x1, x2), yMid)));
                    from.links.Add(new Link(Link.Direction.Vertical, new Vector2(x2, yMid), new Vector2(x2, yTo)));
                }
            }
        }
    }
}
