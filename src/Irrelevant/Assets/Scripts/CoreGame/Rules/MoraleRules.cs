/*
 * Builds the MoraleClasses list from MoraleClass XML elements, one entry per accepted element in
 * read order, and looks entries up by name. The dissolve thresholds and the MoraleState values are
 * plain definitions kept alongside.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    using System.Collections.Generic;
    using Data_Management;

    public static class MoraleRules
    {
        public class MoraleClass
        {
            public readonly string Name;

            /// <summary>
            /// The position this class took in MoraleClasses when it was added, so
            /// MoraleClasses[Index] returns it as long as the list is only appended to.
            /// </summary>
            public readonly int Index;

            public readonly int Morale;

            public MoraleClass(string name, int index, int m)
            {
                Name = name;
                Index = index;
                Morale = m;
            }
        }

        public enum MoraleState
        {
            Ok,
            Wavering,
            Broken,
            FightToTheDeath
        }

        public static List<MoraleClass> MoraleClasses = new List<MoraleClass>();

        public static float
            PlayerUnitDissolveThreshold = 0.1f;

        public static float BanditRebelUnitDissolveThreshold = 0.3f;

        /// <summary>
        /// Linear search by exact Name. It returns null when nothing matches, and the earliest
        /// entry when names repeat, since ReadMoraleClass does not reject duplicates.
        /// </summary>
        public static MoraleClass GetMoraleClass(string id)
        {
            return MoraleClasses.Find(x => x.Name == id);
        }

        internal static bool ReadMoraleClass(IXMLNode node)
        {
            string theName = null;
            // Morale defaults to 1 when the attribute is absent. A non-integer value makes
            // int.Parse throw.
            int m = 1;

            foreach (XMLAttribute a in node.Attributes)
                switch (a.name)
                {
                    case "Name":
                        theName = a.value;
                        break;
                    case "Morale":
                        m = int.Parse(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Rules/Morale Class");
                        // Any unrecognized attribute aborts the whole element, so nothing is added
                        // to the list.
                        return false;
                }

            if (string.IsNullOrEmpty(theName))
            {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }

            MoraleClass mc = new MoraleClass(theName, MoraleClasses.Count, m);
            MoraleClasses.Add(mc);
            return true;
        }
    }
}
