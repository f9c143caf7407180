/*
 * Builds a player requirement from XML attributes that passes when the player's faction
 * architecture ID equals the configured style name, or differs from it when Condition is false.
 * The constructor fills StyleName and the inherited RequireTrue, and Evaluate compares them
 * against the player's faction each time it runs.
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
//  Require the player to have a certain architecture.

public class RequireArchitecture: RequirementOfPlayer
{
  public string StyleName;
  public RequireArchitecture(IXMLNode xr)
  {
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;

        case "Style":
          StyleName= a.value;
          break;
        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireArchitecture");
          break;
      }
    }
  }
  public override RequirementError Evaluate(Player p)
  {

    string an= p.Faction.Architecture.ID;

    // The comparison is case-sensitive, and with no Style attribute StyleName stays null, so b is
    // true only if the ID is null too.
    bool b= an == StyleName;
    if (b == RequireTrue)
      return RequirementError.None;    
    return RequirementError.Architecture;
  }
  /// <summary>
  /// Any other RequireArchitecture counts as a match, whatever its style or condition.
  /// </summary>
  public override bool Matches(Requirement rq)
  {
    var r= rq as RequireArchitecture;
    if (r == null)
      return false;
    return true;
  }
}

}
