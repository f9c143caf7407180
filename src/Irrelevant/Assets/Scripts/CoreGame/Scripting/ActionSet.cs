/*
 * Parses an action-set XML node into repeat settings and an ordered list of script actions,
 * building one action per recognised child element and passing the owning event to each.
 * ExecuteIfCountMatches is then given how many times the event had fired before and runs every
 * action only when that trigger falls inside the window. The window begins at MinTimesToActivate
 * and lasts TimesToRepeat triggers, or forever when TimesToRepeat is 0.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	class ActionSet {
		/// <summary>
		/// 0 means run on every trigger once the minimum is reached; any other value is how many
		/// consecutive triggers, starting at the first qualifying one, run the actions.
		/// </summary>
		public int TimesToRepeat = 1;
		/// <summary>
		/// The 1-based trigger number at which the actions may first run.
		/// </summary>
		public int NumTimesTriggeredToActivate = 1;

		List<ScriptAction> Actions = new List<ScriptAction>();

		public ActionSet(IXMLNode node, ScriptEvent ev) {
			foreach(XMLAttribute a in node.Attributes) {
				switch(a.name){
				// Only the attribute's presence matters, not its value; attributes apply in
				// document order, so if both OnceOnly and Always appear, the later one wins.
				case("OnceOnly"):
					TimesToRepeat = 1;
					break;

				case("Always"):
					TimesToRepeat = 0;
					break;
				case("MinTimesToActivate"):
					NumTimesTriggeredToActivate = int.Parse(a.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(a, "Action Set");
					break;
				}
			}

			// Text and other non-element children are skipped, children become actions in document
			// order (which is also the order they run), and unknown element names are reported and
			// dropped.
			foreach(IXMLNode childNode in node.Children) {
				if (childNode.type != XMLNodeType.Element) {
					continue;
				}

				switch (childNode.value) {
				case("ScenarioMsg"):
					ScenarioMessageAction smAct = new ScenarioMessageAction(childNode, ev);
					Actions.Add(smAct);
					break;
				case ("Hint"):
					HintAction hintAct = new HintAction(childNode, ev);
					Actions.Add(hintAct);
					break;
				case("GiveMission"):
					GiveMissionAction giveMissionAction = new GiveMissionAction(childNode, ev);
					Actions.Add(giveMissionAction);
					break;
				case("MissionFailedMessage"):
					Actions.Add(new MissionFailedMessageAction(childNode, ev));
					break;
				case("AddLeader"):
					Actions.Add(new AddLeaderAction(childNode, ev));
					break;
				case("CreateSettlement"):
					Actions.Add(new CreateSettlementAction(childNode, ev));
					break;
				case("AddPopulation"):
					Actions.Add(new AddPopulationAction(childNode, ev));
					break;
				case("AddFlocks"):
					Actions.Add(new AddFlocksAction(childNode, ev));
					break;
				case("AddBuilding"):
					Actions.Add(new AddBuildingAction(childNode, ev));
					break;
				case("SetRoyalEstate"):
					Actions.Add(new SetRoyalEstateAction(childNode, ev));
					break;
				case("AddMoney"):
					Actions.Add(new AddMoneyAction(childNode, ev));
					break;
				case("AddUnit"):
					Actions.Add(new AddUnitAction(childNode, ev));
					break;
				case("ChangeFactionRules"):
					Actions.Add(new ChangeFactionRulesAction(childNode, ev));
					break;
				case("DestroyStack"):
					Actions.Add(new DestroyStackAction(childNode, ev));
					break;
				case("Diplomacy"):
					Actions.Add(new DiplomacyAction(childNode, ev));
					break;
				case("ChangeLeaderAuthority"):
					Actions.Add(new ChangeLeaderAuthorityAction(childNode, ev));
					break;
				case("NewLeaderMsg"):
					Actions.Add(new NewLeaderMsgAction(childNode, ev));
					break;
				case("TriggerEvent"):
					Actions.Add(new TriggerEventAction(childNode, ev));
					break;
				case("TakeOverFaction"):
					Actions.Add(new TakOverFactionAction(childNode, ev));
					break;
				case("IssueEdict"):
					Actions.Add(new IssueEdictAction(childNode, ev));
					break;
				case("MsgOthers"):
					Actions.Add(new MessageOthersAction(childNode, ev));
					break;
				case("KillCharacter"):
					Actions.Add(new KillCharacterAction(childNode, ev));
					break;
				case("ActivateReserveCharacter"):
					Actions.Add(new ActivateReserveCharacterAction(childNode, ev));
					break;
				case("SetCapability"):
					Actions.Add(new SetCapabilityAction(childNode, ev));
					break;
				case("TakeOverCapital"):
					Actions.Add(new TakOverCapitaAction(childNode, ev));
					break;
				case("EmperorFlees"):
					Actions.Add(new EmperorFleesAction(childNode, ev));
					break;
				default:
					XmlErrorHelper.UnexpectedElement(childNode, "Action Set");
					break;
				}
			}
		}

		/// <summary>
		/// Returns true if actions in the set were executed
		/// Returns false if only the number of times triggered has increased and actions were not executed
		/// </summary>
		public bool ExecuteIfCountMatches(int numTimesTriggeredAlready) {
			bool execute = false;

			// We need to have reached the minimum number of times to activate to even start...
			if (numTimesTriggeredAlready + 1 < NumTimesTriggeredToActivate) {
				return false;
			}

			if (TimesToRepeat == 0) {
				execute = true;
			} else {
				// If TT is 1, and we are on the first trigger after the minimum needed reached, we want to execute);
				// If TT is 1, and we are on the second trigger after reaching the minimum, we don't execute as the diff is 0);
				int diff = (numTimesTriggeredAlready + 1) - NumTimesTriggeredToActivate;
				if (TimesToRepeat > diff) {
					execute = true;
				}
			}

			if (execute) {
				foreach (ScriptAction act in Actions) {
					// Actions run in list order; an exception from one stops the ones after it.
					act.Execute();
				}
			}

			return execute;
		}
	}
}
