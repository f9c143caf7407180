/*
 * Models one unit of soldiers: its owners, map position, element counts per element type,
 * experience and efficiency. Once CreateElements builds an ElementController per element, it also
 * runs the unit's orders and battle behaviour. The count arrays are the lasting record;
 * AddElements, ChangeUnitType, Merge and similar methods release built elements, edit the counts
 * and rebuild. Orders are ActionOrder entries that StartNextAction pops whenever LogicUpdate finds
 * no element still moving, and PlanMove turns a destination into wheels, advances and about-turns.
 * JoinedBattle creates the per-battle state that the casualty, engagement and morale methods need,
 * and PostBattle settles losses, experience and fatigue and then discards it.
 */
using System;
using Cydato;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;
using System.Text;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Avatars;
using UnityEngine;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Logging;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;

namespace Irrelevant.Assets.Scripts.CoreGame
{

    /// <summary>
    /// Fields left serializable form the saved state. The [NonSerialized] ones are runtime state,
    /// rebuilt after loading by OnLoadGame or on demand by CreateElements, JoinedBattle and the
    /// avatar methods. OrderKey exposes UniqueID for IOrderKey ordering.
    /// </summary>
    [Serializable]
    public class GameUnit : IOrderKey
    {       
        /// <summary>
        /// Length of the randomUses counter array. RecordRndUse indexes it directly, so a use
        /// number must lie from 0 to 6.
        /// </summary>
        private const int NUM_RANDOM_USES = 7;

        /// <summary>
        /// Set once in the constructor: from the creating player's item counter for save version 2
        /// and later, otherwise from the static nextUniqueID. It feeds element random seeds and the
        /// 32-frame stagger in LogicUpdate. It is also the tie-break that stops two engaged units
        /// from both counting the same fight for combat sound.
        /// </summary>
        public readonly int UniqueID;
        /// <summary>
        /// The constructor sets all three players to the same player, but they can diverge
        /// afterwards. CreatingPlayer picks ammunition in StartNewAction and OwningPlayer picks it
        /// in SelectAmmo. ControllingPlayer decides battle alliance, morale modifiers and which
        /// player is credited with killing a leader.
        /// </summary>
        public readonly Player CreatingPlayer; 
        public Player ControllingPlayer;
        public Player OwningPlayer; 

        /// <summary>
        /// The stack this unit belongs to. It is read for retreat positions, the formation row and
        /// column, the fallback leader, strength notifications and seed values.
        /// </summary>
        public UnitStack Stack;

        public int HomeSettlementID;

        /// <summary>
        /// Stored as a ushort cast of GameController.CurrentTurn, so turn numbers above 65535 wrap.
        /// </summary>
        public ushort TurnRecruited;


        /// <summary>
        /// Map square and world position are kept separately. The constructor derives WorldPos from
        /// the square, and SetPositionImmediate derives the square from the world position. Moves
        /// and marker updates change only WorldPos.
        /// </summary>
        public SPos MapPos;
        [NonSerialized]
        public Vector3 WorldPos;
        /// <summary>
        /// Facing in degrees: PlanMove adds 180 and takes % 360, and comparisons use
        /// Mathf.DeltaAngle.
        /// </summary>
        [NonSerialized]
        public float Facing;
        /// <summary>
        /// Width and depth of the formation, recomputed by UpdateFormationDimensions from
        /// LiveElementCounts. PlanMove uses them to choose between a simple and a pivoting move,
        /// and WithinAllowedRange uses an enemy's values to size its range test.
        /// </summary>
        public float FormationWidth;
        public float FormationDepth;
        /// <summary>
        /// Zero selects the Standard formation style; any other value selects the Extended style
        /// with that width limit (see ChangeFormation and SetNextFormation).
        /// </summary>
        public float MaxFormationWidth;
        [NonSerialized]
        public Bounds Bounds = new Bounds();

        /// <summary>
        /// Set when ReplaceInFormation loses or miscounts position marker elements. While it is
        /// set, Individuals units are aimed at and charged via their elements instead of WorldPos.
        /// CreateElements, SetPositionImmediate, PrepareForMPExecutionPhase and ResetFormation
        /// (when live elements remain) clear it.
        /// </summary>
        public bool PositionUncertain;

        public int EmbarkedOnUnitID = 0;
        public int StartedTurnEmbarkedOnID = 0;
        /// <summary>
        /// Units carried by this one. NumEmbarkedUnits treats null as none, and OnLoadGame recurses
        /// into each entry.
        /// </summary>
        public List<GameUnit> EmbarkedUnits;


        /// <summary>
        /// OriginalUnitType stays fixed from construction. ChangeUnitType measures element exchange
        /// rates against it, so converting back to it reverses an earlier scaling.
        /// </summary>
        public UnitType UnitType;
        public UnitType OriginalUnitType;
        /// <summary>
        /// ElementCounts is how many element objects exist per type, which is the slots used in
        /// Elements. LiveElementCounts drops the moment an element dies in battle. PostBattle
        /// brings ElementCounts down to match, and ElementValidityCheck expects the two to be equal
        /// outside battle.
        /// </summary>
        public int[] ElementCounts;
        public int[] LiveElementCounts;
        [NonSerialized]
        public int[] ElementBaseIndices;
        [NonSerialized]
        public int NumElementsFullStrength;        
        [NonSerialized]
        public ElementController[] Elements; // may have empty spaces in between (but will always be count length at full strength)

        /// <summary>
        /// When true, element type 0 is the leader. RecoverElements, ChangeUnitType, CheckMorale
        /// and NotifyElementDied treat index 0 and Elements[0] specially.
        /// </summary>
        public bool HasLeader;
        [NonSerialized]
        public bool HasSoldierAvatars;
        /// <summary>
        /// Last ordered end position. CreateElements reissues it as a move if the unit is not
        /// already standing there with that facing.
        /// </summary>
        [NonSerialized]
        public Position Destination;
        /// <summary>
        /// Keeps GraphicUpdate polling elements. It is rebuilt on each graphic update as the OR of
        /// every element's result.
        /// </summary>
        [NonSerialized]
        public bool StillMovingGraphically;
        /// <summary>
        /// While false, LogicUpdate pulls the next queued order. The element logic updates set it
        /// back to true while any element is still busy.
        /// </summary>
        [NonSerialized]
        public bool StillMovingLogically;

        /// <summary>
        /// CurrentAction labels what the unit as a whole is doing. SecondaryAction is
        /// UnitAction.Num when none is running, and StartSecondaryAction accepts only Shoot.
        /// </summary>
        public UnitAction CurrentAction;
        public UnitAction SecondaryAction { get; private set; }


        /// <summary>
        /// Losses and flags for the whole turn. The first JoinedBattle creates it, and PostBattle
        /// leaves it in place when it discards the per-battle data, so several battles add up.
        /// RecoverElements reads it afterwards.
        /// </summary>
        [NonSerialized]
        public TurnBattleData WholeTurnBattleData;


        public UnitBattlePlan BattlePlan = UnitBattlePlan.Attack;
        /// <summary>
        /// 0x80 marks an unset slot. JoinedBattle replaces it with the unit's row and column in the
        /// stack formation the first time it fights a non-quick battle outside a settlement.
        /// </summary>
        public byte PreferredFormationRow;
        public byte PreferredFormationPos;
        
        [NonSerialized]
        private DynamicSoundSource battleSound;
        [NonSerialized]
        private int combatSoundSize;
        [NonSerialized]
        private AnimSet.AnimAction currentMoveSoundSpeed = AnimSet.AnimAction.Num; 
        [NonSerialized]
        private List<DynamicSoundSource> movementSounds;

        /// <summary>
        /// Per-use random counters for multiplayer debugging; null until allocated.
        /// </summary>
        private int[] randomUses;

        [NonSerialized]
        private UnitAvatar _Avatar;
        /// <summary>
        /// Key returned by SoldierModelManager.AddAvatarSet in CreateSoldierAvatars, handed back to
        /// RemoveAvatarSet when the soldier avatars are released.
        /// </summary>
        [NonSerialized]
        private int avatarSetKey;

        /// <summary>
        /// controller exists only while elements do. specialController is created only for
        /// multi-block formations of artillery or naval units, and it is dropped together with
        /// controller.
        /// </summary>
        [NonSerialized]
        private DrillControllerBase controller;
        [NonSerialized]
        private SpecialUnitControllerBase specialController;

        /// <summary>
        /// Pending orders, consumed from the front by StartNextAction. CreateElements and
        /// OnLoadGame replace it with a new empty list.
        /// </summary>
        [NonSerialized]
        List<ActionOrder> actionQueue;
        /// <summary>
        /// Round-robin cursor shared by CombatUpdate and UpdateFleeing. nextTypeToCheck is an
        /// element type and nextToCheck is an index within that type.
        /// </summary>
        [NonSerialized]
        private int nextToCheck;
        [NonSerialized]
        private int nextTypeToCheck;

        /// <summary>
        /// Set when the formation width or style changes without a move. The next SetDestination
        /// then resets the formation and advances straight instead of planning wheels.
        /// </summary>
        [NonSerialized]
        private bool formationChangedSinceLastMove;

        /// <summary>
        /// Logic frame of the most recent combat update, or 0 when none. LogicUpdate reforms an
        /// idle unit in battle once more than about 60 frames have passed since then. It clears the
        /// value when that FormUp ends, which stops further reforms.
        /// </summary>
        [NonSerialized]
        private int lastTimeInCombat;

        #region BattleData
        /// <summary>
        /// Null outside battle. The wrapper properties below then return null, zero, false or
        /// MoraleState.Ok, and their setters ignore the assignment.
        /// </summary>
        [NonSerialized]
        BattleData CurrentBattleData;

        /// <summary>
        /// Everything that lives only for one battle; JoinedBattle creates it and PostBattle drops
        /// it.
        /// </summary>
        class BattleData
        {            
            public GameUnit TargetUnit;
            public GameUnit SecondaryTarget;
            public BuildingCollisionObject TargetObject; // either TargetUnit or TargetObject could be set, not both

            /// <summary>
            /// Alliance ID from the battle instance. Outside battle the wrapper returns 0, and the
            /// battle report is told BattleAlliance != 0.
            /// </summary>
            public int BattleAlliance;
            public MoraleRules.MoraleState Morale;
            /// <summary>
            /// LostThisBattle feeds NumLiveElements and the morale stress. killedThisBattle counts
            /// kills of other alliances and drives experience in PostBattle.
            /// </summary>
            public ushort LostThisBattle;
            public ushort killedThisBattle;
            /// <summary>
            /// CloseToEnemy is refreshed every 32 frames and forced true while fighting.
            /// AnyInCombat tracks whether engagedUnits has any record. AllReadyToFire is recomputed
            /// each frame while the unit shoots.
            /// </summary>
            public bool CloseToEnemy;            
            public bool AnyInCombat;
            public bool AllReadyToFire;         
            /// <summary>
            /// Set by StartNextAction when a fleeing unit runs out of queued waypoints.
            /// </summary>
            public bool FledBattle;
            public Leader BattleLeader;
            public bool InsideSettlement;
            public bool OnSoldierGrid;

            public int Fatigue;

            /// <summary>
            /// Frame a Charge order started. LogicUpdate turns the unit's action label back to Idle
            /// more than 75 frames later.
            /// </summary>
            public int ChargeStartFrame;
            /// <summary>
            /// soldierGrid and engagedUnits are set together, and only for battles that are not
            /// quick battles.
            /// </summary>
            public SoldierGridManager soldierGrid;
            public BattleInstance currentBattle;
            public List<EngagedUnit> engagedUnits;

            /// <summary>
            /// Set by PokeCombat so FindTargetElementInUnit accepts enemies without the formation
            /// range test; cleared by ReformAt.
            /// </summary>
            public bool ignoreFormationWhenFindingTargets;
            
            public BattleData() { }

            /// <summary>
            /// Picks the enemy unit with the most of this unit's elements attacking it. max starts
            /// at -1, so a record with zero attackers still beats nothing. Ties keep the earlier
            /// record, and an empty list gives null. It iterates engagedUnits, which exists only in
            /// non-quick battles.
            /// </summary>
            public GameUnit GetEnemyMostHeavilyEngaged()
            {
                GameUnit u = null;
                int max = -1;
                foreach ( EngagedUnit eu in engagedUnits)
                {
                    if (eu.NumOwnAttacking > max)
                    {
                        u = eu.Unit;
                        max = eu.NumOwnAttacking;
                    }
                }
                return u;
            }
            /// <summary>
            /// Number of this unit's elements attacking tu, or 0 when there is no engagement record
            /// for it.
            /// </summary>
            public int GetNumFighting(GameUnit tu)
            {
                EngagedUnit eu = engagedUnits.Find((x) => x.Unit == tu);
                if (eu == null)
                    return 0;
                return eu.NumOwnAttacking;
            }
        }
        #endregion

        #region TurnData

        /// <summary>
        /// Per-turn casualty record. Its array is sized by ElementCounts.Length at creation.
        /// </summary>
        public class TurnBattleData
        {
            /// <summary>
            /// Losses per element type across the turn. RecoverElements regenerates from these and
            /// zeroes the leader's entry when the leader survives.
            /// </summary>
            public short[] ElementsLostInTurn;
            public bool LostReadinessInBattle;
            /// <summary>
            /// LostElementsThisTurn gates RecoverElements. LostElementSinceReform is raised on each
            /// death and cleared by reforming, repositioning or ResetFormation.
            /// </summary>
            public bool LostElementsThisTurn;
            public bool LostElementSinceReform;
            /// <summary>
            /// Controlling player of the first known enemy that killed the leader element.
            /// RecoverElements uses it to decide between capture and death.
            /// </summary>
            public Player KilledLeader;
            public TurnBattleData(GameUnit gu)
            {
                ElementsLostInTurn = new short[gu.ElementCounts.Length];
            }  
        }
        #endregion        

        


        /// <summary>
        /// Builds a full-strength unit: every element type starts at its full Number, and slots are
        /// laid out type after type. Position, turn and players come from the arguments. Element
        /// objects are not created here; CreateElements does that later.
        /// </summary>
        public GameUnit(Player p, UnitType ut, SPos pos, int homeSettlementID)
        {
            // Save version 2 and later take IDs from the player's counter; older saves use the
            // global static counter.
            if (GameData.Current.SaveGameVersion >= 2)
            {
                UniqueID = p.GetUniqueItemID();
            }
            else
            {
                UniqueID = nextUniqueID++;
            }
            CreatingPlayer = p;
            OwningPlayer = p;
            ControllingPlayer = p;
     

            MapPos = pos;
            WorldPos = SMap.SquareToWorld(pos);
            TurnRecruited = (ushort) GameController.CurrentTurn;
            HomeSettlementID = homeSettlementID;

            UnitType = ut;
            OriginalUnitType = ut;
            ElementCounts = new int[ut.Elements.Count];
            LiveElementCounts = new int[ut.Elements.Count];
            ElementBaseIndices = new int[ut.Elements.Count];
            // Lays out slots type after type. Numbers of 1 and 40 give base indices 0 and 1, and
            // index ends at 41, which becomes both the existing count and the full strength.
            int index = 0;
            for (int i = 0; i < ut.Elements.Count; i++)
            {
                ElementCounts[i] = LiveElementCounts[i] = ut.Elements[i].Number;
                ElementBaseIndices[i] = index;
                index += ut.Elements[i].Number;
            }
            NumExistingElements = index;
            NumElementsFullStrength = index;

            
            // Depends on LiveElementCounts being filled above, because dimensions come from the
            // live counts.
            UpdateFormationDimensions();            
            // 0x80 marks the preferred row and column as not yet chosen.
            PreferredFormationRow = 0x80;
            PreferredFormationPos = 0x80;
            ExperiencePoints = ExperienceLevel = 0;
            CurrentEfficiency = 1.0f;

            // Num stands for no secondary action.
            SecondaryAction = UnitAction.Num;
        }


        private GameUnit()
        {
        }


        /// <summary>
        /// Used only for units built under save versions below 2. SaveGame and LoadGame save and
        /// restore it.
        /// </summary>
        private static int nextUniqueID = 1;
        public int OrderKey
        {
            get { return UniqueID; }
        }

        /// <summary>
        /// World x and z become 2D x and y; every 2D position in this class uses that mapping.
        /// </summary>
        public Vector2 WorldPos2
        {
            get { return new Vector2(WorldPos.x, WorldPos.z); }
        }

        public Vector2 FacingVector
        {
            get { return GameUtils.FacingToVec2(Facing); }
        }

        public int NumEmbarkedUnits
        {
            get { return EmbarkedUnits == null ? 0 : EmbarkedUnits.Count; }
        }

        /// <summary>
        /// Elements that exist, as objects or as counts. In-battle deaths reduce it only when
        /// PostBattle settles the losses.
        /// </summary>
        public int NumExistingElements { get; private set; }


        /// <summary>
        /// Existing elements minus this battle's losses: 40 existing with 3 lost gives 37. Outside
        /// battle LostThisBattle is 0, so the value equals NumExistingElements.
        /// </summary>
        public int NumLiveElements
        {
            get
            {
                int numexist = NumExistingElements;
                return numexist - LostThisBattle;
            }
        }

        /// <summary>
        /// Hidden units are not put on the soldier grid in JoinedBattle and cannot start secondary
        /// actions.
        /// </summary>
        public bool Hidden { get; set; }    
    
        public byte ExperienceLevel { get; private set; }
        public byte ExperiencePoints { get; private set; }
        /// <summary>
        /// Kept within 0 to 1 by AddEfficiency. Merge averages it by element count, and PostBattle
        /// lowers it by fatigue.
        /// </summary>
        public float CurrentEfficiency { get; private set; }

        public UnitAvatar Avatar
        {
            get { return _Avatar; }
            private set { _Avatar = value; }
        }

        /// <summary>
        /// Idle and shooting units count as stationary.
        /// </summary>
        public bool IsStationary
        {
            get { return CurrentAction == UnitAction.Idle || CurrentAction == UnitAction.Shoot; }
        }

