/*
 * Builds a player requirement from XML that checks how many settlements the player holds: at least
 * Num, or exactly Num when Exact is true. Condition inverts the test through RequireTrue, and
 * Matches treats two requirements as equal only when all three settings agree.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;
namespace Irrelevant.Assets.Scripts.CoreTypes
{
//  Require the player to have the certain number fo settlements.

public class RequireControlNumSettlements: RequirementOfPlayer
{
  /// <summary>
  /// These default to 0 and false when the attributes are absent. With Num 3, a player holding 4
  /// settlements passes the at-least test but fails the exact one.
  /// </summary>
  int num;
  bool exact;
  public RequireControlNumSettlements(IXMLNode xr)
  {
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "Num":
          num = int.Parse(a.value);
          break;

        case "Exact":
          exact = bool.Parse(a.value);
          break;

        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;

        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireControlNumSettlements");
          break;
      }
    }
  }
  public override RequirementError Evaluate(Player p)
  {
    bool b= false;
    if (exact)
    {
      b= Settlement.NumSettlements(p) == num;
    }
    else
    {
      b= Settlement.NumSettlements(p) >= num;
    }
    if (b == RequireTrue)
      return RequirementError.None;     
    
    return RequirementError.WrongAmount;
  }
  public override bool Matches(Requirement rq)
  {
    var r= rq as RequireControlNumSettlements;
    if (r == null)
      return false;
    return RequireTrue == r.RequireTrue && r.num == num && r.exact == exact;
  }
}

}
