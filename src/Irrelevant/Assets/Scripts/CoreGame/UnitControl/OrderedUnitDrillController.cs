using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.Animation;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    /// <summary>
    /// Represents a seperate type of drill control for the ordered units (not gladiators, crew on very large units etc)
    /// These have a much simpler drill mechanic which can only turn 180 degrees to face forwards, but can work out the turning time for each element
    /// so that all will finish at the same time
    /// </summary>
    class OrderedUnitDrillController : BasicDrillController
    {
        public OrderedUnitDrillController(GameUnit unit) : base(unit) { }

        #region MorphDrill

        /// <summary>
        /// Builds one path per formation column and offsets each element's start along it so that
        /// elements deeper in the column start further along.
        /// </summary>
        public override void Turn180(GameUnit.Position target)
        {

            if (Elements != null)
            {
                const float amountToBank = 25;
                // The % operator keeps the sign, so a facing of 30 gives -60 here, not 300.
                float endTurnAngle = (gameUnit.Facing - 90) % 360;
                float endWheelAngel = (gameUnit.Facing - 180) % 360;
                // The outside turn stops 25 degrees short of a full reversal and the last unwheel
                // turn adds that back.
                float endOutsideAngle = (gameUnit.Facing + 180 - amountToBank) % 360;
                float endRowUnwheelAngle = (gameUnit.Facing + 180) % 360;
                Vector2 start = gameUnit.WorldPos2;
                Vector2 end = target.Pos2;
                Vector2 facingVec = GameUtils.FacingToVec2(gameUnit.Facing);
                Vector2 flankVec = new Vector2(facingVec.y, -facingVec.x);
                // The turn arc has a radius of half the column spacing, so two adjacent columns
                // fit inside one spacing.
                float arcRadius = UnitType.SpacingX / 2;

                float sinbank = Mathf.Sin(amountToBank * Mathf.Deg2Rad);
                float sinCarryOver = Mathf.Sin((90 - amountToBank) * Mathf.Deg2Rad);
                float cosBank = Mathf.Cos(amountToBank * Mathf.Deg2Rad);


                float arcLength = arcRadius * sinbank;
                float arcPerp = arcRadius * cosBank;
                // Forward distance needed so the banked return curve clears the outgoing arc; with
                // spacing 2 the radius is 1 and the bank is 25 degrees, so the skew is about
                // 2*0.906*(0.906/0.423), roughly 3.9.
                float skew = (2 * arcPerp) * (sinCarryOver / sinbank);
                float handoffLength = Formation.Depth / 2;
                // The handoff is at least half the formation depth and always long enough to fit
                // the skewed turn plus one unit.
                if (handoffLength < skew + (2 * arcLength) + 1)
                    handoffLength = skew + (2 * arcLength) + 1;

                float stpDist = (start - end).magnitude;
                // The straight distance, plus a handoff at each end, plus a half circle of the arc
                // radius.
                float handoffStarttoEnd = stpDist + handoffLength * 2 + arcRadius * Mathf.PI;
                //the complete path for one vehicle involves one half of the start end, plus one half of the ned end, plus the distance between the two
                float totalPathLength = handoffStarttoEnd;
                float waitTimeStraight = totalPathLength / UnitType.Elements[0].GetSpeed(AnimSet.AnimAction.Jog);
                // Trimmed by half a second; any negative result is replaced by 1 second, not 0.
                waitTimeStraight -= .5F;
                if (waitTimeStraight < 0)
                    waitTimeStraight = 1;

                ActionPath[] paths = new ActionPath[Formation.Columns];
                for (int c = 0; c < Formation.Columns; c++)
                {
                    int numSegments = 9;
                    float x = Formation.GetOffset(0, c).x;
                    // Columns whose index from the centre is odd get a leading wait, so
                    // alternating columns go one after the other and don't collide in the turn.
                    bool isEven = Cydato.Utils.IsOdd((int)Mathf.Round(Mathf.Abs(x / UnitType.SpacingX)));
                    // The wait segment needs one more slot in the path.
                    if (isEven) numSegments++;
                    Vector2 offset = start + (flankVec * x);
                    Vector2 H1 = offset + (facingVec * handoffLength);
                    Vector2 E1 = H1 - (flankVec * arcRadius);
                    Vector2 E2 = GameUtils.RotateAboutPoint2DDegrees(H1, E1, 90);
                    Vector2 F1 = GameUtils.RotateAboutPoint2DDegrees(H1, E1, 180);

                    Vector2 H2 = offset - (flankVec * arcRadius) + (facingVec * (skew + (arcLength * 2)));
                    Vector2 G1 = H2 - (flankVec * arcRadius);
                    Vector2 G2 = H2 - (flankVec * arcPerp) - (facingVec * arcLength);
                    Vector2 F3 = offset - (flankVec * arcRadius);
                    Vector2 F2 = offset + (facingVec * arcLength) - (flankVec * (arcRadius - arcPerp));

                    Vector2 H3 = end + (flankVec * x);

                    ActionPath thisPath = new ActionPath(numSegments);

                    if (isEven)
                        thisPath.AddWaitSegment(waitTimeStraight);

                    thisPath.AddStraightSegment(offset, AnimSet.AnimAction.Jog);
                    thisPath.AddStraightSegment(H1, AnimSet.AnimAction.Jog);
                    thisPath.AddCurveSegment(E2, E1, endTurnAngle, AnimSet.AnimAction.Jog);
                    thisPath.AddCurveSegment(F1, E1, endWheelAngel, AnimSet.AnimAction.Jog);
                    thisPath.AddStraightSegment(G1, AnimSet.AnimAction.Jog);
                    thisPath.AddCurveSegment(G2, H2, endOutsideAngle, AnimSet.AnimAction.Jog);
                    thisPath.AddStraightSegment(F2, AnimSet.AnimAction.Jog);
                    thisPath.AddCurveSegment(offset, F3, endRowUnwheelAngle, AnimSet.AnimAction.Jog);
                    thisPath.AddStraightSegment(H3, AnimSet.AnimAction.Jog);
                    paths[c] = thisPath;
                }

                #region Seperate elements into waiters and non-waiters
                GameUnit.Position[] origpos = GetElementPositionsAt(new GameUnit.Position(gameUnit.WorldPos2, gameUnit.Facing));
                foreach (int i in gameUnit.LiveElementIndices())
                {
                    ElementControl.ElementController el = Elements[i];
                    // Only elements within 1 unit and under 10 degrees of their formation slot
                    // join the path. DeltaAngle is signed, so any turn to the negative side passes
                    // this angle test.
                    if (((el.Position - origpos[i].Pos2).sqrMagnitude < 1 && Mathf.DeltaAngle(el.Facing, origpos[i].Facing) < 10))
                    {
                        float distanceFromOffset = -Formation.GetOffset(el.FormationRow, el.FormationColumn).y;
                        // Elements further back start further along the path, clamped at the
                        // start, so that all rows finish together. A stpDist of zero starts every
                        // element at the beginning of the path.
                        float start2 = stpDist > 0 ? 1 - (distanceFromOffset / stpDist) : 0;
                        if (start2 < 0) start2 = 0;
                        el.BeginActionPath(paths[el.FormationColumn], paths[el.FormationColumn].NumSegments - 1, start2);
                    }
                    else
                    {
                        el.BeginIdle();//do nothing till the other elements are synchronised
                    }
                }
                #endregion
                //finish behind
                SetReversedPositionsInFormation(false);
                GameUnit.Position[] endpos = GetElementPositionsAt(target);
                foreach (int i in gameUnit.LiveElementIndices())
                {
                    var el = Elements[i];

                    el.TargetFacing = target.Facing;
                    el.TargetPos = endpos[i].Pos2;
                    // Elements already on a path keep it; the move order only applies to those
                    // left idle.
                    if (el.Action != ElementAction.ActionPath)//don't interrupt ones running for a wait if they have already finished
                        el.BeginMoveToAction(el.TargetPos, el.TargetFacing, AnimSet.AnimAction.Run);

                }
            }
            SetMarkerElements();
            SetMarkerElementOffsets(target);
        }
        #endregion
    }
}
