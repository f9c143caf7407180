/*
 * Builds a player requirement that passes while the player's SuccessionCrisis value is above zero,
 * or while it is zero or below when Condition is false. Matches compares only the condition,
 * because the requirement has no other setting.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
//  Require the player to be in a succession crisis.

public class RequireSuccessionCrisis: RequirementOfPlayer
{
  public RequireSuccessionCrisis(IXMLNode xr)
  {
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;
        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireSuccessionCrisis");
          break;
      }
    }
  }
  public override RequirementError Evaluate(Player p)
  {

    // For example, a SuccessionCrisis of 2 makes b true, and 0 makes it false. With Condition
    // true, only the first case passes.
    bool b= p.SuccessionCrisis > 0;
    
    if (b == RequireTrue)
      return RequirementError.None;    
    return RequirementError.SuccessionCrisis;
  }
  public override bool Matches(Requirement rq)
  {
    var r= rq as RequireSuccessionCrisis;
    if (r == null)
      return false;
    return RequireTrue == rq.RequireTrue;
  }
}

}