        /// <summary>
        /// These accessors read through CurrentBattleData, so outside battle they yield null, 0,
        /// false or MoraleState.Ok, and their setters do nothing.
        /// </summary>
        public SoldierGridManager SoldierGrid
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.soldierGrid; }
        }

        private SoldierGridManager soldierGrid
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.soldierGrid; }
        }

        private BattleInstance currentBattle
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.currentBattle; }
        }

        private List<EngagedUnit> engagedUnits
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.engagedUnits; }
        }

        private bool ignoreFormationWhenFindingTargets
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.ignoreFormationWhenFindingTargets; }
        }

        public GameUnit TargetUnit
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.TargetUnit; }
            set { if (CurrentBattleData != null) CurrentBattleData.TargetUnit = value; }
        }
        public GameUnit SecondaryTarget
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.SecondaryTarget; }
            set { if (CurrentBattleData != null) CurrentBattleData.SecondaryTarget = value; }
        }

        /// <summary>
        /// Read-only here. The shoot methods and StartNewAction write
        /// CurrentBattleData.TargetObject directly.
        /// </summary>
        public BuildingCollisionObject TargetObject
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.TargetObject; }            
        }
        

        public int BattleAlliance
        {
            get { return CurrentBattleData == null ? 0 : CurrentBattleData.BattleAlliance; }
        }

        public MoraleRules.MoraleState Morale
        {
            get { return CurrentBattleData == null ? MoraleRules.MoraleState.Ok : CurrentBattleData.Morale; }
        }

        
        public ushort LostThisBattle
        {
            get { return CurrentBattleData == null ? (ushort) 0 : CurrentBattleData.LostThisBattle; }
        }

        public ushort killedThisBattle
        {
            get { return CurrentBattleData == null ? (ushort) 0 : CurrentBattleData.killedThisBattle; }
        }
        public bool CloseToEnemy
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.CloseToEnemy; }
        }
        public bool AnyInCombat
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.AnyInCombat; }
        }

        public bool AllReadyToFire
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.AllReadyToFire; }
        }

        public bool FledBattle
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.FledBattle; }
        }

        public Leader BattleLeader
        {
            get { return CurrentBattleData == null ? null : CurrentBattleData.BattleLeader; }
        }

        public bool InsideSettlement
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.InsideSettlement; }
            set { if (CurrentBattleData != null) CurrentBattleData.InsideSettlement = value; }
        }

        public bool OnSoldierGrid
        {
            get { return CurrentBattleData == null ? false : CurrentBattleData.OnSoldierGrid; }
        }

        /// <summary>
        /// Per-turn views that return null or false until JoinedBattle has created
        /// WholeTurnBattleData.
        /// </summary>
        public short[] ElementsLostInTurn
        {
            get { return WholeTurnBattleData == null ? null : WholeTurnBattleData.ElementsLostInTurn; }
        }
        public bool LostElementSinceReform
        {
            get { return WholeTurnBattleData == null ? false : WholeTurnBattleData.LostElementSinceReform; }
        }

        //for selection
        public void CreateAvatar(StackAvatar sa)
        {
            // Flashing flags are applied right after allocation, so the new avatar shows the
            // current morale.
            Avatar = UnitAvatar.Allocate(this, sa);
            UpdateAvatarForMorale();
        }
             
      
        /// <summary>
        /// Releases the soldier avatars before the unit avatar; each step is skipped when there is
        /// nothing to release.
        /// </summary>
        public void ReleaseAvatar()
        {
            if (HasSoldierAvatars)
                ReleaseSoldierAvatars();
            if (Avatar != null)
            {                
                UnitAvatar.Release(Avatar);
                Avatar = null;
            }  
        }

        public void ReleaseSoldierAvatars()
        {
            // Each element avatar is released, then the whole set is removed from the model
            // manager by its key. StillMovingGraphically is cleared so GraphicUpdate stops polling
            // elements that no longer have avatars.
            MyDebug.Assert(HasSoldierAvatars == true, LogTag.Units, "Releaseing Soldier avatars when they don't exist");
            foreach (ElementController el in Elements)
            {
                if (el != null && el.Avatar != null)
                    el.ReleaseAvatar();
            }
            SoldierModelManager.RemoveAvatarSet(avatarSetKey);
            HasSoldierAvatars = false;
            StillMovingGraphically = false;  
        }      
      

        /// <summary>
        /// Naval units take the limited apparent height and other units the wading apparent height,
        /// at the unit's x and z.
        /// </summary>
        public Vector3 GetApparentWorldPos()
        {
            float y = UnitType.IsNaval ?
                              HeightMapManager.GetApparentLimitedHeightAtPoint(WorldPos.x, WorldPos.z) :
                              HeightMapManager.GetApparentWadingHeightAtPoint(WorldPos.x, WorldPos.z);
            return new Vector3(WorldPos.x, y, WorldPos.z);
        }

        
        /// <summary>
        /// Builds one ElementController per counted element in its type's slot range, then the
        /// drill controller, its layout and any special controller. That order matters because
        /// CreateSpecialController reads controller.Formation. Asserts that elements do not already
        /// exist, so callers release first.
        /// </summary>
        public void CreateElements()
        {
            MyDebug.Assert(Elements == null, LogTag.Units, "Creating elements when they already exist");
            Elements = new ElementController[NumElementsFullStrength];

            for (int i = 0; i < UnitType.Elements.Count; i++)
            {
                UnitType.Element el = UnitType.Elements[i];
                int baseIndex = ElementBaseIndices[i];
                for (int j = 0; j < ElementCounts[i]; j++)
                {
                    // If a type's count would run past the array end, the count is cut and
                    // creation of that type stops, so later loops over the counts stay inside the
                    // array.
                    if (j + baseIndex >= Elements.Length)
                    {
                        ElementCounts[i] = Elements.Length - 1 - baseIndex;
                        break;
                    }
                    ElementController el2 = ElementController.Create(this, el, j);
                    Elements[j + baseIndex] = el2;
                }
            }      
            // A new queue, so orders queued before a release are not kept.
            actionQueue = new List<ActionOrder>();
            CreateController();
            controller.LayoutFormation();
            CreateSpecialController();

            
            formationChangedSinceLastMove = false;

            PositionUncertain = false;
            nextToCheck = nextTypeToCheck = 0;

            UpdateBounds();
            // If the stored destination differs from the current position or facing, the move is
            // reissued so the new elements walk there. Units that are static in battle are
            // excluded.
            if (Destination != null  && (Destination.Pos2 != WorldPos2 || Destination.Facing != Facing) && !UnitType.IsStaticInBattle)
            {
                SetDestination(Destination);
            }
        }

        /// <summary>
        /// Drops the controller first, letting it clean up through OnRelease, then the soldier
        /// avatars, then the element array. The count arrays and NumExistingElements are untouched,
        /// so CreateElements can rebuild the same unit.
        /// </summary>
        public void ReleaseElements()
        {            
            if (controller != null)
            {
                controller.OnRelease();
                controller = null;
                specialController = null;
            }

            if (Elements != null)
            {
                if (HasSoldierAvatars)
                    ReleaseSoldierAvatars();
                Elements = null;
            }
        }        

        /// <summary>
        /// Run with a chance of 0 or more; returns true when any element came back. A wounded
        /// leader is tested first. If the leader does not survive, the leader is killed or captured
        /// and nothing else is recovered.
        /// </summary>
        public bool RecoverElements(float recoveryChance)
        {
            if (WholeTurnBattleData == null)
                return false;
            if (WholeTurnBattleData.LostElementsThisTurn == false)
                return false;

            int[] numtorecover = null;
            // check for leader recovery
            if (HasLeader && ElementsLostInTurn[0] != 0)
            {
                // Leader loss is recorded at index 0. A survival restores that one element and
                // zeroes the entry, so the loop below cannot recover it again.
                Leader leader = Leader.GetLeader(this);
                // Counts as an assassination when an enemy player killed the leader and
                // StackHelper.MayCapture allows that player to capture it.
                bool wasAssassinated = (WholeTurnBattleData.KilledLeader != null) &&
                        StackHelper.MayCapture(leader, WholeTurnBattleData.KilledLeader);

                bool survives = leader.CheckRecoversFromWound(wasAssassinated);
                if (survives)
                {
                    if (numtorecover == null)
                        numtorecover = new int[ElementsLostInTurn.Length];
                    numtorecover[0] = 1;
                    ElementsLostInTurn[0] = 0;
                }
                else
                {
                    if (WholeTurnBattleData.KilledLeader != null)
                        StackHelper.KillOrCaptureLeader(this, WholeTurnBattleData.KilledLeader, false);
                    else
                        leader.DiesInBattle();
                    return false;
                }
            }

            // Each type regenerates losses times chance, and the fractional part is a random
            // chance of one more. Seven lost at 0.3 gives 2.1, so 2 come back, or 3 when the
            // random float falls below 0.1.
            if (recoveryChance > 0.0f)
            {
                for (int i = 0; i < ElementsLostInTurn.Length; i++)
                {
                    float wouldRegen = ElementsLostInTurn[i] * recoveryChance;
                    int regenNum = Mathf.FloorToInt(wouldRegen);
                    float fract = wouldRegen - regenNum;
                    if (GameController.GameRandom.NextFloat() < fract)
                    {
                        regenNum++;
                    }
                    if (regenNum > 0)
                    {
                        if (numtorecover == null)
                            numtorecover = new int[ElementsLostInTurn.Length];
                        numtorecover[i] = regenNum;
                    }
                }
            }
            // numtorecover stays null when nothing comes back, which also decides the return
            // value.
            if (numtorecover != null)
                AddElements(numtorecover);
            return numtorecover != null;
        }

        /// <summary>
        /// Adds recovered elements per type. Built elements are released first and rebuilt
        /// afterwards, because the element array reflects the counts at the time it was created.
        /// </summary>
        public void AddElements(int[] numToRecover)
        {
            bool needelements = Elements != null;
            if (Elements != null)
                ReleaseElements();

            for (int i = 0; i < numToRecover.Length; i++)
            {
                int numtoadd = numToRecover[i];
                // Caps each type at its full Number: 38 live of 40 with 5 to add logs an error and
                // adds only 2.
                if (LiveElementCounts[i] + numtoadd > UnitType.Elements[i].Number)
                {
                    MyDebug.Error(LogTag.Units, "Recovering more elements than were in original. Index " + i + " " + ToString());
                    numtoadd = UnitType.Elements[i].Number - LiveElementCounts[i];
                }
                LiveElementCounts[i] += numtoadd;
                ElementCounts[i] += numtoadd;
                NumExistingElements += numtoadd;
            }
            if (needelements)
                CreateElements();
        }

        /// <summary>
        /// Converts one element from type fromIndex to type toIndex. It refuses when the source has
        /// none or the target is already full. Base indices are left as they were.
        /// </summary>
        public void SwitchElementType(int fromIndex, int toIndex)
        {
            if (LiveElementCounts[fromIndex] == 0 || ElementCounts[fromIndex] == 0)
            {
                MyDebug.Error(LogTag.Units, "Attempting to switch element type when there are no elements " + ToString());
                return;
            }
            if (LiveElementCounts[toIndex] >= UnitType.Elements[toIndex].Number)
            {
                MyDebug.Error(LogTag.Units, "Attempting to switch element to type that has full complement " + ToString());
                return;
            }

            bool needelements = Elements != null;
            if (Elements != null)
                ReleaseElements();

            --LiveElementCounts[fromIndex];
            --ElementCounts[fromIndex];

            ++LiveElementCounts[toIndex];
            ++ElementCounts[toIndex];

            if (needelements)
                CreateElements();                
        }

        /// <summary>
        /// Removes up to numToRemove elements of one type between battles, clamped to what exists.
        /// A zero result returns before any release, so built elements stay as they are.
        /// </summary>
        public void RemoveElementsOutsideBattle(int elementIndex, int numToRemove)
        {
            if (numToRemove > ElementCounts[elementIndex])
                numToRemove = ElementCounts[elementIndex];
            if (numToRemove == 0)
                return;

            bool needelements = Elements != null;
            if (Elements != null)
                ReleaseElements();

            ElementCounts[elementIndex] -= numToRemove;
            LiveElementCounts[elementIndex] -= numToRemove;
            NumExistingElements -= numToRemove;

            if (needelements)
                CreateElements();                
        }
        
        /// <summary>
        /// Slot of el in Elements: its type's base index plus its index within the type.
        /// </summary>
        public int GetOverallElementIndex(ElementController el)
        {
            int index = UnitType.Elements.IndexOf(el.Element);
            return ElementBaseIndices[index] + el.Index;
        }

        /// <summary>
        /// Seeds each existing element from the turn, stack ID, unit ID and slot. Turn 3, stack 2
        /// and unit 5 give 30000 + 2000 + 500 = 32500, and slot 1 gets 32501. Any process with the
        /// same turn and IDs therefore derives the same seeds.
        /// </summary>
        public void ResetElementRandomSeeds()
        {
            if (Elements == null)
                return;

            uint basecount = (uint) ( GameController.CurrentTurn * 10000 + Stack.UniqueID * 1000 + UniqueID * 100);

            for (int i = 0; i < UnitType.Elements.Count; i++)
            {
                int baseindex = ElementBaseIndices[i];
                for (int j = 0; j < ElementCounts[i]; j++)
                {
                    if (Elements[j + baseindex ] == null)
                        continue;
                    Elements[j + baseindex ].SetRandomSeed((uint)(baseindex + j + basecount));
                }
            }
        }    
        

        /// <summary>
        /// Clears queued orders, sets Idle and makes every live element drop its action.
        /// actionQueue must already exist, which CreateElements or OnLoadGame ensures.
        /// </summary>
        public void ResetElementAndUnitActions()
        {
            actionQueue.Clear();
            CurrentAction = UnitAction.Idle;
            if (Elements == null)
                return;
            foreach (ElementController el in Elements)
            {
                if (el != null && el.Alive)
                    el.ClearAction(true);
            }
        }

        /// <summary>
        /// Creates elements first if needed and gives each existing element a consecutive sprite
        /// index from firstSpriteIndex. All their avatars are then registered as one set and mini
        /// banners are added to the unit avatar. Avatar must exist whenever CalcNumberOfMiniBanners
        /// returns a non-zero count.
        /// </summary>
        public void CreateSoldierAvatars(SoldierSpriteManager.StackSpriteHolder ssh, int firstSpriteIndex)
        {
            MyDebug.Assert(!HasSoldierAvatars, LogTag.Units, "Creating soldier avatars for unit that has them already");
            
            if (Elements == null)
                CreateElements();

            int spriteindex = firstSpriteIndex;
            foreach (ElementController el in Elements)
            {
                if (el != null)
                {
                    el.CreateAvatar(ssh, spriteindex++);
                }
            }
            // Two further passes size and fill the avatar array, skipping null slots.
            int count = 0;
            foreach (ElementController el in Elements)
            {
                if (el != null)
                    count++;                   
            }
            AvatarBase[] avatars = new AvatarBase[count];
            int index = 0;
            foreach (ElementController el in Elements)
            {
                if (el != null)
                    avatars[index++] = el.Avatar;
            }
            avatarSetKey = SoldierModelManager.AddAvatarSet(avatars);

            int numBanners = CalcNumberOfMiniBanners();
            if (numBanners != 0)
                Avatar.CreateMiniBanners(numBanners);
            HasSoldierAvatars = true;
            StillMovingGraphically = true;
        }
        
        /// <summary>
        /// Passes a sprite page request to each element avatar, except while the stack avatar is
        /// releasing its sprites.
        /// </summary>
        internal void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req)
        {
            if (!HasSoldierAvatars)
                return;
            if (Avatar != null && Avatar.StackAvatar.ReleasingSprites)
                return;

            foreach (ElementController el in Elements)
            {
                if (el != null && el.Avatar != null)
                    el.PromptRerequestSpritePage(req);
            }
        }

        /// <summary>
        /// Places the unit at p at once. Orders stop, the map square follows the new world
        /// position, and built elements are laid out in formation there. Reform and movement flags
        /// are cleared, so nothing replays the old move.
        /// </summary>
        internal void SetPositionImmediate(Position p)
        {
            StopCurrentAction(false);
            if (actionQueue != null)
                actionQueue.Clear();
            CurrentAction = UnitAction.Idle;

            MapPos = SMap.WorldToSquare(p.Pos3.x, p.Pos3.z);
            WorldPos = p.Pos3;          
            Facing = p.Facing;
            if (Elements != null)
            {
                controller.SetDimensions();
                controller.LayoutFormation();
                PositionUncertain = false;
                nextToCheck = nextTypeToCheck = 0;
            }
            UpdateBounds();
            StillMovingGraphically = StillMovingLogically = false;
            if (WholeTurnBattleData != null)
                WholeTurnBattleData.LostElementSinceReform = false;
            formationChangedSinceLastMove = false;
            
            if (Avatar != null)
                Avatar.UpdateBannerPositions();
        }

        /// <summary>
        /// Resets to a known state before the multiplayer execution phase: empty queue, Idle,
        /// element actions cleared and seeds recalculated. Seeds are reset again after ClearAction,
        /// so they end at the turn-derived values. Elements must exist, because the loop reads
        /// Elements.Length.
        /// </summary>
        public void PrepareForMPExecutionPhase()
        {
            actionQueue.Clear();
            CurrentAction = UnitAction.Idle;

            ResetElementRandomSeeds();

            for (int i = 0; i < Elements.Length; i++)
            {
                if (Elements[i] != null)
                    Elements[i].ClearAction(false);
            }
            ResetElementRandomSeeds();

            UpdateBounds();
            PositionUncertain = false;
            StillMovingGraphically = StillMovingLogically = false;
            formationChangedSinceLastMove = false;
        }

        /// <summary>
        /// True only when p matches WorldPos and Facing exactly and the controller reports every
        /// element placed at p. Without a controller the result is false.
        /// </summary>
        public bool CheckAllElementsInPositon(Position p)
        {
            if (p.Pos3 != WorldPos || p.Facing != Facing)
                return false;
            if (controller != null)
                return controller.CheckAllElementsInPositionedAt(p);            
            return false;
        }

        /// <summary>
        /// The controller reset runs only while live elements remain; the reform flags are cleared
        /// either way.
        /// </summary>
        public void ResetFormation()
        {
            if (NumLiveElements > 0)
            {

                if (controller != null)
                    controller.ResetFormation();                
                PositionUncertain = false;
            }
            if (WholeTurnBattleData != null)
                WholeTurnBattleData.LostElementSinceReform = false;            
            formationChangedSinceLastMove = false;
        }

        public void SetStandardFormation()
        {
            SetNextFormation(0.0f);        
        }

        /// <summary>
        /// A width of 0 selects the standard style. OnFormationChanged runs only when the style or
        /// width actually differs, and then formationChangedSinceLastMove makes the next
        /// SetDestination rebuild the formation before moving. Without a controller only
        /// MaxFormationWidth is stored.
        /// </summary>
        public void SetNextFormation(float newWidth)
        {
            MaxFormationWidth = newWidth;
            if (controller != null)
            {
                if (newWidth == 0.0f)
                {
                    if (controller.FormationStyle != Formation.FormationStyle.Standard)
                    {
                        controller.OnFormationChanged();
                        formationChangedSinceLastMove = true;
                    }
                }
                else 
                {
                    if (controller.MaxFormationWidth != newWidth)
                    {
                        controller.OnFormationChanged();
                        formationChangedSinceLastMove = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// Switches to newType, resizing the count arrays when the number of types differs. When
        /// the exchange rate is not 1, counts are multiplied by it when leaving the original type
        /// and divided back when returning, and slots are relaid from the new live counts. With a
        /// rate of 1 the counts carry over, and any new trailing types start at zero.
        /// </summary>
        public void ChangeUnitType(UnitType newType)
        {
            bool needelements = Elements != null;
            if (Elements != null)
                ReleaseElements();

            if (ElementCounts.Length != newType.Elements.Count)
            {
                Array.Resize(ref ElementCounts, newType.Elements.Count);
                Array.Resize(ref LiveElementCounts, newType.Elements.Count);
                Array.Resize(ref ElementBaseIndices, newType.Elements.Count);
            }



            // The rate is measured from OriginalUnitType: to newType when leaving it, and to the
            // current type when returning to it.
            int exchrate = newType == OriginalUnitType ? OriginalUnitType.GetElementExchangeRate(UnitType) : OriginalUnitType.GetElementExchangeRate(newType);
            UnitType = newType;
            if (exchrate != 1)
            {
                if (UnitType != OriginalUnitType)
                {
                    // Leaving the original type multiplies everything. Live counts [1, 10] with a
                    // leader at rate 3 become [3, 30], then the extra leader copies move to type
                    // 1, giving [1, 32]; full strength is tripled too.
                    NumElementsFullStrength *= exchrate;
                    for (int i = 0; i < LiveElementCounts.Length; i++)
                    {
                        LiveElementCounts[i] *= exchrate;
                    }
                    if (HasLeader && LiveElementCounts[0] > 0)
                    {                        
                        LiveElementCounts[1] += (LiveElementCounts[0] - 1);
                        LiveElementCounts[0] = 1;
                    }
                    int index = 0;
                    for (int i = 0; i < ElementCounts.Length; i++)
                    {
                        ElementBaseIndices[i] = index;
                        ElementCounts[i] = LiveElementCounts[i];
                        index += ElementCounts[i];
                    }
                    NumExistingElements = index;
                }
                else
                {

                    // Returning divides with rounding up. [1, 32] at rate 3 first becomes [3, 30]
                    // by reclaiming the leader's copies. Then (3 + 2) / 3 = 1 and (30 + 2) / 3 =
                    // 10 restore [1, 10], and full strength is divided by 3.
                    NumElementsFullStrength /= exchrate;
                    if (HasLeader && LiveElementCounts[0] > 0)
                    {
                        LiveElementCounts[1] -= (exchrate - 1);
                        if (LiveElementCounts[1] < 0)
                            LiveElementCounts[1] = 0;
                        LiveElementCounts[0] = exchrate;
                    }
                    int befroundup = exchrate - 1;
                    for (int i = 0; i < LiveElementCounts.Length; i++)
                    {
                        LiveElementCounts[i] = (LiveElementCounts[i] + befroundup) / exchrate;
                    }
                    int index = 0;
                    for (int i = 0; i < ElementCounts.Length; i++)
                    {
                        ElementBaseIndices[i] = index;
                        ElementCounts[i] = LiveElementCounts[i];
                        index += ElementCounts[i];
                    }
                    NumExistingElements = index;
                }                
            }
            // An empty result is only logged; the conversion still stands.
            if (NumExistingElements == 0)
                MyDebug.Error(LogTag.Units, "No elements after conversion " + ToString());
            if (needelements)
                CreateElements();
            // Dimensions follow the new type and counts whether or not elements were rebuilt.
            UpdateFormationDimensions();
        }          

        /// <summary>
        /// Absorbs other's live elements. Experience and efficiency become averages weighted by
        /// existing element counts. Thirty elements at 10 XP with ten at 30 XP average 15, so 5 XP
        /// are added; efficiencies 1.0 and 0.5 give 0.875. A merge never lowers experience.
        /// </summary>
        public void Merge(GameUnit other)
        {            
            bool needelements = Elements != null;
            bool needavatar = Avatar != null;
            if (needavatar)            
                ReleaseAvatar();            
            if (needelements)
                ReleaseElements();
            int combinedElements = NumExistingElements + other.NumExistingElements;
            int combinedExperience = (ExperiencePoints * NumExistingElements + other.ExperiencePoints * other.NumExistingElements)/ combinedElements;
            if (combinedExperience > ExperiencePoints)
            {
                AddExperiencePoints(combinedExperience - ExperiencePoints);
            }
            float combinedEfficiency = (CurrentEfficiency * NumExistingElements + other.CurrentEfficiency * other.NumExistingElements) / combinedElements;
            CurrentEfficiency = combinedEfficiency;

            // Types are matched by index, so other needs at least as many element types; other's
            // dead elements are not carried over.
            for (int i = 0; i < LiveElementCounts.Length; i++)
            {
                LiveElementCounts[i] += other.LiveElementCounts[i];
                ElementCounts[i] += other.LiveElementCounts[i];
                NumExistingElements += other.LiveElementCounts[i];
            }

            // Dimensions are recomputed before rebuilding, so the new layout fits the combined
            // counts.
            UpdateFormationDimensions();
            if (needelements)
                CreateElements();
            // The avatar is recreated on the stack's avatar only when one existed before the
            // merge.
            if (needavatar)
                CreateAvatar( Stack.Avatar);
        }


        /// <summary>
        /// Kills one element of a type in a quick battle. Counts drop, and the first non-dead
        /// element in that type's range dies without notifying anyone. The battle hears of the
        /// casualty, and of the unit's end when nothing is left. Needs CurrentBattleData and
        /// WholeTurnBattleData from JoinedBattle.
        /// </summary>
        public void KillElementQB(int elementTypeIndex)
        {
            CurrentBattleData.LostThisBattle++;
            LiveElementCounts[elementTypeIndex]--;
            MyDebug.Assert(LiveElementCounts[elementTypeIndex] >= 0, LogTag.Battle, "Live element count gone negative " + ToString() + " Index " + elementTypeIndex);
            if (Elements != null)
            {                
                int baseIndex = ElementBaseIndices[elementTypeIndex];
                for (int i = 0; i < ElementCounts[elementTypeIndex]; i++)
                {
                    ElementController el = Elements[i + baseIndex];
                    if (!el.Dead)
                    {
                        el.DieImmediatelyNoNotification(Vector3.zero);
                        break;
                    }
                }                
            }
            if (currentBattle != null)
            {
                currentBattle.NotifyCassualty(this);
                if (NumLiveElements == 0)
                {
                    currentBattle.NotifyUnitRoutedOrDestroyed(this);
                }     
            }
            else
                MyDebug.Error(LogTag.Units, "Element died while not in battle2 " + ToString());
                        
            WholeTurnBattleData.LostElementSinceReform = true;           
        }
      
        /// <summary>
        /// Kills every live element at once. numalive is read before LostThisBattle grows, because
        /// NumLiveElements subtracts that count and would read 0 afterwards.
        /// </summary>
        public void KillShipQB()
        {
            // kill them all.
            ushort numalive = (ushort)NumLiveElements;
            CurrentBattleData.LostThisBattle += numalive;
            if (Elements != null)
            {
                foreach (ElementController el in LiveElements())
                {
                    el.DieImmediatelyNoNotification(Vector3.zero);
                }        
            }
            if (currentBattle != null)
            {
                // One casualty notice per element, then a single routed-or-destroyed notice.
                for (int i = 0; i < numalive; i++)
                    currentBattle.NotifyCassualty(this);
                currentBattle.NotifyUnitRoutedOrDestroyed(this);
            }
            else
                MyDebug.Error(LogTag.Units, "Element died while not in battle2 " + ToString());

            for (int i = 0; i < LiveElementCounts.Length; i++)
                LiveElementCounts[i] = 0;
            WholeTurnBattleData.LostElementSinceReform = true;
        }

        public Formation GetFormation()
        {
            return controller != null ? controller.Formation : null;
        }

        /// <summary>
        /// Moves to p. With elements, the queue is replaced by a new plan and its first step starts
        /// at once; without them the unit is simply placed at p.
        /// </summary>
        internal void SetDestination(Position p)
        {                                 
            Destination = p;
            if (Elements != null)
            {                              
                StillMovingLogically = true;
                actionQueue.Clear();
                StopCurrentAction(false); 
                // After a formation change the plan is a single straight Advance to p instead of
                // PlanMove's wheels and turns, and the pending flag is cleared.
                if (formationChangedSinceLastMove)
                {                    
                    controller.ResetFormation();  // don't want the intediate wrong formation
                    List<ActionOrder> mt = new List<ActionOrder>();
                    AddAdvanceAction(mt, p.Pos2, p.Facing);
                    AddActionsToFrontOfQueue(mt);
                    formationChangedSinceLastMove = false; 
                }
                else
                {
                    List<ActionOrder> movePlan = PlanMove(p);
                    AddActionsToFrontOfQueue(movePlan);
                }                
                StartNextAction();                
                // Graphic movement is tracked only when an avatar exists to show it.
                StillMovingGraphically = Avatar != null;
            }
            else
            {
                WorldPos = p.Pos3;
                Facing = p.Facing;
                StillMovingLogically = false;
                StillMovingGraphically = false;
            }
        }

        /// <summary>
        /// Appends p as a ComplexMove without clearing earlier orders. StartNextAction plans its
        /// wheels only when it reaches the front, from wherever the unit then stands. A unit that
        /// is already busy keeps its current order.
        /// </summary>
        internal void SetNextDestination(Position p)
        {
            if (Elements != null)
            {
                StillMovingLogically = true;
                actionQueue.Add(new ActionOrder(UnitAction.ComplexMove, p));
                if (CurrentAction == UnitAction.Idle)
                    StartNextAction();
                StillMovingGraphically = Avatar != null;
            }
            else
            {
                WorldPos = p.Pos3;
                Facing = p.Facing;
                StillMovingLogically = false;
                StillMovingGraphically = false;
                this.Destination = p;
            }
        }
     
        /// <summary>
        /// Charges the target's first live element, or its position for an Individuals unit,
        /// keeping this unit's own facing. TargetUnit is stored only while in battle. The battle
        /// music set starts if it is not already playing.
        /// </summary>
        internal void Charge(GameUnit target)
        {
            Position pos = new Position(target.GetTargetPosition(), Facing);
            Destination = pos;
            TargetUnit = target;             
            StillMovingLogically = true;           
            Vector2 dest = pos.Pos2;
            actionQueue.Clear();
            StopCurrentAction(false); 
            AddChargeAction(dest, Facing);
            StartNextAction();
            StillMovingGraphically = Avatar != null;
            SoundManager.StartSetIfNotPlaying("BattleAction", GameController.CurrentPlayer.Faction.MusicSet, false, true);
        }

        /// <summary>
        /// Runs to targetPos as a RunTo order and drops any unit target.
        /// </summary>
        internal void EvadeTo(Position targetPos)
        {
            Destination = targetPos;
            TargetUnit = null;
            StillMovingLogically = true;
            Vector2 dest = targetPos.Pos2;
            actionQueue.Clear();
            StopCurrentAction(false); 
            AddEvadeAction(dest, Facing);
            StartNextAction();
            StillMovingGraphically = Avatar != null;
        }

        /// <summary>
        /// A null target stops shooting, clears both targets and goes Idle. Repeating the current
        /// target while already shooting returns early, so firing sequences are not restarted.
        /// </summary>
        internal void ShootAt(GameUnit target)
        {            
            if (target == null)
            {
                StopCurrentAction(false); 
                TargetUnit = null;
                if (CurrentBattleData != null)
                    CurrentBattleData.TargetObject = null;
                CurrentAction = UnitAction.Idle;               
                return;
            }
            if (TargetUnit == target && CurrentAction == UnitAction.Shoot)
                return;
            StartNewAction(UnitAction.Shoot, target, null);
            SoundManager.StartSetIfNotPlaying("BattleAction", GameController.CurrentPlayer.Faction.MusicSet, false, true);
        }

        /// <summary>
        /// Same as ShootAt, but for a building. The null path writes CurrentBattleData directly, so
        /// it must only run in battle.
        /// </summary>
        internal void ShootAtBuilding(BuildingCollisionObject target)
        {
            if (target == null)
            {
                StopCurrentAction(false);
                CurrentBattleData.TargetUnit = null;
                CurrentBattleData.TargetObject = null;
                CurrentAction = UnitAction.Idle;               
                return;
            }
            if (TargetObject == target && CurrentAction == UnitAction.Shoot)
                return;
            StartNewAttackObjectAction(UnitAction.Shoot, target, null);
            SoundManager.StartSetIfNotPlaying("BattleAction", GameController.CurrentPlayer.Faction.MusicSet, false, true);
        }

        

        /// <summary>
        /// maxWidth 0 means the Standard style, anything else Extended. Without elements the unit
        /// just takes the new position and width. immediate replaces the queue and starts the
        /// change now; otherwise the change is appended after the queued orders.
        /// </summary>
        internal void ChangeFormation(Position p, float maxWidth, bool immediate = true)
        {
            Formation.FormationStyle style = maxWidth == 0.0f ?
                    Formation.FormationStyle.Standard :
                    Formation.FormationStyle.Extended;
            if (Elements == null)
            {          
                Destination = p;
                WorldPos = p.Pos3;
                Facing = p.Facing;
                MaxFormationWidth = maxWidth;
                StillMovingLogically = false;
                StillMovingGraphically = false;
                this.Destination = p;
                formationChangedSinceLastMove = false;
            }
            else if (immediate)
            {
                Destination = p;
                StillMovingLogically = true;
                actionQueue.Clear();
                StopCurrentAction(false); 
                actionQueue.Add(new ActionOrder(UnitAction.ChangeFormation, p, style, maxWidth));
                StartNextAction();

                StillMovingGraphically = Avatar != null;   
                formationChangedSinceLastMove = false;
            }
            else
            {
                actionQueue.Add(new ActionOrder(UnitAction.ChangeFormation, p, style, maxWidth));
            }
        }

        /// <summary>
        /// The last queued order's target when any order is queued, otherwise Destination.
        /// </summary>
        internal Position GetFinalDestination()
        {
            Position pd = Destination;
            int count = (actionQueue == null) ? 0 : actionQueue.Count;
            if (count > 0)
                pd = actionQueue[(count - 1)].Target;
            return pd;
        }

        /// <summary>
        /// Runs each frame only for units that have an avatar.
        /// </summary>
        public void GraphicUpdate(float deltaTime)
        {
            if (Avatar == null) // offmap
                return;
            if (StillMovingGraphically)
            {
                // Reset, then rebuilt as the OR of every element's GraphicsUpdate result, so it
                // stays true while any element still animates.
                StillMovingGraphically = false;
                foreach (ElementController el in Elements)
                {
                    if (el != null)
                        StillMovingGraphically |= el.GraphicsUpdate(deltaTime);
                }
            }
            if (specialController != null)
                specialController.GraphicUpdate(deltaTime);

            if (UnitType.IsNaval)
            {
                // don't know why but naval units don't update avatar position as they move, so do it all the time
                StillMovingGraphically = true;
            }
        }




        /// <summary>
        /// Per-frame simulation for a unit with elements. It advances the order queue and picks one
        /// of fleeing, combat or the post-combat reform. It then maintains battle flags and updates
        /// the elements, followed by the unit position, secondary action and sounds.
        /// </summary>
        public void LogicUpdate(float deltaTime)
        {
            if (Elements == null) // double protect around updating
                return; 
            // No element is busy, so the current order is done. A finished FormUp clears
            // lastTimeInCombat, which stops further reforms, and then the next order starts, or
            // the unit goes Idle when none is queued.
            if (!StillMovingLogically)
            {
                if(CurrentAction == UnitAction.FormUp)
                    lastTimeInCombat = 0;
                StartNextAction();
            }
            // Fleeing takes priority over combat, and combat over the reform check.
            if (CurrentAction == UnitAction.Flee)
            {
                UpdateFleeing();
            }
            else if (AnyInCombat)                
            {                
                CombatUpdate();
                CurrentBattleData.CloseToEnemy = true;
                // Recording the frame lets the reform timer below count from the last fighting
                // frame.
                lastTimeInCombat = GameController.PhaseLogicFrame;
            }
            else if (lastTimeInCombat != 0)
            {
                // Frames since combat times 0.06666667, so passing 4 takes just over 60 frames.
                // Only an idle unit that is still in a battle reforms.
                float timesincecombat = (GameController.PhaseLogicFrame - lastTimeInCombat) * 0.06666667f;
                if (timesincecombat > 4.0f && CurrentAction == UnitAction.Idle && currentBattle != null)
                {
                    ReformAfterCombat();
                }
            }
            if (CurrentBattleData != null)
            {
                if (CurrentAction == UnitAction.Shoot)
                {
                    // Recomputed each frame while shooting. A Charge label returns to Idle more
                    // than 75 frames after it began, whatever the elements are doing.
                    CurrentBattleData.AllReadyToFire = TestAllReadyToFire();
                }
                else if (CurrentAction == UnitAction.Charge && GameController.PhaseLogicFrame - CurrentBattleData.ChargeStartFrame > 75)
                    CurrentAction = UnitAction.Idle;
            }

            // Runs once every 32 frames per unit, staggered by UniqueID: unit 5 checks on frames
            // 27, 59, 91 and so on. Units in a battle but not in combat refresh their collision
            // proxies, then test whether an enemy lies within 50 units.
            if ((GameController.PhaseLogicFrame + UniqueID) % 32 == 0 && currentBattle != null && !AnyInCombat)
            {
                ClearBlockers();
                CurrentBattleData.CloseToEnemy = TestIfEnemyClose();
            }

            if (specialController != null)
                specialController.Update();

            // Element updates are skipped for an idle unit with no pending movement, no avatar and
            // no battle. In multiplayer they run regardless.
            bool idleAndNoUpdate = !StillMovingLogically && Avatar == null && CurrentAction == UnitAction.Idle && currentBattle == null;           
            if (!idleAndNoUpdate || GameController.IsMultiPlayer)
            {
                // Reset, then rebuilt as the OR of element results, so it stays true while any
                // element still moves.
                StillMovingLogically = false;
                SoldierGridManager grid = soldierGrid;
                // Elements collide on the grid only once the unit has been placed on it.
                if (!OnSoldierGrid)
                    grid = null;
                foreach (ElementController el in Elements)
                {
                    if (el != null)
                        StillMovingLogically |= el.LogicUpdate(deltaTime, grid);
                }

                // During FormUp the unit position is left alone. Otherwise it follows the marker
                // elements while any of them is moving.
                if (CurrentAction != UnitAction.FormUp)
                {                    
                    if (NeedBannerPosUpdate())
                        UpdateUnitPositionFromMarkerElements();                    
                }
            }
            UpdateSecondaryAction();
            UpdateSound();            
        }        

        internal BattleInstance GetCurrentBattle()
        {
            if (CurrentBattleData == null)
                return null;
            return CurrentBattleData.currentBattle;
        }
        
        /// <summary>
        /// Prepares per-battle state. Non-quick battles need built elements and a unit not already
        /// on a grid; quick battles run from the counts alone.
        /// </summary>
        internal void JoinedBattle(BattleInstance battleInstance)
        {      // assume alive units are in a good formation
            nextToCheck = nextTypeToCheck = 0;
            // A new BattleData each battle; the turn record is created only once.
            CurrentBattleData = new BattleData();
            if (WholeTurnBattleData == null)
                WholeTurnBattleData = new TurnBattleData(this);
            if (!battleInstance.IsQuickBattle)
            {
                if (Elements == null)
                    MyDebug.Error(LogTag.Battle, "Unit joined battle without elements " + ToString());
                MyDebug.Assert(soldierGrid == null, "Unit joined battle when already in one " + ToString());
            }
            
            CurrentBattleData.currentBattle = battleInstance;

            CurrentBattleData.BattleAlliance = battleInstance.GetAllianceID(ControllingPlayer);
            // A unit in garrison, or on a settlement square, counts as inside the settlement. That
            // skips the formation slot assignment below and rules out secondary actions.
            CurrentBattleData.InsideSettlement = Stack.InGarrison || Settlement.Map[Stack.LastMapPos];
            
            if (!CurrentBattleData.InsideSettlement && !battleInstance.IsQuickBattle)
            {
                int index = Stack.Units.IndexOf(this);
                if (index == -1)
                    MyDebug.Error(LogTag.Battle, "Unit in battle, but not in stack unit list " + ToString());
                // Fills unset preferred slots from the unit's index in the stack formation.
                if (PreferredFormationRow == 0x80)
                    PreferredFormationRow = (byte)Stack.Formation.GetRow(index);
                if (PreferredFormationPos == 0x80)
                    PreferredFormationPos = (byte)Stack.Formation.GetColumn(index);
            }

            if (!battleInstance.IsQuickBattle)
            {
                CurrentBattleData.soldierGrid = battleInstance.SoldierGrid;

                // Hidden units stay off the grid until AddElementsToSoldierGrid is called later.
                if (!Hidden)
                    AddElementsToSoldierGrid();
                CurrentBattleData.engagedUnits = new List<EngagedUnit>();
            }
            if (UnitType.IsNaval && !battleInstance.IsQuickBattle)
            {
                ShipElementController shipEl = Elements[0] as ShipElementController;                
                shipEl.OnJoinedBattle();
            }
            
            // Do Leader stuff
            CurrentBattleData.BattleLeader = Leader.GetLeader(this);
            // The unit's own leader is used when present, otherwise the stack leader.
            if (CurrentBattleData.BattleLeader == null)
            {
                CurrentBattleData.BattleLeader = Leader.StackLeader(Stack);                
            }
        }

        /// <summary>
        /// Ends this unit's part in a battle. A fleeing unit sends every remaining element fleeing,
        /// and others go Idle. Dead elements are then removed and their losses added to the turn
        /// record. Experience and fatigue are applied next, and the battle data is dropped last.
        /// </summary>
        public void PostBattle(BattleInstance bi, bool winner)
        {
            if (CurrentAction == UnitAction.Flee)
            {
                UpdateFleeing(true);
            }
            if (Elements != null)
            {
                if (CurrentAction != UnitAction.Flee)
                {
                    StopCurrentAction(true);
                    StartNewAction(UnitAction.Idle, null, null);
                }
                actionQueue.Clear();
            }
            lastTimeInCombat = 0;
           
            if (specialController != null)
            {
                specialController.StopFiring();
            }

            // Reads currentBattle, so it must run before CurrentBattleData is cleared below.
            if (UnitType.IsNaval && !currentBattle.IsQuickBattle)
            {
                ShipElementController shipEl = Elements[0] as ShipElementController;
                shipEl.OnFinishedBattle();
            }
            
            int totalFatigue = 0;            
            if (Elements != null)
            {                
                for (int i = 0; i < ElementCounts.Length; i++)
                {
                    int baseIndex = ElementBaseIndices[i];
                    for (int j = baseIndex; j < (baseIndex + ElementCounts[i]); ++j)
                    {
                        ElementController el = Elements[j];

                        if (el == null)
                        {
                            MyDebug.Error(LogTag.Units, "Null element detected");
                            continue;
                        }
                        // A dead slot is filled from the last non-null slot of the same type,
                        // which is then nulled, and j steps back so the moved element is checked
                        // too. [A, dead B, C, D] becomes [A, D, C, null], and the type count falls
                        // from 4 to 3.
                        if (el.Action == ElementAction.Dead || el.Action == ElementAction.Dying)
                        {
                            if (el.Avatar != null)
                            {
                                el.ReleaseAvatar();
                            }
                            // find the last element that is not null                            
                            int lastEl = baseIndex + ElementCounts[i] - 1;                            
                            if (lastEl > j)
                            {
                                int lastnn = lastEl;
                                while (Elements[lastnn] == null && lastnn > j)
                                    lastnn--;
                                if (j == lastnn)
                                {
                                    Elements[j] = null;
                                }
                                else
                                {
                                    Elements[j] = Elements[lastnn];
                                    Elements[lastnn] = null;
                                }
                            }
                            else 
                            {
                                Elements[j] = null;
                            }
                            WholeTurnBattleData.ElementsLostInTurn[i]++;
                            WholeTurnBattleData.LostElementsThisTurn = true;
                            ElementCounts[i]--;
                            NumExistingElements--;
                            j--;
                        }
                    }
                }

                // Fleeing units did not stay in formation. Each survivor's fatigue is added to the
                // total and then reset.
                bool stayedInFormation = CurrentAction != UnitAction.Flee;
                foreach (ElementController el in LiveElements())
                {                    
                    totalFatigue += el.Fatigue;                    
                    el.PostBattle(stayedInFormation);
                    el.Fatigue = 0;
                }                
            }
            else
            {                
                // Quick battles have no elements, so losses are the gap between existing and live
                // counts: 40 existing with 34 live adds 6 to the turn losses. Any loss also
                // charges QuickBattleFatigue per live element.
                bool losses = false;
                for (int i = 0; i < ElementCounts.Length; i++)
                {
                    int numlost = ElementCounts[i] - LiveElementCounts[i];
                    if (numlost != 0)
                    {
                        MyDebug.Assert(numlost > 0, LogTag.Battle, "Negative losses for unit element index " + ToString() + " " + i);
                        WholeTurnBattleData.ElementsLostInTurn[i] += (short)numlost;
                        WholeTurnBattleData.LostElementsThisTurn = true;
                        ElementCounts[i] = LiveElementCounts[i];
                        NumExistingElements -= numlost;
                        losses = true;
                    }
                }                
                if (losses)               
                    totalFatigue += NumLiveElements * CombatRules.QuickBattleFatigue;
            }

            byte oldlevel = ExperienceLevel;
            // Combat units gain 1 XP for fighting, 1 more for taking losses, 1 more for winning,
            // and 1 plus killedThisBattle / KillsPerXP for any kills. With KillsPerXP at 10, a
            // winner that lost men and made 25 kills gains 1 + 1 + 1 + 3 = 6.
            if (!UnitType.NonCombat)
            {
                int xptoadd = 1;
                if (LostThisBattle > 0)
                {
                    xptoadd++;
                }
                if (winner)
                {
                    xptoadd++;
                }
                if (killedThisBattle > 0)
                    xptoadd += (1 + killedThisBattle / CombatRules.KillsPerXP);

                AddExperiencePoints(xptoadd);
            }
            int leveldelta = ExperienceLevel - oldlevel;

            if (totalFatigue > 0)
            {
                // Average fatigue per live element times FatigueToEfficenyFactor lowers
                // efficiency. A loser of a conclusive battle has the reduction multiplied by
                // BattleLoserFatigueMultiplier, and AddEfficiency keeps the result at or above 0.
                if (NumLiveElements > 0)
                {
                    int avgFatigue = totalFatigue / NumLiveElements;
                    float reductionInEfficiency = avgFatigue * CombatRules.FatigueToEfficenyFactor;
                    if (!winner && !bi.ResultInconclusive)
                        reductionInEfficiency *= CombatRules.BattleLoserFatigueMultiplier;                       
                    AddEfficiency(-reductionInEfficiency);
                    WholeTurnBattleData.LostReadinessInBattle = true;
                }
            }            
            if (bi.BattleReport != null)
                bi.BattleReport.UpdateUnitData(UniqueID, BattleAlliance != 0, LostThisBattle, killedThisBattle, leveldelta);
            // Dropping the battle data returns every battle accessor to its default, so everything
            // that reads them has to come before this.
            CurrentBattleData = null;
            UpdateAvatarForMorale();
            AdjustCombatSoundSize(0);
        }

        /// <summary>
        /// Bookkeeping for an element killed in a full battle. Counts drop before CheckMorale, so
        /// the morale test sees this loss. The gap is then filled from the ranks unless the unit is
        /// broken or empty. The unit avatar is released when the last element dies.
        /// </summary>
        internal void NotifyElementDied(ElementController el, ElementController killer, bool checkMorale = true)
        {
            if (currentBattle == null)
                MyDebug.Error(LogTag.Units, "Element died while not in battle " + ToString());
            if (OnSoldierGrid && soldierGrid != null)
                el.RemoveCollisionProxy(soldierGrid);
            CurrentBattleData.LostThisBattle++;
            int index = UnitType.Elements.IndexOf(el.Element);
            LiveElementCounts[index]--;
            MyDebug.Assert(LiveElementCounts[index] >= 0, LogTag.Battle, "Live element count gone negative " + ToString() + " Index " + index);
            Stack.NotifyStrengthChanged(this);
            if (currentBattle != null)
            {
                currentBattle.NotifyCassualty(this);
                if (checkMorale)
                    CheckMorale();
                if (Morale != MoraleRules.MoraleState.Broken && NumLiveElements > 0)
                    ReplaceInFormation(el);                
                if (NumLiveElements == 0)
                {
                    currentBattle.NotifyUnitRoutedOrDestroyed(this);
                    if (Avatar != null)
                    {
                        UnitAvatar.Release(Avatar);
                        Avatar = null;
                    }
                }
                if (specialController != null)
                    specialController.NotifyElementDied(el);

                // Records the killer's player only for the first death of the leader element, and
                // only when a killer is known.
                if (HasLeader && el == Elements[0] && WholeTurnBattleData.KilledLeader == null && killer != null)
                    WholeTurnBattleData.KilledLeader = killer.Unit.ControllingPlayer;
            }
            else
                MyDebug.Error(LogTag.Units, "Element died while not in battle2 " + ToString());
            
            WholeTurnBattleData.LostElementSinceReform = true;
            StillMovingGraphically = true;
        }

        /// <summary>
        /// Kills of the unit's own alliance are not counted.
        /// </summary>
        internal void NotifyMadeKill(ElementController victim, bool inCloseCombat)
        {
            if (BattleAlliance != victim.Unit.BattleAlliance)
                CurrentBattleData.killedThisBattle++;
        }

        /// <summary>
        /// Adds kills reported in bulk, with no alliance check.
        /// </summary>
        internal void NotifyMadeKills(int num)
        {
            CurrentBattleData.killedThisBattle += (ushort)num;
        }

        
        /// <summary>
        /// Finds an enemy for el to fight. It first probes the grid 3 and then 7 element radii
        /// ahead within min(1, 2 × radius): radius 0.4 probes 1.2 and 2.8 ahead within 0.8. It then
        /// tries the nearest in-range element of any non-broken engaged unit, then of TargetUnit if
        /// that unit is not engaged. Without a grid it returns null; a grid implies engagedUnits
        /// exists.
        /// </summary>
        internal ElementController FindNewTargetForElement(ElementController el)
        {
            if (soldierGrid == null)
                return null;
            Vector2 facingdir = GameUtils.FacingToVec2(el.Facing);
            Vector2 fsearchpoint = el.Position + facingdir * 3.0f * el.Radius;
            float searchradius = Mathf.Min(1.00f, 2.0f * el.Radius);
            CollidableItem enemyorblocker = soldierGrid.GetCollidingEnemyOrBlocker(el, fsearchpoint, searchradius, false);
            ElementController bestTarget = null;
            if (enemyorblocker != null)
            {
                // The probe can return a blocker instead of an element, and only an element within
                // range is accepted.
                bestTarget = enemyorblocker as ElementController;                
                bool goodrange = bestTarget == null ? false : WithinAllowedRange(el, bestTarget);
                if (bestTarget != null && goodrange)
                    return bestTarget;
            }
            if (bestTarget == null)
            {
                fsearchpoint = el.Position + facingdir * 7.0f * el.Radius;
                searchradius = Mathf.Min(1.00f, 2.0f * el.Radius);
                enemyorblocker = soldierGrid.GetCollidingEnemyOrBlocker(el, fsearchpoint, searchradius, false);
                if (enemyorblocker != null)
                {
                    bestTarget = enemyorblocker as ElementController;
                    bool goodrange = bestTarget == null ? false : WithinAllowedRange(el, bestTarget);
                    if (bestTarget != null && goodrange)
                        return bestTarget;
                }
            }            

            Vector2 searchpos = el.Position;
            float val = float.MaxValue;
            ElementController target = null;

            foreach (EngagedUnit attacker in engagedUnits)
            {                
                if (attacker.Unit.Morale == MoraleRules.MoraleState.Broken)
                    continue;
                // val carries the best squared distance across units, so a later unit replaces
                // target only with a nearer element.
                ElementController test = FindTargetElementInUnit(el, attacker.Unit, ref val);
                if (test != null)
                    target = test;                                            
            }
            if (target != null)
                return target;            
            if (TargetUnit != null && !engagedUnits.Exists((x) => x.Unit == TargetUnit))
            {
                target  = FindTargetElementInUnit(el, TargetUnit, ref val);
                if (target != null)
                    return target;
            } 
            return null;
        }

        /// <summary>
        /// Returns the nearest live element of testUnit that is closer than bestDist and passes the
        /// range test (skipped after PokeCombat), updating bestDist. Returns null when none beats
        /// it, so the caller keeps its earlier choice.
        /// </summary>
        private ElementController FindTargetElementInUnit(ElementController el, GameUnit testUnit, ref float bestDist)
        {
            Vector2 searchpos = el.Position;
            ElementController target = null;

           
            foreach (ElementController ec in testUnit.LiveElements())
            {
                float sd = (searchpos - ec.Position).sqrMagnitude;
                if (sd < bestDist)
                {
                    if (ignoreFormationWhenFindingTargets || WithinAllowedRange(el, ec))
                    {
                        bestDist = sd;
                        target = ec;
                    }
                }
            }            
            return target;
        }

        /// <summary>
        /// Two tests against the enemy's width plus depth plus 10. el must be within that distance
        /// of the enemy, and el's ideal formation slot must be within half of it. Width 20 and
        /// depth 6 give 36, so the slot must lie within 18.
        /// </summary>
        private bool WithinAllowedRange(ElementController el, ElementController enemy)
        {
            float xmax = enemy.Unit.FormationDepth + enemy.Unit.FormationWidth + 10.0f;
            float testDist = xmax * xmax;

            float sd = (el.Position - enemy.Position).sqrMagnitude;
            if (sd > testDist)
                return false;

            Vector2 ourWPos = WorldPos2;
            int index = el.Element.Index;
            Vector2 ourIdealPos = controller.Formation.CalculatePosition(ourWPos, Facing, el.FormationRow, el.FormationColumn, index);
            sd = (ourIdealPos - enemy.Position).sqrMagnitude;
            if (sd > testDist / 4.0f)
                return false;
            return true;
        }
        
        /// <summary>
        /// Counts enemy elements attacking this unit, with one EngagedUnit record per enemy unit. A
        /// record is removed once both of its counts reach zero, and AnyInCombat follows whether
        /// any remain. Each toggle on therefore has to be matched by one toggle off.
        /// </summary>
        internal void NotifyAttackedBy(ElementController enemy, bool toggle)
        {
            EngagedUnit euo = engagedUnits.Find((x) => x.Unit == enemy.Unit);
            if (toggle)
            {
                if (euo == null)
                {
                    euo = new EngagedUnit(enemy.Unit);
                    engagedUnits.Add(euo);
                    CurrentBattleData.AnyInCombat = true;
                }
                euo.NumEnemyAttackers++;
            }
            else
            {
                if (euo == null)
                    MyDebug.Error(LogTag.Units, "No engaged unit found");
                euo.NumEnemyAttackers--;
                MyDebug.Assert(euo.NumEnemyAttackers >= 0, LogTag.Units, "Num enemy attackers gone -ve");
                if (euo.NumEnemyAttackers <= 0 && euo.NumOwnAttacking <= 0)
                {
                    engagedUnits.Remove(euo);
                    CurrentBattleData.AnyInCombat = engagedUnits.Count > 0;                    
                }
            }
        }

        /// <summary>
        /// Mirror of NotifyAttackedBy for this unit's own attackers. A missing record on release is
        /// logged and ignored.
        /// </summary>
        internal void NotifyAttacking(ElementController enemy, bool toggle)
        {
            EngagedUnit euo = engagedUnits.Find((x) => x.Unit == enemy.Unit);            
            if (toggle)
            {
                if (euo == null)
                {
                    euo = new EngagedUnit(enemy.Unit);
                    engagedUnits.Add(euo);
                    CurrentBattleData.AnyInCombat = true;
                }
                euo.NumOwnAttacking++;
            }
            else
            {
                if (euo == null)
                {
                    MyDebug.Error(LogTag.Units, "No engaged unit found");
                    return;
                }
                euo.NumOwnAttacking--;
                MyDebug.Assert(euo.NumOwnAttacking >= 0, LogTag.Units, "Num own attackers gone -ve");
                if (euo.NumEnemyAttackers <= 0 && euo.NumOwnAttacking <= 0)
                {
                    engagedUnits.Remove(euo);
                    CurrentBattleData.AnyInCombat = engagedUnits.Count > 0;                    
                }
            }
        }

        /// <summary>
        /// Aim point for el: the primary target, else the secondary target, else a building at half
        /// its height, else the zero vector. Empty units, and Individuals units with a certain
        /// position, are aimed at as a whole. Otherwise shots spread across the target's elements.
        /// </summary>
        public Vector3 GetShootingTargetPoint(ElementController el, float leadingVel)
        {
            GameUnit targetUnit = TargetUnit;
            if (targetUnit == null)
            {
                if (SecondaryTarget != null && SecondaryTarget.currentBattle != currentBattle)
                {
                    MyDebug.Error(LogTag.Battle, "Secondary Target not in battle");
                }
                targetUnit = SecondaryTarget;
            }
            if (targetUnit == null)
            {
                if (TargetObject != null)
                {
                    Vector3 v = TargetObject.Pos3;
                    v.y += TargetObject.ItemHeight / 2.0f;                    
                    return v;
                }
                return Vector3.zero;
            }
                      
            if (targetUnit.NumLiveElements == 0 || 
                (targetUnit.UnitType.Formation == UnitType.FormationStyle.Individuals && !targetUnit.PositionUncertain))
            {
                   
                // The aim point is raised by 1.6. Leading uses the first live element's velocity,
                // and the 2D result's y goes into world z.
                Vector3 pos = targetUnit.WorldPos;
                pos.y += 1.6f;
                if (leadingVel != 0.0f && targetUnit.NumLiveElements > 0)
                {
                    Vector2 targetVel = targetUnit.FirstLiveElement().Velocity;
                    if (targetVel.IsInvalid())
                        MyDebug.Error(LogTag.Units, "Target unit has NAN velocity " + targetUnit.ToString());
                    else
                    {
                        Vector3 aimPos3 = GameUtils.AdjustTargetPosForLeading(el.Position, pos.ToPos2(), leadingVel, targetVel);
                        pos.x = aimPos3.x;
                        pos.z = aimPos3.y;
                    }                     
                }
                return pos;                
            }
            
            ElementController targetEl = null;
            // The branch above guarantees NumLiveElements is positive here. el.Index modulo that
            // count picks the n-th active element: 5 live and shooter index 12 give 2, the third
            // active element.
            int targetIndex = el.Index % targetUnit.NumLiveElements;
            for (int i = 0; i < targetUnit.Elements.Length; i++)
            {
                if (targetUnit.Elements[i] != null && !targetUnit.Elements[i].Inactive)
                {
                    if (targetIndex == 0)
                    {
                        targetEl = targetUnit.Elements[i];
                        break;
                    }
                    targetIndex--;
                }
            }
            // should not happen!
            if (targetEl == null)
                return targetUnit.WorldPos;
 
            Vector3 ePos = targetEl.Pos3;            
            ePos.y += 1.6f;
            if (leadingVel != 0.0f)
            {
                if (targetEl.Velocity.IsInvalid())
                    MyDebug.Error(LogTag.Units, "Target element has NAN velocity " + targetEl.ToString());
                else
                {
                    Vector3 aimPos3 = GameUtils.AdjustTargetPosForLeading(el.Position, ePos.ToPos2(), leadingVel, targetEl.Velocity);
                    ePos.x = aimPos3.x;
                    ePos.z = aimPos3.y;
                }                
            }
            return ePos;
        }

        /// <summary>
        /// Ammo is chosen with OwningPlayer against the primary, secondary or building target, in
        /// that order, or null when there is none.
        /// </summary>
        public ProjectileType SelectAmmo(ElementController el)
        {
            UnitType.ProjectileInfo pi = el.Element.Projectile;
            if (TargetUnit != null)
                return ProjectileManager.ChooseAmmo(OwningPlayer, pi, TargetUnit);
            else if (SecondaryTarget != null)
                return ProjectileManager.ChooseAmmo(OwningPlayer, pi, SecondaryTarget);
            else if (TargetObject != null)
                return ProjectileManager.ChooseAmmo(OwningPlayer, pi, TargetObject.InitialHitPoints, TargetObject.Burnable);
            return null;
        }           

        /// <summary>
        /// Individuals units with a certain position are targeted at WorldPos2; others at their
        /// first element that is not dying or dead.
        /// </summary>
        public Vector2 GetTargetPosition()
        {
            if (UnitType.Formation == UnitType.FormationStyle.Individuals && !PositionUncertain)
                return WorldPos2;
            foreach (ElementController ec in Elements)
            {
                if (ec != null)
                {
                    if(ec.Action != ElementAction.Dying && ec.Action != ElementAction.Dead)
                        return ec.Position;                                       
                }
            }
            // shouldn't actually need this
            return WorldPos2;
        }       

        public bool GuardOnIdle()
        {
            return CloseToEnemy || AnyInCombat;
        }

        /// <summary>
        /// Morale test. Stress is the tenths of elements lost, rounded down, times 10. Base morale
        /// is the class value plus any positive edict plus capability bonus minus penalty, times
        /// 10, plus leader virtue. With base 40 and 40 existing, 13 lost gives stress 30 (Ok), 18
        /// lost gives 40 (Wavering), and 22 lost gives 50 (Broken).
        /// </summary>
        public void CheckMorale()
        {
            if (Morale == MoraleRules.MoraleState.Broken || Morale == MoraleRules.MoraleState.FightToTheDeath)
                return; // can't get any worse
            MoraleRules.MoraleState orgMorale = Morale;
            float propLost = (float) LostThisBattle / (float)NumExistingElements;
            int floorPercentLost = (int )Mathf.Floor(propLost * 10.0f);
            int stressLevel = 0;            
            stressLevel += floorPercentLost * 10;                        
            
            int baseMorale = UnitType.MoraleClass.Morale;
            if (ControllingPlayer.Edicts.BattleMorale > 0)
            {
                baseMorale += ControllingPlayer.Edicts.BattleMorale;
            }
            int unitMoraleBonus = ControllingPlayer.Capabilities.Level(CapabilityType.MoraleBonus);
            unitMoraleBonus -= ControllingPlayer.Capabilities.Level(CapabilityType.MoralePenalty);
            baseMorale += unitMoraleBonus;            
            // multiply up by 10 to add facts
            baseMorale *= 10;

            if (BattleLeader != null)
            {
                baseMorale += BattleLeader.Virtue * CombatRules.LeaderVirtueMoraleFactor;
            }

            
            // A leaderless remnant under 8 elements gets base 0, so stress 0 means Wavering and
            // any higher stress means Broken.
            if (HasLeader && LiveElementCounts[0] == 0 && NumLiveElements < 8)
            {
                // small group without leader doesn't have morale
                baseMorale = 0;
            }
            
            // A broken unit routs only if it is outside a settlement, not static in battle, and
            // its stack has a retreat hex; otherwise it fights to the death. Quick battles record
            // the rout but move nothing.
            if (stressLevel > baseMorale)
            {
                CurrentBattleData.Morale = MoraleRules.MoraleState.Broken;
                SPos retreatone;
                if (!InsideSettlement && !UnitType.IsStaticInBattle && Stack.GetRetreatHex(out retreatone))
                {                    
                    currentBattle.NotifyUnitRoutedOrDestroyed(this);
                    if(!currentBattle.IsQuickBattle)
                        Flee();                    
                }
                else
                    CurrentBattleData.Morale = MoraleRules.MoraleState.FightToTheDeath;
            }
            else if (stressLevel > (baseMorale - 1))
            {
                CurrentBattleData.Morale = MoraleRules.MoraleState.Wavering;
            }
            else
                CurrentBattleData.Morale = MoraleRules.MoraleState.Ok;
            // The avatar's flashing is updated only when the state changed.
            if (orgMorale != Morale)
                UpdateAvatarForMorale();
        }

        /// <summary>
        /// Flashing type 0 for Ok, 1 for Wavering or FightToTheDeath, 2 for Broken.
        /// </summary>
        private void UpdateAvatarForMorale()
        {
            if (Avatar != null)
            {
                int type = 0;
                if (Morale == MoraleRules.MoraleState.Broken)
                    type = 2;
                else if (Morale == MoraleRules.MoraleState.FightToTheDeath || Morale == MoraleRules.MoraleState.Wavering)
                    type = 1;
                if(Avatar.FlashingType != type)
                    Avatar.SetFlashingFlags(type);
            }
        }
        // called by battle instance because it says so
        public void Withdraw()
        {
            // Forces Broken without a morale test and reports the rout. It then starts fleeing and
            // at once sends every element off, rather than a few per frame.
            SPos retHex;
            Stack.GetRetreatHex(out retHex);
            if (CurrentBattleData != null)
                CurrentBattleData.Morale = MoraleRules.MoraleState.Broken;
            if (currentBattle != null)
                currentBattle.NotifyUnitRoutedOrDestroyed(this);
            Flee();
            UpdateFleeing(true);
        }
        
        /// <summary>
        /// Runs for the stack's retreat position. When pathing gives more than one waypoint, the
        /// first is started at once and the rest are queued as Flee orders. Otherwise the unit is
        /// only marked as fleeing, and UpdateFleeing sends elements off a few at a time. Does
        /// nothing with no live elements.
        /// </summary>
        public void Flee()
        {
            if (NumLiveElements == 0)
                return;

            Position retreatPos = Stack.GetRetreatPos(this);
            Position retreatPosB = new Position(retreatPos.Pos3, retreatPos.Facing);

            // if can't bypass unit, just run straight away
            List<Position> wayPoints = null;
            if (currentBattle != null)
            {
                List<Position> tempWpPts = Pathing.GetWayPoints(currentBattle, WorldPos2, retreatPosB);
                if (tempWpPts.Count != 1)
                    wayPoints = tempWpPts;
            }           

            StopCurrentAction(true);
            if (wayPoints == null)
            {
                StopCurrentAction(false); 
                actionQueue.Clear();
                CurrentBattleData.TargetObject = null;
                CurrentAction = UnitAction.Flee;
                Destination = retreatPos;
                StillMovingLogically = true;
                StillMovingGraphically = Avatar != null;
            }
            else
            {
                foreach (ElementController el in LiveElements())
                    el.UpdateCollisionProxy(soldierGrid, false);
                // StartNewAction clears the queue, so the remaining waypoints are added after it.
                StartNewAction(UnitAction.Flee, null, wayPoints[0]);
                for (int i = 1; i < wayPoints.Count; i++)
                {
                    ActionOrder ao = new ActionOrder(UnitAction.Flee, wayPoints[i]);
                    actionQueue.Add(ao);
                }
            }
        }

        /// <summary>
        /// Reforms where the unit now stands, with its current facing.
        /// </summary>
        public void ReformAfterCombat()
        {
            Position formingPos = new Position(WorldPos, Facing);
            ReformAt(formingPos);
        }

        /// <summary>
        /// Reforms at formingPos: blockers are cleared, formation-free targeting is switched off
        /// and the position is recomputed from markers before FormUp starts. A block formation that
        /// is missing marker elements is reset first.
        /// </summary>
        public void ReformAt(Position formingPos)
        {
            ClearBlockers();
            if (CurrentBattleData != null)
                CurrentBattleData.ignoreFormationWhenFindingTargets = false;
            UpdateUnitPositionFromMarkerElements();
            if (controller.Formation.ExpectedNumMarkerElementPositions() != controller.PositionMarkerElements.Count && controller.Formation as BlockFormation != null)
            {
                ResetFormation(); // formation can be compromised
            }
            StartNewAction(UnitAction.FormUp, null, formingPos);
        }

        /// <summary>
        /// True while lastTimeInCombat is set or a formation change is still pending.
        /// </summary>
        public bool NeedsToReform()
        {
            return lastTimeInCombat != 0 || formationChangedSinceLastMove ;
        }

        /// <summary>
        /// A squared distance below 2500 means an enemy unit with live elements lies within 50
        /// units.
        /// </summary>
        public bool TestIfEnemyClose()
        {
            if (currentBattle == null)
                return false;
            foreach (GameUnit unit in currentBattle.EnemyUnits(ControllingPlayer))
            {
                if (unit.NumLiveElements > 0)
                {
                    Vector2 vd = unit.WorldPos2 - WorldPos2;
                    if (vd.sqrMagnitude < 2500.0f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forces contact. Formation range checks are dropped, and each moving or blocked element
        /// looks for a target and starts fighting if it finds one. If none does, the whole unit
        /// charges TargetUnit, which must then be set.
        /// </summary>
        public void PokeCombat()
        {
            CurrentBattleData.ignoreFormationWhenFindingTargets = true;
            bool anyfree = false;
            foreach (ElementController el in LiveElements())
            {
                if (el.Action == ElementAction.Moving || el.Action == ElementAction.BlockedFromCombat)
                {
                    ElementController target = FindNewTargetForElement(el);
                    if (target != null)
                    {
                        el.InitFightAction();
                        anyfree = true;
                    }
                }
            }
            if (!anyfree)
                Charge(TargetUnit);
        }

        /// <summary>
        /// Adds live elements' collision proxies once; OnSoldierGrid is set even when the grid is
        /// null and nothing was added.
        /// </summary>
        public void AddElementsToSoldierGrid()
        {
            if (OnSoldierGrid)
                return;                        
            foreach (ElementController el in LiveElements())
            {                
                if (el == null || soldierGrid == null)
                    continue;                
                el.CreateCollisionProxy(soldierGrid);
            }
            CurrentBattleData.OnSoldierGrid = true;
        }

        /// <summary>
        /// A new list on each call; empty when the unit has no engagement records.
        /// </summary>
        public List<GameUnit> GetEngagedUnits()
        {
            List<GameUnit> list = new List<GameUnit>();
            if (engagedUnits != null)
            {
                foreach (EngagedUnit eu in engagedUnits)
                {
                    list.Add(eu.Unit);
                }
            }
            return list;
        }

        public GameUnit GetEnemyMostHeavilyEngaged()
        {
            if (CurrentBattleData == null)
                return null;
            return CurrentBattleData.GetEnemyMostHeavilyEngaged();
        }

        public int GetNumFighting(GameUnit tu)
        {
            if (CurrentBattleData == null)
                return 0;
            return CurrentBattleData.GetNumFighting(tu);
        }
        #region Secondary Actions

        /// <summary>
        /// Not while charging, fleeing or shooting, and not when inside a settlement, hidden or off
        /// the grid.
        /// </summary>
        public bool SecondaryActionCurrentlyAllowed()
        {
            if (CurrentAction == UnitAction.Charge || CurrentAction == UnitAction.Flee || CurrentAction == UnitAction.Shoot)
                return false;
            if (InsideSettlement || Hidden || !OnSoldierGrid)
                return false;            
            return true;
        }

        /// <summary>
        /// Only Shoot is supported. Each live element starts it against the soldier grid.
        /// </summary>
        public void StartSecondaryAction(UnitAction secAction, GameUnit secTarget)
        {
            if (secAction != UnitAction.Shoot)
            {
                MyDebug.Error(LogTag.Units, "Attempt to set unsupported secondary action " + secAction);
                return;
            }
            SecondaryAction = secAction;
            SecondaryTarget = secTarget;            
            foreach (ElementController el in LiveElements())
            {
                el.StartSecondaryAction(soldierGrid);
            }

        }
        /// <summary>
        /// Clears the action and target, and cancels the action on each live element.
        /// </summary>
        public void CancelSecondaryAction()
        {            
            SecondaryAction = UnitAction.Num;
            SecondaryTarget = null;
            foreach (ElementController el in LiveElements())
                el.CancelSecondaryAction();
        }

        /// <summary>
        /// Called each frame from LogicUpdate; does nothing with no secondary action or no battle.
        /// </summary>
        public void UpdateSecondaryAction()
        {
            if (SecondaryAction == UnitAction.Num || currentBattle == null)
                return;
            foreach (ElementController el in LiveElements())
                el.UpdateSecondaryAction(soldierGrid);
        }
        #endregion
        #region Experience Stuff
        /// <summary>
        /// Adds XP capped at 255 and raises the level through each threshold reached, never
        /// lowering it. If XPForLevel1 and XPForLevel2 were 5 and 12, adding 9 to 4 XP gives 13 and
        /// level 2.
        /// </summary>
        public void AddExperiencePoints(int xpToAdd)
        {
            int newxp = xpToAdd + ExperiencePoints;
            if (newxp > 255)
                newxp = 255;
            ExperiencePoints = (byte) newxp;
            byte newLevel = ExperienceLevel;
            if (newxp >= CombatRules.XPForLevel1 && newLevel < 1)
                newLevel = 1;
            if (newxp >= CombatRules.XPForLevel2 && newLevel < 2)
                newLevel = 2;
            if (newxp >= CombatRules.XPForLevel3 && newLevel < 3)
                newLevel = 3;
            if (newxp >= CombatRules.XPForLevel4 && newLevel < 4)
                newLevel = 4;
            if (newxp >= CombatRules.XPForLevel5 && newLevel < 5)
                newLevel = 5;
            if (newLevel != ExperienceLevel)
            {
                ExperienceLevel = newLevel;
            }            
        }

        /// <summary>
        /// Adds and clamps to 0 to 1: 0.9 with -0.25 gives 0.65, and -2 gives 0.
        /// </summary>
        public void AddEfficiency(float addition)
        {
            CurrentEfficiency += addition;
            if (CurrentEfficiency > 1.0f)
                CurrentEfficiency = 1.0f;
            if (CurrentEfficiency < 0.0f)
                CurrentEfficiency = 0.0f;
        }

        #endregion
        /// <summary>
        /// Lazily yields elements that exist and are neither dying nor dead; yields nothing while
        /// elements are not built.
        /// </summary>
        public IEnumerable<ElementController> LiveElements()
        {
            if (Elements == null)
                yield break;
            foreach (ElementController el in Elements)
            {
                if (el == null) // element may have died
                    continue;
                if (el.Action == ElementAction.Dead || el.Action == ElementAction.Dying)
                    continue;
                yield return el;
            }
        }

        /// <summary>
        /// Same filter, yielding slots in Elements instead of controllers.
        /// </summary>
        public IEnumerable<int> LiveElementIndices()
        {
            if (Elements != null)
            {
                for (int index = 0; index < Elements.Length; index++)
                {
                    ElementController el = Elements[index];
                    if (el == null) // element may have died
                        continue;
                    if (el.Action == ElementAction.Dead || el.Action == ElementAction.Dying)
                        continue;
                    yield return index;
                }
            }
        }

        /// <summary>
        /// Live elements of one type, from its slot range. It reads each slot in the type's counted
        /// range without a null check, so those slots must hold elements.
        /// </summary>
        public IEnumerable<ElementController> LiveElements(int typeIndex)
        {
            if (Elements == null)
                yield break;
            int start = ElementBaseIndices[typeIndex];
            int last = start + ElementCounts[typeIndex];
            for (int i = start; i < last; i++)
            {
                ElementController el = Elements[i];
                if (el.Action == ElementAction.Dead || el.Action == ElementAction.Dying)
                    continue;
                yield return el;
            }
        }


        /// <summary>
        /// Slot indices of one type's live elements, with null slots skipped.
        /// </summary>
        public IEnumerable<int> LiveElementIndices(int typeIndex)
        {
            if (Elements != null)
            {
                int start = ElementBaseIndices[typeIndex];
                int last = start + ElementCounts[typeIndex];
                for (int i = start; i < last; i++)
                {
                    ElementController el = Elements[i];
                    if (el == null) // element may have died
                        continue;
                    if (el.Action == ElementAction.Dead || el.Action == ElementAction.Dying)
                        continue;
                    yield return i;                    
                }
            }
        }

        /// <summary>
        /// Every existing element object, dying and dead included.
        /// </summary>
        public IEnumerable<ElementController> LiveOrDeadElements()
        {
            if (Elements == null)
                yield break;
            foreach (ElementController el in Elements)
            {
                if (el == null) // element may have died
                    continue;
                yield return el;
            }
        }

        /// <summary>
        /// First element that is neither dying nor dead, or null.
        /// </summary>
        public ElementController FirstLiveElement()
        {
            if (Elements != null)
            {
                foreach (ElementController el in Elements)
                {
                    if (el == null) // element may have died
                        continue;
                    if (el.Action == ElementAction.Dead || el.Action == ElementAction.Dying)
                        continue;
                    return el;
                }
            }
            return null;
        }
        /// <summary>
        /// Log text: ID, type ID, controlling faction, live count and current action.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(UniqueID);
            sb.Append(" ");
            sb.Append(UnitType.ID);
            sb.Append(" ");
            sb.Append(ControllingPlayer.Faction.ShortName);
            sb.Append(" Elements: ");
            sb.Append(NumLiveElements);
            sb.Append(" ");
            sb.Append(CurrentAction);
            return sb.ToString();
        }

        /// <summary>
        /// Plays a test animation. A special controller handles Fire; otherwise each element plays
        /// ac with the given variation. The movement flags are set so the next updates run.
        /// </summary>
        internal void ActionTest(AnimSet.AnimAction ac, int variation)
        {
            if (Elements != null)
            {
                if (specialController != null && ac == AnimSet.AnimAction.Fire)
                {
                    specialController.BeginFiring(null, null);
                }
                else
                {
                    foreach (ElementController el in Elements)
                    {
                        if (el != null)
                            el.ActionTest(ac, (uint)variation);
                    }
                }
            }
            StillMovingLogically = true;
            StillMovingGraphically = Avatar != null;            
        }

        /// <summary>
        /// Fills counts with the number of existing elements in each ElementAction, indexed by the
        /// enum value, so counts must cover every value in use. It is cleared first, so it stays
        /// all zero when there are no elements.
        /// </summary>
        public void GetElementsDoingAction(int[] counts)
        {
            Array.Clear(counts, 0, counts.Length);
            if (Elements == null)
                return;
            foreach (ElementController el in Elements)
            {
                if (el == null)
                    continue;                
                counts[(int)el.Action]++;
            }
        }

        /// <summary>
        /// CRC32 of every existing element's 2D position in slot order, dead elements included; 0
        /// without elements.
        /// </summary>
        internal uint GetElementPositionCRC()
        {
            if (Elements == null)
                return 0;
            CRC32 crc = new CRC32();            
            for (int i = 0; i < Elements.Length; i++)
            {
                ElementController el = Elements[i];
                if (el != null)
                {
                    crc.Include(el.Position.x);
                    crc.Include(el.Position.y);
                }
            }
            return crc.CRC;
        }
        /// <summary>
        /// CRC32 of each existing element's random seed in slot order; 0 without elements.
        /// </summary>
        internal uint GetElementRandomCRC()
        {
            if (Elements == null)
                return 0;
            CRC32 crc = new CRC32();
            for (int i = 0; i < Elements.Length; i++)
            {
                ElementController el = Elements[i];
                if (el != null)
                {
                    uint randomsed = el.GetElementRandomSeed();
                    crc.Include(randomsed);                    
                }
            }
            return crc.CRC;
        }

        /// <summary>
        /// Stores the static ID counter in the save.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.GameUnitNextID = nextUniqueID;
        }

        /// <summary>
        /// Restores the counter, then raises it above every unit ID in the stacks' unit lists: a
        /// saved 50 with a unit of ID 57 gives 58.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            nextUniqueID = sg.GameUnitNextID;
            foreach (UnitStack us in UnitStack.Stacks)
            {
                foreach (GameUnit unit in us.Units)
                {
                    if (unit.UniqueID >= nextUniqueID)
                        nextUniqueID = unit.UniqueID + 1;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds runtime-only fields after loading: an empty queue, empty bounds, and base
        /// indices and full strength from each type's full Number. Embarked units get the same.
        /// </summary>
        public void OnLoadGame()
        {
            actionQueue = new List<ActionOrder>();
            Bounds = new Bounds();
            ElementBaseIndices = new int[UnitType.Elements.Count];
            int index = 0;
            for (int i = 0; i < UnitType.Elements.Count; i++)
            {
                ElementBaseIndices[i] = index;
                index += UnitType.Elements[i].Number;
            }
            NumElementsFullStrength = index;
            if (EmbarkedUnits != null && EmbarkedUnits.Count > 0)
            {
                foreach (GameUnit u in EmbarkedUnits)
                {
                    u.OnLoadGame();
                }
            }
        }

        /// <summary>
        /// True when any active marker element is still moving, or when there are no marker
        /// elements at all; false once every marker has stopped.
        /// </summary>
        private bool NeedBannerPosUpdate()
        {
            List<ElementController> markeryElements = controller.PositionMarkerElements;
            int length = 0;
            for (int i = 0; i < markeryElements.Count; i++)
            {
                ElementController el = markeryElements[i];
                if (el.StillMovingLogically && !el.Inactive)
                    return true;
                length++;
            }
            if (length == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Recentres the unit on its active marker elements by averaging each position minus its
        /// marker offset. If more markers face over 0.5 degrees away from the unit than along it,
        /// the unit takes the average of all active markers' facing vectors. Banners are updated
        /// when either changes.
        /// </summary>
        private void UpdateUnitPositionFromMarkerElements()
        {
            bool needpositionupdate = UnitType.IsNaval; // naval always needs update, still not sure why
            List<ElementController> markeryElements = controller.PositionMarkerElements;
            List<Vector2> markerOffsets = controller.MarkerElementOffsets;
            Vector2 forwardDir = GameUtils.FacingToVec2(Facing);
            Vector2 right = new Vector2(forwardDir.y, -forwardDir.x);
            Vector2 unitPos = WorldPos2; // insane optimiser in unity 3.5.4 creates 'needles' assert when using WorldPos.z rather than Vector2.
            float currentAngle = -GameUtils.FacingToAngle(Facing); 
            float zmax = float.MinValue;
            float zmin = float.MaxValue;
            float xmin = float.MaxValue;
            float xmax = float.MinValue;
            Vector2 accum = Vector2.zero;
            int normalFaceIndex = 0;
            int reverseFaceIndex = 0;
            int countOfLive = 0;
            for (int i = 0; i < markeryElements.Count; i++)
            {
                ElementController el = markeryElements[i];
                Vector2 offset = markerOffsets[i];
                if (el.Inactive)
                    continue;
                countOfLive++;

                // first find where it's  position would rotate to in formaiton
                Vector2 elRotatedPos = el.Position;
                Vector2 elDeltaToUnit = elRotatedPos - unitPos;
                elRotatedPos = GameUtils.RotateAboutPoint2DDegrees(elRotatedPos, unitPos, currentAngle);
                accum += el.Position - offset;
                //these assume facing forward
                float deltaToel = Vector2.Dot(elDeltaToUnit, forwardDir);
                deltaToel = deltaToel - offset.y; // z increases going back - remember this is just for width and depth
                if (deltaToel < zmin)
                    zmin = deltaToel;
                if (deltaToel > zmax)
                    zmax = deltaToel;
                float deltaToRight = Vector2.Dot(elDeltaToUnit, right);
                deltaToRight = deltaToRight - offset.x;
                if (deltaToRight < xmin)
                    xmin = deltaToRight;
                if (deltaToRight > xmax)
                    xmax = deltaToRight;

                // what is el's actual facing                
                if (Mathf.Abs(Mathf.DeltaAngle(Facing, el.Facing)) > 0.5f)
                    reverseFaceIndex++;
                else
                    normalFaceIndex++;                
            }            
            // With no active markers, the first live element decides position and facing.
            if (countOfLive == 0)
            {
                SetPositionFromFirstLiveElement();
                return;
            }

            Vector2 newPos = accum * (1.0f/ countOfLive);
            Vector3 newWorldPos = new Vector3(newPos.x, 0.0f, newPos.y);
            

            // Height is resolved only when the centre actually moved.
            if (newPos != WorldPos2)
            {
                newWorldPos.y = GetTrueHeightForPoint(newWorldPos);
                WorldPos = newWorldPos;
                needpositionupdate = true;
            }
            // With 2 of 3 markers turned away, for example, the unit adopts the averaged facing of
            // all three.
            if (reverseFaceIndex > normalFaceIndex)
            {
                Vector2 accumFront = Vector2.zero;
                int indexFront = 0;
                foreach (ElementController el in markeryElements)
                {
                    if (el.Inactive)
                        continue;
                    Vector2 elUnit = GameUtils.FacingToVec2(el.Facing);
                    accumFront += elUnit;
                    indexFront++;
                }
                accumFront = accumFront / (float)indexFront;
                float accfacing = GameUtils.Vec2ToFacing(accumFront);

                Facing = accfacing;
                needpositionupdate = true;
            }
            if (needpositionupdate && Avatar != null)
                Avatar.UpdateBannerPositions();
        }

        /// <summary>
        /// Naval units use the limited true height and others the wading true height, unlike the
        /// apparent heights in GetApparentWorldPos.
        /// </summary>
        private float GetTrueHeightForPoint(Vector3 pos3)
        {
            return UnitType.IsNaval ? HeightMapManager.GetTrueLimitedHeightAtPoint(pos3.x, pos3.z, 16) :
                HeightMapManager.GetTrueWadingHeightAtPoint(pos3.x, pos3.z);
        }

        private void SetPositionFromFrontRowElements()
        {
            Vector2 accum = Vector2.zero;
            Vector2 accfac = Vector2.zero;
            if (controller.Formation as BlockFormation != null)
            {
                Vector2 accum2 = Vector2.zero;
                Vector2 accfac2 = Vector2.zero;
                int counted = 0;
                foreach (ElementController el in LiveElements())
                {
                    if (el.FormationRow == 0)
                    {
                        accum2 += el.Position;
                        accfac2 += GameUtils.FacingToVec2(el.Facing);
                        counted++;
                    }
                }
                accum = accum2 / counted;
                accfac = accfac2 / counted;
            }
            else
            {
                Vector2 accum2 = Vector2.zero;
                Vector2 accfac2 = Vector2.zero;
                int counted = 0;
                foreach (ElementController el in LiveElements())
                {
                    accum2 += el.Position;
                    accfac2 += GameUtils.FacingToVec2(el.Facing);
                    counted++;
                }
                accum = accum2 / counted;
                accfac = accfac2 / counted;
            }
            // closest single element to this position
            Vector2 closestEl = Vector2.zero;
            float currentClosest = float.MaxValue;
            foreach (ElementController el in LiveElements())
            {
                float sqmag = (el.Position - accum).sqrMagnitude;
                if (sqmag < currentClosest)
                {
                    currentClosest = sqmag;
                    closestEl = el.Position;
                }
            }           
            float newFacing = GameUtils.Vec2ToFacing(accfac);
            if (closestEl.x != WorldPos.x || closestEl.y != WorldPos.z ||
                newFacing != Facing)
            {                
                Vector3 pos3 = new Vector3(closestEl.x, 0.0f, closestEl.y);                
                pos3.y = GetTrueHeightForPoint(pos3);
                WorldPos = pos3;
                Facing = newFacing;
                if (Avatar != null)
                    Avatar.UpdateBannerPositions(); 
            }                                           
        }

        /// <summary>
        /// Takes the first live element's position and facing, with its height replaced by
        /// GetTrueHeightForPoint. With no live element it uses the origin and facing 0.
        /// </summary>
        private void SetPositionFromFirstLiveElement()
        {

            Vector3 pos3 = Vector3.zero;
            float fac = 0.0f;
            foreach (ElementController el in LiveElements())
            {
                pos3 = new Vector3(el.Position.x, el.GroundHeight, el.Position.y);
                fac = el.Facing;
                break;
            }            
            if (WorldPos != pos3 ||
                Facing != fac)
            {
                pos3.y = GetTrueHeightForPoint(pos3);
                WorldPos = pos3;
                Facing = fac;
                if (Avatar != null)
                    Avatar.UpdateBannerPositions();
            }           
        }

        /// <summary>
        /// Width from x and depth from z of Formation.GetDimension for the live counts.
        /// </summary>
        private void UpdateFormationDimensions()
        {
            Vector3 dims = Formation.GetDimension(UnitType, LiveElementCounts);
            FormationWidth = dims.x;
            FormationDepth = dims.z;
        }

        /// <summary>
        /// With a controller, the bounds are its rotated bounds after resizing; without one, a
        /// zero-size box at WorldPos.
        /// </summary>
        private void UpdateBounds()
        {
            if (controller != null)
            {
                controller.SetDimensions();
                Bounds = controller.GetRotatedBounds();
            }
            else
            {
                Bounds = new Bounds(WorldPos, Vector3.zero);
            }
        }
       
        /// <summary>
        /// Pops and starts the front order, or goes Idle when the queue is empty; a unit that was
        /// fleeing is then recorded as having fled the battle. ComplexMove expands into a planned
        /// move at the front of the queue and recurses to start its first step.
        /// </summary>
        private void StartNextAction()
        {
            if (!HasMoreActions())
            {
                if (CurrentAction == UnitAction.Flee && CurrentBattleData != null)
                {
                    CurrentBattleData.FledBattle = true;
                }
                CurrentAction = UnitAction.Idle;
                return;
            }
            ActionOrder ao = actionQueue[0];            
            actionQueue.RemoveAt(0);
            CurrentAction = ao.Action;
            StillMovingLogically = true;
            StillMovingGraphically = Avatar != null;

            switch (ao.Action)
            {
                case UnitAction.Advance:
                    controller.OrderElementsToPosition(ao.Target, AnimSet.AnimAction.Jog);
                    StartMovementSounds(AnimSet.AnimAction.Jog);
                    break;
                case UnitAction.ComplexMove:
                    Destination = ao.Target;
                    List<ActionOrder> movePlan = PlanMove(ao.Target);                    
                    AddActionsToFrontOfQueue(movePlan);
                    StartNextAction();                    
                    break;
                // Charges need battle data for the start frame. Elements switch to melee movement
                // and set off with random delays.
                case UnitAction.Charge:
                    foreach (ElementController el in LiveElements())
                        el.SetMeleeConfig(ElementAction.Moving);                    
                    controller.MoveToWithRandomElementDelay(ao.Target, AnimSet.AnimAction.Charge);
                    CurrentBattleData.ChargeStartFrame = GameController.PhaseLogicFrame;
                    StartMovementSounds(AnimSet.AnimAction.Charge);
                    formationChangedSinceLastMove = false;
                    break;
                // Like Charge, RunTo clears the pending formation-change flag.
                case UnitAction.RunTo:                    
                    controller.OrderElementsToPosition(ao.Target, AnimSet.AnimAction.Run);
                    StartMovementSounds(AnimSet.AnimAction.Run);
                    formationChangedSinceLastMove = false;
                    break;
                case UnitAction.Wheel:
                    controller.Wheel(ao.Target, ao.Pivot);
                    StartMovementSounds(AnimSet.AnimAction.Jog);
                    break;
                case UnitAction.Turn180:
                    controller.Turn180(ao.Target);
                    StartMovementSounds(AnimSet.AnimAction.Jog);
                    break;
                case UnitAction.ChangeFormation:
                    Destination = ao.Target;
                    MaxFormationWidth = ao.MaxFormationWidth;
                    controller.ChangeFormation(ao.Target, ao.FormationStyle, ao.MaxFormationWidth);
                    StartMovementSounds(AnimSet.AnimAction.Jog);
                    break;
                // A queued flee waypoint. Elements are sent on only if any are alive.
                case UnitAction.Flee:
                    Destination = ao.Target;
                    StillMovingLogically = true;
                    StillMovingGraphically = Avatar != null;
                    if (NumLiveElements > 0)
                    {
                        controller.Flee(ao.Target);
                        StartMovementSounds(AnimSet.AnimAction.Run);
                    }
                    break;                                 
                case UnitAction.Idle:
                    StopMovementSounds();
                    break;
            }
        }

        /// <summary>
        /// Inserting the plan backwards at index 0 keeps its order ahead of older orders: queue [X]
        /// with plan [A, B] becomes [A, B, X].
        /// </summary>
        private void AddActionsToFrontOfQueue(List<ActionOrder> movePlan)
        {
            if (actionQueue.Count == 0)
            {
                actionQueue.AddRange(movePlan);
            }
            else
            {
                for (int i = movePlan.Count - 1; i >= 0; i--)
                    actionQueue.Insert(0, movePlan[i]);
            }
        }

        public bool HasMoreActions()
        {
            if (actionQueue == null)
                return false;
            return actionQueue.Count > 0;
        }
                

        /// <summary>
        /// Replaces all orders with one immediate action. TargetUnit is set to target, which is
        /// null for most callers, and any building target is dropped. Only Idle, FormUp, Flee and
        /// Shoot are handled; others are logged.
        /// </summary>
        private void StartNewAction(UnitAction newAction, GameUnit target, Position pos)
        {           
            StopCurrentAction(false);
            actionQueue.Clear();            
            CurrentAction = newAction;
            TargetUnit = target;
            if (CurrentBattleData != null)
                CurrentBattleData.TargetObject = null;

            switch (newAction)
            {                
                case UnitAction.Idle:
                    StopMovementSounds();
                    break;
                case UnitAction.FormUp:
                    if (NumLiveElements > 0)
                    {
                        controller.OrderElementsToPosition(pos, AnimSet.AnimAction.Jog);
                        StartMovementSounds(AnimSet.AnimAction.Jog);
                    }
                    break;
                case UnitAction.Flee:
                    if (NumLiveElements > 0)
                    {
                        Destination = pos;
                        StillMovingLogically = true;
                        StillMovingGraphically = Avatar != null;
                        if (NumLiveElements > 0)
                        {
                            controller.Flee(pos);
                            StartMovementSounds(AnimSet.AnimAction.Run);
                        }
                    }
                    break;
                case UnitAction.Shoot:
                    // The shooters are busy from now on, or the next update drops the order before
                    // it has told them when the unit is ready to fire.
                    StillMovingLogically = true;
                    if (specialController != null)
                    {
                        specialController.BeginFiring(target, soldierGrid);
                    }
                    else
                    {
                        foreach (ElementController el in LiveElements())
                        {
                            // Each shooter picks ammo with CreatingPlayer. An element with no
                            // projectile or no suitable ammo guards or idles instead.
                            ProjectileType ammo = null;
                            if (el.Element.Projectile != null)
                            {
                                ammo = ProjectileManager.ChooseAmmo(CreatingPlayer, el.Element.Projectile, target);
                                if (ammo != null)
                                {
                                    ActionPath ap = ElementHelper.GetFiringSequenceForElement(el.Element, ammo);
                                    el.BeginShooting(ap);
                                }
                            }
                            if (ammo == null)
                                el.BeginGuardOrIdle();
                        }
                    }      
                    StopMovementSounds();
                    break;
                default:
                    MyDebug.Error(LogTag.Units, "Illegal order for StartNewAction " + newAction);
                    break;
            }
        }

        /// <summary>
        /// Shoot at a building: sets the building target and clears both unit targets, then starts
        /// firing as StartNewAction does. Needs CurrentBattleData.
        /// </summary>
        private void StartNewAttackObjectAction(UnitAction newAction, BuildingCollisionObject target, Position pos)
        {
            StopCurrentAction(false);
            actionQueue.Clear();
            CurrentAction = newAction;
            CurrentBattleData.TargetObject = target;
            TargetUnit = SecondaryTarget = null;
            switch (newAction)
            {
                case UnitAction.Shoot:
                    // Busy from the order on, as a Shoot at a unit is.
                    StillMovingLogically = true;
                    if (specialController != null)
                    {
                        specialController.BeginFiringAtBuilding(target, soldierGrid);
                    }
                    else
                    {
                        foreach (var el in LiveElements())
                        {
                            ProjectileType ammo = null;
                            if (el.Element.Projectile != null)
                            {
                                ammo = ProjectileManager.ChooseAmmo(CreatingPlayer, el.Element.Projectile, target.InitialHitPoints,
                                    target.Burnable);
                                if (ammo != null)
                                {
                                    ActionPath ap = ElementHelper.GetFiringSequenceForElement(el.Element, ammo);
                                    el.BeginShooting(ap);
                                }
                            }
                            if (ammo == null)
                                el.BeginGuardOrIdle();
                        }
                    }                   
                    break;
                default:
                    MyDebug.Error(LogTag.Units, "Illegal order for StartNewAction vs Object" + newAction);
                    break;
            }
        }


        /// <summary>
        /// Shooting is the only action with its own cleanup: the special controller stops, or
        /// elements that are firing or reloading drop their action. With stopCrewActions, every
        /// live element is then cleared too.
        /// </summary>
        private void StopCurrentAction(bool stopCrewActions = false)
        {
            switch (CurrentAction)
            {               
                case UnitAction.Shoot:
                    if (specialController != null)
                    {
                        specialController.StopFiring();
                    }
                    else
                    {
                        foreach (ElementController el in LiveElements())
                        {
                            if (el.Action == ElementAction.Firing || el.Action == ElementAction.Reloading)
                                el.ClearAction(true);
                        }
                    }   
                    break;               
            }
            if (stopCrewActions)
            {
                foreach (ElementController el in LiveElements())
                    el.ClearAction( true);                
            }
        }


        /// <summary>
        /// Queues a wheel about pivotPoint. The start point rotated by wheelAngle gives the wheel's
        /// end, facing drops by wheelAngle, and the destination lies straightDistance further along
        /// the new facing. Facing 0 wheeled 30 degrees ends at facing -30, not wrapped.
        /// </summary>
        private void AddWheelAction(List<ActionOrder> actionList, Vector2 startPos, float startFacing, Vector2 pivotPoint, float wheelAngle, float straightDistance)
        {            
            Vector2 wheelEnd = GameUtils.RotateAboutPoint2DDegrees(startPos, pivotPoint, wheelAngle);
            float wheelEndFacing = startFacing - wheelAngle;
            Vector2 wheelEndDir = GameUtils.FacingToVec2(wheelEndFacing);
            Vector2 dest = wheelEnd + wheelEndDir * straightDistance;
            Vector3 pos3 = new Vector3(dest.x, 0, dest.y);
            if (float.IsNaN(wheelEndFacing) || pos3.IsInvalid() || pivotPoint.IsInvalid())
                MyDebug.Error(LogTag.Units, "Invalid Wheel");
            ActionOrder ao = new ActionOrder(UnitAction.Wheel, new Position(pos3, wheelEndFacing), pivotPoint);
            actionList.Add(ao);
        }

        /// <summary>
        /// These helpers wrap a 2D target in a Position at height 0 with the given facing. Charge
        /// and RunTo orders go straight onto actionQueue; the others go onto the list passed in.
        /// </summary>
        private void AddTurn180Action(List<ActionOrder> actionList, Vector2 target, float finalFacing)
        {            
            Vector3 pos3 = new Vector3(target.x, 0, target.y);
            ActionOrder ao = new ActionOrder(UnitAction.Turn180, new Position(pos3, finalFacing));
            actionList.Add(ao);
        }

        private void AddAdvanceAction(List<ActionOrder> actionList, Vector2 target, float finalFacing)
        {
            Vector3 pos3 = new Vector3(target.x, 0, target.y);
            ActionOrder ao = new ActionOrder(UnitAction.Advance, new Position(pos3, finalFacing));
            actionList.Add(ao);
        }

        private void AddChargeAction(Vector2 target, float finalFacing)
        {
            Vector3 pos3 = new Vector3(target.x, 0, target.y);
            ActionOrder ao = new ActionOrder(UnitAction.Charge, new Position(pos3, finalFacing));
            actionQueue.Add(ao);
        }

        private void AddEvadeAction(Vector2 target, float finalFacing)
        {
            Vector3 pos3 = new Vector3(target.x, 0, target.y);
            ActionOrder ao = new ActionOrder(UnitAction.RunTo, new Position(pos3, finalFacing));
            actionQueue.Add(ao);
        }

        private void AddFormUpAction(Vector2 target, float finalFacing)
        {
            Vector3 pos3 = new Vector3(target.x, 0, target.y);
            ActionOrder ao = new ActionOrder(UnitAction.FormUp, new Position(pos3, finalFacing));
            actionQueue.Add(ao);
        }

        /// <summary>
        /// Turns a destination into orders. Short moves go to PlanSimpleMove. Longer ones may start
        /// with an about-turn, then wheel about a front corner, advance, and wheel about a corner
        /// of the destination. They end with an about-turn when the final facing points back along
        /// the route.
        /// </summary>
        private List<ActionOrder> PlanMove(Position target)
        {
            UpdateUnitPositionFromMarkerElements();
            Vector3 deltav = target.Pos3 - WorldPos;
            deltav.y = 0;
            float deltaDist = deltav.magnitude;
            // Short means under twice the width or twice the depth: width 30, depth 6 and distance
            // 50 give 50 < 60, so a simple move.
            if (deltaDist < (2 * FormationWidth) || deltaDist < 2 * FormationDepth)
            {
                return PlanSimpleMove(target);
            }            
            List<ActionOrder> movePlan = new List<ActionOrder>();
            Vector2 forwardDir = GameUtils.FacingToVec2(Facing);                     
            Vector2 right = new Vector2(forwardDir.y, -forwardDir.x);            
            Vector2 startPos = WorldPos2;
            Vector2 endPos = target.Pos2;
            float initialFacing = Facing;
            float finalFacing = target.Facing;
            
            float unitDeepth = FormationDepth; 
            // The test line starts one depth behind the front; a negative dot with the facing
            // means the target is behind the unit.
            Vector2 centreStart = startPos - forwardDir * unitDeepth;
            Vector2 testLine = target.Pos2 - centreStart;
            testLine.Normalize();
            float facingDot = Vector2.Dot(forwardDir, testLine);
            bool startFacingWrongWay = facingDot < 0;            

            // if the destination is behind us, do a 180 first, so we don't 'bounce' off our own troops
            if (startFacingWrongWay)
            {
                AddTurn180Action(movePlan, centreStart, (Facing + 180) % 360.0f);
                // everything is reversed
                startPos = centreStart;
                forwardDir = -forwardDir;
                right = -right;
                initialFacing = (initialFacing + 180) % 360.0f;
            }
            bool finalFacingWrongWay = false;
            Vector2 endFacingDir = endPos - startPos;
            endFacingDir.Normalize();
            float finalFacingCheck = GameUtils.Vec2ToFacing(endFacingDir);
            // If the final facing is over 135 degrees from the travel direction, the unit arrives
            // facing the travel way, one depth short, and turns 180 at the end.
            if (Mathf.Abs(Mathf.DeltaAngle(finalFacing, finalFacingCheck)) > 135f)
            {
                finalFacingWrongWay = true;
                finalFacing = (finalFacing + 180) % 360.0f;
                Vector2 dir = -GameUtils.FacingToVec2(finalFacing);
                endPos = endPos - dir * unitDeepth;
            }            

            
            // Start pivots sit at each front corner, half the width plus SpacingX out: width 30
            // and SpacingX 1 put them 16 to each side. End pivots are the same distance out and
            // one depth back from the destination.
            float pivotWidth = FormationWidth / 2.0f + UnitType.SpacingX;

            Vector2 fLeftPivot = startPos + right * pivotWidth;
            Vector2 fRightPivot = startPos - right * pivotWidth;

            Vector2 apedir = GameUtils.FacingToVec2(finalFacing);
            Vector2 fenddir = new Vector2(apedir.y, -apedir.x);
            Vector2 endLeftPivot = endPos + fenddir * pivotWidth;
            Vector2 endRightPivot = endPos - fenddir * pivotWidth;
                endLeftPivot -= apedir * FormationDepth;
                endRightPivot -= apedir * FormationDepth;

                // Four candidates pair a left or right start pivot with a left or right end pivot,
                // each with a required wheel direction.
                Vector2[,] leftRightPivots = new Vector2[4, 2];
                bool[,] initialWheelDirections = new bool[4, 2];
                leftRightPivots[0, 0] = leftRightPivots[1, 0] = fLeftPivot;
                leftRightPivots[2, 0] = leftRightPivots[3, 0] = fRightPivot;

                leftRightPivots[0, 1] = leftRightPivots[2, 1] = endLeftPivot;
                leftRightPivots[1, 1] = leftRightPivots[3, 1] = endRightPivot;


                initialWheelDirections[0, 0] = initialWheelDirections[1, 0] = true;
                initialWheelDirections[2, 0] = initialWheelDirections[3, 0] = false;
                initialWheelDirections[0, 1] = initialWheelDirections[2, 1] = true;
                initialWheelDirections[1, 1] = initialWheelDirections[3, 1] = false;

                Vector2 foundFirstPivot = Vector2.zero;
                Vector2 foundSecondPivot = Vector2.zero;
                float foundAdvDir = 0.0f;
                float initialWheelAngle = 0.0f;
                float endWheelAngle = 0.0f;
                bool foundValidPivots = false;
                float pivotVal = float.MaxValue;
                // A candidate is kept only if each wheel angle's sign matches its direction flag
                // (negative when the flag is true), allowing 1 degree either way. The cheapest by
                // sum of squared angles wins: wheels of 30 and 20 cost 1300 and beat 60 and 10 at
                // 3700.
                for (int i = 0; i < leftRightPivots.GetLength(0); i++)
                {                    
                    float advdir = GetAdvanceDirBetweenPivots(leftRightPivots[i, 0], leftRightPivots[i, 1],
                        initialWheelDirections[i, 0], initialWheelDirections[i, 1],
                        pivotWidth);
                    if (float.IsNaN(advdir))
                        continue;                                        
                    float thispw = -Mathf.DeltaAngle(initialFacing, advdir);
                    if (Mathf.Abs(thispw) > 1.0f && (thispw < 0.0f) != initialWheelDirections[i, 0])
                        continue;
                    float thispe = -Mathf.DeltaAngle(advdir, finalFacing);
                    if (Mathf.Abs(thispe) > 1.0f && (thispe < 0.0f) != initialWheelDirections[i, 1])
                        continue;
                    float totalwheelang = thispw * thispw + thispe * thispe;
                    if (totalwheelang < pivotVal)
                    {
                        foundValidPivots = true;
                        pivotVal = totalwheelang;
                        foundFirstPivot = leftRightPivots[i, 0];
                        foundSecondPivot = leftRightPivots[i, 1];
                        foundAdvDir = advdir;
                        initialWheelAngle = thispw;
                        endWheelAngle = thispe;
                    }
                }
                // No candidate passes, so a simple move is used instead.
                if (!foundValidPivots)
                {
                    return PlanSimpleMove(target);
                }
                Vector2 advDir = GameUtils.FacingToVec2(foundAdvDir);
                Vector2 pivot = GameUtils.RotateAboutPoint2DDegrees(startPos, foundFirstPivot, initialWheelAngle);
                pivot += advDir * FormationDepth;
                // A first wheel of 4 degrees or less is left out; the advance and the end step
                // still follow.
                if (Mathf.Abs(initialWheelAngle) > 4.0f)
                    AddWheelAction(movePlan, startPos, initialFacing, foundFirstPivot, initialWheelAngle, unitDeepth);
                // The advance ends where the end wheel starts: the point one depth behind endPos,
                // rotated back about the end pivot.
                Vector2 beforeAdvEnd = endPos - apedir * FormationDepth;
                Vector2 outfirstpivot = GameUtils.RotateAboutPoint2DDegrees(beforeAdvEnd, foundSecondPivot, -endWheelAngle);
                AddAdvanceAction(movePlan, outfirstpivot, foundAdvDir );
                if (Mathf.Abs(endWheelAngle) > 4.0f)
                {
                    AddWheelAction(movePlan, outfirstpivot, foundAdvDir, foundSecondPivot, endWheelAngle, FormationDepth);
                }
                else
                    AddAdvanceAction(movePlan, endPos, finalFacing);
            if (finalFacingWrongWay)
            {
                Vector2 efinish = target.Pos2;
                AddTurn180Action(movePlan, efinish, target.Facing);
            }
            return movePlan;
        }

        /// <summary>
        /// Heading of the advance between two pivots. Same-side pivots give the bearing between
        /// them. Opposite sides need a crossing line, offset by asin(2d / distance): d 16 and
        /// distance 64 give 30 degrees. When 2d exceeds the distance the asin is NaN, which is
        /// returned and makes PlanMove skip that candidate.
        /// </summary>
        private static float GetAdvanceDirBetweenPivots(Vector2 startPivot, Vector2 endPivot, 
            bool initialWheelRight, bool finalWheelRight, float centerToPivotDist)
        {
            float ret = 0.0f;
            if (initialWheelRight == finalWheelRight)
            {
                Vector2 towards = endPivot - startPivot;                
                ret = GameUtils.Vec2ToFacing(towards);                    
            }
            else
            {                
                Vector2 towards = endPivot - startPivot;                
                float distB = towards.magnitude;                                
                float angle = Mathf.Asin((centerToPivotDist * 2) / distB);
                if (float.IsNaN(angle))
                    return angle;
                angle = angle * Mathf.Rad2Deg;
                float bearing = GameUtils.Vec2ToFacing(towards);
                if (initialWheelRight)                
                    ret = bearing + angle;
                else
                    ret = bearing - angle;                
            }
            return ret;
        }

        /// <summary>
        /// A single advance, with an about-turn first when the target lies behind and another at
        /// the end when the final facing is over 90 degrees from the travel direction. Depth here
        /// excludes SpacingY.
        /// </summary>
        private List<ActionOrder> PlanSimpleMove(Position target)
        {
            List<ActionOrder> movePlan = new List<ActionOrder>();
            Vector2 endPos = target.Pos2;
            Vector2 startPos = WorldPos2;
            Vector2 forwardDir = GameUtils.FacingToVec2(Facing);            
            float initialFacing = Facing;
            float finalFacing = target.Facing;

            float unitDeepth = FormationDepth - UnitType.SpacingY;
            Vector2 centreStart = startPos - forwardDir * unitDeepth;
            Vector2 testLine = endPos - centreStart;
            testLine.Normalize();
            float facingDot = Vector2.Dot(forwardDir, testLine);
            bool startFacingWrongWay = facingDot < 0;

            // if the destination is behind us, do a 180 first, so we don't 'bounce' off our own troops
            if (startFacingWrongWay)
            {
                AddTurn180Action(movePlan, centreStart, (Facing + 180) % 360.0f);
                // everything is reversed
                startPos = centreStart;
                forwardDir = -forwardDir;
                initialFacing = (initialFacing + 180) % 360.0f;
            }
            bool finalFacingWrongWay = false;
            Vector2 endFacingDir = endPos - startPos;
            endFacingDir.Normalize();
            float finalFacingCheck = GameUtils.Vec2ToFacing(endFacingDir);
            if (Mathf.Abs(Mathf.DeltaAngle(finalFacing, finalFacingCheck)) > 90f)
            {
                finalFacingWrongWay = true;
                finalFacing = (finalFacing + 180) % 360.0f;
                // The advance stops one depth back along the target facing, and the closing
                // about-turn brings the unit onto the target.
                Vector2 dir = -GameUtils.FacingToVec2(target.Facing);
                endPos = endPos + dir * unitDeepth;
            }
            AddAdvanceAction(movePlan, endPos, finalFacing);
            if (finalFacingWrongWay)
            {
                Vector2 efinish = target.Pos2;
                AddTurn180Action(movePlan, efinish, target.Facing);
            }
            return movePlan;
        }

        /// <summary>
        /// Sends el to its slot in the formation around WorldPos2 when it is more than
        /// minDeltaToMove away and the slot is clear. Otherwise, if its facing is over 5 degrees
        /// off by DeltaAngle, it only turns.
        /// </summary>
        public void OrderElementToFormationPos(ElementController el, float minDeltaToMove)
        {
            Vector2 formationCentrePos = WorldPos2;
            
            Vector2 ptosit = controller.Formation.CalculatePosition(formationCentrePos, Facing, el.FormationRow, el.FormationColumn, el.Element.Index);
            if ((ptosit - el.Position).sqrMagnitude > minDeltaToMove * minDeltaToMove)
            {
                if (el.IsPositionClear(soldierGrid, ptosit, Facing))
                    el.BeginShieldedMove(ptosit, Facing);
                else if (Mathf.DeltaAngle(Facing, el.Facing) > 5.0f)
                    el.TurnToTargetFacing(Facing);
                    
            }
            else if (Mathf.DeltaAngle(Facing, el.Facing) > 5.0f)
            {
                el.TurnToTargetFacing(Facing);                
            }
        }

        

        /// <summary>
        /// Per-frame combat step that visits max(1, slots / 8) elements round-robin, 5 per frame
        /// for 40 slots. Units forming up, fleeing, broken or wiped out skip it. Only moving or
        /// blocked elements are examined.
        /// </summary>
        private void CombatUpdate()
        {
            if (NumLiveElements == 0)
                return;
            if (CurrentAction == UnitAction.FormUp || CurrentAction == UnitAction.Flee )
                return;
            if (Morale == MoraleRules.MoraleState.Broken)
                return;
            int minunitstocheck = System.Math.Max(1, Elements.Length / 8);
            for (int i = minunitstocheck; i > 0; i--)
            {
                // against elements, we want to visit each one in first column, then second column..
                // we choose to visit them backwards, as no units move backwards - the layout stays
                // the same, and we don't scan backwards
                nextToCheck++;
                // Advances the cursor, rolling on to the next type and back to type 0; types with
                // no elements are passed over.
                while (nextToCheck >= ElementCounts[nextTypeToCheck])
                {
                    nextToCheck = 0;
                    nextTypeToCheck++;
                    if (nextTypeToCheck >= ElementCounts.Length)
                    {
                        nextTypeToCheck = 0;
                    }                    
                }
                ElementController el = Elements[nextToCheck + ElementBaseIndices[nextTypeToCheck]];
                if (el == null)
                {
                    MyDebug.Error(LogTag.Battle, "Found null element in combat update " + ToString() + "Next " + nextToCheck+ " Type " + nextTypeToCheck);
                }
                // Only have to deal with units not yet in combat
                if (el.Action == ElementAction.BlockedFromCombat ||
                            el.Action == ElementAction.Moving)
                {
                    // Rear elements search only if they are ahead of the unit's line or behind a
                    // fighting element; those that find nothing are sent back to their slots.
                    bool shouldTestfortarget = el.FormationRow == 0; // always need to check front row
                    if (!shouldTestfortarget)
                        shouldTestfortarget = IsElementForwardOfUnitFrontline(el);
                    if (!shouldTestfortarget)
                        shouldTestfortarget = ElementInFrontHasTarget(el);
                                        
                    if(shouldTestfortarget)
                    {
                        if (FindNewTargetForElement(el) != null)
                        {
                            el.InitFightAction();
                        }
                        else
                        {
                            // move towards formation pos
                            OrderElementToFormationPos(el, 1.0f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the element one row ahead in the same column exists, is not dead and is
        /// fighting.
        /// </summary>
        private bool ElementInFrontHasTarget(ElementController el)
        {
            if (el.FormationRow == 0)
                return false;
            byte col = el.FormationColumn;
            byte testRow = (byte)(el.FormationRow - 1);
            int forwardEl = controller.Formation.GetIndex(testRow, col);
            if (forwardEl == -1 || forwardEl > Elements.Length || Elements[forwardEl] == null)
                return false;
            ElementController forward = Elements[forwardEl];
            if (forward.Dead || forward.Action != ElementAction.Fight)
                return false;

            return true;
        }
        /// <summary>
        /// Rotates el's position about the unit centre by Facing and treats a positive y as ahead
        /// of the line.
        /// </summary>
        private bool IsElementForwardOfUnitFrontline(ElementController el)
        {
            Vector2 forwardDelta = GameUtils.RotateAboutPoint2DDegrees(el.Position, WorldPos2, Facing);
            return forwardDelta.y > 0;
        }

        /// <summary>
        /// After a death, block formations pull a chain of replacements forward, each taking the
        /// row and column of the one before it. Other formations only drop the dead element as a
        /// marker. Losing every marker adds emergency markers, and any loss or miscount marks the
        /// position uncertain.
        /// </summary>
        private void ReplaceInFormation(ElementController el)
        {
            if (controller.Formation.GetType() == typeof(BlockFormation) )
            {
                ElementController lastel = el;
                List<ElementController> elsToStep = new List<ElementController>();
                elsToStep.Add(lastel);
                while (true)
                {
                    ElementController replacer = controller.FindElementToReplace(lastel);
                    if (replacer != null)
                    {
                        elsToStep.Add(replacer);
                        lastel = replacer;                        
                    }
                    else
                        break;
                }
                // A dead marker is replaced by its first replacer, or removed with its offset when
                // there is none.
                if (controller.PositionMarkerElements.Contains(el))
                {
                    int index = controller.PositionMarkerElements.IndexOf(el);
                    if (elsToStep.Count > 1)
                        controller.PositionMarkerElements[index] = elsToStep[1];
                    else
                    {
                        controller.PositionMarkerElements.RemoveAt(index);
                        controller.MarkerElementOffsets.RemoveAt(index);
                    }
                }
                // Walking from the back lets each element copy its predecessor's slot before that
                // slot is overwritten: with [dead, B, C], C takes B's slot, then B takes the dead
                // element's.
                for (int i = elsToStep.Count - 1; i > 0; i--)
                {
                    ElementController elstepper = elsToStep[i];
                    ElementController elcurrent = elsToStep[i - 1];
                    elstepper.FormationRow = elcurrent.FormationRow;
                    elstepper.FormationColumn = elcurrent.FormationColumn;
                    if (elstepper.Action == ElementAction.Moving  || elstepper.Action == ElementAction.BlockedFromCombat)
                        OrderElementToFormationPos(elstepper, 0.5f);
                                                       
                }
            }
            else
            {
                if (controller.PositionMarkerElements.Contains(el))
                {
                    int index = controller.PositionMarkerElements.IndexOf(el);
                    controller.PositionMarkerElements.RemoveAt(index);
                    controller.MarkerElementOffsets.RemoveAt(index);
                }
            }
            if (controller.PositionMarkerElements.Count == 0)
            {
                controller.AddEmergencyPositionMarkerElements();
                PositionUncertain = true;
            }
            else if (controller.PositionMarkerElements.Count != controller.Formation.ExpectedNumMarkerElementPositions())
            {
                PositionUncertain = true;
            }
        }

        private void TestEngagementData()
        {
            foreach (EngagedUnit eu in engagedUnits)
            {
                if (eu.Unit.engagedUnits == null)
                {
                    MyDebug.Error(LogTag.Units, "Engaged with unit that has no engagement record " + ControllingPlayer.Faction.ShortName + " " + eu.Unit.ControllingPlayer.Faction.ShortName);
                    return;
                }
               EngagedUnit eu2 = eu.Unit.engagedUnits.Find((x) => x.Unit == this);
               if (eu2 == null)
               {
                   MyDebug.Error(LogTag.Units, "Unit marked as engaged, but other has no record " + ControllingPlayer.Faction.ShortName + " " + eu.Unit.ControllingPlayer.Faction.ShortName);
                   continue;
               }
               if (eu.NumOwnAttacking != eu2.NumEnemyAttackers)
               {
                   MyDebug.Error(LogTag.Units, "Own attacking and enemy count don't match " + eu.NumOwnAttacking + " vs " + eu2.NumEnemyAttackers);
               }
           }
        }

        /// <summary>
        /// Refreshes live elements' collision proxies on the grid; does nothing without a grid.
        /// </summary>
        private void ClearBlockers()
        {
            if (soldierGrid == null)
                return;
            foreach (ElementController eb in LiveElements())
            {
                eb.UpdateCollisionProxy(soldierGrid, false);                           
            }
        }

        /// <summary>
        /// Sends elements towards their slots in a formation around Destination. all does every
        /// live non-fleeing element now. Otherwise max(1, slots / 10) go per frame round-robin, 4
        /// for 40 slots. An element stays while the one that would replace it is neither fleeing
        /// nor fighting, so rear rows go first.
        /// </summary>
        private void UpdateFleeing(bool all = false)
        {
            if (NumLiveElements == 0 || currentBattle == null)
                return;
            if (all)
            {
                foreach (ElementController el in LiveElements())
                {
                    if (el.Action != ElementAction.Flee)
                    {
                        int typeIndex = UnitType.Elements.IndexOf(el.Element);
                        el.UpdateCollisionProxy(soldierGrid, false);
                        Vector2 pos = controller.Formation.CalculatePosition(Destination.Pos2, Destination.Facing, el.FormationRow, el.FormationColumn, typeIndex);
                        el.BeginFlee(pos, Destination.Facing);
                    }
                }
                return;
            }            
            int minunitstocheck = System.Math.Max(1, Elements.Length / 10);
            for (int i = minunitstocheck; i > 0; i--)
            {                
                nextToCheck++;
                while (nextToCheck >= ElementCounts[nextTypeToCheck])
                {
                    nextToCheck = 0;
                    nextTypeToCheck++;
                    if (nextTypeToCheck >= ElementCounts.Length)
                    {
                        nextTypeToCheck = 0;
                    }
                }
                ElementController el = Elements[nextToCheck + ElementBaseIndices[nextTypeToCheck]];
                if (el == null)
                {
                    MyDebug.Error(LogTag.Battle, "Found null element in flee update " + ToString() + "Next " + nextToCheck + " Type " + nextTypeToCheck);
                }
                if (el.Action == ElementAction.Flee || !el.Alive)
                    continue;

                bool shouldFlee = true;
                if (el.FormationRow != controller.Formation.Rows - 1)
                {
                    ElementController otherEl = controller.FindElementToReplace(el);
                    if (otherEl != null &&
                       (otherEl.Action != ElementAction.Flee && otherEl.Action != ElementAction.Fight))
                    {
                        shouldFlee = false;
                    }
                }
                if (shouldFlee)
                {                    
                    Vector2 postFlee = controller.Formation.CalculatePosition(Destination.Pos2, Destination.Facing, el.FormationRow, el.FormationColumn, nextTypeToCheck);
                    // Elements already within 1 unit of their flee slot are left alone.
                    if ((el.Position - postFlee).sqrMagnitude > 1.0f)
                    {                        
                        el.UpdateCollisionProxy(soldierGrid, false);                                                                     
                        el.BeginFlee(postFlee, Destination.Facing);
                    }                    
                }                
            }                       
        }

        /// <summary>
        /// True when every firing or reloading element is waiting for the unit. Elements doing
        /// anything else do not count, and a unit with no live elements is ready.
        /// </summary>
        private bool TestAllReadyToFire()
        {
            bool allwaiting = true;
            foreach(ElementController el in LiveElements())            
            {
                if (el.Action == ElementAction.Firing || el.Action == ElementAction.Reloading)
                {
                    if (!el.IsWaitingForUnitToFire())
                    {
                        allwaiting = false;
                        break;
                    }
                }                
            }
            return allwaiting;
        }

        #region Sound Stuff

        /// <summary>
        /// The combat sound tracks the fight size once it exists, or once a unit with an avatar
        /// enters combat. Movement sounds stop without an avatar or when idle, and otherwise follow
        /// the unit.
        /// </summary>
        private void UpdateSound()
        {
            if (battleSound != null)
            {
                int size = CalcCombatSoundSize();
                AdjustCombatSoundSize(size);
                if(battleSound != null)
                    battleSound.Pos = WorldPos;
            }
            else if (Avatar != null && AnyInCombat)
            {
                int size = CalcCombatSoundSize();
                AdjustCombatSoundSize(size);
            }

            if (Avatar == null || CurrentAction == UnitAction.Idle)
            {
                StopMovementSounds();
            }
            else
            {                                
                UpdateMovementSounds();
            }
        }

        /// <summary>
        /// Sums attackers on both sides for each engagement where this unit has the larger ID, so
        /// each pair is counted once. The total is then bucketed: 0 none, 1 to 9 small, 10 to 19
        /// medium, 20 and up large. Six own and five enemy attackers give 11, medium.
        /// </summary>
        private int CalcCombatSoundSize()
        {
            if (!AnyInCombat)
                return 0;
            int numoutput = 0;
            foreach(EngagedUnit eu in engagedUnits)
            {
                // to avoid double counting
                if (UniqueID > eu.Unit.UniqueID)
                {
                    numoutput += eu.NumOwnAttacking + eu.NumEnemyAttackers;
                }
            }
            if (numoutput == 0)
                return 0;
            if (numoutput < 10)
                return 1;
            if (numoutput < 20)
                return 2;
            return 3;
        }

        /// <summary>
        /// Replaces the looping source only when the bucket changes; 0 removes it.
        /// </summary>
        private void AdjustCombatSoundSize(int newSize)
        {
            if (newSize == combatSoundSize)
                return;
            if (battleSound != null)
                DynamicSoundSource.Remove(battleSound);
            if (newSize != 0)
            {
                if (newSize == 1)
                    battleSound = DynamicSoundSource.Create("GroupFightingSmall", WorldPos, true);
                else if (newSize == 2)
                    battleSound = DynamicSoundSource.Create("GroupFightingMedium", WorldPos, true);
                else 
                    battleSound = DynamicSoundSource.Create("GroupFightingLarge", WorldPos, true);
            }
            else
                battleSound = null;
            combatSoundSize = newSize;
        }

        /// <summary>
        /// Starts looping cavalry and foot sounds for the live counts at this speed, one source
        /// each when SoundHelper names one. The same speed again is a no-op, other element types
        /// add no sound, and a unit without an avatar gets none.
        /// </summary>
        private void StartMovementSounds(AnimSet.AnimAction speed)
        {
            if (Avatar == null)
                return;
            if (speed == currentMoveSoundSpeed)
                return; // already playing
            StopMovementSounds();
            if (movementSounds == null)            
                movementSounds = new List<DynamicSoundSource>();            
            int numfoot = 0;
            int numcav = 0;
            for (int i = 0; i < LiveElementCounts.Length; i++)
            {                
                if (LiveElementCounts[i] == 0)
                    continue;
                UnitType.Element el = UnitType.Elements[i];
                if (el.Type == UnitType.ElementType.Cavalry)
                    numcav += LiveElementCounts[i];
                else if (el.Type == UnitType.ElementType.Infantry)
                    numfoot += LiveElementCounts[i];
            }
            if (numcav > 0)
            {
                string soundName = SoundHelper.GetCavSoundName(numcav, speed);                
                if (soundName != null)
                {
                    DynamicSoundSource ss = DynamicSoundSource.Create(soundName, WorldPos, true);
                    movementSounds.Add(ss);
                }
            }
            if (numfoot > 0)
            {
                string soundName = SoundHelper.GetFootSoundName(numfoot, speed);                
                if (soundName != null)
                {
                    DynamicSoundSource ss = DynamicSoundSource.Create(soundName, WorldPos, true);
                    movementSounds.Add(ss);
                }
            }
            currentMoveSoundSpeed = speed;
        }

        /// <summary>
        /// Removes all movement sources and resets the speed, so the next start plays again. The
        /// list is kept while an avatar exists and dropped otherwise.
        /// </summary>
        private void StopMovementSounds()
        {
            if (movementSounds == null)
                return;
            foreach (DynamicSoundSource ds in movementSounds)
                DynamicSoundSource.Remove(ds);
            currentMoveSoundSpeed = AnimSet.AnimAction.Num;
            if (Avatar == null)
                movementSounds = null;
            else
                movementSounds.Clear();
        }

        /// <summary>
        /// Keeps movement sources at the unit position.
        /// </summary>
        private void UpdateMovementSounds()
        {
            if (movementSounds == null || movementSounds.Count == 0)
                return;
            foreach (DynamicSoundSource ds in movementSounds)
            {                
                ds.Pos = WorldPos;
            }
        }
        #endregion

        #region MP Stuff         
        /// <summary>
        /// Calls compile only under EDITOR_OR_DEVBUILD. When asked, it checks live against existing
        /// counts, and it always checks each type against its full Number. For single-type units it
        /// also checks that existing slots are contiguous from the start and match both counts.
        /// </summary>
        [System.Diagnostics.Conditional("EDITOR_OR_DEVBUILD")]
        public void ElementValidityCheck(bool checkLiveElementCount, string tag)
        {
            if (checkLiveElementCount)
            {
                if (NumLiveElements != NumExistingElements)
                {
                    MyDebug.Error(LogTag.Units, "Live and existing units count doesn't match after " + tag + " " + ToString());
                }
                for (int i = 0; i < ElementCounts.Length; i++)
                    if (LiveElementCounts[i] != ElementCounts[i])
                        MyDebug.Error(LogTag.Units, "Live and existing units count doesn't match after" + tag + " " + ToString() + "Element index " + i);
            }
            for (int i = 0; i < ElementCounts.Length; i++)
            {
                if (ElementCounts[i] > UnitType.Elements[i].Number)
                    MyDebug.Error(LogTag.Units, "Too many elements after " + tag + " " + ToString() + " el index " + i);
            }
            if (Elements != null)
            {
                if (ElementCounts.Length > 1)
                    return;
                int counted = 0;
                bool nullelementfound = false;
                for (int i = 0; i < Elements.Length; i++)
                {
                    if (Elements[i] != null)
                    {
                        counted++;
                        if (nullelementfound)
                            MyDebug.Error(LogTag.Units, "Null element not at end after " + tag + " " + ToString());
                    }
                    else
                        nullelementfound = true;
                }
                if (NumExistingElements != counted)
                {
                    MyDebug.Error(LogTag.Units, "NumExistingElements count invalid after " + tag + " " + ToString() + "Claimed " + NumExistingElements + " Actual" + counted);
                }
                else if(ElementCounts[0] != counted)
                {
                    MyDebug.Error(LogTag.Units, "Element count invalid after " + tag + " " + ToString() + "Claimed " + ElementCounts[0] + " Actual" + counted);
                }
            }
        }
        


        [System.Diagnostics.Conditional("MP_DEBUG")]
        internal void LogMPData(string desc)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Frame ");
            sb.Append(GameController.PhaseLogicFrame);
            sb.Append(" ");
            sb.Append(UniqueID);
            sb.Append(" ");
            sb.Append(NumLiveElements);
            sb.Append(" x ");
            sb.Append(UnitType.ID);
            if (Stack.InGarrison)
                sb.Append(" G");
            if(!Stack.ForceUseElements)
                sb.Append("*");
            sb.Append(" ");
            sb.Append(ControllingPlayer.Faction.ShortName);
            sb.Append(" ");
            sb.Append(desc);
            sb.Append(" Element CRC ");
            sb.Append(GetElementPositionCRC());
            sb.Append(" rnd ");
            sb.Append(GetElementRandomCRC());
            sb.Append(" ");
            if (randomUses != null)
            {
                sb.Append(randomUses[0]);
                for (int i = 1; i < NUM_RANDOM_USES; i++)
                {
                    sb.Append(",");
                    sb.Append(randomUses[i]);
                }
            }            
            sb.Append(" ntc ");
            sb.Append(nextToCheck);
            if (controller != null)
            {
                sb.Append(" ");
                sb.Append(controller.GetMPDebugInfo());
            }
            
        }

        [System.Diagnostics.Conditional("MP_DEBUG")]
        internal void LogMPData(UnitAction acc, Position pos)
        {
            if (pos == null)
                return;
            string desc = acc + " at " + pos;
        }

        /// <summary>
        /// Compiled in only under MP_DEBUG; does nothing until randomUses has been allocated.
        /// </summary>
        [System.Diagnostics.Conditional("MP_DEBUG")]
        internal void RecordRndUse(int use)
        {
            if(randomUses != null)
                randomUses[use]++;
        }

        [System.Diagnostics.Conditional("MP_DEBUG")]
        private void ClearRandomUses()
        {
            if (randomUses == null)
                randomUses = new int[NUM_RANDOM_USES];
            else
            {
                for (int i = 0; i < NUM_RANDOM_USES; i++)
                    randomUses[i] = 0;
            }
        }
        #endregion

        /// <summary>
        /// Naval units get a ship controller. Individuals units get a vehicle controller when their
        /// first element has a vehicle, an ordered controller when they have several types, and a
        /// basic one otherwise. Everything else gets a basic controller.
        /// </summary>
        private void CreateController()
        {

            if (UnitType.Category == UnitType.UnitCategory.Naval)
            {
                controller = new UnitControl.ShipDrillController(this);
            }
            else if (UnitType.Formation == UnitType.FormationStyle.Individuals)
            {
                if (UnitType.Elements[0].Vehicle != null)
                    controller = new UnitControl.VehicleDrillController(this);
                else if (UnitType.Elements.Count > 1)
                {
                    controller = new UnitControl.OrderedUnitDrillController(this);
                }
                else
                    controller = new BasicDrillController(this);
            }   // asuume everythign else has a block formation
            else
            {
                this.controller = new UnitControl.BasicDrillController(this);
            }
        }

        /// <summary>
        /// Only multi-block formations get one: artillery when any element is an artillery engine,
        /// otherwise a ship controller for naval units, else none.
        /// </summary>
        private void CreateSpecialController()
        {
            Formation f = controller.Formation;
            MultiBlockFormation mbf = f as MultiBlockFormation;
            if (mbf != null)
            {
                if (UnitType.Elements.Exists((x) => x.Type == UnitType.ElementType.ArtilleryEngine))
                {
                    specialController = new ArtilleryActionController(this, mbf);
                }
                else if (UnitType.Category == UnitType.UnitCategory.Naval)
                {
                    specialController = new UnitControl.ShipActionController(this,  mbf);
                }
            }
        }

        /// <summary>
        /// Naval units get one banner per small banner bone. Others get 2 plus experience level,
        /// plus 1 for a leader while under 6, capped at the formation's columns. Level 3 with a
        /// leader gives 6; level 5 with a leader stays at 7 and is cut to 5 in a 5-column
        /// formation.
        /// </summary>
        private int CalcNumberOfMiniBanners()
        {
            int numbanners = 0;
            if (UnitType.IsNaval)
            {
                numbanners = UnitType.SmallBannerAttachmentBoneIndices.Length;
            }
            else
            {                
                numbanners = 2 + ExperienceLevel;
                if (Leader.GetLeader(this) != null)
                {
                    if (numbanners < 6)
                        numbanners++;
                }

                if (numbanners > controller.Formation.Columns)
                    numbanners = controller.Formation.Columns;
            }
            return numbanners;
        }

        /// <summary>
        /// Position plus facing. Pos2 maps world x and z to 2D, and the Vector2 constructor places
        /// the point at height 0.
        /// </summary>
        public class Position
        {
            public Vector3 Pos3;
            public float Facing;
            public Position(Vector3 pos, float f)
            {
                this.Pos3 = pos;
                Facing = f;
            }
            public Position(Vector2 pos, float f)
            {
                this.Pos3 = new Vector3(pos.x, 0f, pos.y);
                Facing = f;
            }

            public Vector2 Pos2
            {
                get { return new Vector2(Pos3.x, Pos3.z); }
            }

            public override string ToString()
            {
                return string.Format("({0:n2} : {1:n2}) -> {2:n2} ", Pos3.x, Pos3.z, Facing);
            }
        }

        /// <summary>
        /// A queued order: Pivot is used only by Wheel, and width and style only by
        /// ChangeFormation.
        /// </summary>
        public class ActionOrder
        {
            public Position Target;
            public UnitAction Action;

            public Vector2 Pivot;
            public float MaxFormationWidth;
            public Formation.FormationStyle FormationStyle;
            public ActionOrder(UnitAction a, Position t)
            {
                this.Action = a;
                this.Target = t;
            }

            public ActionOrder(UnitAction a, Position t, Vector2 pivot)
                : this(a, t)
            {
                this.Pivot = pivot;
            }         
    
            internal ActionOrder(UnitAction a, Position t, Formation.FormationStyle fs, float maxWidth) : this(a, t)
            {
                MaxFormationWidth = maxWidth;
                FormationStyle = fs;

            }
        }

        /// <summary>
        /// Per enemy unit: how many of this unit's elements attack it, and how many of its elements
        /// attack this unit. NotifyAttacking and NotifyAttackedBy maintain the two counts.
        /// </summary>
        class EngagedUnit
        {
            public GameUnit Unit;
            public int NumOwnAttacking;
            public int NumEnemyAttackers;
                
            public EngagedUnit(GameUnit gu)
            {
                Unit = gu;
            }
            
        }
    }
}
