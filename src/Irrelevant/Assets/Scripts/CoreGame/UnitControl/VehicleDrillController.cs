/*
 * Takes all drill behaviour unchanged from BasicDrillController and adds only a constructor that
 * passes the game unit to the base.
 */
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    class VehicleDrillController : BasicDrillController
    {
        public VehicleDrillController(GameUnit gu) : base(gu) { }
    }
}
