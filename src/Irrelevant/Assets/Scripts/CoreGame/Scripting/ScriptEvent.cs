/*
 * Loads a scripted event from an XML node: its ID, a trigger time with the conditions read under
 * it, and a list of action sets. TestConditions checks the conditions against a
 * TriggerEnvironment, and OnTriggered offers each action set the event's firing count. Counts are
 * kept in one static dictionary keyed by event ID and shared by every event. That dictionary is
 * cleared for a new game and exchanged with a SavedGame. Two console commands look events up
 * through ScriptManager to list condition results or to force a firing.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting
{
	class ScriptEvent
	{
		public string ID;
		public ScriptEvent (IXMLNode node)
		{
			// Both lists are created before parsing because ReadTrigger adds to Conditions while
			// the child loop runs.
			ActionSets = new List<ActionSet> ();
			Conditions = new List<Condition> ();
			
			//	Attributes
			foreach (XMLAttribute attrib in node.Attributes) {
				switch (attrib.name) {
				case "ID":
					ID = attrib.value;
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute (attrib, "Script Event");
					break;
				}				
			}

			//	Nodes
			foreach (IXMLNode xr in node.Children) {
				if (xr.type == XMLNodeType.Element) {
					switch (xr.value) {
					case "Trigger":
						ReadTrigger (xr);
						break;
					case "ActionSet":
						ActionSet aSet = new ActionSet (xr, this);
						ActionSets.Add (aSet);
						break;
					default:
						XmlErrorHelper.UnexpectedElement (xr, "ScriptEvent");
						break;
					}
				};
			}
		}
		
		public Triggers Trigger { get; private set; }
		public List<Condition> Conditions { get; private set; }
		public List<ActionSet> ActionSets { get; private set; }

		/// <summary>
		/// An empty Conditions list passes. Evaluation stops at the first condition that returns
		/// false.
		/// </summary>
		public bool TestConditions (TriggerEnvironment env)
		{
			foreach (Condition c in Conditions) {
				if (c.Evaluate (env) == false) {
					return false;
				}
			}

			return true;
		}

		public bool OnTriggered ()
		{
			bool anyFired = false;

			// This is the number of earlier firings, so on the first firing every set sees 0.
			int triggerCount = GetTriggerCount (ID);

			foreach (ActionSet aSet in ActionSets) {
				// The |= operator does not short-circuit, so every set is offered the count even
				// after one has fired.
				anyFired |= aSet.ExecuteIfCountMatches (triggerCount);
			}

			// The count is incremented only after all sets have run, so every set sees the same
			// value.
			IncTriggerCount (ID);

			return anyFired;
		}

		public static Dictionary<string, int> TriggerCount = new Dictionary<string, int> ();

		public static void ClearForNewGame ()
		{
			TriggerCount.Clear ();
		}

		public static int GetTriggerCount (string eventID)
		{
			int count;
			if (TriggerCount.TryGetValue (eventID, out count)) {
				return count;
			}

			return 0;
		}

		public static bool HasEventTriggeredEvenOnce (string ID)
		{
			return GetTriggerCount (ID) > 0;
		}

		/// <summary>
		/// The event counts as having acted once its firing count reaches any set's threshold. For
		/// example, a count of 2 with thresholds of 3 and 2 returns true.
		/// </summary>
		public static bool HasEventActionTriggered (string ID)
		{
			var count = GetTriggerCount (ID);

			if (count == 0) {
				return false;
			}

			ScriptEvent e = ScriptManager.FindEvent (ID);
			if (e == null) {
				return false;
			}

			foreach (var aSet in e.ActionSets) {
				if (count >= aSet.NumTimesTriggeredToActivate) {
					return true;
				}
			}

			return false;
		}
		
		public static void SaveGame (SavedGame sg)
		{
			sg.ScriptTriggerCounts = TriggerCount;
		}

		public static void LoadGame (SavedGame sg)
		{
			// A save with no counts resets them instead of keeping the previous game's counts.
			if (sg.ScriptTriggerCounts == null) {
				ClearForNewGame ();
			} else {
				TriggerCount = sg.ScriptTriggerCounts;
			}
		}
		
		public static void RegisterCommands ()
		{
			CommandManager.AddCommand ("TestEvent", "Test conditions for event\nUsage TestEvent eventName", CmdTestEvent);
			CommandManager.AddCommand ("TriggerScriptEvent", "Trigger a script event\nUsage TriggerScriptEvent eventName", CmdTriggerEvent);
		}

		private static bool CmdTestEvent (string args, out string msg)
		{
			args = args.Trim ();
			
			ScriptEvent e = ScriptManager.FindEvent (args);
			if (e == null) {
				msg = "Event not found";
				return false;
			}

			TriggerEnvironment env = null;
			// Only StartTurn, or the enum's default value, gets an environment built from the
			// current player.
			if (e.Trigger == Triggers.StartTurn || e.Trigger == default (Triggers)) {
				env = new TriggerEnvironment (GameController.CurrentPlayer);
			}

			if (env == null) {
				msg = "Trigger type " + e.Trigger + " not supported";
				return false;
			}
			
			msg = string.Empty;
			// Unlike TestConditions, this loop evaluates every condition so the full report can be
			// built.
			foreach (Condition c in e.Conditions) {
				bool result = c.Evaluate (env);
				msg += c + " : " + (result ? "Passed" : "Failed") + "\n";
			}

			return true;
		}

		private static bool CmdTriggerEvent (string args, out string msg)
		{
			args = args.Trim ();
			
			ScriptEvent e = ScriptManager.FindEvent (args);
			if (e == null) {
				msg = "Event not found";
				return false;
			}

			// Conditions are not checked, so the count rises regardless of them.
			e.OnTriggered ();

			msg = args + " has now been triggered " + GetTriggerCount (args) + " times";
			return true;
		}

		void ReadTrigger (IXMLNode xr)
		{
			// Trigger must be set before the loop because each Condition.Read call receives it.
			Trigger = TriggerHelper.StringToTrigger (XmlHelper.GetAttributeValue (xr, "Time"));

			foreach (var childNode in xr.Children) {
				switch (childNode.value) {
				case "ConditionF":
				case "ConditionB":
				case "ConditionF2":
				case "ConditionS":
					Condition c = Condition.Read (childNode, Trigger);
					if (c != null) {
						Conditions.Add (c);
					}
					break;
				default:
					XmlErrorHelper.UnexpectedElement (childNode, "ScriptEvent/Trigger");
					break;
				}
			}
		}

		/// <summary>
		/// An ID with no entry yet is stored as 1.
		/// </summary>
		private static void IncTriggerCount (string eventID)
		{
			int count;
			if (TriggerCount.TryGetValue (eventID, out count)) {
				++count;
				TriggerCount [eventID] = count;
			} else {
				TriggerCount.Add (eventID, 1);
			}
		}
	}
}
