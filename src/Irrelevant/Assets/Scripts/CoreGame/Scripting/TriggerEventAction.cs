using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Fires the script event EventID as though its trigger had happened, conditions aside, which also
	/// counts towards that event's trigger count.
	/// </summary>
	class TriggerEventAction : ScriptAction {
		string eventID;

		public TriggerEventAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			eventID = XmlHelper.GetAttributeValue(node, "EventID");
		}

		public override void Execute() {
			ScriptEvent e = ScriptManager.FindEvent(eventID);
			if (e == null) {
				MyDebug.Error("Scripting", "Unknown script event " + eventID);
				return;
			}
			e.OnTriggered();
		}
	}
}
