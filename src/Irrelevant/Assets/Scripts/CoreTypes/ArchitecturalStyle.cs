/*
 * Holds architectural styles read from XML, each identified only by its ID, in a static list that
 * building models look styles up in; the first registered style serves as the default.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Cydato;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class ArchitecturalStyle : SerializeByID
    {
        public static readonly List<ArchitecturalStyle> Styles = new List<ArchitecturalStyle>();

        public readonly int Index = 0;

        public ArchitecturalStyle(IXMLNode node)
        {
            SetSerializtionData(typeof(ArchitecturalStyle), "ArchitecturalStyle", IDToStyle);

            foreach (XMLAttribute xa in node.Attributes)
            {
                switch (xa.name)
                {
                    case "ID":
                        ID = xa.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(xa, "ArchitecturalStyle " + ID);
                        break;
                }
            }
            // Index is the list count before adding, so the first style gets 0; a repeated ID is
            // not added, and the earlier entry stays the one IDToStyle finds.
            Index = Styles.Count;
            if (!Styles.Exists(x => x.ID == ID))
                Styles.Add(this);
        }

        public static ArchitecturalStyle Default
        {
            // Throws when no style has been read yet.
            get { return Styles[0]; }
        }

        public static ArchitecturalStyle IDToStyle(string ID)
        {
            // Returns null for an unknown ID.
            return Styles.Find(x => x.ID == ID);
        }
    }
}
