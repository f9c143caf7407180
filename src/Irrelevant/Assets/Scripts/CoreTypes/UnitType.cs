/*
 * Loads unit definitions from XML resources into a static registry, keyed by ID in Types and by
 * load position in ListOfTypes, and derives per-unit data such as element totals, missile
 * abilities, stacking limits, cargo size and banner bone indices. Each Unit node builds Elements,
 * and each Element builds Actors whose soldier models, animation sets and skeleton bones are
 * resolved while reading. ArmorVariant, EraVariant and ImportIntoUnitSet nodes clone a type that
 * is already registered and then patch its elements, models and requirements. Because those clones
 * look their base up while reading, a base type must be read before anything derived from it,
 * whereas dismounted and movement substitutes are kept as names and only resolved in
 * OnAllDataLoaded. Types and ListOfTypes are appended together, so each type's Index equals its
 * list position; placeholder and test types made later from a soldier model follow the same rule.
 */
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Cydato;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Instances come only from the private constructors used by the static readers and factory
    /// methods below, and each of those paths adds the new type to both Types and ListOfTypes.
    /// </summary>
    public class UnitType : SerializeByID
    {
        /// <summary>
        /// Chooses the default collision size in GuessSize and lets Cavalry and Vehicle elements
        /// move and shoot. A Ship as the first element marks the whole unit naval.
        /// </summary>
        public enum ElementType
        {
            Infantry,
            Cavalry,
            Vehicle,
            ArtilleryEngine,
            Ship
        }

        /// <summary>
        /// Read from an element's Role attribute and copied to variants; no logic in this class
        /// branches on it.
        /// </summary>
        public enum ElementRole
        {
            Default,
            Officer,
        }

        /// <summary>
        /// StoreActorsForRoles sorts actors into the element's named slots by this value. Rider and
        /// RiderShooter count as fighting crew only when a Driver or Vehicle actor comes earlier in
        /// the element's actor list.
        /// </summary>
        public enum ActorRole
        {
            Foot,
            Rider, // A rider on a mount that doesn't shoot
            RiderShooter, // A rider on a mount that shoots missiles
            Driver,
            Mount,
            Vehicle,
            Draught, // Draught animal or yoked pair
            Equipment // Machine, usually also driven by a foot
        }

        /// <summary>
        /// Parsed from a BlockFormation's Forming attribute; when that attribute is absent the
        /// value stays at PoorlyFormed, the zero value.
        /// </summary>
        public enum FormingStyle
        {
            PoorlyFormed,
            Formed,
            WellFormed,
            Mob
        }

        /// <summary>
        /// Read from the Unit's Category attribute and defaulted to None. Chariot, Cavalry,
        /// Infantry, Missile and Naval steer the exchange rate, evasion, backward shooting and
        /// cargo size computed below.
        /// </summary>
        public enum UnitCategory
        { 
            None,
            Infantry,
            Missile,
            Chariot,
            Cavalry,
            Artillery,
            Settler,
            Naval,
            Num
        }

        /// <summary>
        /// A Leader card class forces a cargo size of 1 in SetGeneratedData; the other values are
        /// only parsed and stored here.
        /// </summary>
        public enum UnitCardClass
        {
            Levy,
            Regular,
            Tribal,
            Noble, // Nobly born heavy cavalry
            Guard, // high-status infantry or cavalry; avoids most casualties when possible
            Special,
            Mercenary, // Doesn't need anything special to be bought; high morale in defence
            Leader,
            Num
        }

        public enum UnitCardType
        {
            FootMelee,
            FootMissile,
            Cavalry,
            Num,
        }

        /// <summary>
        /// Block is the zero value, so a unit with neither BlockFormation nor MultiBlockFormation
        /// reports Block; ReadMultiBlockFormation is the only shown path to MultiBlock.
        /// </summary>
        public enum FormationStyle
        {
            Block,
            MultiBlock,
            Individuals,
        }

        /// <summary>
        /// Registry keyed by ID. Dictionary.Add throws on a repeated key, so every reader that adds
        /// here needs IDs that are unique across all loaded files.
        /// </summary>
        public static readonly Dictionary<string, UnitType> Types = new Dictionary<string, UnitType>();
        /// <summary>
        /// Same types in load order, read by GetFromIndex. Each addition is paired with one to
        /// Types, so positions match the Index captured from Types.Count at construction.
        /// </summary>
        private static readonly List<UnitType> ListOfTypes = new List<UnitType>();
        #region Fields
        public readonly int Index;                           // Pseudo-ID for Network serialisation of unit arrays. This is equal to the index of this object in the list of types.
        /// <summary>
        /// Bone index in the first actor's skeleton, or -1 when no main attachment bone name is
        /// set; SetGeneratedData recomputes it.
        /// </summary>
        public int MainBannerAttachmentBoneIdx;
        /// <summary>
        /// Indices of every bone in the first actor's skeleton whose name starts with
        /// SmallBannerAttachmentBoneName, in skeleton bone order; null when no such name was ever
        /// given.
        /// </summary>
        public int[] SmallBannerAttachmentBoneIndices;
        public SettlementRules.RecruitmentPool RecruitmentPool;
        /// <summary>
        /// Scaled by 140 percent and rounded to a multiple of 5 once, at the end of the XML
        /// constructor; clones for variants and imports inherit the already scaled value.
        /// </summary>
        public int RecruitmentCost;
        public int UpkeepCost;                 // Additional costs when upkeep present
        public int PopulationCost;             // Population cost of building unit
        public int MinEra;                     // Earliest era to build or purchase this unit
        /// <summary>
        /// Defaults to int.MaxValue, meaning no upper era; an Era attribute sets both bounds to one
        /// value.
        /// </summary>
        public int MaxEra;
        /// <summary>
        /// Replaced by the import set name when a unit is cloned through ImportIntoUnitSet.
        /// </summary>
        public string UnitSetName;
        public readonly List<Element> Elements = new List<Element>();
        /// <summary>
        /// Kept as the raw attribute string; an EraVariant can replace it whole.
        /// </summary>
        public string Tags;
        /// <summary>
        /// Sum of each element's Number, not the count of Elements: two elements with Numbers 1 and
        /// 3 give 4.
        /// </summary>
        public int NumElements;
        /// <summary>
        /// Chosen in SetGeneratedData as the element with the largest Number, the earliest one on
        /// ties.
        /// </summary>
        public Element MajorityElementType;          // Just in case there are ever units with different height shield regiments

        public UnitType MovementUnitType;         // Substitute for when the unit is moving and doesn't fight (non null for charioteers, camels, horse archers)
        public UnitType DismountedUnitType;       // Substiture for when the unit has dismounted (non null for camels, horses and eventually elephants)
        /// <summary>
        /// Overwritten by SetGeneratedData from card class and category, so no XML attribute sets
        /// it.
        /// </summary>
        public int CargoSize;                  // Size when being transported by ships
        public int MaxEmbarkedUnitSize;     // Maximum cargo size when this unit is embarked on a ship
        public int MaxEmbarkedUnits;        // Maximum embarked units when this unit is on a ship
        /// <summary>
        /// Test types skip translation and show their ID as the screen name; GetTemplateUnit falls
        /// back to the first one it finds.
        /// </summary>
        public bool Test;                      // Only visible in test mode

        // Temporary
        private string translationTag;
        /// <summary>
        /// Raw names read from XML and copied into clones; they turn into MovementUnitType and
        /// DismountedUnitType only in FindSubstituteTypes or ImportUnitIntoSet.
        /// </summary>
        private string movenemtUnitTypeName;
        private string dismountedUnitTypeName;

        #endregion

        #region Member Classes
        /// <summary>
        /// One kind of figure within a unit, holding its combat classes, collision size,
        /// projectile, effect attachments and an ordered actor list in which the first actor is the
        /// root that every later actor attaches to.
        /// </summary>
        public class Element
        {
            public readonly int Index;                           // Pseudo-ID for Network serialisation of unit arrays
            /// <summary>
            /// How many of this element the unit holds; defaults to 1 and feeds NumElements and the
            /// majority element choice.
            /// </summary>
            public readonly int Number = 1;
            public readonly UnitType UnitType;
            public readonly ElementRole Role;
            public readonly ElementType Type;
            /// <summary>
            /// Per-level maximum over all actors' model distances, with the level count taken from
            /// the first actor's model.
            /// </summary>
            public float[] LODDistances;
            /// <summary>
            /// Zero after XML reading means unset; GuessSize then fills a default by element type.
            /// </summary>
            public float Width { get; private set; }
            public float Depth { get; private set; }
            public float Height { get; private set; }

            public CombatRules.WeaponClass WeaponClass;
            public CombatRules.CombatSkillClass CombatSkillClass;
            public CombatRules.ArmorClass ArmorClass;
            public CombatRules.ShieldClass ShieldClass;
            public ProjectileInfo Projectile;
            /// <summary>
            /// True when the element has a projectile and is of Cavalry or Vehicle type.
            /// </summary>
            public bool CanMoveAndShoot;
            public string DestructionSound;
            public readonly List<Actor> Actors = new List<Actor>();
            // Extracted
            public Actor Soldier;                      // Foot soldiers and riders except draught animals
            public Actor Mount;                        // Seat/saddleable animal
            public Actor Machine;                      // machine attached to draught animals or foot soldier
            public Actor Vehicle;
            public Actor Driver;
            public Actor[] DraughtAnimals;            // Pulling animals or yokes
            /// <summary>
            /// Driver first, then riders, as built in StoreActorsForRoles; an empty array rather
            /// than null when there is no crew.
            /// </summary>
            public Actor[] AllCrew;
            /// <summary>
            /// Riders that followed a Driver or Vehicle in actor order; empty when there are none.
            /// </summary>
            public Actor[] FightingCrew;
            /// <summary>
            /// Null until a DamageEffect child is read; SetEffectOffests fills each entry's
            /// bind-pose offset and rotation.
            /// </summary>
            public List<EffectAttachment> DamageAttachments;
            public List<EffectAttachment> MovementEffectAttachments;
            private List<string> HiddenShootingPositionBoneNames;
            /// <summary>
            /// Resolved from the bone names against the first actor's skeleton. Unknown names are
            /// logged and dropped, so this list can be shorter than the name list and positions
            /// need not line up.
            /// </summary>
            public List<int> HiddenShootingPositionBoneIndices;
            // Temporary variables
            private float[] moveSpeeds;       // Speed of element in units per second


            /// <summary>
            /// Builds an element from XML: attributes first, then child nodes, then derived data.
            /// The calls after reading depend on Actors being filled, and the effect offsets also
            /// depend on bone indices being resolved first.
            /// </summary>
            public Element(IXMLNode node, UnitType unitType, int index)
            {
                Index = index;
                UnitType = unitType;
                // Enum.Parse throws on a Role or Type value that is not a member name, while
                // unrecognised attribute names are only logged.
                foreach (XMLAttribute a in node.Attributes)
                {
                    switch (a.name)
                    {
                        case "Number":
                            // int.Parse throws when Number is not an integer.
                            Number = int.Parse(a.value);
                            break;
                        case "Role":
                            Role = (ElementRole)Enum.Parse(typeof(ElementRole), a.value);
                            break;
                        case "Type":
                            Type = (ElementType)Enum.Parse(typeof(ElementType), a.value);
                            break;
                        case"DestructionSound":
                            DestructionSound = a.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "UnitType Element " + UnitType.ID);
                            break;
                    }
                }

                // Child nodes add actors, combat classes, the projectile, collision size and
                // effect lists. The steps below index Actors[0], so the element needs at least one
                // Actor child.
                XmlHelper.ReadXmlElements(node, ReadElements);
                // Needs the actors and their models loaded by the step above.
                SetLODDistances();
                // Runs after ReadSize, so only dimensions still at zero get type defaults.
                GuessSize();
                StoreActorsForRoles();
                // Takes speeds from the first actor's animation sets.
                InitMoveSpeeds();
                // Resolves effect and shooting bone names now that the first actor's skeleton is
                // known.
                SetBoneIndices();
                // Must follow SetBoneIndices, since offsets are only read for attachments whose
                // BoneIndex was resolved.
                SetEffectOffests();

                // Set last because the Projectile child is only read during ReadXmlElements above.
                CanMoveAndShoot = (Projectile != null && (Type == ElementType.Cavalry || Type == ElementType.Vehicle));
            }

            /// <summary>
            /// Clones a template element for a variant or imported unit. The attachment and bone
            /// lists are new list objects, but the EffectAttachment objects and the ProjectileInfo
            /// are shared with the template. Size, bone indices and effect offsets are copied or
            /// shared, so GuessSize, SetBoneIndices and SetEffectOffests are not run again.
            /// </summary>
            public Element(Element template, UnitType unitType, int index)
            {
                Index = index;
                UnitType = unitType;
                Number = template.Number;
                Role = template.Role;
                Type = template.Type;
                Width = template.Width;
                Depth = template.Depth;
                Height = template.Height;
                WeaponClass = template.WeaponClass;
                CombatSkillClass = template.CombatSkillClass;
                ArmorClass = template.ArmorClass;
                ShieldClass = template.ShieldClass;
                Projectile = template.Projectile;
                CanMoveAndShoot = template.CanMoveAndShoot;
                DestructionSound = template.DestructionSound;
                if (template.DamageAttachments != null)
                    DamageAttachments = new List<EffectAttachment>(template.DamageAttachments);
                if (template.MovementEffectAttachments != null)
                    MovementEffectAttachments = new List<EffectAttachment>(template.MovementEffectAttachments);
                if (template.HiddenShootingPositionBoneNames != null)
                    HiddenShootingPositionBoneNames = new List<string>(template.HiddenShootingPositionBoneNames);
                if (template.HiddenShootingPositionBoneIndices != null)
                    HiddenShootingPositionBoneIndices = new List<int>(template.HiddenShootingPositionBoneIndices);
                // Each copied actor gets the current first actor as root, matching how
                // ReadElements builds the chain; the Actor copy constructor takes its bone indices
                // from the template instead.
                for (int i = 0; i < template.Actors.Count; i++)
                {
                    Actor prevActor = Actors.Count == 0 ? null : Actors[0];
                    Actor actor = new Actor(template.Actors[i], Actors.Count, prevActor);
                    Actors.Add(actor);
                }

                // LODDistances starts null on the new element so it is built fresh; role slots and
                // speeds are rebuilt because the new Actor objects differ from the template's.
                SetLODDistances();
                StoreActorsForRoles();
                InitMoveSpeeds();
            }

            /// <summary>
            /// Raises each level to the largest distance any actor's model asks for and never
            /// lowers an existing value, which is why ChangeActorModel clears the array first.
            /// Example: actors with [10, 30, 60] and [15, 25] give [15, 30, 60]; levels beyond the
            /// first actor's count are ignored.
            /// </summary>
            public void SetLODDistances()
            {
                // The first actor fixes the level count; an empty actor list throws here.
                int numDistances = Actors[0].Model.LODDistances.Length;
                if (LODDistances == null)
                    LODDistances = new float[numDistances];
                foreach (Actor a in Actors)
                {
                    float[] ldl = a.Model.LODDistances;

                    for (int i = 0; i < numDistances && i < ldl.Length; i++)
                    {
                        if (ldl[i] > LODDistances[i])
                            LODDistances[i] = ldl[i];
                    }
                }
            }

            /// <summary>
            /// Returns the root-motion speed cached by InitMoveSpeeds. Any other action, or one
            /// whose animation had no root translation, gives 0.
            /// </summary>
            public float GetSpeed(AnimSet.AnimAction ac)
            {
                switch (ac)
                {
                    case AnimSet.AnimAction.Walk:
                        return moveSpeeds[0];
                    case AnimSet.AnimAction.Jog:
                        return moveSpeeds[1];
                    case AnimSet.AnimAction.Run:
                        return moveSpeeds[2];
                    case AnimSet.AnimAction.Charge:
                        return moveSpeeds[3];
                    case AnimSet.AnimAction.WalkShielded:
                        return moveSpeeds[4];
                }
                return 0f;
            }

            /// <summary>
            /// Swaps one actor's model, and its anim set when a name is given, then rebuilds
            /// LODDistances from scratch so a replacement model with shorter distances can lower
            /// them.
            /// </summary>
            internal void ChangeActorModel(int actorIndex, SoldierModel sm, string newAnimSetName)
            {
                // An index past the end is logged and ignored, leaving the element unchanged.
                if (actorIndex >= Actors.Count)
                {
                    MyDebug.Error("Units", "Replacement actor index out of range " + UnitType.ID);
                    return;
                }
                Actors[actorIndex].ReplaceModel(sm, newAnimSetName);
                LODDistances = null;
                SetLODDistances();
            }

            // Go through all the actores and replace the models if it's a member of the modify list.
            internal void ReplaceModels(List<Pair<string, string>> modelChanges)
            {
                // Each actor takes the first pair whose first value equals its full model name. If
                // no model is found for the new name the actor keeps its old one, and passing null
                // as the anim set name keeps any overridden set.
                for (int i = 0; i < Actors.Count; i++)
                {
                    Actor ac = Actors[i];
                    int newIndex = modelChanges.FindIndex(x => x.first == ac.ModelName);
                    if (newIndex != -1)
                    {
                        SoldierModel newModel = SoldierModel.GetModelForQuality(modelChanges[newIndex].second);
                        if (newModel != null)
                            ChangeActorModel(i, newModel, null);
                    }
                }
            }

            /// <summary>
            /// Treats each first value as a model name prefix: the prefix is swapped for the second
            /// value and the rest of the name kept, so the pair ("A_", "B_") turns model "A_Spear"
            /// into "B_Spear".
            /// </summary>
            internal void ReplaceModelsWithWildcards(List<Pair<string, string>> modelChanges)
            {
                for (int i = 0; i < Actors.Count; i++)
                {
                    Actor ac = Actors[i];
                    for (int j = 0; j < modelChanges.Count; j++)
                    {
                        // ac is the same object that ChangeActorModel updates, so after one match
                        // the remaining pairs are tested against the renamed model.
                        if (ac.ModelName.StartsWith(modelChanges[j].first))
                        {
                            string newName = modelChanges[j].second + ac.ModelName.Substring(modelChanges[j].first.Length);
                            SoldierModel newModel = SoldierModel.GetModelForQuality(newName);
                            if (newModel != null)
                                ChangeActorModel(i, newModel, null);
                        }
                    }
                }

            }

            /// <summary>
            /// Handler passed to XmlHelper.ReadXmlElements; returns true for the child names it
            /// handles and false for any other.
            /// </summary>
            private bool ReadElements(IXMLNode node)
            {
                bool res = false;
                switch (node.value)
                {
                    case "Actor":
                        // Every actor after the first attaches to the first one, not to the actor
                        // read just before it.
                        Actor prevActor = Actors.Count == 0 ? null : Actors[0];
                        Actor actor = new Actor(node, Actors.Count, prevActor);
                        Actors.Add(actor);
                        res = true;
                        break;
                    case "Combat":
                        ReadCombat(node);
                        res = true;
                        break;
                    case "Projectile":
                        // A second Projectile child replaces the first.
                        ProjectileInfo pi = new ProjectileInfo(node);
                        Projectile = pi;
                        res = true;
                        break;
                    case "CollisionSize":
                        ReadSize(node);
                        res = true;
                        break;
                    // Damage and movement effects keep XML order; their lists stay null when no
                    // such child exists.
                    case "DamageEffect":
                        {
                            EffectAttachment ea = new EffectAttachment(node);
                            if (DamageAttachments == null)
                                DamageAttachments = new List<EffectAttachment>();
                            DamageAttachments.Add(ea);
                            res = true;
                        }
                        break;
                    case "MovementEffect":
                        {
                            EffectAttachment ea = new EffectAttachment(node);
                            if (MovementEffectAttachments == null)
                                MovementEffectAttachments = new List<EffectAttachment>();
                            MovementEffectAttachments.Add(ea);
                            res = true;
                        }
                        break;
                    case "HiddenShootingPosition":
                        {
                            // Only the bone name is stored here; SetBoneIndices resolves it after
                            // all actors are read.
                            string boneName = XmlHelper.GetAttributeValue(node, "BoneName");
                            if (HiddenShootingPositionBoneNames == null)
                                HiddenShootingPositionBoneNames = new List<string>();
                            HiddenShootingPositionBoneNames.Add(boneName);
                            res = true;
                        }
                        break;

                }
                return res;
            }

            /// <summary>
            /// The XML Length attribute maps to Depth. Attributes left out keep zero for GuessSize
            /// to fill.
            /// </summary>
            private void ReadSize(IXMLNode node)
            {
                foreach (XMLAttribute a in node.Attributes)
                {
                    switch (a.name)
                    {
                        case "Length":
                            Depth = XmlHelper.ParseFloat(a.value);
                            break;
                        case "Width":
                            Width = XmlHelper.ParseFloat(a.value);
                            break;
                        case "Height":
                            Height = XmlHelper.ParseFloat(a.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "UnitType/Element/Size " + UnitType.ID);
                            break;
                    }
                }
            }

            /// <summary>
            /// Shield defaults to the name "None", so only Weapon, Skill and Armor are required.
            /// </summary>
            private void ReadCombat(IXMLNode node)
            {
                string weapon = null;
                string skill = null;
                string armor = null;
                string shield = "None";

                foreach (XMLAttribute a in node.Attributes)
                {
                    switch (a.name)
                    {
                        case "Weapon":
                            weapon = a.value;
                            break;
                        case "Skill":
                            skill = a.value;
                            break;
                        case "Armor":
                            armor = a.value;
                            break;
                        case "Shield":
                            shield = a.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "UnitType Element " + UnitType.ID);
                            break;
                    }
                }
                // When any required name is absent the error is logged and all four classes stay
                // null, which CheckValidity reports again for the whole unit.
                if (weapon == null || skill == null || armor == null)
                {
                    MyDebug.Error("XML", "Element combat data incomplete " + UnitType.ID);
                    return;
                }

                // An unknown name is logged, but the null lookup result is still stored.
                WeaponClass = CombatRules.GetWeaponClass(weapon);
                if (WeaponClass == null)
                {
                    XmlErrorHelper.UnknownReference(weapon, "Weapon Class", UnitType.ID);
                }

                CombatSkillClass = CombatRules.GetCombatSkillClass(skill);
                if (CombatSkillClass == null)
                {
                    XmlErrorHelper.UnknownReference(skill, "Combat Skill Class", UnitType.ID);
                }

                ArmorClass = CombatRules.GetArmorClass(armor);
                if (ArmorClass == null)
                {
                    XmlErrorHelper.UnknownReference(armor, "Armor Class", UnitType.ID);
                }

                ShieldClass = CombatRules.GetShieldClass(shield);
                if (ShieldClass == null)
                {
                    XmlErrorHelper.UnknownReference(shield, "Shield Class", UnitType.ID);
                }
            }

            /// <summary>
            /// The first actor of each role fills its slot and later ones of that role are ignored,
            /// except draught animals, which are all kept. Example: actors Vehicle, Driver,
            /// RiderShooter give FightingCrew [RiderShooter] and AllCrew [Driver, RiderShooter];
            /// with the RiderShooter listed first it becomes Soldier but joins no crew.
            /// </summary>
            private void StoreActorsForRoles()
            {
                List<Actor> draughts = null;
                List<Actor> riders = null;
                foreach (Actor a in Actors)
                {
                    switch (a.Role)
                    {
                        case ActorRole.Draught:
                            if (draughts == null)
                                draughts = new List<Actor>(4);
                            draughts.Add(a);
                            break;
                        case ActorRole.Driver:
                            if (Driver == null)
                                Driver = a;
                            break;
                        case ActorRole.Equipment:
                            if (Machine == null)
                                Machine = a;
                            break;
                        case ActorRole.Foot:
                            if (Soldier == null)
                                Soldier = a;
                            break;
                        case ActorRole.Mount:
                            if (Mount == null)
                                Mount = a;
                            break;
                        case ActorRole.Rider:
                        case ActorRole.RiderShooter:
                            if (Soldier == null)
                                Soldier = a;
                            // Checks only the actors already seen, so a rider counts as crew only
                            // when listed after a Driver or Vehicle.
                            if (Driver != null || Vehicle != null)
                            {
                                if (riders == null)
                                    riders = new List<Actor>();
                                riders.Add(a);
                            }
                            break;
                        case ActorRole.Vehicle:
                            if (Vehicle == null)
                                Vehicle = a;
                            break;
                    }
                }
                if (draughts != null)
                    DraughtAnimals = draughts.ToArray();
                else
                    DraughtAnimals = new Actor[0];

                if (riders != null)
                    FightingCrew = riders.ToArray();
                else
                    FightingCrew = new Actor[0];

                if (Driver != null || riders != null)
                {
                    List<Actor> crew = new List<Actor>();
                    if (Driver != null)
                        crew.Add(Driver);
                    if (riders != null)
                    {
                        crew.AddRange(riders);
                    }
                    AllCrew = crew.ToArray();
                }
                else
                    AllCrew = new Actor[0];

                // An element with no Foot or rider actor uses its first actor as Soldier.
                if (Soldier == null)
                    Soldier = Actors[0];
            }

            /// <summary>
            /// Zero means unset. Example: a Cavalry element given only Width 1.5 keeps that width
            /// and gets Depth 4 and Height 3; infantry and ships fall to the default of 1 by 1 by
            /// 2.
            /// </summary>
            private void GuessSize()
            {
                if (Width == 0f)
                {
                    switch (Type)
                    {
                        case ElementType.Vehicle: Width = 5f; break;
                        case ElementType.Cavalry: Width = 2f; break;
                        case ElementType.ArtilleryEngine: Width = 4f; break;
                        default: Width = 1f; break;
                    }
                }
                if (Depth == 0f)
                {
                    switch (Type)
                    {
                        case ElementType.Vehicle: Depth = 7f; break;
                        case ElementType.Cavalry: Depth = 4f; break;
                        case ElementType.ArtilleryEngine: Depth = 4f; break;
                        default: Depth = 1f; break;
                    }
                }
                if (Height == 0f)
                {
                    switch (Type)
                    {
                        case ElementType.Vehicle: Height = 3f; break;
                        case ElementType.Cavalry: Height = 3f; break;
                        case ElementType.ArtilleryEngine: Height = 6f; break;
                        default: Height = 2f; break;
                    }
                }
            }

            /// <summary>
            /// All lookups use the first actor's skeleton, so effect and hidden shooting bones must
            /// exist in that skeleton.
            /// </summary>
            private void SetBoneIndices()
            {
                CoreSkeleton skel = Actors[0].Model.Skeleton;

                if (DamageAttachments != null)
                {
                    foreach (EffectAttachment ea in DamageAttachments)
                    {
                        ea.SetBoneIndex(skel);
                    }
                }

                if (MovementEffectAttachments != null)
                {
                    foreach (EffectAttachment ea in MovementEffectAttachments)
                    {
                        ea.SetBoneIndex(skel);
                    }
                }

                if (HiddenShootingPositionBoneNames != null)
                {
                    // Rebuilt on each call from the full name list.
                    HiddenShootingPositionBoneIndices = new List<int>(HiddenShootingPositionBoneNames.Count);
                    foreach (string bn in HiddenShootingPositionBoneNames)
                    {
                        int idx = skel.GetBoneIndex(bn);
                        if (idx == -1)
                            MyDebug.Error("Units", "Unknown bone " + bn + " in " + skel.Name);
                        else
                            HiddenShootingPositionBoneIndices.Add(idx);
                    }
                }
            }

            public override string ToString()
            {
                return UnitType.ID + " Elements " + Index;
            }

            private void InitMoveSpeeds()
            {
                // A slot stays 0 when its animation is absent or has no root translation; the
                // stored value is the z component of the root translation rate.
                moveSpeeds = new float[5];

                // These don't change between default animation sets, so we only need to grab from the first actor's default animation set

                CoreAnimation[] defActions = Actors[0].GetDefaultAnimSet().Animations;
                // Fetched up front as the fallback for Charge and WalkShielded; when the actor has
                // a sole anim set this is the same set as the default one.
                CoreAnimation[] meleeActions = Actors[0].GetAnimSet(SoldierModel.Configuration.Melee).Animations;

                CoreAnimation walkForm = defActions[(int)AnimSet.AnimAction.Walk];
                if (walkForm != null && walkForm.HasRootLinearTranslation)
                    moveSpeeds[0] = walkForm.RootLinearTranslationRate.z;

                CoreAnimation fastWalkForm = defActions[(int)AnimSet.AnimAction.Jog];
                if (fastWalkForm != null && fastWalkForm.HasRootLinearTranslation)
                    moveSpeeds[1] = fastWalkForm.RootLinearTranslationRate.z;

                CoreAnimation runForm = defActions[(int)AnimSet.AnimAction.Run];
                if (runForm != null && runForm.HasRootLinearTranslation)
                    moveSpeeds[2] = runForm.RootLinearTranslationRate.z;

                CoreAnimation chargeForm = defActions[(int)AnimSet.AnimAction.Charge];
                if (chargeForm != null && chargeForm.HasRootLinearTranslation)
                    moveSpeeds[3] = chargeForm.RootLinearTranslationRate.z;
                else // Look in melee set instead
                {
                    CoreAnimation altChargeForm = meleeActions[(int)AnimSet.AnimAction.Charge];
                    if (altChargeForm != null && altChargeForm.HasRootLinearTranslation)
                        moveSpeeds[3] = altChargeForm.RootLinearTranslationRate.z;
                }
                CoreAnimation walkShieldedForm = defActions[(int)AnimSet.AnimAction.WalkShielded];
                if (walkShieldedForm != null && walkShieldedForm.HasRootLinearTranslation)
                    moveSpeeds[4] = walkShieldedForm.RootLinearTranslationRate.z;
                else // Look in melee set instead
                {
                    CoreAnimation altWalkShieldedForm = meleeActions[(int)AnimSet.AnimAction.WalkShielded];
                    if (altWalkShieldedForm != null && altWalkShieldedForm.HasRootLinearTranslation)
                        moveSpeeds[4] = altWalkShieldedForm.RootLinearTranslationRate.z;
                }
            }

            /// <summary>
            /// Poses a private skeleton copy at time 0 of the first actor's idle animation and
            /// records each damage attachment's model-space bone position and rotation. Movement
            /// effect attachments get no offsets here.
            /// </summary>
            private void SetEffectOffests()
            {
                if (DamageAttachments == null || DamageAttachments.Count == 0)
                    return;
                // The model is found by exact ID from the first actor's ModelName, separately from
                // the quality-chosen Model the actor holds.
                SoldierModel sm = SoldierModel.FindFromIDExact(Actors[0].ModelName);
                CoreAnimation idlePose = Actors[0].GetDefaultAnimSet().IdlePose;

                // Take a custon skelton instance so we don't disturb the current main if one is active
                Skeleton skel = new Skeleton(sm.Skeleton, null);
                skel.SetSoleAnimation(idlePose, Skeleton.AnimMode.Once);
                skel.SetTime(0f);
                skel.UpdateAndApplyAnimations(0);

                // travel up the tree setting the model space transforms
                skel.SetAllModelSpaceTransforms();

                // Attachments whose bone was not found keep BoneIndex -1 and their default offset
                // and rotation.
                foreach (EffectAttachment ea in DamageAttachments)
                {
                    if (ea.BoneIndex != -1)
                    {
                        ea.Offset = skel.ModelSpaceBoneTranslations[ea.BoneIndex];
                        ea.Rotation = skel.ModelSpaceBoneRotations[ea.BoneIndex];
                    }
                }
            }
        }

        /// <summary>
        /// One animated model within an element, such as a soldier, mount, vehicle or draught
        /// animal, with its anim set choice and the bones that attach it to the element's first
        /// actor.
        /// </summary>
        public class Actor
        {
            public readonly int Index;                           // Pseudo-ID for Network serialisation of unit arrays
            public readonly ActorRole Role;
            public string ModelName;
            public SoldierModel Model;
            private AnimSet soleAnimSet;   // Non null if a replacement anim set is used
            /// <summary>
            /// True once an anim set was named in XML or by a model change; ReplaceModel then keeps
            /// the current set when no new name is given.
            /// </summary>
            private bool overriddenAnimSet;
            /// <summary>
            /// Bone in this actor's own skeleton that is placed on the root actor; stays -1 on the
            /// first actor, which attaches to nothing.
            /// </summary>
            public readonly int AttachBoneIndex = -1;
            /// <summary>
            /// Bone in the root actor's skeleton that receives this actor; stays -1 on the first
            /// actor.
            /// </summary>
            public readonly int TargetBoneIndex = -1;

            private Vector3 projectileReleasePosition;  // Make it relative to the foot soldier in the animation for this frame
            /// <summary>
            /// Caches the release position after the first GetProjectileReleasePosition call;
            /// ReplaceModel leaves it set.
            /// </summary>
            private bool projectileReleaseValid;

            public Actor(IXMLNode node, int index, Actor rootActor)  // rootActor is the actor to attach to
            {
                string asetName = null;
                string attachBoneName = "bone_hips";    // Hips or crew mount position are fine as default for regular cavalry and chariot

                string targetBoneName = "bone_H_MountPos_NS";
                Index = index;
                foreach (XMLAttribute a in node.Attributes)
                {
                    switch (a.name)
                    {
                        case "Role":
                            Role = (ActorRole)Enum.Parse(typeof(ActorRole), a.value);
                            break;
                        case "ModelName":
                            ModelName = a.value;
                            break;
                        case "AnimSet":
                            asetName = a.value;
                            break;
                        case "AttachBone":
                            attachBoneName = a.value;
                            break;
                        case "TargetBone":
                            targetBoneName = a.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(a, "UnitType Element Actor");
                            break;
                    }
                }

                // The model is chosen for the current quality level from ModelName; an unknown
                // name is logged.
                Model = SoldierModel.GetModelForQuality(ModelName);
                if (Model == null)
                    XmlErrorHelper.UnknownReference(ModelName, "Soldier Model", "UnitType/Element/Actor " + Role);

                // Without an AnimSet attribute, a model with several anim sets leaves soleAnimSet
                // null so GetAnimSet picks one per configuration, while a single-set model fixes
                // its default set.
                if (asetName == null)
                {
                    if (Model.HasMultipleAnimSets)
                        soleAnimSet = null;
                    else
                        soleAnimSet = Model.DefaultAnimSet;
                }
                else
                {
                    soleAnimSet = AnimSet.GetSet(asetName);
                    // For models whose ID starts with "HR", a facial-animation version of the
                    // named set replaces it when one exists.
                    if (Model.ID.StartsWith("HR"))
                    {
                        AnimSet animSetWithFacialAnims = AnimSet.GetSetWithFacialAnims(asetName);
                        if (animSetWithFacialAnims != null)
                            soleAnimSet = animSetWithFacialAnims;
                    }
                    overriddenAnimSet = true;
                    if (soleAnimSet == null)
                        XmlErrorHelper.UnknownReference(asetName, "Anim Set", "UnitType/Element/Actor " + Role);
                }
                // Only actors after the first resolve bones: AttachBoneIndex comes from their own
                // skeleton and TargetBoneIndex from the root actor's. A bone not found fails the
                // assertion and leaves -1.
                if (rootActor != null)
                {
                    AttachBoneIndex = Model.Skeleton.GetBoneIndex(attachBoneName);
                    MyDebug.Assert(AttachBoneIndex != -1, "Soldiers", "Attach bone not found " + attachBoneName
                        + " in " + Model.Skeleton.Name + " Model " + Model.ID);
                    TargetBoneIndex = rootActor.Model.Skeleton.GetBoneIndex(targetBoneName);
                    MyDebug.Assert(TargetBoneIndex != -1, "Soldiers", "Target bone not found " + targetBoneName
                        + " in " + Model.Skeleton.Name + " Model " + Model.ID);
                }

            }

            /// <summary>
            /// Copies role, model name, anim set choice and bone indices from the template;
            /// rootActor is not used, and Model is looked up again by name for the current quality.
            /// </summary>
            public Actor(Actor template, int index, Actor rootActor)
            {
                Index = index;
                Role = template.Role;
                ModelName = template.ModelName;
                Model = template.Model;
                soleAnimSet = template.soleAnimSet;
                overriddenAnimSet = template.overriddenAnimSet;
                AttachBoneIndex = template.AttachBoneIndex;
                TargetBoneIndex = template.TargetBoneIndex;
                Model = SoldierModel.GetModelForQuality(ModelName);
            }

            /// <summary>
            /// With no anim set name, an actor that was never overridden re-derives its set from
            /// the new model as the XML constructor does, and an overridden actor keeps its current
            /// set. With a name, the set is overridden exactly as in the constructor.
            /// </summary>
            public void ReplaceModel(SoldierModel sm, string newAnimSetName)
            {
                ModelName = sm.ID;
                Model = sm;
                if (string.IsNullOrEmpty(newAnimSetName))
                {
                    if (!overriddenAnimSet)
                    {
                        if (sm.HasMultipleAnimSets)    // If in event we're changing an overridded animset, but the new model has different animsets, we stop overriding the animset
                            soleAnimSet = null;
                        else
                            soleAnimSet = sm.DefaultAnimSet;
                    }
                }
                else
                {
                    soleAnimSet = AnimSet.GetSet(newAnimSetName);
                    if (Model.ID.StartsWith("HR"))
                    {
                        AnimSet animSetWithFacialAnims = AnimSet.GetSetWithFacialAnims(newAnimSetName);
                        if (animSetWithFacialAnims != null)
                            soleAnimSet = animSetWithFacialAnims;
                    }

                    overriddenAnimSet = true;
                    if (soleAnimSet == null)
                        XmlErrorHelper.UnknownReference(newAnimSetName, "Anim Set", "UnitType/Element/Actor " + Role);
                }
            }

            /// <summary>
            /// A sole set wins over the requested configuration; otherwise the model chooses the
            /// set by configuration.
            /// </summary>
            public AnimSet GetAnimSet(SoldierModel.Configuration config)
            {
                if (soleAnimSet == null)
                    return Model.GetAnimSet(config);
                return soleAnimSet;
            }

            /// <summary>
            /// Uses the model's default configuration when no sole set is fixed.
            /// </summary>
            public AnimSet GetDefaultAnimSet()
            {
                if (soleAnimSet == null)
                    return Model.GetAnimSet(Model.DefaultConfig);

                return soleAnimSet;
            }

            /// <summary>
            /// For an attached actor, places the firing point relative to the crewer: the crewer's
            /// target bone position plus this model's firing point minus this model's attach bone
            /// position, all in idle poses at time 0. Example: target (0, 1.5, 0.2), firing point
            /// (0, 1.6, 0.3) and attach bone (0, 1.0, 0) give (0, 2.1, 0.5).
            /// </summary>
            public Vector3 GetProjectileReleasePosition(Element element)
            {
                if (projectileReleaseValid)
                    return projectileReleasePosition;

                // The first actor, and any actor whose target bone was not found, uses the model's
                // firing point unchanged.
                if (AttachBoneIndex == -1)
                {
                    projectileReleasePosition = Model.FiringPoint;
                }
                else if (TargetBoneIndex == -1)
                {
                    projectileReleasePosition = Model.FiringPoint; // Effect emitters are at floor level
                }
                else
                {
                    Vector3 firingPoint = Model.FiringPoint;
                    // The attach bone is measured in the idle pose of this model's Firing
                    // configuration.
                    AnimSet missileAnimSet = Model.GetAnimSet(SoldierModel.Configuration.Firing);
                    Vector3 attachBonePosInIdlePose = SoldierModel.GetBonePositionFromAnim(Model,
                        missileAnimSet.IdlePose, AttachBoneIndex, 0f);

                    // The crewer is the element's mount, or its vehicle when it has no mount; one
                    // of the two must exist when this branch is reached.
                    Actor crewer = element.Mount;
                    if (crewer == null)
                        crewer = element.Vehicle;
                    // The crewer's position comes from its model's default anim set, not from any
                    // sole set the crewer actor holds.
                    AnimSet crewerAnimSet = crewer.Model.DefaultAnimSet;

                    Vector3 crewerTargetPosInIdlePose = SoldierModel.GetBonePositionFromAnim(crewer.Model,
                            crewerAnimSet.IdlePose, TargetBoneIndex, 0f);
                    projectileReleasePosition = (crewerTargetPosInIdlePose + firingPoint) - attachBonePosInIdlePose;

                }
                projectileReleaseValid = true;
                return projectileReleasePosition;
            }
        }

        /// <summary>
        /// Missile data for an element: ammunition choices in slot order, an optional attach bone
        /// name and an attack bonus.
        /// </summary>
        public class ProjectileInfo
        {
            public List<ProjectileType> AmmoChoices;
            public readonly string AttachBoneName;
            public int AttackBonus;

            public ProjectileInfo(IXMLNode xr)
            {
                string[] ammoNames = new string[10];            // ID numbers for actual projectile types. Some sources have as many as six different possibilities, but that's maybe too many. Up to 4 distinct missile types per unit seems OK
                foreach (XMLAttribute xatt in xr.Attributes)
                {
                    switch (xatt.name)
                    {
                        case "AttachBone":
                            AttachBoneName = xatt.value;
                            break;
                        case "Ammo":
                            // Each Ammo attribute writes a fixed slot, so the choice order follows
                            // the attribute names, not the order they appear in the XML.
                            ammoNames[0] = xatt.value;
                            break;
                        case "Ammo2":
                            ammoNames[2] = xatt.value;
                            break;
                        case "Ammo3":
                            ammoNames[3] = xatt.value;
                            break;
                        case "Ammo4":
                            ammoNames[4] = xatt.value;
                            break;
                        case "Ammo5":
                            ammoNames[5] = xatt.value;
                            break;
                        case "Ammo6":
                            ammoNames[6] = xatt.value;
                            break;
                        case "Ammo7":
                            ammoNames[7] = xatt.value;
                            break;
                        case "Ammo8":
                            ammoNames[8] = xatt.value;
                            break;
                        case "Ammo9":
                            ammoNames[9] = xatt.value;
                            break;
                        case "SkillModifier":
                            // SkillModifier is read into AttackBonus; int.Parse throws on
                            // non-numeric text.
                            AttackBonus = int.Parse(xatt.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(xatt, "UnitType/Element/Projectile");
                            break;
                    }
                }
                // Empty slots are skipped and unknown projectile IDs are logged and dropped, so
                // AmmoChoices can end up empty.
                AmmoChoices = new List<ProjectileType>(10);
                for (int i = 0; i < ammoNames.Length; i++)
                {
                    if (ammoNames[i] != null)
                    {
                        ProjectileType pt = ProjectileType.GetFromID(ammoNames[i]);
                        if (pt != null)
                            AmmoChoices.Add(pt);
                        else
                            XmlErrorHelper.UnknownReference(ammoNames[i], "Projectile Type", "UnitType ");
                    }
                }
            }
        }

        /// <summary>
        /// Names an effect and the bone it follows; BoneIndex stays -1 until SetBoneIndex resolves
        /// BoneName.
        /// </summary>
        public class EffectAttachment
        {
            public string BoneName;
            public string EffectName;
            public int BoneIndex;

            public EffectAttachment(IXMLNode xr)
            {
                BoneName = XmlHelper.GetAttributeValue(xr, "BoneName");
                EffectName = XmlHelper.GetAttributeValue(xr, "EffectName");
                BoneIndex = -1;
            }
            // Order is important
            public Vector3 Offset; // Bone-relative position in bind-pose
            public Quaternion Rotation;

            /// <summary>
            /// A bone not found is logged and leaves BoneIndex -1, which SetEffectOffests then
            /// skips.
            /// </summary>
            public void SetBoneIndex(CoreSkeleton skel)
            {
                BoneIndex = skel.GetBoneIndex(BoneName);
                if (BoneIndex == -1)
                    MyDebug.Error("Units", "Bone " + BoneName + " not found in " + skel.Name);
            }
        }

        #endregion
        #region Properties
        /// <summary>
        /// Translated from the NameTag, or set to the ID for test and placeholder types.
        /// </summary>
        public string ScreenName { get; private set; }
        public string Description { get; private set; }
        public UnitCategory Category { get; private set; }
        public string MainBannerName { get; set; }
        public string MiniBannerName { get; set; }
        public string MainBannerAttachmentBoneName { get; set; }
        public string SmallBannerAttachmentBoneName { get; set; }
        public string CardName { get; private set; }        // If not null, name of the card to use
        public string SmallCardName { get; private set; }   // Default card is <CardName>Small_#
        public UnitCardClass CardClass { get; private set; }
        /// <summary>
        /// An ArmorVariant overwrites this with its ArmorLevel.
        /// </summary>
        public int CardArmor { get; private set; }
        public Requirements StaticRequirements { get; private set; } // Requirements that are constant throughout the game (race of unit)
        public Requirements Requirements { get; private set; }       // Technologies, resources and buildings needed to commission this unit
        /// <summary>
        /// A value of 0 after reading becomes 4 for naval units and 8 for the rest in
        /// SetGeneratedData.
        /// </summary>
        public int MaxUnitsInStack { get; private set; }      // Maximum number of units to stack at this tile
        public int PreferredDepth { get; private set; }       // for standard block formation
        public float SpacingX { get; private set; }           // Spacing between adjacent soldiers
        public float SpacingY { get; private set; }           // Spacing in depth between soldiers
        /// <summary>
        /// -1 during reading marks it unset, and ReadData then defaults it to SpacingX.
        /// </summary>
        public float PaddingSide { get; private set; }        // additional gap between the sides of adjacent blocks
        /// <summary>
        /// Defaults to SpacingY times PreferredDepth when not given.
        /// </summary>
        public float PaddingRear { get; private set; }        // additional space between rear of one unit and front of another
        public FormingStyle Forming { get; private set; }     // Adjustments to formation depending on state

        /// <summary>
        /// 0, 1 or 2, chosen from the move class's MovePoints in ReadData.
        /// </summary>
        public int PreferredFormationRow { get; private set; }
        public FormationStyle Formation { get; private set; }
        /// <summary>
        /// Set only by a MultiBlockFormation node; OnAllDataLoaded fills its crew positions when it
        /// has them.
        /// </summary>
        public MultiBlockTemplate FormationTemplate { get; private set; }
        /// <summary>
        /// True when the first element is a Ship.
        /// </summary>
        public bool IsNaval { get; private set; }
        public MovementRules.MovementClass MoveClass { get; private set; }
        public MoraleRules.MoraleClass MoraleClass { get; private set; }
        public CapabilityList Capabilities { get; private set; }
        public bool NonCombat { get; private set; } // Cannot lead combat
        public bool IsMilitia { get; private set; } // no upkeep requirement
        /// <summary>
        /// True exactly when a movement substitute has been resolved.
        /// </summary>
        public bool IsStaticInBattle { get { return (MovementUnitType != null); } }
        public bool HasMissiles { get; private set; }
        public bool HasLongOrVeryLongWeapons { get; private set; } // Make sure they don't get caught in melee
        /// <summary>
        /// First element in list order that has a projectile, or null.
        /// </summary>
        public Element FirstShootingElement { get; private set; }
        public bool CanMoveAndShoot { get; private set; }
        /// <summary>
        /// Only set for missile-carrying Cavalry or Chariot units.
        /// </summary>
        public bool CanShootBackwards { get; private set; }
        /// <summary>
        /// Set for missile-carrying Cavalry and Chariot units, and for Infantry or Missile units in
        /// which every element has a projectile.
        /// </summary>
        public bool CanEvade { get; private set; }
        #endregion
        private UnitType(IXMLNode xr, int index)
        {
            // Registers the ID lookup used for ID-based serialisation; every constructor repeats
            // this call.
            SerializeByID.SetSerializtionData(typeof(UnitType), "UnitType", GetFromID);
            Index = index;
            Requirements = new Requirements();
            StaticRequirements = new Requirements();
            Capabilities = new CapabilityList(2);
            MinEra = 0;
            // No upper era unless Recruitment sets one.
            MaxEra = int.MaxValue;
            Category = UnitCategory.None;

            ReadData(xr);
            // Derived data needs the elements that ReadData has just built.
            SetGeneratedData();
            // Test types skip translation and show their raw ID.
            if (!Test)
                GetTranslatedText();
            else
            {
                ScreenName = ID;
                Description = "Test Unit";
            }
            // Costs scale by 140 percent with integer division, then round to the nearest multiple
            // of 5: a cost of 10 gives 14 then 15, and 7 gives 9 then 10.
            int rc = RecruitmentCost * 140 / 100;
            RecruitmentCost = (rc + 2) / 5 * 5;     // Round to a multiple of 5
            int uc = UpkeepCost * 140 / 100;
            UpkeepCost = (uc + 2) / 5 * 5;
            CheckValidity();
        }

        /// <summary>
        /// Clone constructor for variants and imports. It leaves SetGeneratedData to the caller so
        /// element changes can be applied first, and costs are copied without being scaled again.
        /// </summary>
        private UnitType(UnitType baseUnitType, string newID, int index)
        {
            SerializeByID.SetSerializtionData(typeof(UnitType), "UnitType", GetFromID);
            Index = index;
            ID = newID;
            CopyBaseData(baseUnitType);
            CopyElements(baseUnitType);
            CheckValidity();
        }

        /// <summary>
        /// Placeholder constructor that copies a template unit and swaps in the given soldier
        /// model.
        /// </summary>
        private UnitType(SoldierModel sm, string newID, int index)
        {
            SerializeByID.SetSerializtionData(typeof(UnitType), "UnitType", GetFromID);
            Index = index;
            CreateUnitFromSoldierModel(sm, newID);
            ScreenName = ID;
            Description = "Test Unit";
            CheckValidity();
        }

        /// <summary>
        /// Reads the unit files in a fixed order. Variants and imports look up their base types
        /// while reading, so a base must sit in an earlier file or earlier in the same file.
        /// </summary>
        public static void ReadData()
        {
            ReadDataFromResource("XML/UnitType");
            ReadDataFromResource("XML/UnitType Engines");
            ReadDataFromResource("XML/UnitType Naval");
            ReadDataFromResource("XML/UnitType Faction");
            ReadDataFromResource("XML/UnitType Genghis");
            ReadDataFromResource("XML/UnitType 3Kingdoms");

            // The test unit file is read last and only when the player setting enables test items.
            bool testItems = PlayerSettings.Instance.TestItemsInBuild;
            if (testItems)
                ReadDataFromResource("XML/UnitType Test");
        }

        public static bool ReadDataFromResource(string resourceName)
        {
            // Returns what XmlHelper.ReadXmlResource reports; each top-level node goes through
            // ReadTopLevelElement.
            bool res = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);

            return res;
        }

        /// <summary>
        /// Refreshes LOD distances of every element after a quality change; since SetLODDistances
        /// only raises existing values, distances never drop here.
        /// </summary>
        public static void OnQualityLevelChanged()
        {
            foreach (UnitType ut in Types.Values)
            {
                foreach (Element e in ut.Elements)
                {
                    e.SetLODDistances();
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown ID; a null ID makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static UnitType GetFromID(string id)
        {
            UnitType t = null;
            if (Types.TryGetValue(id, out t))
            {
                return t;
            }
            return t;
        }

        /// <summary>
        /// idx must be a valid ListOfTypes position, which equals the type's Index field.
        /// </summary>
        public static UnitType GetFromIndex(int idx)
        {
            return ListOfTypes[idx];
        }

        /// <summary>
        /// Creates and registers a placeholder named "AMB: " plus the model ID; Dictionary.Add
        /// throws if that name is already registered.
        /// </summary>
        public static UnitType CreateAmbientPlaceholderUnit(SoldierModel sm)
        {
            string name = "AMB: " + sm.ID;
            UnitType ambUt = new UnitType(sm, name, Types.Count);
            Types.Add(ambUt.ID, ambUt);
            ListOfTypes.Add(ambUt);
            return ambUt;
        }

        // Some units have elements that have engines with more than one crew.
        public int GetElementExchangeRate(UnitType targetUnitType)
        {
            // Only a chariot unit facing infantry gets a rate above 1: the first element's crew
            // count plus 3. Example: a chariot with a driver and two riders gives 3 + 3 = 6.
            if (Category != UnitCategory.Chariot)
                return 1;
            if (targetUnitType.Category != UnitCategory.Infantry)
                return 1;
            int count = Elements[0].AllCrew.Length;
            if (Category == UnitCategory.Chariot)
                count += 3; // chariots inherently have a bit more 'engine' in them
            return count;
        }

        /// <summary>
        /// When the ID already exists, the error is logged, Types and ListOfTypes are left
        /// unchanged so indexes stay aligned with Types.Count, and the existing type is returned.
        /// </summary>
        public static UnitType CreateTestUnit(SoldierModel sm)
        {
            // The type is built before the duplicate check, so construction runs even when the
            // result is then discarded.
            string name = "SM: " + sm.ID;
            UnitType t = new UnitType(sm, name, Types.Count);
            if (Types.ContainsKey(t.ID))
                MyDebug.Error("Resources", "Attempting to add test unit type that already exists " + t.ID);
            else
            {
                Types.Add(t.ID, t);
                ListOfTypes.Add(t);
            }
            return Types[t.ID];

        }

        /// <summary>
        /// Call once after all unit files are read: multi-block crew positions are set per unit,
        /// then substitute names resolve against the full registry.
        /// </summary>
        public static void OnAllDataLoaded()
        {
            foreach (UnitType ut in Types.Values)
            {
                if (ut.FormationTemplate != null)
                {
                    if (ut.FormationTemplate.HasCrewPositions)
                        ut.FormationTemplate.SetCrewPositions(ut);
                }
            }

            FindSubstituteTypes();
        }

        // Used in campaign scenario to produce list of units for generic leaders
        public static List<UnitType> GetFactionSpecificUnits(Faction f)
        {
            // Picks units whose static requirements hold a true RequireFactionID for the faction,
            // keeping only the first type met for each screen name in Types enumeration order.
            List<UnitType> res = new List<UnitType>();
            foreach (UnitType ut in Types.Values)
            {
                // Units with no static requirements are skipped.
                if (ut.StaticRequirements.Count == 0)
                    continue;
                foreach (Requirement r in Requirements.AllSimpleRequirements(ut.StaticRequirements))
                {
                    RequireFactionID rf = r as RequireFactionID;
                    if (rf != null && rf.FactionID == f.ID && rf.RequireTrue)
                    {
                        if (res.Exists(x => x.ScreenName == ut.ScreenName))
                            continue;  // We've already selected a version of this unit for a previous index
                        res.Add(ut);
                        // One matching requirement is enough; the rest of this unit's requirements
                        // are not checked.
                        break;
                    }
                }
            }
            return res;
        }

        public bool Has(CapabilityType ct)
        {
            return Capabilities.Has(ct);
        }

        public int Level(CapabilityType ct)
        {
            return Capabilities.Level(ct);
        }

        public override string ToString()
        {
            return ID;
        }

        /// <summary>
        /// Each new type takes Types.Count as its index before both collections grow, keeping Index
        /// equal to its ListOfTypes position. A variant whose base is unknown returns null and is
        /// not added.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            bool res = false;
            switch (node.value)
            {
                case "Unit":
                    {
                        UnitType type = new UnitType(node, Types.Count);
                        Types.Add(type.ID, type);
                        ListOfTypes.Add(type);
                    }
                    res = true;
                    break;
                case "ArmorVariant":
                    {
                        UnitType type = ReadArmorVariant(node, Types.Count);
                        if (type != null)
                        {
                            Types.Add(type.ID, type);
                            ListOfTypes.Add(type);
                        }
                    }
                    res = true;
                    break;
                case "EraVariant":
                    {
                        UnitType type = ReadEraVariant(node, Types.Count);
                        if (type != null)
                        {
                            Types.Add(type.ID, type);
                            ListOfTypes.Add(type);
                        }
                    }
                    res = true;
                    break;
                // Imports register their own types inside ImportUnitIntoSet.
                case "ImportIntoUnitSet":
                    ReadImportIntoUnitSet(node);
                    res = true;
                    break;
            }
            return res;
        }

        /// <summary>
        /// -1 marks padding as unset, so a padding given as 0 in XML is kept.
        /// </summary>
        private void ReadData(IXMLNode xr)
        {
            PaddingSide = -1f;
            PaddingRear = -1f;
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        ID = a.value;
                        break;
                    case "NameTag":
                        translationTag = a.value;
                        break;
                    case "Test":
                        Test = bool.Parse(a.value);
                        break;
                    case "Category":
                        Category = (UnitCategory)Enum.Parse(typeof(UnitCategory), a.value);
                        break;
                    case "NonCombat":
                        NonCombat = bool.Parse(a.value);
                        break;
                    case "Tags":
                        Tags = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Unit " + ID);
                        break;
                }
            }
            // Children set spacing, depth, move class and elements before the defaults below read
            // them.
            XmlHelper.ReadXmlElements(xr, ReadUnitElements);
            if (PaddingSide == -1f)
                PaddingSide = SpacingX;
            // Example: SpacingY 1.5 and PreferredDepth 4 give PaddingRear 6.
            if (PaddingRear == -1f)
                PaddingRear = SpacingY * PreferredDepth;

            // Requires a Movement child with a known class, since MoveClass is read here. Four
            // move points give row 0, fewer give row 2 and more give row 1.
            if (MoveClass.MovePoints == 4)
                PreferredFormationRow = 0;
            else if (MoveClass.MovePoints < 4)
                PreferredFormationRow = 2;  // slow infantry or camels stand at back 
            else
                PreferredFormationRow = 1;  // cavalry and chariots stand behind foot soldiers
        }

        /// <summary>
        /// Element indices follow the order Element children appear; Requirements and
        /// StaticRequirements nodes add into the objects made in the constructor.
        /// </summary>
        private bool ReadUnitElements(IXMLNode node)
        {
            bool res = false;
            switch (node.value)
            {
                case "Banners":
                    ReadBanners(node);
                    res = true;
                    break;
                case "Card":
                    ReadCard(node);
                    res = true;
                    break;
                case "Recruitment":
                    ReadRecruitment(node);
                    res = true;
                    break;
                case "Requirements":
                    Requirements.ReadXMLElement(node);
                    res = true;
                    break;
                case "StaticRequirements":
                    StaticRequirements.ReadXMLElement(node);
                    res = true;
                    break;
                case "Capability":
                    Capabilities.AddCapability(node, CapabilityType.SuitableFor.Unit);
                    res = true;
                    break;
                case "BlockFormation":
                    ReadBlockFormation(node);
                    res = true;
                    break;
                case "MultiBlockFormation":
                    ReadMultiBlockFormation(node);
                    res = true;
                    break;
                case "Element":
                    Element elem = new Element(node, this, Elements.Count);
                    Elements.Add(elem);
                    res = true;
                    break;
                case "Movement":
                    ReadMovement(node);
                    res = true;
                    break;
                case "Combat":
                    ReadCombat(node);
                    res = true;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Attributes apply in XML order, so Era after FirstEra or LastEra overwrites both bounds,
        /// while FirstEra or LastEra after Era changes just one. An empty Pool leaves
        /// RecruitmentPool null, which later makes IsMilitia false.
        /// </summary>
        private void ReadRecruitment(IXMLNode node)
        {
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "Pool":
                        if (!string.IsNullOrEmpty(a.value))
                        {
                            RecruitmentPool = SettlementRules.GetPoolFromID(a.value);
                        }
                        break;
                    case "Cost":
                        RecruitmentCost = int.Parse(a.value);
                        break;
                    case "Upkeep":
                        UpkeepCost = int.Parse(a.value);
                        break;
                    case "Population":
                        PopulationCost = int.Parse(a.value);
                        break;
                    case "Era":
                        MinEra = int.Parse(a.value);
                        MaxEra = MinEra;
                        break;
                    case "FirstEra":
                        MinEra = int.Parse(a.value);
                        break;
                    case "LastEra":
                        MaxEra = int.Parse(a.value);
                        break;
                    case "UnitSet":
                        UnitSetName = a.value;
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType Recruitment " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// Morale is required; DismountedUnit is stored as a name for FindSubstituteTypes to
        /// resolve.
        /// </summary>
        private void ReadCombat(IXMLNode node)
        {
            string moraleClassName = null;

            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "Morale":
                        moraleClassName = a.value;
                        break;
                    case "DismountedUnit":
                        dismountedUnitTypeName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType Combat " + ID);
                        break;
                }
            }
            if (moraleClassName == null)
            {
                XmlErrorHelper.DataError(node, "No morale class for unit " + ID);
            }
            else
            {
                MoraleRules.MoraleClass mc = MoraleRules.GetMoraleClass(moraleClassName);
                if (mc == null)
                {
                    XmlErrorHelper.UnknownReference(moraleClassName, "Morale Class", ID);
                }
                else
                    MoraleClass = mc;
            }
        }

        /// <summary>
        /// The XML MaxCargoSize attribute sets MaxEmbarkedUnitSize, and MovementUnit is stored as a
        /// name for later resolution. A Class that is absent or unknown is logged and leaves
        /// MoveClass unset.
        /// </summary>
        private void ReadMovement(IXMLNode node)
        {
            string moveClassName = null;
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "Class":
                        moveClassName = a.value;
                        break;
                    case "MovementUnit":
                        movenemtUnitTypeName = a.value;
                        break;
                    case "MaxCargoSize":
                        MaxEmbarkedUnitSize = int.Parse(a.value);
                        break;
                    case "MaxEmbarkedUnits":
                        MaxEmbarkedUnits = int.Parse(a.value);
                        break;
                    case "StackingLimit":
                        MaxUnitsInStack = int.Parse(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType Movement " + ID);
                        break;
                }
            }
            if (moveClassName == null)
            {
                XmlErrorHelper.DataError(node, "No move class for unit " + ID);
            }
            else
            {
                MovementRules.MovementClass fc = MovementRules.GetMoveClass(moveClassName);
                if (fc == null)
                {
                    XmlErrorHelper.UnknownReference(moveClassName, "Movement Class", ID);
                }
                else
                    MoveClass = fc;
            }
        }

        /// <summary>
        /// Bone names are turned into indices by SetGeneratedData; the Mini attributes set the
        /// small banner fields.
        /// </summary>
        private void ReadBanners(IXMLNode node)
        {
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "Main":
                        MainBannerName = a.value;
                        break;
                    case "Mini":
                        MiniBannerName = a.value;
                        break;
                    case "MainAttachmentBone":
                        MainBannerAttachmentBoneName = a.value;
                        break;
                    case "MiniAttachmentBone":
                        SmallBannerAttachmentBoneName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType Banners " + ID);
                        break;
                }
            }
        }

        private void ReadCard(IXMLNode node)
        {
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "CardName":
                        CardName = a.value;
                        break;
                    case "Class":
                        CardClass = (UnitCardClass)Enum.Parse(typeof(UnitCardClass), a.value);
                        break;
                    case "Armor":
                        CardArmor = int.Parse(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType Card " + ID);
                        break;
                }
            }
            // SmallCardName is built by inserting "_Small" before the last underscore of CardName:
            // "Spear_3" gives "Spear_Small_3". This needs the Card node to give a CardName that
            // contains an underscore.
            if (SmallCardName == null)
            {
                int c = CardName.LastIndexOf("_");
                SmallCardName = CardName.Substring(0, c) + "_Small" + CardName.Substring(c);
            }
        }

        /// <summary>
        /// Sets Block style; attributes it omits keep zero, or the -1 padding marker.
        /// </summary>
        private void ReadBlockFormation(IXMLNode node)
        {
            Formation = FormationStyle.Block;
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "Depth":
                        PreferredDepth = int.Parse(a.value);
                        break;
                    case "SpacingX":
                        SpacingX = XmlHelper.ParseFloat(a.value);
                        break;
                    case "SpacingY":
                        SpacingY = XmlHelper.ParseFloat(a.value);
                        break;
                    case "PaddingSide":
                        PaddingSide = XmlHelper.ParseFloat(a.value);
                        break;
                    case "PaddingRear":
                        PaddingRear = XmlHelper.ParseFloat(a.value);
                        break;
                    case "Forming":
                        Forming = (FormingStyle)Enum.Parse(typeof(FormingStyle), a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType BlockFormation " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// Only padding is read from attributes; the layout comes from the node itself through
        /// MultiBlockTemplate. Unless a BlockFormation also sets spacing, SpacingX and SpacingY
        /// stay zero, so unset padding defaults to zero.
        /// </summary>
        private void ReadMultiBlockFormation(IXMLNode node)
        {
            Formation = FormationStyle.MultiBlock;
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "PaddingSide":
                        PaddingSide = XmlHelper.ParseFloat(a.value);
                        break;
                    case "PaddingRear":
                        PaddingRear = XmlHelper.ParseFloat(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "UnitType MultiBlockFormation " + ID);
                        break;
                }
            }
            FormationTemplate = new MultiBlockTemplate(node);
        }

        /// <summary>
        /// Clones the BasedOn type under the new ID, sets the card armor level, applies the
        /// variant's child changes, then derives data again. An unknown base is logged and returns
        /// null, so ReadTopLevelElement adds nothing.
        /// </summary>
        private static UnitType ReadArmorVariant(IXMLNode xr, int index)
        {
            string id = null;            // ID for the new type
            string baseUnitTypeID = null;
            int armorLevel = 0;
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        id = a.value;
                        break;
                    case "BasedOn":
                        baseUnitTypeID = a.value;
                        break;
                    case "ArmorLevel":
                        armorLevel = int.Parse(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "ArmorVariant " + id);
                        break;
                }
            }
            UnitType template = UnitType.GetFromID(baseUnitTypeID);
            if (template == null)
            {
                XmlErrorHelper.UnknownReference(baseUnitTypeID, "UnitType", "ArmorVariant " + id);
                return null;
            }
            UnitType avt = new UnitType(template, id, index);
            avt.CardArmor = armorLevel;
            XmlHelper.ReadXmlElements(xr, avt.ReadArmorVariantElements);
            avt.SetGeneratedData();
            return avt;
        }

        /// <summary>
        /// The clone shares its Requirements object with its base, so every edit first copies it
        /// with new Requirements(Requirements) to leave the base untouched; a Requirements child
        /// replaces the set outright.
        /// </summary>
        private bool ReadArmorVariantElements(IXMLNode node)
        {
            bool res = false;
            switch (node.value)
            {
                case "Requirements":
                    Requirements = new Requirements();
                    Requirements.ReadXMLElement(node);
                    res = true;
                    break;
                case "ChangedRequirements":
                    Requirements = new Requirements(Requirements);
                    Requirements changed = new Requirements();
                    changed.ReadXMLElement(node);
                    bool succ = Requirements.Change(changed);
                    if (!succ)
                        XmlErrorHelper.DataError(node, "Failed replacing requirements " + ID);
                    res = true;
                    break;
                case "AddRequirements":
                    Requirements = new Requirements(Requirements);
                    Requirements.ReadXMLElement(node);
                    res = true;
                    break;
                case "DropRequirements":
                    Requirements = new Requirements(Requirements);
                    Requirements dropped = new Requirements();
                    dropped.ReadXMLElement(node);
                    bool succD = Requirements.Drop(dropped);
                    if (!succD)
                        XmlErrorHelper.DataError(node, "Failed dropping requirements " + ID);
                    res = true;
                    break;
                case "ElementChange":
                    ReadElementChange(node);
                    res = true;
                    break;
                case "ElementChanges":
                    ReadElementChanges(node);
                    res = true;
                    break;
                case "SubstituteUnits":
                    ReadSubstituteUnits(node);
                    res = true;
                    break;
            }
            // Runs after every child node, so the same absent class can be logged several times
            // for one variant.
            CheckValidity();
            return res;
        }

        private void ReadElementChange(IXMLNode xr) // for armor variant, as call to replace element culture variant
        {
            // Index and Actor default to 0, so the first element and its first actor are changed
            // when those attributes are omitted.
            int idx = 0;
            int actorIndex = 0;
            string armorName = null;
            string shieldName = null;
            string weaponName = null;
            string skillName = null;
            string newModelQuality = null;
            string animSetName = null;

            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Index":
                        idx = int.Parse(a.value);
                        break;
                    case "Armor":
                        armorName = a.value;
                        break;
                    case "Shield":
                        shieldName = a.value;
                        break;
                    case "Weapon":
                        weaponName = a.value;
                        break;
                    case "Skill":
                        skillName = a.value;
                        break;
                    case "Actor":
                        actorIndex = int.Parse(a.value);
                        break;
                    case "NewModel":
                        newModelQuality = a.value;
                        break;
                    case "AnimSet":
                        animSetName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "ArmorVariant/ElementChange " + ID);
                        break;
                }
            }
            // An out-of-range Index throws from the list indexer.
            Element elem = Elements[idx];
            // Unknown class names are logged and the class inherited from the base is kept.
            if (armorName != null)
            {
                CombatRules.ArmorClass ac = CombatRules.GetArmorClass(armorName);
                if (ac == null)
                {
                    XmlErrorHelper.UnknownReference(armorName, "Armor Type", ID);
                }
                else
                    elem.ArmorClass = ac;
            }
            if (shieldName != null)
            {
                CombatRules.ShieldClass sc = CombatRules.GetShieldClass(shieldName);
                if (sc == null)
                {
                    XmlErrorHelper.UnknownReference(shieldName, "Shield Type", ID);
                }
                else
                    elem.ShieldClass = sc;
            }
            if (weaponName != null)
            {
                CombatRules.WeaponClass wc = CombatRules.GetWeaponClass(weaponName);
                if (wc == null)
                {
                    XmlErrorHelper.UnknownReference(weaponName, "Weapon Type", ID);
                }
                else
                    elem.WeaponClass = wc;
            }
            if (skillName != null)
            {
                // Skill classes are matched by Name within CombatSkillClasses rather than through
                // a CombatRules getter.
                CombatRules.CombatSkillClass csc = CombatRules.CombatSkillClasses.Find(x => x.Name == skillName);
                if (csc == null)
                {
                    XmlErrorHelper.UnknownReference(skillName, "Combat Skill Level", ID);
                }
                else
                    elem.CombatSkillClass = csc;
            }
            // A model swap is attempted for every ElementChange; when no model is found the error
            // is logged and the actors stay as they were.
            SoldierModel sm = SoldierModel.GetModelForQuality(newModelQuality);
            if (sm == null)
                XmlErrorHelper.UnknownReference(newModelQuality, "SoldierModel", "Element Exchange in " + ID);
            else
                elem.ChangeActorModel(actorIndex, sm, animSetName);
        }

        /// <summary>
        /// Like ReadElementChange, but model swaps come from ActorChange children, so several
        /// actors of one element can change at once.
        /// </summary>
        private void ReadElementChanges(IXMLNode xr)
        {
            int idx = 0;
            string armorName = null;
            string shieldName = null;
            string weaponName = null;
            string skillName = null;

            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Index":
                        idx = int.Parse(a.value);
                        break;
                    case "Armor":
                        armorName = a.value;
                        break;
                    case "Shield":
                        shieldName = a.value;
                        break;
                    case "Weapon":
                        weaponName = a.value;
                        break;
                    case "Skill":
                        skillName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "ArmorVariant/ElementChanges " + ID);
                        break;
                }
            }
            Element elem = Elements[idx];
            if (armorName != null)
            {
                // Here the lookup result is stored directly, so an unknown name leaves the class
                // null and CheckValidity reports it, whereas ReadElementChange keeps the inherited
                // class.
                elem.ArmorClass = CombatRules.GetArmorClass(armorName);
                if (elem.ArmorClass == null)
                {
                    XmlErrorHelper.UnknownReference(armorName, "Armour Class", elem.UnitType.ID);
                }
            }
            if (shieldName != null)
            {
                elem.ShieldClass = CombatRules.GetShieldClass(shieldName);
                if (elem.ShieldClass == null)
                {
                    XmlErrorHelper.UnknownReference(shieldName, "Shield Type", elem.UnitType.ID);
                }
            }
            if (weaponName != null)
            {
                elem.WeaponClass = CombatRules.GetWeaponClass(weaponName);
                if (elem.WeaponClass == null)
                {
                    XmlErrorHelper.UnknownReference(weaponName, "Weapon Type", elem.UnitType.ID);
                }
            }
            if (skillName != null)
            {
                CombatRules.CombatSkillClass csc = CombatRules.CombatSkillClasses.Find(x => x.Name == skillName);
                if (csc == null)
                {
                    XmlErrorHelper.UnknownReference(skillName, "Combat Skill Level", elem.UnitType.ID);
                }
                else
                    elem.CombatSkillClass = csc;
            }
            foreach (IXMLNode node in xr.Children)
            {
                if (node.value == "ActorChange")
                {
                    // Index is parsed with int.Parse, so each ActorChange needs a numeric Index.
                    int actorIdx = int.Parse(XmlHelper.GetAttributeValue(node, "Index"));
                    string newModelQuality = XmlHelper.GetAttributeValue(node, "NewModel");
                    string animSetName = XmlHelper.GetAttributeValue(node, "AnimSet");

                    SoldierModel sm = SoldierModel.GetModelForQuality(newModelQuality);
                    if (sm == null)
                        XmlErrorHelper.UnknownReference(newModelQuality, "SoldierModel", "Element Exchange in " + ID);
                    else
                        elem.ChangeActorModel(actorIdx, sm, animSetName);
                }
                else
                    XmlErrorHelper.UnexpectedElement(node, "ElementChanges " + ID);
            }
        }
        /// <summary>
        /// -1 marks eras not given, so the clone keeps its base's era range unless it sets one; the
        /// other optional attributes override copied values only when present.
        /// </summary>
        private static UnitType ReadEraVariant(IXMLNode xr, int index)
        {
            string id = null;            // ID for the new type
            string baseUnitTypeID = null;
            string translationTag = null;
            string unitSet = null;
            string cardName = null;
            string tags = null;
            int firstEra = -1;
            int lastEra = -1;

            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        id = a.value;
                        break;
                    case "BasedOn":
                        baseUnitTypeID = a.value;
                        break;
                    case "FirstEra":
                        firstEra = int.Parse(a.value);
                        break;
                    case "LastEra":
                        lastEra = int.Parse(a.value);
                        break;
                    case "Era":
                        lastEra = int.Parse(a.value);
                        firstEra = lastEra;
                        break;
                    case "NameTag":
                        translationTag = a.value;
                        break;
                    case "UnitSet":
                        unitSet = a.value;
                        break;
                    case "CardName":
                        cardName = a.value;
                        break;
                    case "Tags":
                        tags = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "EraVariant " + id);
                        break;
                }
            }
            UnitType template = UnitType.GetFromID(baseUnitTypeID);
            if (template == null)
            {
                XmlErrorHelper.UnknownReference(baseUnitTypeID, "UnitType", "EraVariant " + id);
                return null;
            }
            UnitType evt = new UnitType(template, id, index);
            // Name and description are translated again only for a new NameTag; otherwise they
            // stay as copied from the base.
            if (translationTag != null)
            {
                evt.translationTag = translationTag;
                evt.GetTranslatedText();
            }
            if (firstEra != -1)
                evt.MinEra = firstEra;
            if (lastEra != -1)
                evt.MaxEra = lastEra;
            if (unitSet != null)
                evt.UnitSetName = unitSet;
            if (cardName != null)
                evt.CardName = cardName;
            if (tags != null)
                evt.Tags = tags;

            XmlHelper.ReadXmlElements(xr, evt.ReadEraVariantElements);
            evt.SetGeneratedData();
            return evt;
        }

        /// <summary>
        /// Handles the same child nodes as ReadArmorVariantElements, with the same copy-before-edit
        /// of Requirements.
        /// </summary>
        private bool ReadEraVariantElements(IXMLNode node)
        {
            bool res = false;
            switch (node.value)
            {
                case "ElementChange":
                    ReadElementChange(node);
                    res = true;
                    break;
                case "ElementChanges":
                    ReadElementChanges(node);
                    res = true;
                    break;
                case "SubstituteUnits":
                    ReadSubstituteUnits(node);
                    res = true;
                    break;
                case "ChangedRequirements":
                    Requirements = new Requirements(Requirements);
                    Requirements changed = new Requirements();
                    changed.ReadXMLElement(node);
                    bool succ = Requirements.Change(changed);
                    if (!succ)
                        XmlErrorHelper.DataError(node, "Failed replacing requirements " + ID);
                    res = true;
                    break;
                case "Requirements":
                    Requirements = new Requirements();
                    Requirements.ReadXMLElement(node);
                    res = true;
                    break;
                case "AddRequirements":
                    Requirements = new Requirements(Requirements);
                    Requirements.ReadXMLElement(node);
                    res = true;
                    break;
                case "DropRequirements":
                    Requirements = new Requirements(Requirements);
                    Requirements dropped = new Requirements();
                    dropped.ReadXMLElement(node);
                    bool succD = Requirements.Drop(dropped);
                    if (!succD)
                        XmlErrorHelper.DataError(node, "Failed dropping requirements " + ID);
                    res = true;
                    break;
            }
            CheckValidity();
            return res;
        }

        private void ReadSubstituteUnits(IXMLNode xr)
        {
            // Save strings for now in case the units they refer to haven't been loaded yet
            foreach (XMLAttribute a in xr.Attributes)
            {
                // A variant's names replace those copied from its base.
                switch (a.name)
                {
                    case "DismountedUnit":
                        dismountedUnitTypeName = a.value;
                        break;
                    case "MovementUnit":
                        movenemtUnitTypeName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "SubstituteUnits " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// Children are handled in document order and the model change lists keep growing, so each
        /// ImportUnit uses only the ModelChange entries listed before it.
        /// </summary>
        private static void ReadImportIntoUnitSet(IXMLNode xr)
        {
            string newUnitSet = null;
            string replaceID = null;
            string replaceWith = null;
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "UnitSet":
                        newUnitSet = a.value;
                        break;
                    case "ReplaceID":
                        replaceID = a.value;
                        break;
                    case "With":
                        replaceWith = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "ImportIntoUnitSet " + a.name);
                        break;
                }
            }
           // parse the optional model changes.

            List<Pair<string, string>> explicitModelChanges = new List<Pair<string, string>>();
            List<Pair<string, string>> wildcardModelChanges = new List<Pair<string, string>>();

            foreach (IXMLNode cn in xr.Children)
            {
                // Children that are not elements are skipped.
                if (cn.type != XMLNodeType.Element)
                    continue;
                switch (cn.value)
                {
                    case "ModelChange":
                        Pair<string, string> mc = ReadModelChange(cn);
                        if (mc != null)
                        {
                            // A trailing asterisk makes a prefix rule: "A*" is stored as prefix
                            // "A" for ReplaceModelsWithWildcards, while other names must match a
                            // model name exactly.
                            if (mc.first[mc.first.Length - 1] == '*')
                            {
                                string p = mc.first.Substring(0, mc.first.Length - 1);
                                Pair<string, string> wc = new Pair<string, string>(p, mc.second);
                                wildcardModelChanges.Add(wc);
                            }
                            else
                            {
                                explicitModelChanges.Add(mc);
                            }
                        }
                        break;
                    case "ImportUnit":
                        ImportUnitIntoSet(cn, newUnitSet, replaceID, replaceWith, explicitModelChanges, wildcardModelChanges);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(cn, cn.value);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the Old and New names as a pair, with null for any attribute left out.
        /// </summary>
        private static Pair<string, string> ReadModelChange(IXMLNode xr)
        {
            string oldModel = null;
            string newModel = null;

            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Old":
                        oldModel = a.value;
                        break;
                    case "New":
                        newModel = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "ImportIntoUnitSet/ModelChange " + a.name);
                        break;
                }
            }
            return new Pair<string, string>(oldModel, newModel);
        }

        /// <summary>
        /// Clones the named type under an ID in which every occurrence of replaceID becomes
        /// replaceWith, so "GreekSpear" with "Greek" replaced by "Roman" gives "RomanSpear", then
        /// moves it into the new unit set and swaps its models.
        /// </summary>
        private static void ImportUnitIntoSet(IXMLNode xr, string newUnitSet, string replaceID, string replaceWith, List<Pair<string, string>> explicitModelChanges, List<Pair<string, string>> wildcardModelChanges)
        {
            string importedID = null;
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        importedID = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "ImportIntoUnitSet/ImportUnit " + a.name);
                        break;
                }
            }
            UnitType template = GetFromID(importedID);
            if (template == null)
            {
                XmlErrorHelper.UnknownReference(importedID, "Unit type", "ImportIntoUnitSet");
                return;
            }
            // A template ID without the replaced part is logged and skipped; otherwise the new ID
            // would equal the template's and Types.Add would throw.
            if (!template.ID.Contains(replaceID))
            {
                MyDebug.Error("Xml", "Unable to replace ID part " + replaceID + " when attemputing to import unit " + template.ID);
                return;
            }
            string newID = template.ID.Replace(replaceID,replaceWith);
            // Index is Types.Count, matching the position the clone takes in ListOfTypes below.
            UnitType importedUnit = new UnitType(template, newID, Types.Count);
            importedUnit.UnitSetName = newUnitSet;

            // Exact model changes run before prefix ones, so a prefix rule sees names already
            // changed by an exact rule.
            foreach (Element e in importedUnit.Elements)
            {
                e.ReplaceModels(explicitModelChanges);
                e.ReplaceModelsWithWildcards(wildcardModelChanges);
            }

            // The substitute name is renamed the same way and adopted only if a type with the new
            // name is already registered; otherwise the copied name and type stay, and
            // FindSubstituteTypes later resolves the copied name.
            if (importedUnit.dismountedUnitTypeName != null)
            {
                string dut = importedUnit.dismountedUnitTypeName.Replace(replaceID, replaceWith);
                if (dut != importedUnit.dismountedUnitTypeName)
                {
                    UnitType dmt = UnitType.GetFromID(dut);
                    if (dmt != null)
                    {
                        importedUnit.DismountedUnitType = dmt;
                        importedUnit.dismountedUnitTypeName = dut;
                    }
                }
            }

            if (importedUnit.movenemtUnitTypeName != null)
            {
                string mut = importedUnit.movenemtUnitTypeName.Replace(replaceID, replaceWith);
                if (mut != importedUnit.movenemtUnitTypeName)
                {
                    UnitType mt = UnitType.GetFromID(mut);
                    if (mt != null)
                    {
                        importedUnit.MovementUnitType = mt;
                        importedUnit.movenemtUnitTypeName = mut;
                    }
                }
            }
            // Derived data is rebuilt after the model swaps, so banner bone indices follow the new
            // models; Types.Add throws if the new ID already exists.
            importedUnit.SetGeneratedData();
            Types.Add(newID, importedUnit);
            ListOfTypes.Add(importedUnit);

        }

        /// <summary>
        /// The description uses the tag with " Desc" appended.
        /// </summary>
        private void GetTranslatedText()
        {
            ScreenName = TextManager.Translate(translationTag);
            Description = TextManager.Translate(translationTag + " Desc");
        }

        // For old soldier templates leftover from mod missions that don't have files in the new XML format
        private void CreateUnitFromSoldierModel(SoldierModel sm, string newID)
        {
            // Uses the model's named template, else the first Test type; one of them must exist,
            // since CopyBaseData reads from the result.
            UnitType template = GetTemplateUnit(sm);
            ID = newID;
            CopyBaseData(template);
            // The translation tag is cleared and the type marked Test, so it is shown by its ID.
            translationTag = null;
            Test = true;
            CopyElements(template);
            // Only the first element gets the new model, at the actor index the model names.
            int idx = sm.TestReplacementActorIndex;
            Elements[0].ChangeActorModel(idx, sm, null);

            // Generate stuff
            SetGeneratedData();
        }

        /// <summary>
        /// Copies settings and references. Requirements, StaticRequirements, FormationTemplate and
        /// the resolved substitute types are shared with the template, while the small banner index
        /// array and the capabilities are new copies.
        /// </summary>
        private void CopyBaseData(UnitType template)
        {
            ScreenName = template.ScreenName;
            Description = template.Description;
            Category = template.Category;
            translationTag = template.translationTag;
            Test = template.Test;
            MaxUnitsInStack = template.MaxUnitsInStack;
            PreferredDepth = template.PreferredDepth;
            SpacingX = template.SpacingX;
            SpacingY = template.SpacingY;
            PaddingRear = template.PaddingRear;
            PaddingSide = template.PaddingSide;
            Forming = template.Forming;
            Formation = template.Formation;
            PreferredFormationRow = template.PreferredFormationRow;
            FormationTemplate = template.FormationTemplate;
            MainBannerName = template.MainBannerName;
            MiniBannerName = template.MiniBannerName;
            MainBannerAttachmentBoneName = template.MainBannerAttachmentBoneName;
            SmallBannerAttachmentBoneName = template.SmallBannerAttachmentBoneName;
            MainBannerAttachmentBoneIdx = template.MainBannerAttachmentBoneIdx;
            if (template.SmallBannerAttachmentBoneIndices != null)
            {
                SmallBannerAttachmentBoneIndices = new int[template.SmallBannerAttachmentBoneIndices.Length];
                Array.Copy(template.SmallBannerAttachmentBoneIndices, SmallBannerAttachmentBoneIndices, SmallBannerAttachmentBoneIndices.Length);
            }
            CardName = template.CardName;
            SmallCardName = template.SmallCardName;
            CardClass = template.CardClass;
            CardArmor = template.CardArmor;
            RecruitmentPool = template.RecruitmentPool;
            RecruitmentCost = template.RecruitmentCost;
            UpkeepCost = template.UpkeepCost;
            PopulationCost = template.PopulationCost;
            MinEra = template.MinEra;
            MaxEra = template.MaxEra;
            UnitSetName = template.UnitSetName;
            Tags = template.Tags;
            MoveClass = template.MoveClass;
            MoraleClass = template.MoraleClass;
            NonCombat = template.NonCombat;
            IsMilitia = template.IsMilitia;
            HasMissiles = template.HasMissiles;
            HasLongOrVeryLongWeapons = template.HasLongOrVeryLongWeapons;
            IsNaval = template.IsNaval;
            StaticRequirements   = template.StaticRequirements;
            Requirements = template.Requirements;
            // Capabilities are rebuilt entry by entry, so changes to this list or its entries
            // leave the template's alone.
            Capabilities = new CapabilityList(template.Capabilities.Count);
            foreach (Capability cap in template.Capabilities)
                Capabilities.Add(new Capability(cap.Ability, cap.Level));
            MovementUnitType = template.MovementUnitType;
            DismountedUnitType = template.DismountedUnitType;
            movenemtUnitTypeName = template.movenemtUnitTypeName;
            dismountedUnitTypeName = template.dismountedUnitTypeName;
            CargoSize = template.CargoSize;
            MaxEmbarkedUnitSize = template.MaxEmbarkedUnitSize;
            MaxEmbarkedUnits = template.MaxEmbarkedUnits;
        }

        private void CopyElements(UnitType template)
        {
            // Clears first so the list holds exactly the template's elements, each indexed by its
            // position.
            Elements.Clear();
            for (int i = 0; i < template.Elements.Count; i++)
            {
                Elements.Add(new Element(template.Elements[i], this, i));
            }
        }

        /// <summary>
        /// Recomputes everything derived from elements and settings, including IsMilitia from the
        /// recruitment pool. It runs after reading and after every variant or import change, and
        /// needs at least one element with actors and a weapon class on every element.
        /// </summary>
        private void SetGeneratedData()
        {
            // Generate the total of numbers for all the elements
            NumElements = 0;
            foreach (Element e in Elements)
            {
                NumElements += e.Number;
            }

            // Generate internal data
            if (RecruitmentPool != null)
                IsMilitia = RecruitmentPool.IsPeasant;
            else
                IsMilitia = false;

            FirstShootingElement = Elements.Find(x => x.Projectile != null);
            HasMissiles = (FirstShootingElement != null);

            // True when any element can move and shoot.
            CanMoveAndShoot = Elements.Exists(x => x.CanMoveAndShoot);

            // Evasion and backward shooting are only ever set to true here, starting from false on
            // a new object.
            if (HasMissiles)
            {
                if (Category == UnitCategory.Cavalry || Category == UnitCategory.Chariot)
                    CanShootBackwards = CanEvade = true;
                else if (Category == UnitCategory.Infantry || Category == UnitCategory.Missile)
                {
                    if (Elements.TrueForAll(x=>x.Projectile !=null))
                        CanEvade = true;
                }
            }

            // Reads each element's weapon class terrain ID, so every element must have a weapon
            // class by now.
            HasLongOrVeryLongWeapons = Elements.Exists(x => x.WeaponClass.TerrainCombatClass.ID == "VeryLongWeapons" || x.WeaponClass.TerrainCombatClass.ID == "LongWeapons");
            IsNaval = (Elements[0].Type == ElementType.Ship);

            // Zero means unset: naval units stack 4 per tile, others 8.
            if (MaxUnitsInStack == 0)
            {
                MaxUnitsInStack = IsNaval ? 4 : 8;
            }

            // Leaders count as 1, cavalry and chariots as 2, naval units as int.MaxValue and
            // everything else as 1, whatever value was copied from a template.
            if (CardClass == UnitCardClass.Leader)
                CargoSize = 1;
            else if (Category == UnitCategory.Cavalry || Category == UnitCategory.Chariot)
                CargoSize = 2;
            else if (Category == UnitCategory.Naval)
                CargoSize = int.MaxValue;
            else
                CargoSize = 1;

            // Looked up in the first actor of the first element, giving -1 when the bone is not
            // found.
            if (MainBannerAttachmentBoneName != null)
                MainBannerAttachmentBoneIdx = Elements[0].Actors[0].Model.Skeleton.GetBoneIndex(MainBannerAttachmentBoneName);
            else
                MainBannerAttachmentBoneIdx = -1;
            // Every bone whose name starts with the small banner name gets a banner, in skeleton
            // order; a prefix matching no bone gives an empty array.
            if (SmallBannerAttachmentBoneName != null)
            {
                CoreSkeleton skel = Elements[0].Actors[0].Model.Skeleton;
                List<string> bones = new List<string>();
                foreach (string bn in skel.BoneNames)
                {
                    if (bn.StartsWith(SmallBannerAttachmentBoneName))
                        bones.Add(bn);
                }
                SmallBannerAttachmentBoneIndices = new int[bones.Count];
                for (int j = 0; j < SmallBannerAttachmentBoneIndices.Length; j++)
                    SmallBannerAttachmentBoneIndices[j] = skel.GetBoneIndex(bones[j]);
            }

            // Only a strictly larger Number wins, so ties keep the earlier element: Numbers 2, 5,
            // 5 pick the element at index 1.
            int max = Elements[0].Number;
            MajorityElementType = Elements[0];
            if (Elements.Count > 1)
            {
                for (int i = 1; i < Elements.Count; i++)
                {
                    if (Elements[i].Number > max)
                    {
                        max = Elements[i].Number;
                        MajorityElementType = Elements[i];
                    }
                }
            }

        }
        /// <summary>
        /// Returns null when the model names no registered template and no Test type exists; the
        /// Test fallback follows Types enumeration order.
        /// </summary>
        private UnitType GetTemplateUnit(SoldierModel sm)
        {
            UnitType baseUnit = null;
            if (sm.TestUnitTemplateName != null)
            {
                baseUnit = GetFromID(sm.TestUnitTemplateName);
                if (baseUnit != null)
                    return baseUnit;
            }

            foreach (UnitType ut in Types.Values)
            {
                if (ut.Test)
                {
                    baseUnit = ut;
                    break;
                }
            }
            return baseUnit;
        }

        /// <summary>
        /// Only logs absent combat classes for the unit; it changes no data and does not stop
        /// loading.
        /// </summary>
        private void CheckValidity()
        {
            if (Elements.Exists(x => x.WeaponClass == null))
            {
                MyDebug.Error("Resources", "Unit type missing weapon class " + ID);
            }
            if (Elements.Exists(x => x.ArmorClass == null))
            {
                MyDebug.Error("Resources", "Unit type missing armour class " + ID);
            }
            if (Elements.Exists(x => x.ShieldClass == null))
            {
                MyDebug.Error("Resources", "Unit type missing shield class " + ID);
            }
            if (Elements.Exists(x => x.CombatSkillClass == null))
            {
                MyDebug.Error("Resources", "Unit type missing combat skill class " + ID);
            }
        }

        /// <summary>
        /// Resolves the stored substitute names against the full registry. A substitute needs at
        /// least as many elements as the unit, and a movement substitute must also share the same
        /// MoveClass object; failures are logged and leave the substitute field as it was.
        /// </summary>
        private static void FindSubstituteTypes()
        {
            foreach (UnitType ut in Types.Values)
            {
                if (ut.dismountedUnitTypeName != null)
                {
                    UnitType sub = GetFromID(ut.dismountedUnitTypeName);
                    if (sub != null)
                    {
                        if (sub.Elements.Count < ut.Elements.Count)
                        {
                            MyDebug.Error("Resources", "Substitute unit " + sub.ID + " has less element types than unit " + ut.ID);
                        }
                        else
                        {
                            ut.DismountedUnitType = sub;
                        }
                    }
                    else
                    {
                        MyDebug.Error("Resources", "Dismounted unit type  " + ut.dismountedUnitTypeName + " not found for unit " + ut.ID);
                    }
                }
                if (ut.movenemtUnitTypeName != null)
                {
                    UnitType sub = GetFromID(ut.movenemtUnitTypeName);
                    if (sub != null)
                    {
                        if (sub.Elements.Count < ut.Elements.Count)
                        {
                            MyDebug.Error("Resources", "Substitute unit " + sub.ID + " has less element types than unit " + ut.ID);
                        }
                        else if (sub.MoveClass != ut.MoveClass)
                        {
                            MyDebug.Error("Resources", "Movement unit " + sub.ID + " has different move class to unit " + ut.ID);
                        }
                        else
                        {
                            ut.MovementUnitType = sub;
                        }
                    }
                    else
                    {
                        MyDebug.Error("Resources", "Movement unit type  " + ut.movenemtUnitTypeName + " not found for unit " + ut.ID);
                    }
                }
            }
        }
    }
}
