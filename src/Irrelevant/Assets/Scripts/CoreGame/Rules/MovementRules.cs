/*
 * Builds the terrain and movement-class tables from XML and answers whether a movement class can
 * stop on a given terrain. Terrain classes are numbered by their position in TerrainClasses. Each
 * MovementClass keeps per-terrain arrays indexed by that number and sized from the terrain count
 * when the class is built. ReadMovementClass creates a class with default costs, optionally copies
 * a base class's costs, then lets Impassable and Terrain child elements overwrite single entries.
 * A cost of int.MaxValue marks a terrain as impassable for that class.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    using Data_Management;
    using System.Collections.Generic;

    public static class MovementRules
    {
        public class TerrainMovementClass
        {
            public readonly string Name;

            /// <summary>
            /// The position this terrain took in TerrainClasses when it was added. MovementClass
            /// arrays are indexed by it.
            /// </summary>
            public readonly int Index;

            public readonly bool IsWater;

            /// <summary>
            /// Stays null when no capability was named, or when the name did not resolve.
            /// </summary>
            public readonly CoreTypes.CapabilityType
                ImpassableWithoutCap
                = null;

            public TerrainMovementClass(string s, int idx, bool w,
                string impCapName)
            {
                Name = s;
                Index = idx;
                IsWater = w;

                if (impCapName != null)
                {
                    ImpassableWithoutCap
                        = CoreTypes.CapabilityType.StringToType(impCapName);
                    // An unresolved name is logged, but the terrain class is still built, with no
                    // capability requirement.
                    if (ImpassableWithoutCap == null)
                    {
                        Debugging.MyDebug.Error(
                            "Resources",
                            "Unknown capability type in TerrainMovementClass "
                            + impCapName);
                    }
                }
            }
        }


        public class MovementClass
        {
            public readonly string Name;

            public readonly bool IsNaval;

            public readonly int MovePoints;

            public readonly float RoadSpeedModifier;

            /// <summary>
            /// Holds one slot per terrain class known when this class was built. A terrain class
            /// read later has no slot here.
            /// </summary>
            public int[] TerrainCosts;

            public bool[] CrossingOnly;

            public MovementClass(string s, bool n, int pts, float roadSpeed)
            {
                Name = s;
                IsNaval = n;
                MovePoints = pts;
                RoadSpeedModifier = roadSpeed;
                CreateDefaultCosts();
            }

            /// <summary>
            /// A class cannot end a move on terrain marked impassable (int.MaxValue) or
            /// crossing-only. Any other cost lets it stop there.
            /// </summary>
            public bool CanEndIn(int terrainMoveTypeIndex)
            {
                if (TerrainCosts[terrainMoveTypeIndex] == int.MaxValue)
                {
                    return false;
                }
                else if (CrossingOnly[terrainMoveTypeIndex])
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Copies both arrays slot by slot for the current terrain count, replacing every
            /// default cost. Both classes' arrays must have at least that many slots.
            /// </summary>
            public void CopyMoveCosts(MovementClass other)
            {
                for (int i = 0; i < TerrainClasses.Count; ++i)
                {
                    TerrainCosts[i] = other.TerrainCosts[i];
                    CrossingOnly[i] = other.CrossingOnly[i];
                }
            }

            /// <summary>
            /// Naval classes start with cost 1 on water and impassable land, and land classes the
            /// reverse. With terrains [Plains, Sea], a naval class gets [MaxValue, 1] and a land
            /// class [1, MaxValue].
            /// </summary>
            private void CreateDefaultCosts()
            {
                TerrainCosts = new int[TerrainClasses.Count];
                CrossingOnly = new bool[TerrainClasses.Count];

                if (IsNaval)
                {
                    for (int i = 0; i < TerrainClasses.Count; ++i)
                    {
                        if (TerrainClasses[i].IsWater) TerrainCosts[i] = 1;
                        else TerrainCosts[i] = int.MaxValue;
                    }
                }
                else
                {
                    for (int i = 0; i < TerrainClasses.Count; ++i)
                    {
                        if (TerrainClasses[i].IsWater)
                            TerrainCosts[i] = int.MaxValue;
                        else TerrainCosts[i] = 1;
                    }
                }
            }

            /// <summary>
            /// Each Class attribute marks that terrain impassable. An unknown terrain name or an
            /// unexpected attribute is logged and skipped, and reading continues, unlike the
            /// top-level readers that return false.
            /// </summary>
            internal void ReadImpassable(IXMLNode el)
            {
                foreach (XMLAttribute att in el.Attributes)
                    switch (att.name)
                    {
                        case "Class":
                            int idx = TerrainClasses.FindIndex(
                                x => x.Name == att.value);
                            if (idx == -1)
                            {
                                XmlErrorHelper.UnknownReference(att.value,
                                    "Terrain Class", "Impassable");
                            }
                            else
                            {
                                TerrainCosts[idx] = int.MaxValue;
                            }
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(att,
                                "Rules/Movement Class/Impassable");
                            break;
                    }
            }

            /// <summary>
            /// Points defaults to 1 and CrossingOnly to false. The Class case marks the slot
            /// impassable at once, but after the loop a found index is overwritten with the points
            /// and crossing flag. For example, Class=Hills Points=3 leaves a cost of 3, not
            /// int.MaxValue. Without a resolvable Class, nothing is written.
            /// </summary>
            internal void ReadTerrain(IXMLNode el)
            {
                int idx = -1;
                bool crossing = false;
                int points = 1;

                foreach (XMLAttribute att in el.Attributes)
                    switch (att.name)
                    {
                        case "Class":
                            idx = TerrainClasses.FindIndex(
                                x => x.Name == att.value);
                            if (idx == -1)
                            {
                                XmlErrorHelper.UnknownReference(att.value,
                                    "Terrain Class", "Impassable");
                            }
                            else
                            {
                                TerrainCosts[idx] = int.MaxValue;
                            }
                            break;
                        case "CrossingOnly":
                            crossing = bool.Parse(att.value);
                            break;
                        case "Points":
                            points = int.Parse(att.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(att,
                                "Rules/Movement Class/Terrain");
                            break;
                    }

                if (idx != -1)
                {
                    TerrainCosts[idx] = points;
                    CrossingOnly[idx] = crossing;
                }
            }
        }
        
        /// <summary>
        /// Entries are only appended in this code. TerrainMovementClass.Index and the MovementClass
        /// arrays depend on entries keeping their positions.
        /// </summary>
        public static List<TerrainMovementClass> TerrainClasses
            = new List<TerrainMovementClass>();

        public static List<MovementClass> MoveClasses
            = new List<MovementClass>();

        public static int DefaultStackVisionRadius = 4; 
        
        public static int
            DisbandedUnitsReturnDistPerTurn = 4;

        /// <summary>
        /// Returns the first entry with the exact name, or null when there is none.
        /// </summary>
        public static TerrainMovementClass GetTerrainClass(string id)
        {
            return TerrainClasses.Find(x => x.Name == id);
        }

        public static MovementClass GetMoveClass(string id)
        {
            return MoveClasses.Find(x => x.Name == id);
        }

        /// <summary>
        /// Water defaults to false. An unexpected attribute or a missing name returns false before
        /// anything is added.
        /// </summary>
        internal static bool ReadTerrainClass(IXMLNode node)
        {
            string theName = null;
            bool water = false;
            string capName = null;

            foreach (XMLAttribute a in node.Attributes)
                switch (a.name)
                {
                    case "Name":
                        theName = a.value;
                        break;
                    case "Water":
                        water = bool.Parse(a.value);
                        break;
                    case "CapabilityNeededToPass":
                        capName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a,
                            "Rules/Terrain Class");
                        return false;
                }

            if (string.IsNullOrEmpty(theName))
            {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }

            TerrainMovementClass tmc = new TerrainMovementClass(theName,
                TerrainClasses.Count, water, capName);
            TerrainClasses.Add(tmc);
            return true;
        }

        /// <summary>
        /// Only a missing name or zero move points rejects the class. Otherwise it is added and
        /// true is returned, even when its base or a child element cannot be resolved; those
        /// problems are only logged.
        /// </summary>
        internal static bool ReadMovementClass(IXMLNode node)
        {
            string theName = null;
            string baseName = null;
            bool navaled = false;
            // A missing MovePoints attribute leaves 0, which the check below rejects, as it
            // does an explicit 0.
            int pts = 0;
            // RoadModifier defaults to 1 and is parsed through XmlHelper.ParseFloat instead of
            // float.Parse.
            float road = 1;

            foreach (XMLAttribute a in node.Attributes)
                switch (a.name)
                {
                    case "Name":
                        theName = a.value;
                        break;
                    case "Naval":
                        navaled = bool.Parse(a.value);
                        break;
                    case "Base":
                        baseName = a.value;
                        break;
                    case "MovePoints":
                        pts = int.Parse(a.value);
                        break;
                    case "RoadModifier":
                        road = XmlHelper.ParseFloat(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a,
                            "Rules/Movement Class");
                        return false;
                }

            if (string.IsNullOrEmpty(theName) || pts == 0)
            {
                XmlErrorHelper.DataError(node,
                    "Missing name or move points");
                return false;
            }

            MovementClass mc = new MovementClass(
                theName, navaled, pts, road);
            MoveClasses.Add(mc);

            // Have to do this after it's stored in the list, 
            // in case it's its own base
            if (baseName != null)
            {
                // Searches every class added so far, this one included. A Base that names a class
                // read later is not found and is reported as an unknown reference, leaving the
                // default costs in place.
                MovementClass baseClass = MoveClasses.Find(
                    x => x.Name == baseName);
                if (baseClass == null)
                {
                    XmlErrorHelper.UnknownReference(baseName,
                        "Movement Class", theName);
                }
                else
                {
                    mc.CopyMoveCosts(baseClass);
                }
            }

            // Now read the subelements, may overwrite inherited costs
            foreach (IXMLNode subNode in node.Children)
            {
                if (subNode.type != XMLNodeType.Element)
                    continue; // Ignore text

                switch (subNode.value)
                {
                    case "Impassable":
                        mc.ReadImpassable(subNode);
                        break;
                    case "Terrain":
                        mc.ReadTerrain(subNode);
                        break;
                    // Unknown child elements are logged and skipped, and the class stays in
                    // MoveClasses.
                    default:
                        XmlErrorHelper.UnexpectedElement(subNode,
                            "Movement Class " + theName);
                        break;
                }
            }

            return true;
        }
    }
}
