/*
 * Runs the artillery pieces of one unit as a set of engines, each a scripted loop of reload, load,
 * fire and launch steps played on one engine element and its crew. The constructor splits the
 * unit's live elements into engines, their crews by formation slot, and spare soldiers. The outer
 * controller stores the target and forwards per-frame updates, fire and stop orders, and death
 * notices to each engine. Each engine steps through a firing sequence that is shared through a
 * static cache keyed by unit type and ammo type. When an engine finds its target out of range or
 * arc, it reports back, and the whole unit stops shooting once no engine can fire.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.Debugging;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Environment.Effects;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
	internal partial class ArtilleryActionController : SpecialUnitControllerBase
	{
		/// <summary>
		/// One entry per live artillery engine element at construction time; the list does not
		/// change after that.
		/// </summary>
		private List<Engine> engines = new List<Engine>();
        /// <summary>
        /// Live elements that were neither an engine nor claimed as crew when the engines were
        /// built.
        /// </summary>
        private List<ElementController> spareCrew = new List<ElementController>();

        /// <summary>
        /// Set by each BeginFiring call and passed to ProjectileManager.Allocate whenever an engine
        /// creates a projectile.
        /// </summary>
        private SoldierGridManager soldierGrid;
        /// <summary>
        /// Target chosen by BeginFiring; engines check it before TargetObject, so a non-null unit
        /// takes priority.
        /// </summary>
        private GameUnit TargetUnit;
        private GameUnit ParentUnit;
        /// <summary>
        /// Building target set by BeginFiringAtBuilding, which also clears TargetUnit so engines
        /// use this one.
        /// </summary>
        private BuildingCollisionObject TargetObject;

        /// <summary>
        /// Builds the engines from the unit's current live elements and the block formation's crew
        /// layout, so it has to run after the formation is placed.
        /// </summary>
        public ArtilleryActionController(GameUnit gu, MultiBlockFormation bf)
        {
            ParentUnit = gu;
            // Marks elements by their overall index, so each soldier can belong to at most one
            // engine.
            bool[] allocated = new bool[gu.Elements.Length];

            UnitType utype = gu.UnitType;

            for (int i = 0; i < utype.Elements.Count; i++)
            {
                UnitType.Element ele = utype.Elements[i];

                if (ele.Type == UnitType.ElementType.ArtilleryEngine)
                {
                    // For each live element of an engine type, the engine is marked first, so it
                    // can never claim itself as crew.
                    foreach (ElementController enginecont in gu.LiveElements(i))
                    {
                        allocated[gu.GetOverallElementIndex(enginecont)] = true;

                        // Formation slot indices that this engine's crew must stand on; they are
                        // compared with bf.GetIndex of each soldier's row and column.
                        int[] crewpositions = bf.GetCrewOffsets(enginecont.FormationRow, enginecont.FormationColumn);

                        List<ElementController> crew = new List<ElementController>();

                        // Engines are handled in element order, and the first engine whose crew
                        // offsets match a soldier's slot claims that soldier.
                        foreach (ElementController soldcont in gu.LiveElements())
                        {
                            if (allocated[gu.GetOverallElementIndex(soldcont)])
                                continue;

                            int index = bf.GetIndex(soldcont.FormationRow, soldcont.FormationColumn);

                            // Finds whether the soldier's slot is one of this engine's crew
                            // positions; the break stops at the first match, so a soldier is added
                            // to the crew once.
                            for (int j = 0; j < crewpositions.Length; j++)
                            {
                                if (crewpositions[j] == index)
                                {
                                    crew.Add(soldcont);
                                    allocated[gu.GetOverallElementIndex(soldcont)] = true;
                                    break;
                                }
                            }
                        }

                        Engine eng = new Engine(this, enginecont, crew);
                        engines.Add(eng);

                        // An engine missing any crew slot starts out of action. For example, with
                        // offsets {5, 6, 7} and soldiers standing only on slots 5 and 7, the crew
                        // count is 2, which is less than 3, so the engine does not fire.
                        if (crew.Count < crewpositions.Length)
                        {
                            eng.OutOfAction = true;
                        }
                    }
                }
            }

            // If there are soldiers not allocated then they will be reloaders
            foreach (ElementController cont in gu.LiveElements())
            {
                // Any live element left unmarked after every engine has claimed its crew goes to
                // spareCrew.
                if (!allocated[gu.GetOverallElementIndex(cont)])
                {
                    spareCrew.Add(cont);
                }
            }
        }

		/// <summary>
		/// Idle means the engine and crew have no action; Firing is set by BeginFiring and cleared
		/// by BeginIdle.
		/// </summary>
		private enum EnginePhase : int
		{
			Idle,
			Firing
		};

        /// <summary>
        /// Steps of a firing script, run in order by ProcessFiringSequence; several steps run in
        /// one frame until a wait step halts the loop.
        /// </summary>
        private enum SegmentAction
        {
            BeginReload,        // Param is the relative crew giving the order, -1 is everyone, 0 is just the enginer
            WaitTime,           // Param is the time interval, in logic frames
            CreateProjectileInHand,
            CreateProjectileOnEngine,
            AttachProjectileToEngine,   // Always attaches the projectile to the firer.
            WaitUntilAllDone,           // Wait until all the animations are finished
            BeginFire,                  // Only those sequences that have triggers in them can call this.
            LaunchProjectile,
            Goto,
            CheckOrderedToStop,
            EnableProjectileEffects
        }

        private class FiringSegment
        {
            public SegmentAction Action;
            /// <summary>
            /// Meaning depends on Action: a crew selector for BeginReload and BeginFire, a frame
            /// count for WaitTime, a target index for Goto; other actions ignore it.
            /// </summary>
            public int Param;

            public FiringSegment(SegmentAction ac, int param)
            {
                Action = ac;
                Param = param;
            }

            /// <summary>
            /// Uses -1 as Param, which for BeginReload and BeginFire means the engine and every
            /// crew member.
            /// </summary>
            public FiringSegment(SegmentAction ac)
            {
                Action = ac;
                Param = -1;
            }
        }

		private partial class Engine
		{
			/// <summary>
			/// Only compared with Idle by StopFiringImmediately, so BeginIdle runs only when the
			/// engine was firing.
			/// </summary>
			private EnginePhase CurrentPhase;

			private ElementController EngineElement;	// The artillery engine
			private ElementController[] Crew;	// Those with the animation *. The acrtual animations that are used depend on th sequence

			private ArtilleryActionController parentController;

			/// <summary>
			/// Set at construction when crew is short, or by NotifyElementDied; outer-controller
			/// orders skip engines with this set.
			/// </summary>
			public bool OutOfAction;
			/// <summary>
			/// Set when a launch finds the target unreachable and cleared by the next BeginFiring;
			/// NotifyEngineOutOfRangeOrArc reads it across all engines.
			/// </summary>
			public bool OutOfRangeOrArc; // When trying to fire

            /// <summary>
            /// Projectile created by the script and not yet launched or freed; it is set to null
            /// after launch or free.
            /// </summary>
            private Projectile projectile;
            /// <summary>
            /// These two flags choose where PositionProjectile pins the projectile: on the first
            /// crew member's weapon bone or on the engine's missile bone.
            /// </summary>
            private bool attachToCrew;
            private bool attachToEngine;
            private string engineMissileBoneName;

            /// <summary>
            /// Ammo chosen by the last BeginFiring; a change of ammo restarts the script from
            /// segment 0.
            /// </summary>
            private ProjectileType projectileData;

            /// <summary>
            /// Shared cached script for this unit type and ammo; null means not firing, and Update
            /// does nothing while it is null.
            /// </summary>
            private FiringSegment[] firingSequence;
            /// <summary>
            /// Index of the segment to run next; a wait step leaves it unchanged so the same step
            /// is checked again on the next update.
            /// </summary>
            private int currentFiringSegment;
            /// <summary>
            /// Logic frame at which the current WaitTime ends, set when the wait is first reached.
            /// </summary>
            private int waitUntilTime = int.MaxValue;

            /// <summary>
            /// Request to stop at the next CheckOrderedToStop segment rather than at once.
            /// </summary>
            private bool stopFiringNicely = false;

			/// <summary>
			/// The crew list is copied into an array, so Crew indices stay fixed even after members
			/// die; dead ones are skipped by their Alive checks.
			/// </summary>
			public Engine(ArtilleryActionController parent, ElementController engine, List<ElementController> crew)
			{
				parentController = parent;
				EngineElement = engine;
				Crew = crew.ToArray();
                // Bone on the engine model where a loaded projectile sits and from which launch
                // effects take their rotation.
                engineMissileBoneName = EngineElement.Element.Projectile.AttachBoneName;
			}

            /// <summary>
            /// Static cache shared by all engines of all units; GetOrCreateFiringSequence fills it
            /// once for each unit type and ammo pair.
            /// </summary>
            private static Dictionary<string, FiringSegment[]> firingSequences = new Dictionary<string, FiringSegment[]>();

			/// <summary>
			/// Called once per logic frame by the outer controller; script timing is therefore
			/// counted in logic frames.
			/// </summary>
			public void Update()
			{
                if (firingSequence != null)
                {
                    ProcessFiringSequence();
                }
			}

			public void GraphicUpdate(float deltaTime)
			{
			}

            // Assumes that it is in correct position to fire
            public void BeginFiring()
            {
                CurrentPhase = EnginePhase.Firing;

                // Ammo is chosen from the element's projectile choices, against the unit target,
                // or against the building's hit points and burnable flag.
                ProjectileType pt;

                if (parentController.TargetUnit != null)
                {
                    pt = ProjectileManager.ChooseAmmo(parentController.ParentUnit.CreatingPlayer, EngineElement.Element.Projectile, parentController.TargetUnit);
                }
                else if (parentController.TargetObject != null)
                {
                    pt = ProjectileManager.ChooseAmmo(parentController.ParentUnit.CreatingPlayer, EngineElement.Element.Projectile, parentController.TargetObject.InitialHitPoints, parentController.TargetObject.Burnable);
                }
                else
                {
                    // Sign of attack ground or fire at point
                    pt = EngineElement.Element.Projectile.AmmoChoices[0];
                }

                OutOfRangeOrArc = false;
                // If the script and ammo are unchanged, firing resumes at the current segment; for
                // example, a stop request that has not yet reached CheckOrderedToStop simply
                // continues. A change of ammo restarts at segment 0.
                if (firingSequence == null || pt != projectileData)
                {
                    projectileData = pt;
                    firingSequence = GetOrCreateFiringSequence(parentController.ParentUnit.UnitType, pt);
                    currentFiringSegment = 0;
                }

                // Clearing this cancels a pending StopFiring, so a new fire order keeps the loop
                // going.
                stopFiringNicely = false;
            }

            /// <summary>
            /// Only sets the flag; the script finishes its current steps and halts when it reaches
            /// its next CheckOrderedToStop.
            /// </summary>
            public void StopFiring()
            {
                stopFiringNicely = true;
            }

            /// <summary>
            /// Drops any held projectile, returns the engine and crew to no action, and clears the
            /// script; the next BeginFiring therefore starts at segment 0.
            /// </summary>
            public void StopFiringImmediately()
            {
                if (projectile != null)
                {
                    // Problem here, if a projectile is being created
                    ProjectileManager.Free(projectile);
                    projectile = null;
                }

                if (CurrentPhase != EnginePhase.Idle)
                {
                    BeginIdle();
                }

                // A null script makes Update skip processing, and it tells ProcessFiringSequence
                // to end its loop after a launch.
                firingSequence = null;
            }

            /// <summary>
            /// Used by the outer controller to route a death notice to the engine that owns the
            /// element.
            /// </summary>
            public bool ControllsElement(ElementController el)
            {
                if (EngineElement == el)
                {
                    return true;
                }
                return Array.IndexOf(Crew, el) != -1;
            }

            #region Firing Sequences Definition

            /// <summary>
            /// Builds the script on first request and stores it. Scripts depend on both types,
            /// because their wait lengths come from this unit type's animation trigger times and
            /// their shape comes from the ammo's FireSequenceName.
            /// </summary>
            private static FiringSegment[] GetOrCreateFiringSequence(UnitType ut, ProjectileType pt)
            {
                // The key is the two IDs joined as a string, so each unit type and ammo pair gets
                // its own script.
                string key = ut.ID + pt.ID;
                FiringSegment[] ret = null;
                if (!firingSequences.TryGetValue(key, out ret))
                {
                    switch (pt.FireSequenceName)
                    {
                        case "SCannon":
                            ret = CreateSCannonFiringSequence(ut, pt);
                            break;
                        case "HundredTigers":
                            ret = CreateHundredTigersFiringSequence(ut, pt);
                            break;
                        case "StandardArtillery":
                            ret = CreateStandardFiringSequence(ut, pt);
                            break;
                        // An unknown sequence name is logged and falls back to the standard
                        // script, so firing still works.
                        default:
                            MyDebug.Error("Soliders", "Unknown artillery firing sequence name " + pt.FireSequenceName);
                            ret = CreateStandardFiringSequence(ut, pt);
                            break;
                    }
                    firingSequences.Add(key, ret);
                }
                return ret;
            }

            /// <summary>
            /// Rapid volley script: one fire order to everyone, then NumShots rounds, each created
            /// on the engine and launched 3 frames apart, then a full reload and a loop back to the
            /// start.
            /// </summary>
            private static FiringSegment[] CreateHundredTigersFiringSequence(UnitType ut, ProjectileType pt)
            {
                int nrounds = pt.NumShots;
                // Frames between shots; with NumShots 4 the volley takes the 3-frame lead plus 4 x
                // 3 frames before the reload begins.
                int delay = 3;

                List<FiringSegment> ans = new List<FiringSegment>();

                ans.Add(new FiringSegment(SegmentAction.BeginFire));
                ans.Add(new FiringSegment(SegmentAction.WaitTime, delay));

                // Stop is checked before every round, so a stop order can cut a volley short
                // between shots.
                for (int j = 0; j < nrounds; j++)
                {
                    ans.Add(new FiringSegment(SegmentAction.CheckOrderedToStop));
                    ans.Add(new FiringSegment(SegmentAction.CreateProjectileOnEngine, j));
                    ans.Add(new FiringSegment(SegmentAction.LaunchProjectile));
                    ans.Add(new FiringSegment(SegmentAction.WaitTime, delay));
                }
                // Param -1 sends reload to the engine and every crew member; the wait holds the
                // loop until all their animations end.
                ans.Add(new FiringSegment(SegmentAction.BeginReload));
                ans.Add(new FiringSegment(SegmentAction.WaitUntilAllDone));
                ans.Add(new FiringSegment(SegmentAction.Goto, 0));

                return ans.ToArray();
            }

            /// <summary>
            /// Staged crew script: the engine and crew 1 reload, crew 1 carries the projectile and
            /// places it on the engine, crew 2 finishes loading, then crew 3, 1 and 2 fire before
            /// the engine fires and launches. It reads elements 0, 1 and 3 of the unit type, so
            /// that type needs at least four elements.
            /// </summary>
            private static FiringSegment[] CreateSCannonFiringSequence(UnitType ut, ProjectileType pt)
            {
                UnitType.Element el1 = ut.Elements[0];
                UnitType.Element el2 = ut.Elements[1];

                // Trigger times divided by the logic step give whole frames, truncated. For
                // example, a trigger at 0.45 with a 0.1 step gives 4 frames.
                int trigger1 = (int)(el1.Soldier.GetAnimSet(SoldierModel.Configuration.Firing).Animations[(int)AnimSet.AnimAction.Fire].GetTriggerTime(1) / GameController.LogicalStepTime);

                // Delay between the crew fire orders and the engine's fire order, taken from
                // element 3's reload-set Fire trigger.
                int trigger2 = (int)(ut.Elements[3].Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimSet.AnimAction.Fire].GetTriggerTime(1) / GameController.LogicalStepTime);

                int trigger3 = (int)(el2.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimSet.AnimAction.ReloadStepThree].GetTriggerTime(1) / GameController.LogicalStepTime);
                // Later triggers subtract the earlier waits, so each WaitTime is relative to the
                // previous one. For example, triggers at frames 10, 16 and 21 give waits of 10, 6
                // and 5.
                int trigger4 = (int)(el2.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimSet.AnimAction.ReloadStepThree].GetTriggerTime(2) / GameController.LogicalStepTime) - trigger3;
                int trigger5 = (int)(el2.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimSet.AnimAction.ReloadStepThree].GetTriggerTime(3) / GameController.LogicalStepTime) - trigger3 - trigger4;

                // Crew indices here count from 1 as Crew[0]; 0 is the engine.
                // CreateProjectileInHand ignores its parameter and always uses Crew[0], which is
                // relative crew 1.
                return new List<FiringSegment>()
				{
					new FiringSegment(SegmentAction.BeginReload, 0),
					new FiringSegment(SegmentAction.BeginReload, 1),
                    new FiringSegment(SegmentAction.WaitTime, trigger3),
					new FiringSegment(SegmentAction.CreateProjectileInHand, 1),
                    new FiringSegment(SegmentAction.WaitTime, trigger4),
                    new FiringSegment(SegmentAction.AttachProjectileToEngine),
                    new FiringSegment(SegmentAction.WaitTime, trigger5),
                    new FiringSegment(SegmentAction.BeginReload, 2),
					new FiringSegment(SegmentAction.WaitUntilAllDone),
					new FiringSegment(SegmentAction.CheckOrderedToStop),
					new FiringSegment(SegmentAction.BeginFire, 3),
                    new FiringSegment(SegmentAction.BeginFire, 1),
                    new FiringSegment(SegmentAction.BeginFire, 2),
                    new FiringSegment(SegmentAction.WaitTime, trigger2),
					new FiringSegment(SegmentAction.BeginFire, 0),
					new FiringSegment(SegmentAction.WaitTime, trigger1),
					new FiringSegment(SegmentAction.LaunchProjectile),
					new FiringSegment(SegmentAction.WaitUntilAllDone),
					new FiringSegment(SegmentAction.Goto, 0)
				}.ToArray();
            }

            /// <summary>
            /// Default script: everyone reloads, crew 1 takes the projectile in hand and places it
            /// on the engine, its effects are enabled, and after all animations end everyone fires
            /// and the projectile launches at the engine's fire trigger.
            /// </summary>
            private static FiringSegment[] CreateStandardFiringSequence(UnitType ut, ProjectileType pt)
            {
                UnitType.Element el1 = ut.Elements[0];
                UnitType.Element el2 = ut.Elements[1];

                int trigger1 = (int)(el1.Soldier.GetAnimSet(SoldierModel.Configuration.Firing).Animations[(int)AnimSet.AnimAction.Fire].GetTriggerTime(1) / GameController.LogicalStepTime);

                // First and second ReloadStepThree triggers of element 1, both in frames, with the
                // second made relative to the first.
                int trigger3 = (int)(el2.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimSet.AnimAction.ReloadStepThree].GetTriggerTime(1) / GameController.LogicalStepTime);
                int trigger4 = (int)(el2.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).Animations[(int)AnimSet.AnimAction.ReloadStepThree].GetTriggerTime(2) / GameController.LogicalStepTime) - trigger3;

                // The stop check sits after loading and before firing, so a stop order lets the
                // current load finish but stops before the next shot.
                return new List<FiringSegment>()
				{
					new FiringSegment(SegmentAction.BeginReload),
                    new FiringSegment(SegmentAction.WaitTime, trigger3),
					new FiringSegment(SegmentAction.CreateProjectileInHand, 1),
                    new FiringSegment(SegmentAction.WaitTime, trigger4),
                    new FiringSegment(SegmentAction.AttachProjectileToEngine),
                    new FiringSegment(SegmentAction.EnableProjectileEffects),
					new FiringSegment(SegmentAction.WaitUntilAllDone),
					new FiringSegment(SegmentAction.CheckOrderedToStop),
					new FiringSegment(SegmentAction.BeginFire),
					new FiringSegment(SegmentAction.WaitTime, trigger1),
					new FiringSegment(SegmentAction.LaunchProjectile),
					new FiringSegment(SegmentAction.WaitUntilAllDone),
					new FiringSegment(SegmentAction.Goto, 0)
				}.ToArray();
            }

            #endregion Firing Sequences Definition

            #region Animation Starts

            /// <summary>
            /// crewID -1 addresses the engine and all crew, 0 addresses only the engine, and n &gt;
            /// 0 addresses Crew[n - 1].
            /// </summary>
            private void PlayReloadAnims(int crewID)
            {
                if (crewID == -1 || crewID == 0)
                {
                    EngineElement.StartInPlaceAction(AnimSet.AnimAction.Reload, AnimMode.Once, ElementAction.Reloading, true);
                }

                // A crew member without a Reload animation falls back to a looping WaitReload; one
                // with neither animation is left as it was.
                if (crewID == -1)
                {
                    foreach (ElementController cont in Crew)
                    {
                        if (cont.Alive)
                        {
                            // Both checks read the Reloading animation set, so which animation
                            // plays depends on that set alone.
                            if (cont.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimSet.AnimAction.Reload))
                            {
                                cont.StartInPlaceAction(AnimSet.AnimAction.Reload, AnimMode.Once, ElementAction.Reloading, true);
                            }
                            else if (cont.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimSet.AnimAction.WaitReload))
                            {
                                // Looping with a Wait action keeps that member idle-animated.
                                // Because StillMovingLogically is not known here, whether it
                                // blocks WaitUntilAllDone is decided by ElementController.
                                cont.StartInPlaceAction(AnimSet.AnimAction.WaitReload, AnimMode.Loop, ElementAction.Wait, false);
                            }
                        }
                    }
                }
                else if (crewID != 0)
                {
                    // Relative crew numbers start at 1 for Crew[0]; a dead member is skipped and
                    // gets no animation.
                    ElementController cont = Crew[crewID - 1];
                    if (cont.Alive)
                    {
                        if (cont.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimSet.AnimAction.Reload))
                        {
                            cont.StartInPlaceAction(AnimSet.AnimAction.Reload, AnimMode.Once, ElementAction.Reloading, true);
                        }
                        else if (cont.Element.Soldier.GetAnimSet(SoldierModel.Configuration.Reloading).CanDo(AnimSet.AnimAction.WaitReload))
                        {
                            cont.StartInPlaceAction(AnimSet.AnimAction.WaitReload, AnimMode.Loop, ElementAction.Wait, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Uses the same crew numbering as PlayReloadAnims, but it has no fallback animation,
            /// and any crewID below -1 fires no one.
            /// </summary>
            private void PlayFireAnims(int crewID)
            {
                if (crewID == -1 || crewID == 0)
                {
                    EngineElement.StartInPlaceAction(AnimSet.AnimAction.Fire, AnimMode.Once, ElementAction.Firing, true);
                }

                if (crewID == -1)
                {
                    foreach (ElementController cont in Crew)
                    {
                        if (cont.Alive)
                        {
                            cont.StartInPlaceAction(AnimSet.AnimAction.Fire, AnimMode.Once, ElementAction.Firing, true);
                        }
                    }
                }
                else if (crewID > 0)
                {
                    ElementController cont = Crew[crewID - 1];
                    if (cont.Alive)
                    {
                        cont.StartInPlaceAction(AnimSet.AnimAction.Fire, AnimMode.Once, ElementAction.Firing, true);
                    }
                }
            }

            #endregion Animation Starts

            #region Events

            /// <summary>
            /// An engine stops for good when the engine element dies, or when the last live crew
            /// member of the dead soldier's element type dies. If no crew is left at all, the
            /// engine itself is killed.
            /// </summary>
            public void NotifyElementDied(ElementController el)
            {
                if (el == EngineElement)
                {
                    OutOfAction = true;
                }
                else
                {
                    // Crew slots are looked up in the block formation; without one, the death
                    // cannot be checked and the engine is put out of action.
                    MultiBlockFormation bf = el.Unit.GetFormation() as MultiBlockFormation;
                    if (bf != null)
                    {
                        MultiBlockTemplate.Block block = bf.GetBlock(el.FormationRow, el.FormationColumn);

                        // Only a soldier standing in a block that has crew positions counts as
                        // crew for this test.
                        if (block.CrewPositions.Count > 0)
                        {
                            // Counts other live crew of the same element type as the dead one. For
                            // example, if two loaders and one aimer remain and the aimer dies, the
                            // count is 0, so the engine goes out of action.
                            int nalive = 0;
                            foreach (ElementController cont in Crew)
                            {
                                if (cont != el && cont.Alive && cont.Element == el.Element)
                                {
                                    nalive++;
                                }
                            }
                            if (nalive == 0)
                            {
                                OutOfAction = true;
                            }
                        }
                    }
                    else
                    {
                        MyDebug.Error("Unit", "Didn't find multiblock formation for dead artillery crew");
                        OutOfAction = true;
                    }
                }

                if (OutOfAction)
                {
                    StopFiringImmediately();
                }

                // The engine dies at the position of the crew member whose death left no crew, and
                // plays its death sound.
                if (el != EngineElement && EngineElement.Alive)
                {
                    // If none of the crew left then kill the engine
                    if (!Array.Exists(Crew, (x) => { return x.Alive; }))
                    {
                        EngineElement.BeginDyingImmediately(el.Pos3, true);
                        ElementHelper.PlayDeathSound(EngineElement, 0);
                    }
                }
            }

            /// <summary>
            /// Clears the actions of the engine and of live crew only, since dead elements keep
            /// their dying state.
            /// </summary>
            private void BeginIdle()
            {
                EngineElement.ClearAction(false);
                foreach (ElementController cont in Crew)
                {
                    if (cont.Alive)
                    {
                        cont.ClearAction(false);
                    }
                }
                CurrentPhase = EnginePhase.Idle;
            }

            #endregion Events 

            /// <summary>
            /// WaitUntilAllDone uses this to hold the script until the engine and every live crew
            /// member have stopped moving logically; dead crew are ignored.
            /// </summary>
            private bool AllFinished()
            {
                if (EngineElement.StillMovingLogically)
                    return false;

                foreach (ElementController cont in Crew)
                {
                    if (cont.StillMovingLogically && cont.Alive)
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Sends the held projectile toward the target using CalculateFiringData. If the target
            /// is unreachable, it flags this and reports to the outer controller. With no target at
            /// all, the projectile is freed.
            /// </summary>
            private void LaunchProjectile()
            { 
                // Cleared first, so PositionProjectile stops pinning the projectile to the engine
                // bone once it is in flight.
                attachToEngine = false;

                if (parentController.TargetUnit != null || parentController.TargetObject != null)
                {
                    Vector3 velocity;
                    Vector3 gravity;
                    // Returns whether the target can be hit and gives the launch velocity and
                    // gravity to use.
                    bool inRange = CalculateFiringData(out velocity, out gravity);

                    if (inRange)
                    {
                        projectile.Launch(velocity, gravity);
                        // Once launched, the projectile is no longer held by the engine, so a
                        // later StopFiringImmediately will not free it.
                        projectile = null;

                        if (projectileData.LaunchEffectPrefabName != null && EngineElement.Avatar != null)
                        {
                            // The avatar here could be the sprite avatar too
                            SoldierAvatar sa = EngineElement.Avatar as SoldierAvatar;
                            if (!sa.IsSprite)
                            {
                                Quaternion q = sa.GetBoneRotation(engineMissileBoneName);

                                OneShotEffectManager.PlayEffect(projectileData.LaunchEffectPrefabName, velocity, q);
                            }
                        }
                    }
                    else
                    {
                        // The stop flag is set before the report, and NotifyEngineOutOfRangeOrArc
                        // then stops this engine immediately, which clears the script.
                        StopFiring();
                        OutOfRangeOrArc = true;
                        parentController.NotifyEngineOutOfRangeOrArc(this);
                    }
                }
                else
                {
                    // Ground or point fire with no target frees the projectile without launching
                    // it.
                    ProjectileManager.Free(projectile);
                    projectile = null;
                }
            }

            #region Projectile Helper Methods

            /// <summary>
            /// Solves for the horizontal launch speed for a fixed launch angle, where k is vertical
            /// over horizontal speed and gravity pulls at 10 units per second squared. From y = kx
            /// - 5x²/v², this gives v² = -5x² / (y - kx). For example, xd 100, yd 0 and k 1 give a
            /// = -50000, b = -100, c = 500, and a speed of about 22.36. The target must lie below
            /// the line of the launch angle so that b is negative and c is positive.
            /// </summary>
            private float CalcLaunchXVelocity(float xd, float yd, out float k)
            {
                k = projectileData.SinOverCosLaunchAngle;
                float a = -5f * xd * xd;
                float b = yd - xd * k;
                float c = a / b;
                float ans = Mathf.Sqrt(c);
                return ans;
            }

            /// <summary>
            /// Aim point for the shot: for a unit, the ground under its formation; for a building,
            /// half its height above the ground.
            /// </summary>
            private Vector3 GetTargetPos()
            {
                GameUnit gu = parentController.TargetUnit;
                if (gu != null)
                {
                    // Shifts the aim back from the unit's position by half its formation depth,
                    // opposite to its facing, so shots land inside the formation.
                    Vector2 targetPos = gu.WorldPos2 - GameUtils.FacingToVec2(gu.Facing) * gu.FormationDepth * 0.5f;
                    float z = HeightMapManager.GetTrueLimitedHeightAtPoint(targetPos.x, targetPos.y, 16);
                    return new Vector3(targetPos.x, z, targetPos.y);
                }
                else
                {
                    Vector2 targetPos = GameUtils.ToPos2(parentController.TargetObject.Pos3);
                    float z = HeightMapManager.GetTrueLimitedHeightAtPoint(targetPos.x, targetPos.y, 16);
                    // Aims at mid-height of the building rather than its base.
                    float topz = z + parentController.TargetObject.ItemHeight * 0.5f;
                    return new Vector3(targetPos.x, topz, targetPos.y);
                }
            }

            /// <summary>
            /// Tests whether the target lies within HalfFiringArcDegrees either side of the
            /// engine's facing, seen from firingPoint2; with no target the answer is false.
            /// </summary>
            private bool InArcAndRange(Vector2 firingPoint2)
            {
                GameUnit gu = parentController.TargetUnit;
                if (gu != null)
                {
                    return BattleUtils.TargetUnitInFiringArc(gu, firingPoint2, EngineElement.Facing, projectileData.HalfFiringArcDegrees);
                }
                else if (parentController.TargetObject != null)
                {
                    return BattleUtils.PointInFiringArc(parentController.TargetObject.Pos3, firingPoint2, EngineElement.Facing, projectileData.HalfFiringArcDegrees);
                }
                else
                {
                    return false;
                }
            }

            #endregion

            /// <summary>
            /// Callback given to ProjectileManager.Allocate to place the held projectile's avatar
            /// each time it is called. The avatar is hidden when the carrier has no avatar or only
            /// a sprite, because there is no bone to follow.
            /// </summary>
            private void PositionProjectile(ProjectileAvatar projectileAvatar)
            {
                if (attachToCrew)
                {
                    // The in-hand projectile always follows Crew[0], matching the crew member 1
                    // used in the scripts.
                    ElementController cont = Crew[0];

                    if (cont.Avatar == null || cont.Avatar.IsSprite)
                    {
                        projectileAvatar.SetActive(false);
                    }
                    else
                    {
                        SoldierAvatar sa = cont.Avatar as SoldierAvatar;

                        projectileAvatar.SetPosition(sa.GetBonePosition("bone_Weapon"));
                        projectileAvatar.SetRotation(sa.GetBoneRotation("bone_Weapon"));
                    }
                }
                else if (attachToEngine)
                {
                    if (EngineElement == null || EngineElement.Avatar == null || EngineElement.Avatar.IsSprite)
                    {
                        projectileAvatar.SetActive(false);
                    }
                    else
                    {
                        projectileAvatar.SetActive(true);
                        SoldierAvatar sa = EngineElement.Avatar as SoldierAvatar;

                        string boneName;

                        boneName = engineMissileBoneName;

                        projectileAvatar.SetPosition(sa.GetBonePosition(boneName));
                        projectileAvatar.SetRotation(sa.GetBoneRotation(boneName));
                    }
                }
            }

            /// <summary>
            /// Runs segments from currentFiringSegment until one halts the loop, so any number of
            /// instant steps happen in a single logic frame. A wait, an unfinished animation or a
            /// stop request halts the loop; the step then resumes on the next Update.
            /// </summary>
            private void ProcessFiringSequence()
            {
                bool stop = false;
                // False only for the segment the frame starts on. A WaitTime reached freshly in
                // this frame starts its timer and halts. The same WaitTime, seen first on a later
                // frame, only checks whether the timer has run out.
                bool canContinue = false;
                while (!stop)
                {
                    FiringSegment seg = firingSequence[currentFiringSegment];

                    switch (seg.Action)
                    {
                        case SegmentAction.Goto:
                            // Set to one before the target, because the shared increment at the
                            // end of the loop brings it to Param; Goto 0 runs segment 0 in the
                            // same frame.
                            currentFiringSegment = seg.Param - 1;
                            break;
                        case SegmentAction.AttachProjectileToEngine:
                            attachToCrew = false;
                            attachToEngine = true;
                            break;
                        case SegmentAction.BeginFire:
                            PlayFireAnims(seg.Param);
                            // Sound plays only for orders that include the engine (Param -1 or 0)
                            // and only when the engine has an avatar. In the staged script, with
                            // orders to crew 3, 1, 2 and then 0, the sound plays once.
                            if (EngineElement.Avatar != null && seg.Param <= 0 && !string.IsNullOrEmpty(projectileData.FiringSound))
                            {
                                SoundSet.Play(projectileData.FiringSound, EngineElement.Pos3);
                            }
                            // Every BeginFire segment fatigues the engine and all crew. The staged
                            // script has four such segments, so each member gets this fatigue four
                            // times per shot.
                            foreach (ElementController cont in Crew)
                            {
                                if (cont != null)
                                {
                                    cont.AddFatigue(CombatRules.FireArtilleryMissileFatigue);
                                }
                            }
                            EngineElement.AddFatigue(CombatRules.FireArtilleryMissileFatigue);
                            break;
                        case SegmentAction.BeginReload:
                            PlayReloadAnims(seg.Param);
                            if (EngineElement.Avatar != null && seg.Param <= 0 && !string.IsNullOrEmpty(projectileData.ReloadSound))
                            {
                                SoundSet.Play(projectileData.ReloadSound, EngineElement.Pos3);
                            }
                            break;
                        case SegmentAction.CreateProjectileInHand:
                            projectile = ProjectileManager.Allocate(PositionProjectile, projectileData, parentController.soldierGrid, EngineElement);
                            attachToCrew = true;
                            attachToEngine = false;
                            break;
                        case SegmentAction.CreateProjectileOnEngine:
                            projectile = ProjectileManager.Allocate(PositionProjectile, projectileData, parentController.soldierGrid, EngineElement);
                            attachToCrew = false;
                            attachToEngine = true;
                            break;
                        case SegmentAction.LaunchProjectile:
                            // Kept before the call because a successful launch clears the
                            // projectile field, and its start position is still needed for the
                            // missile sound.
                            Projectile launched = projectile;
                            LaunchProjectile();
                            // A null script means the launch found the target out of range or arc
                            // and the engine was stopped, so the loop must end before reading the
                            // script again.
                            if (firingSequence == null)
                            {
                                stop = true;
                            }
                            else if (EngineElement.Avatar != null && !string.IsNullOrEmpty(projectileData.MissileSound))
                            {
                                SoundSet.Play(projectileData.MissileSound, launched.StartPos);
                            }
                            break;
                        // For example, reaching WaitTime 6 during frame 100 sets the end to frame
                        // 106. Frames 101 to 105 halt here, and on frame 106 the loop moves past
                        // it.
                        case SegmentAction.WaitTime:
                            if (canContinue)
                            {
                                waitUntilTime = GameController.TotalLogicFrameCount + seg.Param;
                                stop = true;
                            }
                            else if (GameController.TotalLogicFrameCount < waitUntilTime)
                            {
                                stop = true;
                            }
                            break;
                        case SegmentAction.WaitUntilAllDone:
                            // On a halt the index stays put, so the check is repeated on each
                            // later Update until everything has finished.
                            stop = !AllFinished();
                            break;
                        case SegmentAction.CheckOrderedToStop:
                            if (stopFiringNicely)
                            {
                                // Clears the script and returns the engine and crew to idle; the
                                // reset of the flag then stops it from carrying into the next
                                // BeginFiring.
                                StopFiringImmediately();
                                stopFiringNicely = false;
                                stop = true;
                            }
                            break;
                        case SegmentAction.EnableProjectileEffects:
                            if (projectile != null)
                            {
                                projectile.EnableEffectsExceptTrail();
                            }
                            break;
                    }
                    if (!stop)
                    {
                        currentFiringSegment++;
                        canContinue = true;
                    }
                }
            }
		}

        #region Other Stuff

        /// <summary>
        /// One logic step for every engine, including those out of action; they do nothing because
        /// their script is null.
        /// </summary>
        public override void Update()
        {
            foreach (Engine eng in engines)
                eng.Update();
        }

        public override void GraphicUpdate(float deltaTime)
        {
            foreach (Engine eng in engines)
                eng.GraphicUpdate(deltaTime);
        }

        /// <summary>
        /// Stores the target and grid shared by all engines, then starts every engine still able to
        /// fire. TargetObject is not touched here, but engines check the unit first.
        /// </summary>
        public override void BeginFiring(GameUnit target, SoldierGridManager grid)
        {
            soldierGrid = grid;
            TargetUnit = target;
            foreach (Engine eng in engines)
            {
                if (!eng.OutOfAction)
                {
                    eng.BeginFiring();
                }
            }
        }

        /// <summary>
        /// Clearing TargetUnit makes ammo choice, aiming and arc checks use the building.
        /// </summary>
        public override void BeginFiringAtBuilding(BuildingCollisionObject target, SoldierGridManager grid)
        {
            soldierGrid = grid;
            TargetUnit = null;
            TargetObject = target;
            foreach (Engine eng in engines)
            {
                if (!eng.OutOfAction)
                {
                    eng.BeginFiring();
                }
            }
        }

        /// <summary>
        /// Asks each working engine to stop at its next stop check rather than at once.
        /// </summary>
        public override void StopFiring()
        {
            foreach (Engine eng in engines)
            {
                if (!eng.OutOfAction)
                {
                    eng.StopFiring();
                }
            }
        }

        /// <summary>
        /// Each element belongs to at most one engine, so at most one engine handles the notice.
        /// </summary>
        public override void NotifyElementDied(ElementController el)
        {
            foreach (Engine eng in engines)
            {
                if (eng.ControllsElement(el))
                {
                    eng.NotifyElementDied(el);
                }
            }
        }

        /// <summary>
        /// Stops the reporting engine now, then ends the unit's shooting order if no engine can
        /// still fire because each one is either out of range or arc, or out of action.
        /// </summary>
        private void NotifyEngineOutOfRangeOrArc(Engine eng)
        {
            bool x = true;

            eng.StopFiringImmediately();

            // The flags are ANDed across engines, so a single engine still able to fire keeps the
            // order alive; with no engines, x stays true.
            foreach (Engine e in engines)
            {
                x &= e.OutOfRangeOrArc || e.OutOfAction;
            }

            if (x)
            {
                // A null target clears the unit's shooting order.
                ParentUnit.ShootAt(null);
            }
        }

        #endregion Other Stuff
	}
}
