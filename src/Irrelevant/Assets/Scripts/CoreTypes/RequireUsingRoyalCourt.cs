/*
 * Builds a requirement that ignores the player and passes when the game's UseRoyalCourt setting
 * equals Condition. A failure reports RequirementError.Never, and the class keeps the inherited
 * Matches.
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
//  Require the game to be using the royal court.

public class RequireUsingRoyalCourt: RequirementOfPlayer
{
  public RequireUsingRoyalCourt(IXMLNode xr)
  {
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;
        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireRoyalCourt");
          break;
      }
    }
  }
  /// <summary>
  /// The setting is read from GameData.Current on every call, so the result follows whichever game
  /// data is current.
  /// </summary>
  public override RequirementError Evaluate(Player p)
  {
    if (GameData.Current.UseRoyalCourt == RequireTrue)
      return RequirementError.None;    
    return RequirementError.Never;
  }
}
}
