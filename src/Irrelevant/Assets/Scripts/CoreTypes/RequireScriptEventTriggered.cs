/*
 * Builds a player requirement tied to a script event ID. It passes when that event has been
 * triggered at least once, or when it has never been triggered if Condition is false. The player
 * passed to Evaluate is not consulted, because the answer comes from ScriptEvent.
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
//  Require a script event to be triggered.

public class RequireScriptEventTriggered: RequirementOfPlayer
{
  public string eventID;
  public RequireScriptEventTriggered(IXMLNode xr)
  {
    foreach(XMLAttribute a in xr.Attributes)
    {
      switch(a.name)
      {
        case "Condition":
          RequireTrue = bool.Parse(a.value);
          break;
        case "Event":
          eventID = a.value;
          break;
        default:
          XmlErrorHelper.UnexpectedAttribute(a, "RequireScriptEventTriggered");
          break;
      }
    }
  }
  public override RequirementError Evaluate(Player p)
  {

    bool b= ScriptEvent.HasEventTriggeredEvenOnce(eventID);
    
    if (b == RequireTrue)
      return RequirementError.None;    
    return RequirementError.ScriptEvent;
  }
  public override bool Matches(Requirement rq)
  {
    var r= rq as RequireScriptEventTriggered;
    if (r == null)
      return false;
    // Only the event ID is compared, so two requirements for the same event with opposite
    // conditions still match.
    return eventID == r.eventID;
  }
}
}
