/*
 * Drives one soldier element of a game unit by choosing the CoreAnimation for idling, moving,
 * attacking, blocking, dying and test actions. Each choice is stored in currentAnim, played on the
 * SoldierAvatar when one exists, and in most cases handed to posController so that logical timing
 * follows the same clip. The avatar is built on a sprite page keyed by unit type, element index
 * and the controlling player's color set index, and it is released with that same key. Collision
 * is a circular proxy in a SoldierGridManager, and its packed info is rebuilt only when the
 * blocking flag changes.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using AnimAction = Irrelevant.Assets.Scripts.Animation.AnimSet.AnimAction;
using SpriteAnim = Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl.Conditions;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Battle;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
  class SoldierController : ElementController
  {
    protected bool blocking; // Whether the soldier blocks an elephant's path
    /// <summary>
    /// Packed proxy data built from alliance, blocking and Radius; it is cached here and reused on
    /// every grid move, so it must be rebuilt whenever blocking changes.
    /// </summary>
    protected uint proxyInfo;
    
    // Don't really need these, but we need a potentialAnimation to select a sprite
    protected CoreAnimation currentAnim;
    /// <summary>
    /// Selects the AnimSet through GetAnimSet and is pushed to the avatar on change; it starts as
    /// the model's DefaultConfig.
    /// </summary>
    protected SoldierModel.Configuration config;

    public SoldierController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
    {
      config = et.Soldier.Model.DefaultConfig;
      circularProxy = true;
    }

    internal override void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex)
    {
      int colorIndex = this.Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
      int spritePageId = SoldierSpriteManager.RequestSpritePage(this.Unit.UnitType, Element.Index, colorIndex, 1);
      // The sprite animation and pose are applied before the graphical position is synced from the
      // logical one.
      Avatar = SoldierAvatar.Allocate(ssh, spriteIndex, spritePageId, config, Element, Index);
      Avatar.SetPosition(Pos3);
      Avatar.SetFacing(Facing);
      Avatar.SetSpriteAnimation(currentSpriteAnim);
      this.posController.SetGraphicalPosFromLogical();
      // Somewhat of a hack, but if we have a potential animation above, then start playing it again
      
      if (currentAnim != null)
      {
        SoldierAvatar p = Avatar as SoldierAvatar;
        // A living soldier loops the clip, a Dead one holds its final frame so the body stays
        // down, and any other state (for example still dying) plays it once.
        if ( this.Alive)
          p.PlayAnimation(currentAnim, AnimMode.Loop);
        else if (this.Action == ElementAction.Dead)
          p.PlayAnimation(currentAnim, AnimMode.FinalFrame);
        else
          p.PlayAnimation(currentAnim, AnimMode.Once);
      }
      // A freshly created avatar has no dust effect, so it is restarted if the current action
      // needs it.
      BeginDustIfActionRequiresIt();
    }

    internal override void ReleaseAvatar()
    {
      int colorIndex = this.Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
      // Uses the same unit type, element index and color index that CreateAvatar used to request
      // the page, before the base release runs.
      SoldierAvatar.Release(Avatar, Unit.UnitType, Element.Index, colorIndex);
      base.ReleaseAvatar();
    }

    internal override void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req)
    {
      int colorIndex = this.Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
      // Only requests that match this soldier's type, element and color are handled; others are
      // ignored.
      if ( req.Matches(Unit.UnitType, Element.Index, colorIndex))
      {
        int newPageIndex = SoldierSpriteManager.RequestSpritePage(req.unitType, req.elementIndex, req.symbolIndex, 1);
        // A page id of 0 means no page was allocated, so the avatar keeps its old page and the
        // failure is logged to both the default and "Units" channels.
        if (newPageIndex == 0)
        {
          MyDebug.Error("Page prompted for, but not allocated " + req);
          MyDebug.Error("Units", "Page prompted for, but not allocated " + req);

        }
        else
          Avatar.ChangeSpritePage(newPageIndex);
      }
    }

    public override CoreAnimation GetBaseActorAnimation()
    {
      return currentAnim;
    }

    internal override void CreateCollisionProxy(SoldierGridManager soldierGrid)
    {
      // A new proxy always starts non-blocking, and UpdateCollisionProxy later switches it.
      blocking = false;
      proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);
      soldierGrid.AddProxy(this, Position, Radius, proxyInfo);
    }

    internal override void RemoveCollisionProxy(SoldierGridManager soldierGrid)
    {
      soldierGrid.RemoveProxy(this, Position, Radius);
    }

    internal override void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking)
    {
      // If the flag is unchanged the proxy is left alone. Otherwise Position is passed as both the
      // old and new position because only the info changes.
      if (blocking == newBlocking) return;
      blocking = newBlocking;
      proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);
      soldierGrid.UpdateProxy(this, Position, Position, Radius, proxyInfo);
    }

    internal override bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing)
    {
      // The soldier's own Radius is tested at testPos, and testFacing is not used because the
      // proxy is circular.
      return soldierGrid.GetCollidingEnemyOrBlocker(this, testPos, Radius, true) == null;
    }

    internal override void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos)
    {
      soldierGrid.UpdateProxy(this, oldPos, Position, Radius, proxyInfo); // soldiers don't rotate so no need to update proxyInfo
    }

    protected override void SetIdleAnimation(bool startingIdle)
    {
      MyDebug.Assert(!this.StillMovingLogically, "Soldiers", "Idle started while still moving logically");
      SetSpriteAnimation(SpriteAnim.AtEase);
      CoreAnimation nextAnim = Element.Soldier.GetAnimSet(config).IdlePose; 
      float rand = GetRandomFloatForAnimation(0);
      // The idle pose is held when idling starts, or on an 80% roll when it is not already the
      // current clip. For example, if GetMaxIdleRepeats gives 3 for a 2 s pose, repeats is 1–3 and
      // the wait lasts 2, 4 or 6 s.
      if (startingIdle || ((rand < 0.8f) && (currentAnim != nextAnim)))
      {
        currentAnim = nextAnim;
        // We don't want to idle forever because then they are inactive and don't check for rout when their enemy rout
        uint maxRepeats = ElementHelper.GetMaxIdleRepeats(currentAnim.Duration, 5);
        uint repeats = 1 + GetRandomIntForAnimation(0)%maxRepeats;
        float waitTime = repeats * currentAnim.Duration;
        this.posController.BeginWait(waitTime, Position, Facing);
        if (Avatar != null)
        {
          Vector3 camPos = CameraController.CameraTransform.position;
          float d2 = (camPos - Pos3).sqrMagnitude;
          // d2 is squared, so the soldier loops when it is farther than about 3.16 units from the
          // camera and plays once when closer.
          AnimMode mode = d2 > 10 ? AnimMode.Loop : AnimMode.Once; // performance
          SoldierAvatar p = Avatar as SoldierAvatar;
          p.PlayAnimation(currentAnim, mode);
        }
        return;
      }
      // Reached on a roll of 0.8 or more, or when the idle pose is already playing and idling did
      // not just start. A random idle clip plays once with its sound, and posController follows
      // its length.
      currentAnim = ChooseRandomAnim(Element.Soldier, AnimSet.AnimAction.Idle, config, 0);
      if (Avatar != null)
      {   
        SoldierAvatar p = Avatar as SoldierAvatar;
        p.PlayAnimation(currentAnim, AnimMode.Once);
        ElementHelper.PlaySoundForAnim(Avatar, currentAnim);
      }
      this.posController.BeginAnimation(currentAnim, Position, Facing);
    }


    internal override void BeginLocomotion(AnimAction speed)
    {
      // The base runs first. Unlike the other setters, this does not call
      // posController.BeginAnimation.
      base.BeginLocomotion(speed);
      currentAnim = GetBestMovementAnim(Element.Soldier, speed, config);
      if (Avatar != null)
      {
        SoldierAvatar p = Avatar as SoldierAvatar;
        p.PlayAnimation(currentAnim, AnimMode.Loop);
      }
    }

    protected override void SetAnimation(AnimAction action, AnimMode mode)
    {
      // Random stream 2 picks the variation, and the sprite animation follows the requested action
      // even if GetActionAnimOrIdle returns another clip.
      uint variation = GetRandomIntForAnimation(2);
      currentAnim = GetActionAnimOrIdle(Element.Soldier, action, variation, config);
      SetSpriteAnimation(action);
      if (Avatar != null)
      {
        SoldierAvatar p = Avatar as SoldierAvatar;
        p.PlayAnimation(currentAnim, mode);
      }
      this.posController.BeginAnimation(currentAnim, Position, Facing);
    }

    protected override CoreAnimation SetAttackAnimation(ElementController target, out bool highAttack)
    {
      highAttack = false;
      CoreAnimation result = null;
      AttackDirs allowedDirs = GetAllowedAttackDirs(target, Position, Facing);
      AnimSet animSet = this.Element.Soldier.GetAnimSet(config);
      List<AnimAction> randomAnimsList = new List<AnimAction>(6);

      // Candidates are gathered for each allowed direction that the AnimSet can perform. For
      // example, with Center and Left allowed and only AttackCenter, ChopCenter and AttackLeft
      // available, the list has 3 entries and one is picked at random.
      if ((allowedDirs & AttackDirs.Center) != 0)
      {
        if (animSet.CanDo(AnimAction.AttackCenter)) randomAnimsList.Add(AnimAction.AttackCenter);
        if (animSet.CanDo(AnimAction.ChopCenter)) randomAnimsList.Add(AnimAction.ChopCenter);
      }
      if ((allowedDirs & AttackDirs.Left) != 0)
      {
        if (animSet.CanDo(AnimAction.AttackLeft)) randomAnimsList.Add(AnimAction.AttackLeft);
        if (animSet.CanDo(AnimAction.ChopLeft)) randomAnimsList.Add(AnimAction.ChopLeft);
      }
      if ((allowedDirs & AttackDirs.Right) != 0)
      {
        if (animSet.CanDo(AnimAction.AttackRight)) randomAnimsList.Add(AnimAction.AttackRight);
        if (animSet.CanDo(AnimAction.ChopRight)) randomAnimsList.Add(AnimAction.ChopRight);
      }
      // With no candidates, nothing is changed, null is returned and highAttack stays false.
      if (randomAnimsList.Count == 0) return null;
      int randomAnimListIndex = GetRandomIntForAnimation(randomAnimsList.Count, 1);
      AnimAction action = randomAnimsList[randomAnimListIndex];
      uint variation = GetRandomIntForAnimation(1);
      result = GetActionAnimOrIdle(Element.Soldier, action, variation, config);

      currentAnim = result;
      SetSpriteAnimation(action);
      if (Avatar != null)
      {
        SoldierAvatar p = Avatar as SoldierAvatar;
        p.PlayAnimation(currentAnim, AnimMode.Once);
      }
      this.posController.BeginAnimation(currentAnim, Position, Facing);
      // Only the Chop actions count as high attacks, and this flag is passed on to the target's
      // block reaction.
      highAttack = (action == AnimAction.ChopCenter) || (action == AnimAction.ChopLeft) || (action == AnimAction.ChopRight);
      return result;
    }

    public override CoreAnimation GetBlockAnim(AnimAction ac)
    {
      // Always uses the Melee configuration and no variation, whatever config is current.
      return GetActionAnimOrIdle(Element.Soldier, ac, SoldierModel.Configuration.Melee);
    }

    protected override void SetDieAnimation(Vector2 killedFrom)
    {
      Vector2 direction = killedFrom - Position;
      // Rotating by Facing puts the killer's direction into the soldier's own frame. For example,
      // a local (0, 5) has a larger y, which is positive, so the result is DieBack, while (3, -1)
      // gives DieRight. A tie on |x| and |y| goes to the x branch.
      direction =  GameUtils.RotateAboutPoint2DDegrees(direction, Vector2.zero, Facing);
      AnimAction action = AnimAction.DieBack;
      if (Mathf.Abs(direction.y) > Mathf.Abs(direction.x))
      {
        if (direction.y > 0)
          action = AnimAction.DieBack;
        else
          action = AnimAction.DieForward;
      }
      else if (direction.x > 0)
        action = AnimAction.DieRight;
      else
        action = AnimAction.DieLeft;
      AnimSet animSet = this.Element.Soldier.GetAnimSet(config);
      // Animations is indexed by the enum's integer value, and a null entry means this AnimSet
      // lacks that death.
      CoreAnimation anim = animSet.Animations[(int) action];
      if (anim == null)
      {
        // The fallback prefers DieBack, then DieForward, then a side chosen by the sign of x.
        if (animSet.CanDo(AnimAction.DieBack))
          action = AnimAction.DieBack;
        else if (animSet.CanDo(AnimAction.DieForward))
          action = AnimAction.DieForward;
        else if (direction.x > 0)
          action = AnimAction.DieRight;
        else
          action = AnimAction.DieLeft;
        anim = GetActionAnimOrIdle(Element.Soldier, action, config);

      }

      currentAnim = anim;
      SetSpriteAnimation(action);
      if (Avatar != null)
      {
        SoldierAvatar p = Avatar as SoldierAvatar;
        p.PlayAnimation(currentAnim, AnimMode.Once);
      }
      this.posController.BeginAnimation(currentAnim, Position, Facing);
    }

    protected override void SetElementConfig(SoldierModel.Configuration newConfig)
    {
      // Repeating the same config does nothing, and the avatar is updated before the field.
      if ( config == newConfig)
        return;
      if (Avatar != null)
      {
        SoldierAvatar p = Avatar as SoldierAvatar;
        p.SetConfig(newConfig);
      }
      config = newConfig;
    }

    protected override void SetDefaultElementConfig()
    {
      SetElementConfig(Element.Soldier.Model.DefaultConfig);
    }

    protected override SoldierModel.Configuration GetBaseActorConfig()
    {
      return config;
    }

    protected override CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf)
    {
      Vector2 dir = pos2 - Position;
      dir.Normalize();
      // Probes a 0.5-radius circle one unit beyond pos2 along the move direction. If pos2 equals
      // Position, Normalize yields zero and the probe sits at pos2.
      var testPos = pos2 + dir; // Just in front of our new position
      var collider = soldierGrid.GetCollidingEnemyOrBlocker(this, testPos, 0.5f, true);
      return collider;
    }

    protected override bool HitEnemyWhileMoving(ElementController hitElement)
      {
        // Naval units are reported as hit without retargeting. Otherwise the target is changed
        // only when it differs, and the method always returns true.
        if (hitElement.Unit.UnitType.IsNaval)
          return true;
        if (attackTarget != hitElement) // Avoid resetting the same enemy
          SetNewAttackTarget(hitElement, true);
        return true;
      }

      protected override bool KnockBackAllowed()
      {
        return true;
      }

      protected override bool StepBackAllowed()
      {
        return true;
      }

      protected override void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction, CoreAnimation hitAnim)
      {
        // Front and left hits start a delayed block and play the blocked sound. Every other
        // direction takes the unblocked path.
        if ( (direction == DirBits.Front) || (direction == DirBits.Left))
        {
          float hitDelay = StartDelayedBlock(highAttack, hitAnim);
          PlayHitSound(striker, true, hitDelay);
        }
        else
        {
          float hitDelay = hitAnim.GetTriggerTime(2); // The "Struck" event
          if (hitDelay <= 0) // We need a delay that is > 0
            hitDelay = 0.001f;
          PlayHitSound(striker, false, hitDelay);
          // When already fighting, the soldier keeps its current target instead of turning to the
          // striker.
          if ( attackTarget == null) // Not in a fight, turn to face the attacker
            SetNewAttackTarget(striker, false);
        }
      }

      protected override void SetActionTestAnimation(AnimAction ac, uint variation)
      {
        currentAnim = GetActionAnimOrIdle(Element.Soldier, ac, variation, config);
    
        // The sprite animation is always Ready whatever action is tested, and the clip plays once.
        SetSpriteAnimation(SpriteAnim.Ready);
        if (Avatar != null)
        {
          SoldierAvatar p = this.Avatar as SoldierAvatar;
          p.PlayAnimation(currentAnim, AnimMode.Once);
        }
        this.posController.BeginAnimation(currentAnim, Position, Facing);
      }

  }
}
