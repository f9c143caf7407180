using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// How the units of a stack stand on its hex: in one to four lines, or in a ring. Units are
    /// named by their index in the stack's (or split's) unit list; row 0 is the front line.
    /// </summary>
    [Serializable]
    public class UnitStackFormation
    {
        public enum Formation { OneLine, TwoLines, ThreeLines, FourLines, Circle }

        /// <summary>
        /// Space left between units side by side and between lines.
        /// </summary>
        const float Gap = 4f;
        const float DefaultUnitSize = 20f;

        public Formation DesiredFormation { get; set; }
        public int NumRows { get; set; }
        public int[] unitsPerLine = new int[0];
        List<List<int>> lines = new List<List<int>>();

        public UnitStackFormation()
        {
            DesiredFormation = Formation.TwoLines;
        }

        int DesiredRows { get { return DesiredFormation == Formation.Circle ? 1 : (int)DesiredFormation + 1; } }

        /// <summary>
        /// Lays the placed units (a subset of all) out in the desired number of lines, those with
        /// a preferred place first in that order.
        /// </summary>
        public void SetFormationPositions(IList<GameUnit> all, IList<GameUnit> placed, Vector3 pos, float facing)
        {
            lines = new List<List<int>>();
            // a stable sort: units without a preference (0x80) keep their order, after the others
            var keyed = new List<KeyValuePair<int, GameUnit>>();
            for (int i = 0; i < placed.Count; i++) keyed.Add(new KeyValuePair<int, GameUnit>(i, placed[i]));
            keyed.Sort((a, b) => {
                int c = (a.Value.PreferredFormationRow * 256 + a.Value.PreferredFormationPos).CompareTo(b.Value.PreferredFormationRow * 256 + b.Value.PreferredFormationPos);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            int rows = Math.Max(1, Math.Min(DesiredRows, keyed.Count));
            int perLine = (keyed.Count + rows - 1) / rows;
            foreach (var kv in keyed) {
                if (lines.Count == 0 || lines[lines.Count - 1].Count >= perLine) lines.Add(new List<int>());
                lines[lines.Count - 1].Add(all.IndexOf(kv.Value));
            }
            Rebuild();
        }

        /// <summary>
        /// Adds more units (e.g. those splitting off) in lines behind the present ones.
        /// </summary>
        public void AddUnitsToFormation(IList<GameUnit> all, IList<GameUnit> extra, Vector3 pos, float facing)
        {
            int perLine = 1;
            foreach (List<int> l in lines) perLine = Math.Max(perLine, l.Count);
            foreach (GameUnit gu in extra) {
                int idx = all.IndexOf(gu);
                if (idx < 0 || GetRow(idx) >= 0) continue;
                if (lines.Count == 0 || lines[lines.Count - 1].Count >= perLine) lines.Add(new List<int>());
                lines[lines.Count - 1].Add(idx);
            }
            Rebuild();
        }

        void Rebuild()
        {
            lines.RemoveAll(x => x.Count == 0);
            NumRows = lines.Count;
            unitsPerLine = lines.ConvertAll(x => x.Count).ToArray();
        }

        public int GetRow(int unitIndex)
        {
            return lines.FindIndex(x => x.Contains(unitIndex));
        }

        public int GetColumn(int unitIndex)
        {
            int r = GetRow(unitIndex);
            return r < 0 ? -1 : lines[r].IndexOf(unitIndex);
        }

        /// <summary>
        /// The index of the unit at the place, or -1.
        /// </summary>
        public int GetUnitAtPos(int row, int column)
        {
            if (row < 0 || row >= lines.Count || column < 0 || column >= lines[row].Count) return -1;
            return lines[row][column];
        }

        /// <summary>
        /// Moves a unit to another place; a row past the last starts a new line behind.
        /// </summary>
        public void MoveUnitInFormation(int unitIndex, int newRow, int newPosInLine, IList<GameUnit> units)
        {
            int r = GetRow(unitIndex);
            if (r >= 0) lines[r].Remove(unitIndex);
            if (newRow >= lines.Count) {
                lines.Add(new List<int>());
                newRow = lines.Count - 1;
            }
            newRow = Math.Max(0, newRow);
            lines[newRow].Insert(Math.Max(0, Math.Min(newPosInLine, lines[newRow].Count)), unitIndex);
            Rebuild();
        }

        /// <summary>
        /// Where each unit (by index in all) stands when the stack is at pos facing the way given:
        /// lines side by side across the facing, the front line at pos; a ring around pos for a
        /// circle. Units outside the formation stand at pos.
        /// </summary>
        public GameUnit.Position[] GetUnitPositions(IList<GameUnit> all, Vector3 pos, float facing, bool useMaxWidth)
        {
            GameUnit.Position[] res = new GameUnit.Position[all.Count];
            for (int i = 0; i < res.Length; i++) res[i] = new GameUnit.Position(pos, facing);
            Vector2 fwd = GameUtils.FacingToVec2(facing);
            Vector2 right = GameUtils.FacingToRightVec2(facing);
            if (DesiredFormation == Formation.Circle && lines.Count > 0) {
                List<int> ring = lines[0];
                float radius = ring.Count * (DefaultUnitSize + Gap) / (2 * Mathf.PI);
                for (int k = 0; k < ring.Count; k++) {
                    float f = GameUtils.NormalizeFacing(facing + 360f * k / ring.Count);
                    Vector2 off = GameUtils.FacingToVec2(f) * radius;
                    res[ring[k]] = new GameUnit.Position(pos + new Vector3(off.x, 0, off.y), f);
                }
                return res;
            }
            float depth = 0;
            foreach (List<int> line in lines) {
                float width = 0, lineDepth = 0;
                foreach (int i in line) {
                    width += Width(all[i], useMaxWidth) + Gap;
                    lineDepth = Math.Max(lineDepth, all[i].FormationDepth > 0 ? all[i].FormationDepth : DefaultUnitSize);
                }
                float x = -(width - Gap) / 2;
                foreach (int i in line) {
                    float w = Width(all[i], useMaxWidth);
                    Vector2 off = right * (x + w / 2) - fwd * (depth + lineDepth / 2);
                    res[i] = new GameUnit.Position(pos + new Vector3(off.x, 0, off.y), facing);
                    x += w + Gap;
                }
                depth += lineDepth + Gap;
            }
            return res;
        }

        static float Width(GameUnit gu, bool useMaxWidth)
        {
            float w = useMaxWidth && gu.MaxFormationWidth > 0 ? gu.MaxFormationWidth : gu.FormationWidth;
            return w > 0 ? w : DefaultUnitSize;
        }

        /// <summary>
        /// For ships going from one hex to the next: each unit sails to its place in the formation
        /// at the target.
        /// </summary>
        public List<GameUnit.Position>[] GetFormationNavalWaypoints(IList<GameUnit> all, SPos from, SPos to, float facing)
        {
            GameUnit.Position[] end = GetUnitPositions(all, UnitStack.GetWorldPos(to), facing, false);
            var res = new List<GameUnit.Position>[all.Count];
            for (int i = 0; i < all.Count; i++)
                res[i] = new List<GameUnit.Position> { end[i] };
            return res;
        }
    }
}
