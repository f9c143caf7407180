/*
 * Builds a player requirement that passes when the faction leader stands on a square controlled by
 * the player's capital, or when it does not if Condition is false. Evaluate finds the leader, maps
 * its square to the controlling settlement through ControlMap, and compares that settlement with
 * p.Capital.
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
//  Require leader to be in faction capital.

public class RequireLeaderInCapital: RequirementOfPlayer
{
  public RequireLeaderInCapital(IXMLNode xr)
  {
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;
        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireLeaderInCapital");
          break;
      }
    }
  }
  public override RequirementError Evaluate(Player p)
  {
    bool b= false;
    
    Leader l= Leader.GetFactionLeader(p);
    // If there is no leader, or no settlement controls the leader's square, b stays false, so the
    // requirement then passes only when Condition is false.
    if (l != null)
    {
      Settlement s= ControlMap.ControllingSettlement(l.Square);
      if (s != null)
      {
        b= (p.Capital == s);
      }
    }
    if (RequireTrue == b)
      return RequirementError.None;    
    return RequirementError.LeaderNotInCapital;
  }
  public override bool Matches(Requirement rq)
  {
    var r= rq as RequireLeaderInCapital;
    if (r == null)
      return false;
    return RequireTrue == rq.RequireTrue;
  }
}

}
