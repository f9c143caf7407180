/*
 * Holds the script events for one faction, or for any faction when FactionID is null, bucketed in
 * an array of 18 lists indexed by each event's trigger value. TriggerItems visits only the bucket
 * for the given trigger and calls OnTriggered on each event whose conditions pass in the supplied
 * environment. FindEventFromID searches every bucket for an event ID.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	class FactionScript {
		public string FactionID;
		public List<ScriptEvent>[] Events;

		public FactionScript() {
			FactionID = null;
			InitEventList();
		}

		public FactionScript(IXMLNode node) {
			InitEventList();

			foreach(XMLAttribute a in node.Attributes) {
				switch(a.name){
				case("FactionID"):
					FactionID = a.value;
					break;
				// The attribute's value is ignored; if both FactionID and Any are given, whichever
				// comes later decides.
				case("Any"):
					FactionID = null;
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(a, "Faction Script");
					break;
				}
			}

			foreach (IXMLNode childNode in node.Children) {
				if (childNode.type != XMLNodeType.Element) {
					continue;
				}
				
				switch (childNode.value) {
				case("Event"):
					ScriptEvent ev = new ScriptEvent(childNode);
					// The trigger's integer value must be below 18, or the array lookup throws
					// while the script loads.
					Events[(int)ev.Trigger].Add(ev);
					break;
				default:
					XmlErrorHelper.UnexpectedElement(childNode, "FactionScript");
					break;
				}
			}
		}

		public void TriggerItems(Triggers trig, TriggerEnvironment env) {
			// Events are tested in file order, each independently, so several can fire on one
			// trigger.
			foreach (ScriptEvent ev in Events[(int)trig]) {
				if (ev.TestConditions(env)) {
					ev.OnTriggered();
				}
			}
		}

		public ScriptEvent FindEventFromID(string ID) {
			for (int i = 0; i < Events.Length; ++i) {
				// The first match in the lowest-numbered bucket is returned, so a duplicate ID in
				// a later bucket is never found.
				ScriptEvent ev = Events[i].Find(x => x.ID == ID);

				if (ev != null) {
					return ev;
				}
			}

			return null;
		}

		void InitEventList() {
			Events = new List<ScriptEvent>[18];

			for (int i = 0; i < 18; ++i) {
				Events[i] = new List<ScriptEvent>();
			}
		}
	}
}
