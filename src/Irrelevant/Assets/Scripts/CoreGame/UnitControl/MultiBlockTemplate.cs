/*
 * Builds a multi-block formation template from an XML node. Each Block child becomes a Block that
 * reads its spacing, forming style, column limit, name, anchor and weighted element indices. Each
 * Crew child becomes a CrewPosition attached to an earlier Block whose name matches its AttachTo.
 * Crew offsets and facings come from skeleton bones, which are not available while the XML is
 * read, so SetCrewPositions must be called afterwards with the unit type. Unknown attributes and
 * elements are reported through XmlErrorHelper and reading goes on, but malformed numbers,
 * booleans or enum names throw from the parse calls.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Debugging;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    public class MultiBlockTemplate
    {
        /// <summary>
        /// Blocks are kept in the order their XML elements appear. Crew lookup by name searches
        /// this list, so when names repeat, the first block with that name receives the crew.
        /// </summary>
        public List<Block> Blocks = new List<Block>();
        /// <summary>
        /// Set once at construction, so crew positions added to blocks later are not reflected
        /// here.
        /// </summary>
        public bool HasCrewPositions;

        public MultiBlockTemplate(IXMLNode xr)
        {
            ReadFromXml(xr);
            // Evaluated only after every child has been read, so it sees crew from all blocks.
            HasCrewPositions = Blocks.Exists(x => x.CrewPositions.Count != 0);
        }

        /// <summary>
        /// Visits every crew position of every block. Each one reads the skeleton of the unit
        /// type's first element, so that element's first actor must already have a model with a
        /// skeleton.
        /// </summary>
        public void SetCrewPositions(UnitType ut)
        {
            //crew positions cannot be set within this class since the data does not get read early enough
            foreach (var block in Blocks)
            {
                foreach (var c in block.CrewPositions)
                {
                    c.SetOffsetAndRotation(ut);
                }
            }
        }
        private void ReadFromXml(IXMLNode xr)
        {
            #region Attributes
            foreach (XMLAttribute attrib in xr.Attributes)
            {
                switch (attrib.name)
                {
                    // Both padding attributes are accepted without being stored, so they raise no
                    // unexpected-attribute report.
                    case "PaddingSide":
                    case "PaddingRear":
                        break;
                    
                    default:
                        XmlErrorHelper.UnexpectedAttribute(attrib, "MulitBlockFormation ");
                        break;
                }
            }
            #endregion
            #region Children
            foreach (IXMLNode childNode in xr.Children)
            {
                #region Whitespace
                // Text, whitespace and other non-element nodes are skipped.
                if (childNode.type != XMLNodeType.Element)
                {
                    continue;
                }
                #endregion
                switch (childNode.value)
                {
                    
                    #region Block
                    case "Block":
                        Block newBlock = new Block(childNode);
                        Blocks.Add(newBlock);
                        break;
                    #endregion
                    #region Crew
                    case "Crew":
                        CrewPosition cp = new CrewPosition(childNode);
                        // Only blocks read so far are searched, so a Crew element must come after
                        // the Block it names in the XML.
                        var b = Blocks.Find(x => x.ID == cp.AttachTo);
                        if (b == null)
                        {
                            // An unmatched AttachTo is reported and this crew position is dropped;
                            // parsing continues with the next child.
                            XmlErrorHelper.UnknownReference(cp.AttachTo, "Crew Pos Attach", "Multiblock Template");
                            break;
                        }
                        b.CrewPositions.Add(cp);
                        break;
                    #endregion
                    #region unexpected
                    default:
                        XmlErrorHelper.UnexpectedElement(childNode, "MultiBlockFormation");
                        break;
                    #endregion
                }
            }
            #endregion
        }
        public class Block
        {
            /// <summary>
            /// Used when the Block has no Name attribute. Attribute errors reported before Name is
            /// read also show this value.
            /// </summary>
            public string ID = "Unnamed Block";
            public UnitType.FormingStyle Forming;
            public int MaxCols;

            public float SpacingX;
            public float SpacingY;

            public float XOffset;
            public float YOffset;

            /// <summary>
            /// Stays -1 unless an Anchor child supplies AnchorBlock.
            /// </summary>
            public int AnchorBlock = -1;
            /// <summary>
            /// ElementIndices and ElementWeights are parallel lists. Each Element child appends one
            /// entry to both, so entry i of each belongs to the same element.
            /// </summary>
            public List<int> ElementIndices = new List<int>();
            public List<float> ElementWeights = new List<float>();
            public List<CrewPosition> CrewPositions = new List<CrewPosition>();
            public bool EdgeRelativeX = false;
            public bool EdgeRelativeY = false;

            public Block(IXMLNode xr)
            {
                #region Attributes
                foreach (XMLAttribute attrib in xr.Attributes)
                {
                    switch (attrib.name)
                    {
                        case "SpacingX":
                            SpacingX = XmlHelper.ParseFloat(attrib.value);
                            break;
                        case "SpacingY":
                            SpacingY = XmlHelper.ParseFloat(attrib.value);
                            break;
                        case "Forming":
                            // Enum.Parse is case-sensitive here and throws on a name that is not a
                            // FormingStyle member, which ends construction of the block.
                            Forming = (UnitType.FormingStyle)System.Enum.Parse(typeof(UnitType.FormingStyle), attrib.value);
                            break;
                        case "MaxCols":
                            MaxCols = int.Parse(attrib.value);
                            break;
                        case "Name":
                            ID = attrib.value;
                            break;
                        
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attrib, "MultiBlockFormation Block" + ID);
                            break;
                    }
                }
                #endregion
                #region Children
                foreach (IXMLNode childNode in xr.Children)
                {
                    #region Whitespace
                    if (childNode.type != XMLNodeType.Element)
                    {
                        continue;
                    }
                    #endregion
                    switch (childNode.value)
                    {
                        #region Anchor
                        case "Anchor":
                            // Each Anchor child overwrites only the values it names, so with
                            // several anchors the last value given for each attribute wins.
                            ReadAnchor(childNode);
                            break;
                        #endregion
                        #region Element
                        case "Element":
                            ReadElement(childNode);
                            break;
                        #endregion
                        #region unexpected
                        default:
                            XmlErrorHelper.UnexpectedElement(childNode, "MultiBlockFormation/Block " + ID);
                            break;
                        #endregion
                    }
                }
                #endregion
            }

            private void ReadAnchor(IXMLNode xr)
            {
                #region Attributes
                foreach (XMLAttribute attrib in xr.Attributes)
                {
                    switch (attrib.name)
                    {
                        case "XOffset":
                            XOffset = XmlHelper.ParseFloat(attrib.value);
                            break;
                        case "YOffset":
                            YOffset = XmlHelper.ParseFloat(attrib.value);
                            break;
                        case "AnchorBlock":
                            AnchorBlock = int.Parse(attrib.value);
                            break;
                        case "EdgeRelativeX":
                            EdgeRelativeX = bool.Parse(attrib.value);
                            break;
                        case "EdgeRelativeY":
                            EdgeRelativeY = bool.Parse(attrib.value);
                            break;
                        
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attrib, "MultiBlockFormation Block" + ID);
                            break;
                    }
                }
                #endregion
            }

            private void ReadElement(IXMLNode xr)
            {
                // These defaults apply when an Element has no Index or Weight attribute: index 0
                // with weight 1.
                int index = 0;
                float weight = 1.0F;
                #region Attributes
                foreach (XMLAttribute attrib in xr.Attributes)
                {
                    switch (attrib.name)
                    {
                        case "Index":
                            index = int.Parse(attrib.value);
                            break;
                        case "Weight":
                            weight = XmlHelper.ParseFloat(attrib.value);
                            break;
                        
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attrib, "MultiBlockFormation Block" + ID);
                            break;
                    }
                }
                #endregion
                ElementIndices.Add(index);
                ElementWeights.Add(weight);
            }
        }
        public class CrewPosition
        {
            /// <summary>
            /// Null when the Crew element has no Name; string concatenation then shows it as empty
            /// in messages.
            /// </summary>
            public string ID;
            /// <summary>
            /// Matched against Block.ID in ReadFromXml to choose the owning block.
            /// </summary>
            public string AttachTo;
            /// <summary>
            /// Bone name looked up in the skeleton by SetOffsetAndRotation.
            /// </summary>
            public string Bone;
            public int ElementIndex;
            public float Weight;

            /// <summary>
            /// Offset and Facing keep their defaults until SetOffsetAndRotation finds the bone.
            /// </summary>
            public Vector3 Offset;
            public float Facing;
            public CrewPosition(IXMLNode xr)
            {
                #region Attributes
                foreach (XMLAttribute attrib in xr.Attributes)
                {
                    switch (attrib.name)
                    {
                        case "ElementIndex":
                            ElementIndex = int.Parse(attrib.value);
                            break;
                        case "AttachTo":
                            AttachTo = attrib.value;
                            break;
                        case "Bone":
                            Bone = attrib.value;
                            break;
                        case "Weight":
                            Weight = XmlHelper.ParseFloat(attrib.value);
                            break;
                        case "Name":
                            ID = attrib.value;
                            break;
                        
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attrib, "MultiBlockFormation Crew" + ID);
                            break;
                    }
                }
                #endregion
            }
            /// <summary>
            /// Reads the skeleton of the first actor of the unit type's first element. A missing
            /// bone triggers the assertion and returns, leaving Offset and Facing as they were.
            /// </summary>
            public void SetOffsetAndRotation(UnitType ut)
            {
                //this has to happen outside the constructor
                UnitType.Element element= ut.Elements[0];
                CoreSkeleton sk = element.Actors[0].Model.Skeleton;

                int c = sk.GetBoneIndex(Bone);
                MyDebug.Assert(c != -1, "Units", ID+" Bone not found in crew position " + Bone);

                if (c == -1)
                    return;

                //after getting the index on this line, the rest can be done in the constructor, but with sk being passed as a parameter
                Offset = sk.Bones[c].Offset;

                Quaternion r = sk.Bones[c].Rotation;
                // When the bone has a parent, the bone offset is rotated by the parent's rotation
                // and shifted by the parent's offset, and the two rotations are combined; only
                // that one parent level is applied. Example: bone offset (1,0,0), parent rotation
                // Euler(0,90,0) and parent offset (0,0,2) give (0,0,-1)+(0,0,2) = (0,0,1). With an
                // identity bone rotation, Facing becomes 90.
                if (sk.Bones[c].ParentIndex != -1)
                {
                    int crewparentindex = sk.Bones[c].ParentIndex;
                    CoreBone crewparent = sk.Bones[crewparentindex];

                    Vector3 v = (crewparent.Rotation * Offset) + crewparent.Offset;
                    Offset = v;
                    r = crewparent.Rotation * r;                    
                    //rotation adjustments are done to keep the resulting facing orientation therefore depend only upon the parent of this bone
                }
                

                // The yaw of the combined rotation, in degrees, which Unity reports in the 0 to
                // 360 range.
                Facing = r.eulerAngles.y;
            }
        }
    }
}
