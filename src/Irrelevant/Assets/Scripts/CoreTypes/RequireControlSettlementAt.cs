/*
 * Builds a player requirement from X and Y attributes that checks whether the player owns the
 * settlement on that map square. The constructor builds the position only after every attribute is
 * read, and Evaluate looks the settlement up on the current map on each call.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
namespace Irrelevant.Assets.Scripts.CoreTypes
{
//  Require the player to control the settlement at a given position.

public class RequireControlSettlementAt: RequirementOfPlayer
{
  SPos pos;
  public RequireControlSettlementAt(IXMLNode xr)
  {
    int x= 0;
    int y= 0;
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "X":
          x = int.Parse(a.value);
          break;
        case "Y":
          y = int.Parse(a.value);
          break;

        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;

        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireControlSettlementAt");
          break;
      }
    }
    // Missing coordinates default to 0, which gives square (0, 0).
    pos= new SPos(x, y);
  }
  public override RequirementError Evaluate(Player p)
  {
    bool b= false;
    // An off-map position skips the RequireTrue comparison and falls through to NoSettlement, so
    // it fails under either condition.
    if (SMap.Current.OnMap(pos))
    {
      Settlement s= Settlement.GetSettlementAt(pos);
      if (s != null)
      {
        if (s.Owner == p)
        {
          b =true;
        }
      }
      if (b == RequireTrue)
        return RequirementError.None;     
    }   
    return RequirementError.NoSettlement;
  }
  public override bool Matches(Requirement rq)
  {
    var r= rq as RequireControlSettlementAt;
    if (r == null)
      return false;
    return RequireTrue == r.RequireTrue && r.pos == pos;
  }
}

}
