using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The map editor's brushes: set the climate or the terrain of every square within a radius
    /// of a centre (a square of side 2 * radius - 1, as the editor's brush preview shows it). Each edit returns the action that undoes
    /// it; undoing returns the action that redoes it.
    /// </summary>
    internal class EditorTools
    {
        /// <summary>
        /// The terrain and climate indices that squares had before an edit.
        /// </summary>
        public class UndoAction
        {
            private readonly List<SPos> squares = new List<SPos>();
            private readonly List<int> terrains = new List<int>();
            private readonly List<int> climates = new List<int>();

            public int Count
            {
                get { return squares.Count; }
            }

            public void Record(SMap map, SPos s)
            {
                squares.Add(s);
                terrains.Add(map.GetTerrain(s).Index);
                climates.Add(map.GetClimate(s).Index);
            }

            /// <summary>
            /// Puts the recorded squares back, and returns the action that reverses this.
            /// </summary>
            public UndoAction Undo(EditorTools tools)
            {
                UndoAction reverse = new UndoAction();
                for (int i = 0; i < squares.Count; ++i)
                {
                    reverse.Record(tools.map, squares[i]);
                    tools.map.SetTerrain(squares[i].X, squares[i].Y, terrains[i]);
                    tools.map.SetClimate(squares[i].X, squares[i].Y, climates[i]);
                    GameWorldController.TerrainChanged(squares[i]);
                }
                return reverse;
            }
        }

        private readonly SMap map;

        public EditorTools(SMap map)
        {
            this.map = map;
        }

        private IEnumerable<SPos> Area(SPos center, int radius)
        {
            for (int y = center.Y - radius + 1; y < center.Y + radius; ++y)
                for (int x = center.X - radius + 1; x < center.X + radius; ++x)
                    if (map.OnMap(x, y))
                        yield return new SPos(x, y);
        }

        /// <summary>
        /// Gives each square the climate, turning its terrain into that climate's version of it.
        /// </summary>
        public UndoAction SetClimate(ClimateType ct, SPos center, int radius)
        {
            UndoAction undo = new UndoAction();
            foreach (SPos s in Area(center, radius))
            {
                if (map.GetClimate(s) == ct)
                    continue;
                undo.Record(map, s);
                TerrainType baseType = map.GetBaseTerrain(s);
                map.SetClimate(s.X, s.Y, ct.Index);
                map.SetTerrain(s.X, s.Y, ct.TerrainTypes[baseType.Index].Index);
            }
            if (undo.Count > 0)
                GameWorldController.TerrainChanged(center, radius);
            return undo;
        }

        /// <summary>
        /// Gives each square the terrain; with matchClimate, the version of it for the square's
        /// own climate.
        /// </summary>
        public UndoAction SetTerrain(TerrainType tt, SPos center, int radius, bool matchClimate)
        {
            UndoAction undo = new UndoAction();
            foreach (SPos s in Area(center, radius))
            {
                TerrainType newType = matchClimate ? map.GetClimate(s).TerrainTypes[tt.Index] : tt;
                if (map.GetTerrain(s) == newType)
                    continue;
                undo.Record(map, s);
                map.SetTerrain(s.X, s.Y, newType.Index);
            }
            if (undo.Count > 0)
                GameWorldController.TerrainChanged(center, radius);
            return undo;
        }
    }
}
