/*
 * Pairs a capability type with a level and builds its display name and description from translated
 * text keys derived from the type's ID.
 */
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    [Serializable]
    public class Capability
    {
        public Capability(CapabilityType ct, int level)
        {
            Ability = ct;
            Level = level;
        }

        public CapabilityType Ability { get; protected set;}

        public int Level { get; set; }

        public string Description
        {
            get
            {
                string description= null;
                // The key is "CAP <ID> Desc", with the level appended when the type describes each
                // level separately, e.g. "CAP X Desc2" for level 2. Either way, the level as a
                // float fills the {0} placeholder.
                string tag = MakeDescTag(Ability.ID);
                var useful = (float)Level;
                //strange but this is how they designed the desciptions
                if (Ability.PerLevelDescription)
                {
                    tag += Level.ToString();
                    description = string.Format(TextManager.Translate(tag), useful);
                }
                else
                {
                    description = string.Format(TextManager.Translate(tag), useful);
                }
                
                return description;
            }
        }

        public override string ToString()
        {
            return GetLevelName(Ability, Level);
        }

        public static string MakeDescTag(string s)
        {
            return "CAP " + s + " Desc";
        }

        public static string GetLevelName(CapabilityType ct, int level)
        {
            string name = "CAP " + ct.ID;

            string prefix = TextManager.Translate(name); 

            // Single-level types and types without per-level descriptions show only the translated
            // name; others append ": ", StringDB.LOC[0] and the level.
            if (ct.MaxLevel == 1 || !ct.PerLevelDescription)
                return prefix;

            return prefix + ": " + StringDB.LOC[0] + " " + level.ToString();
        }

        public static void TestNamesAndDescriptions()
        {
            string names = null;
            string descs = null;
            foreach (CapabilityType ct in CapabilityType.Types)
            {
                // Covers levels 1 up to MaxLevel, but at most 6, since the break comes after level
                // 6 is built; the asserts fail only if no level was built at all.
                for (int i = 1; i <= ct.MaxLevel; i++)
                {
                    Capability cap = new Capability(ct, i);
                    names = cap.ToString();
                    descs = cap.Description;
                    if (i > 5)
                        break;
                }
            }
            MyDebug.Assert(names != null, "No names");
            MyDebug.Assert(descs != null, "No descriptions");
        }
    }
}
