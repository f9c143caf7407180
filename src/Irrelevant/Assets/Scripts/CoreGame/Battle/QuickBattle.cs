using System;
using System.Collections.Generic;
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Irrelevant.Assets.Scripts.Models;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{

public class QuickBattle
{
    //
    // CONSTRUCTOR
    //

    public QuickBattle(BattleInstance bi)
    {
        battle = bi;
    }

    //
    // UPDATE LOOP
    //

    public void Update()
    {
        // Assign Units to Actions

        AssignUnitsToActions();

        // Update all Actions

        foreach (Action a in actions)
        {
            a.Update();
        }

        // Remove all Actions that are finished

        foreach (Action a in actions)
        {
            // A destroyed attacker's action is finished here even when its own Update did not
            // notice. FinishAction still runs, so the target's primaryAttacker and unitsAttacking
            // are cleaned up.
            if (a.Attacker.Destroyed)
				a.Finished = true;

			if (a.Finished)
				a.FinishAction();
        }

        // Finished actions are removed in a separate pass so the list is never modified while the
        // loop above walks it.
        actions.RemoveAll(x => x.Finished);
    }

    //
    // INTERNAL UPDATE METHODS
    //

    internal void AddWall(WallProxy.ReplacementInfo wallData, Vector3 pos3, CapabilityList caps)
	{
		QBWall wall = new QBWall(nextWallIndex, wallData, GameUtils.ToPos2(pos3));
		wall.SetCaps(caps);
		allWalls.Add(wall);

		if (wall.Breachable)
			breachableWalls.Add(wall);

		nextWallIndex++;
	}

	internal void AddBreach(Vector3 pos, int width)
	{
		breaches.Add(new QBBreach(pos, width));
	}

	internal void ConvertWallToBreach(int index)
	{
		// find wall in our list of all walls and delete it

		QBWall dw = allWalls.Find(x => x.WallIndex == index);

		if (dw != null)
			allWalls.Remove(dw);
		else
			MyDebug.Error("Quick Battle", "Unable to find damaged wall section " + battle.Settlement.Name);


		// find breachable wall in our list of all walls and delete it, and add a breach

		QBWall w = breachableWalls.Find(x => x.WallIndex == index);

		if (w != null)
		{
			breachableWalls.Remove(w);

			int bw = w.BreachWidth;

			breaches.Add(new QBBreach(w.position, bw));
		}
	}

    //
    // STATIC METHODS
    //

    private static float MissileKillChance(QBUnit firingUnit, UnitType.Element element, QBUnit targetUnit, ProjectileType ammo)
	{
		if (targetUnit.NumLiveElements() == 0)
			return 0;

		float chance = 0;

		for (int i = 0; i < targetUnit.Unit.UnitType.Elements.Count; i++)
		{
			UnitType.Element e = targetUnit.Unit.UnitType.Elements[i];
			float basicChance = CombatRules.CalcBasicMissileKillChance(element, ammo, e);
			chance += (basicChance * targetUnit.NumLiveElements(i));
		}

		chance = chance / targetUnit.NumLiveElements();

		Player p = firingUnit.Unit.OwningPlayer;
		chance *= CombatRules.GetMissileAttackAdjustmentForFactionBonus(p, ammo);
		chance *= CombatRules.KillChanceAdjustmentForAttackerEfficiency(firingUnit.Unit.CurrentEfficiency);

		return chance;
	}

	private static float MeleeKillChance(QBUnit attacker, UnitType.Element attackingElement, QBUnit targetUnit)
	{
		if (targetUnit.NumLiveElements() == 0)
			return 0;

		// compute the range of defensive values

		SPos pos = SMap.WorldToSquare(attacker.position.x, attacker.position.y);
		TerrainType attackingTerrain = SMap.Current.OnMap(pos) ? SMap.Current.GetTerrain(pos) : null;

		Player attackPlayer = attacker.Unit.OwningPlayer;
		Player defPlayer = targetUnit.Unit.OwningPlayer;

		float chance = 0;
		int count = 0;

		for (int i = 0; i < targetUnit.Unit.UnitType.Elements.Count; i++)
		{
			UnitType.Element defense = targetUnit.Unit.UnitType.Elements[i];

			float basicChance = CombatRules.CalcBasicKillChance(attackingElement, defense);
			basicChance *= CombatRules.KillChanceAdjustmentsForUnits(attacker.Unit, targetUnit.Unit);
			basicChance *= CombatRules.KillChanceModifierForElementTypes(attackingElement, attackPlayer, defense, defPlayer);

			if (attackingTerrain != null)
			{
				basicChance *= CombatRules.KillChanceAdjustmentForTerrain(attackPlayer, attackingElement, defPlayer,
					defense, attackingTerrain);
			}

			int weight = targetUnit.NumLiveElements(i);

			if (i == 0 && defense.Type != UnitType.ElementType.ArtilleryEngine)
				weight *= 2;

			chance += basicChance * weight;
			count += weight;
		}

		float expectedChance = chance / count;

		return expectedChance;
	}
	
	//
	// INTERNAL IMPLEMENTATION - Assigning Units to Actions
	//

	private void AssignUnitsToActions()
	{
		List<QBUnit> attackers = new List<QBUnit>();
		List<QBUnit> defenders = new List<QBUnit>();

		foreach (BattleUnit bu in battle.Attackers.BattleUnits())
		{
			if (bu.QBUnit.currentAction == null && !bu.QBUnit.IsNonCombatUnit)
				attackers.Add(bu.QBUnit);
		}

		foreach (BattleUnit bu in battle.Defenders.BattleUnits())
		{
			if (bu.QBUnit.currentAction == null && !bu.QBUnit.IsNonCombatUnit)
				defenders.Add(bu.QBUnit);
		}


		// sort each side by offensive potential

		attackers.Sort(SortByOffensivePotential);
		defenders.Sort(SortByOffensivePotential);


		// for given unit, assign it to an action
		// we go one at a time across units so as to get the spectator feel of people reacting in quasi-parallel

		while (attackers.Count > 0 || defenders.Count > 0)
		{
			if (attackers.Count > 0)
			{
				QBUnit att = attackers[0];
				attackers.Remove(att);

				FindActionForAttacker(att);
			}

			if (defenders.Count > 0)
			{
				QBUnit def = defenders[0];
				defenders.Remove(def);

				FindActionForDefender(def);
			}
		}
	}

	int SortByOffensivePotential(QBUnit x, QBUnit y)
	{
		int xv = AIValuer.GetOffensiveCombatValue(x.Unit);
		int yv = AIValuer.GetOffensiveCombatValue(y.Unit);

		// Sorts in descending order, so the highest offensive value comes first.
		return xv > yv ? -1 : xv == yv ? 0 : 1;
	}

	private void FindActionForAttacker(QBUnit att)
	{
		if (att.IsNonCombatUnit)
			return;

		// check counterattack condition
		// if two units are engaged, they both must be focused on the other (can't ignore the other to go attack walls)

		QBUnit defender = att.GetUnitWeMustFightBackAgainst();

		if (defender != null)
		{
			Action action = new Action(this, att, defender);
			actions.Add(action);
			return;
		}


		// check attacker has valid target

		if (breaches.Count > 0 && !att.IsStaticInBattle && !att.IsNaval)
		{
			// An undefended breach pulls in an attacker before any wall or unit target, but only
			// for mobile land units.
			if (breaches.Exists(x => !x.IsDefended))
			{
				// prefer closest breach
				QBBreach br = AIUtils.FindBestMin(breaches.FindAll(x => !x.IsDefended), (x => (x.Pos - att.position).sqrMagnitude));

				if (br != null)
				{
					QBUnit bDefender = FindDefenderForBreach(br);

					if (bDefender != null)
					{
						Action action = new Action(this, att, bDefender);
						actions.Add(action);
					}
					else
					{
						// Nobody hidden in the city is left to plug the breach, so the settlement
						// falls.
						SettlementHasFallen = true;
					}
					return;
				}
			}
		}


		// Breaching stops once MaxBreaches are open, so effort goes into exploiting the existing
		// breaches.
		if (breachableWalls.Count > 0 && breaches.Count < MaxBreaches)
		{
			QBWall targetWall = GetBestWallToAttack(att, true);

			if (targetWall != null)
			{
				Action action = new Action(this, att, targetWall);
				actions.Add(action);
				return;
			}
		}


		// nobody to kill??
		QBUnit target = GetBestUnitToAttack(att, battle.Defenders);

		if (target != null)
		{
			Action action = new Action(this, att, target);
			actions.Add(action);
			return;
		}


		// attack a wall instead of sitting around like a rotten sack

		QBWall w = GetBestWallToAttack(att, false);

		if (w != null)
		{
			Action action = new Action(this, att, w);
			actions.Add(action);
			return;
		}
	}


	QBUnit FindDefenderForBreach(QBBreach br)
	{
		// go through all defenders that are caught "hidden in city"
		
		int bestMetric = int.MinValue;
		QBUnit bestUnit = null;

		foreach (BattleUnit bu in battle.Defenders.BattleUnits())
		{
			QBUnit qbu = bu.QBUnit;

			// only consider units that are "hidden" in the city
			// units in the open don't count here
			if (!qbu.hiddenInCity)
				continue;

			if (qbu.IsNonCombatUnit || qbu.IsStaticInBattle || qbu.IsNaval || qbu.DefendingBreach)
				continue;

			int metric = AIValuer.GetDefensiveCombatValue(qbu.Unit);

			if (metric > bestMetric)
			{
				bestMetric = metric;
				bestUnit = qbu;
			}
		}


		// assign it to the breach

		if (bestUnit != null)
		{
			br.AssignUnitToDefend(bestUnit);
		}


		return bestUnit;
	}

	private void FindActionForDefender(QBUnit def)
	{
		// Hidden garrison units stay out of the open fight until a breach calls them out.
		if (def.IsNonCombatUnit || def.hiddenInCity)
			return;

		// check counterattack condition
		// if two units are engaged, they both must be focused on the other (can't ignore the other to go attack walls)

		QBUnit attacker = def.GetUnitWeMustFightBackAgainst();

		if (attacker != null)
		{
			Action action = new Action(this, def, attacker);
			actions.Add(action);
			return;
		}


		// assigned units are troops who can be assigned to defend breaches.  we don't put them back out into action
		// over and over, or we waste the calculation (and will never run dry)

		if (def.DefendingBreach)
		{
			// attack any units attacking me in melee
			if (def.IsProjectile)
			{
				foreach (QBUnit att in def.unitsAttacking)
				{
					float dist = (att.position - def.position).magnitude;

					if (dist <= def.ShootingRange)
					{
						Action action1 = new Action(this, def, att);
						actions.Add(action1);
						return;
					}
				}
			}

			return;
		}
		

		// nobody to kill??
		QBUnit target = GetBestUnitToAttack(def, battle.Attackers);

		if (target != null)
		{
			Action action = new Action(this, def, target);
			actions.Add(action);
			return;
		}
	}

	QBWall GetBestWallToAttack(QBUnit unit, bool onlyBreachable)
	{
		if (!unit.IsProjectile || unit.IsNaval)
			return null;

		QBWall bestWall = null;
		float bestDist = float.MaxValue;
		List<QBWall> ws = onlyBreachable ? breachableWalls : allWalls;

		foreach (QBWall w in ws)
		{
			if (w.CanBeAttackedBy(unit))
			{
				float dist = (unit.position - w.position).magnitude;

				// siege units
				if (dist > unit.ShootingRange && unit.IsStaticInBattle)
					continue;

				if (dist < bestDist)
				{
					bestDist = dist;
					bestWall = w;
				}
			}
		}

		return bestWall;
	}

	private QBUnit GetBestUnitToAttack(QBUnit att, BattleInstance.Side targets)
	{
		// go through all enemy units and find the closest one

		QBUnit bestUnit = null;
		float bestDist = float.MaxValue;

		foreach (BattleUnit bu in targets.BattleUnits())
		{
			QBUnit qbu = bu.QBUnit;

			// wait until they leave the castle
			if (qbu.hiddenInCity)
				continue;

			// if it's defending a breach, we often don't want to shoot it
			// we generally consider breaches as "black holes" of combat, where the side that occupies it wins
			// hence, our troops should not be off trying to attack individual defenders, or we will be needing
			// those troops

			// if we just happen to have a bunch of missile action there...
			if (qbu.DefendingBreach && qbu.primaryAttacker != null)
				continue;

			float dist = (att.position - qbu.position).magnitude;

			float metric = dist;

			if (att.IsProjectile)
			{
				// don't try to attack nautical units we can't damage
				if (qbu.IsNaval)
				{
					if (!att.CanAttackNaval)
						continue;
				}
				
				if (dist <= att.ShootingRange)
				{
					// if they are already there - we can shoot them without even moving
					metric = att.ShootingRange;
				}
				else
				{
					// as a rule, some of the slots are by siege units that don't move, so they probably can't
					// make it to this guy
					if (att.IsStaticInBattle)
						continue;
				}
			}
			else
			{
				// nothing to do against ships - they are out of reach
				if (qbu.IsNaval)
					continue;

				// we avoid attacking those already attacked; this spreads units to attack a wider variety of targets
				// we aren't quite gaining anything with this method over simply sorting them all out in advance

				metric += 20 * qbu.unitsAttacking.Count;

				// however, we don't want to attack it unless it's closer than the next nearest target, so we eat
				// into stacks of units melee attacking us

				if (qbu.currentAction != null && qbu.currentAction.TargetUnit == att)
					metric -= 20;
			}


			if (metric < bestDist)
			{
				bestDist = metric;
				bestUnit = qbu;
			}
		}

		return bestUnit;
	}

    //
    // FIELDS
    //

	public bool SettlementHasFallen;

	List<Action> actions = new List<Action>();
	List<QBWall> breachableWalls = new List<QBWall>();
	List<QBWall> allWalls = new List<QBWall>();
	List<QBBreach> breaches = new List<QBBreach>();
	/// <summary>
	/// No more breachable walls are targeted once this many breaches exist.
	/// </summary>
	const int MaxBreaches = 4;
	int nextWallIndex = 0;

	BattleInstance battle;
	bool undefendedBreaches = false;
	/// <summary>
	/// A fixed seed makes quick battles repeat the same way given the same inputs.
	/// </summary>
	FastRandom RandomGenerator = new FastRandom(858);

    //
    // CLASSES
    //

	public class QBUnit
	{
		/// <summary>
		/// Units within 20 of an attacker must turn and face it. The squared value avoids a square
		/// root in the distance check.
		/// </summary>
		private const float MUST_COUNTERATTACK_DIST = 20.0f;
		private const float MUST_COUNTERATTACK_DIST2 = MUST_COUNTERATTACK_DIST * MUST_COUNTERATTACK_DIST;

		public readonly BattleUnit BattleUnit;
		public readonly GameUnit Unit;
		public readonly bool isAttacker;

		public Vector2 position;

		public bool hiddenInCity = false;

		public readonly bool IsNonCombatUnit;
		public readonly bool IsStaticInBattle;
		public readonly bool IsProjectile;
		public readonly bool IsNaval;
		public readonly bool CanAttackNaval = false;

		public readonly float ShootingRange = 0;
		public readonly float ReloadTimeInSeconds = 0;
		public readonly float Speed = 0;
		
		public List<QBUnit> unitsAttacking = new List<QBUnit>();

		public Action currentAction = null;

		// units who attack sieging units or defender units "engage" with them - they have to perform melee
		// we can only have one of these per target
		// any number of other attackers may be put on the target but they get a 50% penalty
		public QBUnit primaryAttacker = null;
		public bool Destroyed = false;

		// if breach is being defended, this is set
		QBBreach BreachDefended;

		// ships keep their hit points outside the elements array
		int navalHitPoints;

		public QBUnit(BattleUnit bu, bool isAttacker)
		{
			BattleUnit = bu;
			this.Unit = bu.Unit;
			position = Unit.WorldPos2;
			this.isAttacker = isAttacker;

			// hide units sitting in the city

			if (Unit.Stack.InGarrison)
				hiddenInCity = true;

			// store unit parameters needed for computing the states

			IsNonCombatUnit = Unit.UnitType.NonCombat;
			IsStaticInBattle = Unit.UnitType.IsStaticInBattle;
			IsProjectile = Unit.UnitType.HasMissiles;
			IsNaval = Unit.UnitType.IsNaval;

			// ShootingRange is the longest first-choice ammo range among all elements. The reload
			// uses the first projectile element's first ammo choice.
			if (IsProjectile)
			{
				// choose the longest reach projectile we have

				ProjectileType ammo = null;

				foreach (UnitType.Element el in Unit.UnitType.Elements)
				{
					if (el.Projectile != null)
					{
						if (ammo == null)
							ammo = el.Projectile.AmmoChoices[0];

						if (el.Projectile.AmmoChoices[0].MaxRange > ShootingRange)
							ShootingRange = el.Projectile.AmmoChoices[0].MaxRange;

						if (!CanAttackNaval)
						{
							if (ProjectileManager.ChooseBestAmmoAgainstNaval(Unit.CreatingPlayer, el.Projectile) != null)
								CanAttackNaval = true;
						}
					}
				}


				// reload time

				if (Unit.UnitType.Category == UnitType.UnitCategory.Artillery)
				{
					ReloadTimeInSeconds = 10;
				}
				else
				{
					ReloadTimeInSeconds = 4;

					// modifiers for shot rate depending on ammo
					ReloadTimeInSeconds /= ammo.NumShots;

					if (ReloadTimeInSeconds < 1)
						ReloadTimeInSeconds = 1;
				}

			}


			// ships get their hit points from the armor of their first element

			if (IsNaval)
			{
				navalHitPoints = Unit.UnitType.Elements[0].ArmorClass.Defense;

				// capability: increased ship hit points
                if (Unit.CreatingPlayer.Capabilities.Has(CapabilityType.IncreaseShipHP))
                {
                    navalHitPoints += CombatRules.GetIncreaseShipHPForCapability(navalHitPoints, Unit.CreatingPlayer.Capabilities.Level(CapabilityType.IncreaseShipHP));
                }
			}


			// speed

			if (Unit.UnitType.Category == UnitType.UnitCategory.Cavalry)
				Speed = 6f;
			else if (Unit.UnitType.Category == UnitType.UnitCategory.Chariot)
				Speed = 5f;
			else
				Speed = 3f;
		}

		public bool DefendingBreach { get { return BreachDefended != null; } }

		public QBUnit GetUnitWeMustFightBackAgainst()
		{
			// were we engaged in melee with anyone?  do we have those "exclusive" conditions?
			// return that guy instead

			if (primaryAttacker != null)
				return primaryAttacker;

			// if we are siege units, don't block us long term
			// we end up in loops of mgr handing out artillery units constantly to constrained sites for no gain

			if (IsStaticInBattle)
				return null;

			foreach (QBUnit att in unitsAttacking)
			{
				if (att.IsNaval && !CanAttackNaval)
					continue;

				float dist2 = (att.position - position).sqrMagnitude;

				if (dist2 <= MUST_COUNTERATTACK_DIST2)
					return att;
			}

			return null;
		}

		public int NumLiveElements(int elementIndex)
		{
			return Unit.LiveElementCounts[elementIndex];
		}

		public int NumLiveElements()
		{
			return Unit.NumLiveElements;
		}

		public void KillRandomElements(int num, FastRandom RandomGenerator)
		{
			int savedNum = num;

			for ( ; num > 0; num--)
			{
				if (Unit.NumLiveElements == 0)
					break;

				// Picks uniformly among all live elements. The inner loop then walks the per-type
				// counts to find which type that element belongs to.
				int idx = Unit.NumLiveElements > 1 ? RandomGenerator.RangeEx(0, Unit.NumLiveElements) : 0;

				for (int i = 0; i < Unit.UnitType.Elements.Count; i++)
				{
					if (idx < Unit.LiveElementCounts[i])
					{
						Unit.KillElementQB(i);
						break;
					}

					idx -= Unit.LiveElementCounts[i];
				}
			}

			if (savedNum != 0)
			{
				Unit.Stack.NotifyStrengthChanged(Unit);

				// check for death/collapse

				if (Unit.NumLiveElements == 0)
				{
					Destroyed = true;
				}
				else
				{
					// as in regular battles, don't check breached troops to end the battle
					if (BreachDefended == null)
					{
						Unit.CheckMorale();

						if (Unit.Morale == MoraleRules.MoraleState.Broken)
							Destroyed = true;
					}
				}
			}


			// notify breach defended

			if (Destroyed && BreachDefended != null)
				BreachDefended.AssignUnitToDefend(null);
		}

		// returns true if the ship is dead
		public bool DamageNaval(int damage)
		{
			if (Destroyed)
				return false;

			navalHitPoints -= damage;

			if (navalHitPoints <= 0)
			{
				navalHitPoints = 0;

				Unit.KillShipQB();
				Destroyed = true;

				Unit.Stack.NotifyStrengthChanged(Unit);
			}

			return Destroyed;
		}

		public void SetToDefendBreach(QBBreach br)
		{
			BreachDefended = br;
		}

		public int BreachWidth()
		{
			return BreachDefended != null ? BreachDefended.Width : 1000;
		}
	}

	public class QBWall
	{
		public int WallIndex = 0;
		public Vector2 position;
		public int InitialHP = 0;
		public int InitialFireHP = 0;
		public readonly bool Destroyable = false;
		public readonly bool Burnable = false;
		public readonly bool IsWall = false;
		public readonly bool Breachable = false;
		public bool Destroyed = false;

		int remainingHP = 0;
		int remainingFireHP = 0;

		public QBWall(int wi, WallProxy.ReplacementInfo wp, Vector2 pos)
		{
			WallIndex = wi;
			InitialHP = remainingHP = wp.HitPoints;
			InitialFireHP = remainingFireHP = wp.FireHitPoints;
			Destroyable = wp.IsDestroyable;
			Burnable = wp.IsBurnable;
			IsWall = wp.WallType == WallProxy.WallPieceType.Wall;
			position = pos;

			// towers and gates can be destroyed, but they generally don't lead to breaches
			// there is no use in trying to breach them
			Breachable = Destroyable && wp.WallType != WallProxy.WallPieceType.Tower;
		}

		public int BreachWidth { get { return IsWall ? 8 : 4; } }

		public bool CanBeAttackedBy(QBUnit att)
		{
			if (!Destroyable)
				return false;


			if (att.IsNaval)
				return false;

			if (att.IsProjectile && BestProjectileToAttackWith(att) != null)
				return true;

			return false;
		}

		object BestProjectileToAttackWith(QBUnit att)
		{
			foreach (UnitType.Element el in att.Unit.UnitType.Elements)
			{
				if (el.Projectile != null)
				{
					ProjectileType ammo = ProjectileManager.ChooseAmmo(att.Unit.OwningPlayer, el.Projectile, InitialHP, Burnable);

					if (ammo != null)
						return ammo;
				}
			}

			return null;
		}

		internal void DoDamage(int damage, int fireDamage)
		{
			remainingHP -= damage;
			remainingFireHP -= fireDamage;

			// A piece falls when either its structural points or its fire points run out.
			if (remainingHP <= 0 || remainingFireHP <= 0)
			{
				remainingHP = remainingFireHP = 0;
				Destroyed = true;
			}
		}

		internal void SetCaps(CapabilityList caps)
		{
			int level = caps.Level(CapabilityType.RoofTiles);

			// roof tiles defense
			if (level != 0 && Burnable)
			{
				InitialFireHP = (int)(InitialFireHP * SettlementRules.RoofTileFlameDamageModifier);
				remainingFireHP = InitialFireHP;
			}
		}
	}

	public class QBBreach
	{
		public Vector2 Pos;
		public int Width;

		public QBUnit defendingUnit;

		public QBBreach(Vector2 pos, int width)
		{
			Pos = pos;
			Width = width;
		}

		public bool IsDefended { get { return defendingUnit != null; } }

		internal void AssignUnitToDefend(QBUnit def)
		{
			defendingUnit = def;

			if (def != null)
			{
				def.SetToDefendBreach(this);
				// Assigning a defender also takes it out of hiding, so it becomes a normal target
				// from then on.
				def.hiddenInCity = false;
			}
		}
	}

	public class Action
	{
		const float MELEE_DISTANCE = 10.0f;

		const float MISSILE_ATTACK_MODIFIER = 0.4f;
		const float NAVAL_MISSILE_ATTACK_MODIFIER = 0.6f;
		const float MELEE_ATTACK_MODIFIER = 0.3f;
		const float WALL_ATTACK_MODIFIER = 0.2f;

		public QBUnit TargetUnit;
		public QBWall TargetWall;
		public QBUnit Attacker;
		public bool Finished = false;

		int reloadCountdown = 0;

		private QuickBattle qBattle;

		public Action(QuickBattle qb, QBUnit attacker, QBUnit target)
		{
			qBattle = qb;
			this.TargetUnit = target;
			// Adding the attacker here is undone in FinishAction. Every Action must end through
			// FinishAction, or the target keeps a stale entry in its attacker list.
			target.unitsAttacking.Add(attacker);
			this.Attacker = attacker;
			attacker.currentAction = this;

			// The first shot waits for a full reload after the action is created.
			reloadCountdown = (int)Attacker.ReloadTimeInSeconds;
		}

		public Action(QuickBattle qb, QBUnit attacker, QBWall target)
		{
			qBattle = qb;
			this.TargetWall = target;
			this.Attacker = attacker;
			attacker.currentAction = this;

			reloadCountdown = (int)Attacker.ReloadTimeInSeconds;
		}

		public void Update()
		{
			// if attacker empty, end

			if (Attacker.NumLiveElements() == 0)
			{
				this.Finished = true;
				return;
			}


			// if the target defends a breach and is already engaged by another unit, we have to cancel

			if (TargetUnit != null)
			{
				// Only one unit may engage a breach defender. Any other attacker drops out so it
				// can be sent elsewhere.
				if (TargetUnit.DefendingBreach && TargetUnit.primaryAttacker != null && TargetUnit.primaryAttacker != Attacker)
				{
					Finished = true;
					return;
				}
			}


			// if we are attacking a wall that was destroyed by someone else, we have to cancel

			if (TargetWall != null && TargetWall.Destroyed)
			{
				Finished = true;
				return;
			}


			// target position - depends on whether we are attacking a wall or a unit

			Vector2 targetPos = TargetWall != null ? TargetWall.position : TargetUnit.position;


			// adjust unit towards target

			float attackDist = Attacker.IsProjectile ? Attacker.ShootingRange : MELEE_DISTANCE;
			float distance = (Attacker.position - targetPos).magnitude;

			if (distance > attackDist)
			{
				if (Attacker.IsStaticInBattle)
				{
					// Static units cannot close the gap, so the action ends and the unit is
					// reassigned on the next Update.
					this.Finished = true;
				}
				else
				{
					// units defending breaches won't move out to target
					if (!Attacker.DefendingBreach)
					{
						Vector2 dir = targetPos - Attacker.position;
						dir.Normalize();

						float speed = Attacker.Speed;

						// Clamping the step to the remaining distance stops the unit from
						// overshooting and landing past the target.
						if (speed > distance)
							speed = distance;

						Attacker.position += dir * speed;
					}
				}
			}
			else
			{
				if (TargetWall != null)
				{
					AttackWall();
				}
				else
				{
					// attack a unit
					if (Attacker.IsProjectile)
					{
						// for now, melee and projectiles are incompatible
						if (Attacker.primaryAttacker != null && !TargetUnit.IsNaval)
							AttackUnitWithMelee();
						else
							AttackUnitWithMissiles();
					}
					else
					{
						AttackUnitWithMelee();
					}
				}

			}
		}

		public void FinishAction()
		{
			Attacker.currentAction = null;

			if (TargetUnit != null)
			{
				if (TargetUnit.primaryAttacker == this.Attacker)
				{
					TargetUnit.primaryAttacker = null;
				}

				TargetUnit.unitsAttacking.Remove(this.Attacker);
			}

			Finished = true;
		}

		private void AttackWall()
		{
			// The countdown is measured in Update calls, so one attack happens every
			// ReloadTimeInSeconds + 1 updates. The counter is reset to the full reload after each
			// volley.
			if (reloadCountdown == 0)
			{
				// artillery might have two or more missile shots

				for (int i = 0; i < Attacker.Unit.UnitType.Elements.Count; i++)
				{
					UnitType.Element el = Attacker.Unit.UnitType.Elements[i];

					if (el.Projectile != null)
					{
						ProjectileType ammo = ProjectileManager.ChooseAmmo(Attacker.Unit.OwningPlayer, el.Projectile, TargetWall.InitialHP, TargetWall.Burnable);

						if (ammo != null)
						{
							float damage = ammo.BuildingDamage * Attacker.NumLiveElements(i);
							float fireDamage = TargetWall.Burnable ? ammo.FireDamage * Attacker.NumLiveElements(i) : 0;

							// Both kinds of damage are scaled before rounding, so small volleys
							// can still land a whole point through the random rounding.
							fireDamage *= WALL_ATTACK_MODIFIER;
							damage *= WALL_ATTACK_MODIFIER;


							int dmg = GetKillsAsWholeNumber(damage);
							int fireDmg = GetKillsAsWholeNumber(fireDamage);

							TargetWall.DoDamage(dmg, fireDmg);
						}
					}
				}


				// handle walls that are destroyed, leading to breaches

				if (TargetWall.Destroyed)
				{
					Finished = true;
					qBattle.allWalls.Remove(TargetWall);

					if (TargetWall.Breachable)
					{
						qBattle.breaches.Add(new QBBreach(TargetWall.position, TargetWall.BreachWidth));
						qBattle.breachableWalls.Remove(TargetWall);
					}


					// notify settlement to convert visual piece to rubbles

					qBattle.battle.Settlement.SetWallPartDestroyed(TargetWall.WallIndex, TargetWall.IsWall);
				}

				reloadCountdown = (int)Attacker.ReloadTimeInSeconds;
			}
			else
			{
				reloadCountdown--;
			}
		}

		private void AttackUnitWithMissiles()
		{
			if (reloadCountdown == 0)
			{
				// artillery might have two or more missile shots

				for (int i = 0; i < Attacker.Unit.UnitType.Elements.Count; i++)
				{
					UnitType.Element el = Attacker.Unit.UnitType.Elements[i];

					if (el.Projectile != null)
					{
						if (TargetUnit.IsNaval)
						{
							AttackNavalWithProjectiles(el, Attacker.NumLiveElements(i));
						}
						else
						{
							AttackLandUWithProjectiles(el, Attacker.NumLiveElements(i));
						}
					}
				}


				// if any units destroyed the main target, end; we'll pick out another on next Update()

				if (TargetUnit.Destroyed)
				{
					Finished = true;
				}

				reloadCountdown = (int)Attacker.ReloadTimeInSeconds;
			}
			else
			{
				reloadCountdown--;
			}
		}

		private void AttackNavalWithProjectiles(UnitType.Element el, int numFiringElements)
		{
            ProjectileType ammo = ProjectileManager.ChooseAmmo(Attacker.Unit.OwningPlayer, el.Projectile, TargetUnit.Unit);

			if (ammo == null)
				return;

            float chance;
            
            // Ammo that does building damage is treated as certain to hit a ship, so it skips
            // every skill and efficiency modifier. Only the defender's faction bonus still
            // applies.
            if (ammo.BuildingDamage > 0)
            {
            	// this is a shell piercing ram, which will always hit a ship
            	chance = 1.0f;
            }
            else
            {
				// regular guy in land-based battle
				chance = CombatRules.MissileDamageShipRate;

				// guys on ships get a bonus
				if (Attacker.IsNaval)
					chance *= CombatRules.GetMissileShipHitChanceSkillModifier(Attacker.Unit.ControllingPlayer.Capabilities.Level(CapabilityType.NavalSkill));

				// efficiency, morale, etc.
				chance *= CombatRules.KillChanceAdjustmentForAttackerEfficiency(Attacker.Unit.CurrentEfficiency);

				// easier for ships at launching artillery projectiles to hit them
				chance *= CombatRules.GetMissileShipHitChanceUnitTypeModifier(Attacker.Unit.UnitType);
			}

			// naval defenders may get a faction bonus against incoming damage
            chance *= CombatRules.GetNavalDefenseAdjustmentForFactionBonus(TargetUnit.Unit.OwningPlayer);

			// compute fractional hits and divide them by lucky/unlucky kills randomly
			float hits = ammo.NavalDamage * numFiringElements;
			// Example: NavalDamage 5 from 4 elements at chance 0.5 gives 10, and the 0.6 modifier
			// makes 6 hit points of expected damage.
			hits *= chance;
			hits *= NAVAL_MISSILE_ATTACK_MODIFIER;
			int realHits = GetKillsAsWholeNumber(hits);


			// damage the naval ship
			bool sunk = TargetUnit.DamageNaval(realHits);


			// every ship we sink counts as a kill
			if (sunk)
			{
				Attacker.Unit.NotifyMadeKills(1);
			}
		}

		private void AttackLandUWithProjectiles(UnitType.Element el, int numFiringElements)
		{
			ProjectileType ammo = ProjectileManager.ChooseAmmo(Attacker.Unit.OwningPlayer, el.Projectile, TargetUnit.Unit);

			if (ammo != null)
			{
				float chance = MissileKillChance(Attacker, el, TargetUnit, ammo);

				chance *= numFiringElements;
                chance *= MISSILE_ATTACK_MODIFIER;

				// Breach defenders take half the missile losses, on top of the rule that keeps
				// most attackers off them.
				if (TargetUnit.DefendingBreach)
					chance *= 0.5f;

				// Soldier-piercing ammo takes precedence. Explosion radius multiplies the chance
				// only when the ammo is not piercing and the radius is above 1.
				if (ammo.SoldierPiercing)
					chance *= 1.5f;
				else if (ammo.ExplosionRadius > 1)
					chance *= ammo.ExplosionRadius;

				int kills = GetKillsAsWholeNumber(chance);

				// cap # of kills to # of elements we have left
				if (kills > TargetUnit.NumLiveElements())
					kills = TargetUnit.NumLiveElements();


				TargetUnit.KillRandomElements(kills, qBattle.RandomGenerator);
				Attacker.Unit.NotifyMadeKills(kills);
			}
		}

		private void AttackUnitWithMelee()
		{
			// The first unit to reach melee becomes the exclusive engagement that both sides must
			// answer in GetUnitWeMustFightBackAgainst. It is cleared only in FinishAction.
			if (TargetUnit.primaryAttacker == null)
				TargetUnit.primaryAttacker = Attacker;

			int maxCanAttack = GetNumCanAttack();

			for (int i = 0; i < Attacker.Unit.UnitType.Elements.Count; i++)
			{
				int numThisOne = Attacker.NumLiveElements(i);

				// The front-rank budget is spent across element types in order, so earlier
				// elements get first claim on the available slots.
				if (numThisOne > maxCanAttack)
					numThisOne = maxCanAttack;

				maxCanAttack -= numThisOne;

				float chance = MeleeKillChance(Attacker, Attacker.Unit.UnitType.Elements[i], TargetUnit);
				chance *= numThisOne;

				chance *= MELEE_ATTACK_MODIFIER;

				int kills = GetKillsAsWholeNumber(chance);

				// cap # of kills to # of elements we have left
				if (kills > TargetUnit.NumLiveElements())
					kills = TargetUnit.NumLiveElements();


				TargetUnit.KillRandomElements(kills, qBattle.RandomGenerator);
				Attacker.Unit.NotifyMadeKills(kills);


				// early out if attacking individual target
				if (maxCanAttack == 0)
					break;
			}


			// if we destroyed the target, end

			if (TargetUnit.Destroyed)
			{
				Finished = true;
			}
		}

		private int GetNumCanAttack()
		{
			int maxDepth = Attacker.Unit.UnitType.PreferredDepth;

			if (maxDepth == 0)
				maxDepth++;


			// Only the front rank fights. Example: 40 live elements at a preferred depth of 4
			// gives 10 attackers; a depth of 0 is treated as 1 so the division is safe.
			int canAttack = Attacker.NumLiveElements() / maxDepth;


			// if the enemy unit who is primary attacker has a lot of units, don't let the first unit attack with
			// all elements of his
			// makes sure everyone takes a fair share of the load
			if (Attacker != TargetUnit.primaryAttacker)
				canAttack = canAttack / 2;


			// must be able to attack with at least one

			if (canAttack == 0)
				canAttack++;


			// restrict to breach width

			if (TargetUnit.DefendingBreach && canAttack > TargetUnit.BreachWidth())
				canAttack = TargetUnit.BreachWidth();


			return canAttack;
		}

		/// <summary>
		/// Turns a fractional expected count into a whole number by rounding up with probability
		/// equal to the fraction. Example: 2.3 gives 2 seventy percent of the time and 3 thirty
		/// percent, so the average over many calls stays 2.3. A negative input floors further down
		/// and can return a negative count.
		/// </summary>
		private int GetKillsAsWholeNumber(float kills)
		{
			int wholeKills = Mathf.FloorToInt(kills);

			float frac = kills - wholeKills;

			float rand = qBattle.RandomGenerator.NextFloat();

			// increment randomly

			if (rand < frac)
				wholeKills++;

			return wholeKills;
		}
	}
}

}
