using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Land units going aboard ships and ashore again. Each ship carries up to its type's
    /// MaxEmbarkedUnits units, each of CargoSize no more than its MaxEmbarkedUnitSize; units are
    /// given to the ships of the naval stack in order, each to the first ship with room.
    /// </summary>
    public static class NavalHelper
    {
        /// <summary>For each unit the ship it would board, or null when the units cannot all board.</summary>
        static List<GameUnit> AllocateShips(List<GameUnit> units, UnitStack navalStack)
        {
            Dictionary<GameUnit, int> load = new Dictionary<GameUnit, int>();
            List<GameUnit> result = new List<GameUnit>();
            foreach (GameUnit gu in units)
            {
                if (gu.UnitType.IsNaval)
                    return null;
                GameUnit ship = navalStack.Units.Find(s => s.UnitType.IsNaval
                    && gu.UnitType.CargoSize <= s.UnitType.MaxEmbarkedUnitSize
                    && s.NumEmbarkedUnits + (load.ContainsKey(s) ? load[s] : 0) < s.UnitType.MaxEmbarkedUnits);
                if (ship == null)
                    return null;
                load[ship] = load.ContainsKey(ship) ? load[ship] + 1 : 1;
                result.Add(ship);
            }
            return result;
        }

        public static bool CanEmbark(UnitStack landStack, List<GameUnit> units, UnitStack navalStack)
        {
            return units.Count > 0 && navalStack != null && navalStack.Player == landStack.Player && AllocateShips(units, navalStack) != null;
        }

        /// <summary>The units leave their stack for the ships; a stack left empty is removed.</summary>
        public static void Embark(UnitStack landStack, List<GameUnit> units, UnitStack navalStack)
        {
            List<GameUnit> ships = CanEmbark(landStack, units, navalStack) ? AllocateShips(units, navalStack) : null;
            if (ships == null)
                return;
            for (int i = 0; i < units.Count; i++)
            {
                landStack.RemoveUnit(units[i], false);
                if (ships[i].EmbarkedUnits == null)
                    ships[i].EmbarkedUnits = new List<GameUnit>();
                ships[i].EmbarkedUnits.Add(units[i]);
                units[i].EmbarkedOnUnitID = ships[i].UniqueID;
            }
            if (landStack.NumUnits == 0)
                StackHelper.RemoveUnitsAndDestroyStack(landStack);
            else
                StackHelper.AdjustStackAfterUnitsRemoved(landStack);
            navalStack.UpdateAvatar();
        }

        /// <summary>
        /// The units are aboard the stack's ships and may land on the hex: dry land next to the
        /// ships, not a foreign settlement, and empty or held by a stack of the same player with room.
        /// </summary>
        public static bool CanDisembarkAt(UnitStack navalStack, List<GameUnit> units, SPos hex)
        {
            if (units.Count == 0 || !SMap.Current.OnMap(hex) || !hex.IsAdjacent(navalStack.LastMapPos))
                return false;
            if (SMap.Current.GetTerrain(hex).IsWater)
                return false;
            foreach (GameUnit gu in units)
            {
                if (!navalStack.Units.Exists(s => s.EmbarkedUnits != null && s.EmbarkedUnits.Contains(gu)))
                    return false;
            }
            Settlement set = Settlement.Map[hex] ? Settlement.Map.Get(hex) : null;
            if (set != null && set.Owner != navalStack.Player)
                return false;
            UnitStack there = UnitStack.GetStackAt(hex);
            return there == null || (there.Player == navalStack.Player && there.CanAddUnits(units));
        }

        /// <summary>The units leave their ships and join the stack on the hex, or form a new one there.</summary>
        public static void DisembarkUnits(UnitStack navalStack, List<GameUnit> units, SPos hex)
        {
            if (!CanDisembarkAt(navalStack, units, hex))
                return;
            foreach (GameUnit gu in units)
            {
                foreach (GameUnit ship in navalStack.Units)
                {
                    if (ship.EmbarkedUnits != null && ship.EmbarkedUnits.Remove(gu))
                        break;
                }
                gu.EmbarkedOnUnitID = -1;
            }
            UnitStack there = UnitStack.GetStackAt(hex);
            if (there != null)
            {
                foreach (GameUnit gu in units)
                    there.AddUnit(gu);
                there.ArrangeUnits();
                there.UpdateAvatar();
            }
            else
                StackHelper.CreateStack(units, navalStack.Player, hex);
            navalStack.UpdateAvatar();
        }

        /// <summary>A ship fits where its bow and stern, as well as its middle, are on water.</summary>
        public static bool CanPlaceShipAt(GameUnit ship, Vector2 pos, float facing)
        {
            Vector2 along = GameUtils.FacingToVec2(facing) * Mathf.Max(ship.FormationDepth, 1f) / 2f;
            foreach (Vector2 p in new[] { pos, pos + along, pos - along })
            {
                SPos square = SMap.WorldToSquare(p.x, p.y);
                if (!SMap.Current.OnMap(square) || !SMap.Current.GetTerrain(square).IsWater)
                    return false;
            }
            return true;
        }
    }
}
