/*
 * A script action that reads a hex from its node and, when run, removes the unit stack standing
 * there together with all its units.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	/// <summary>
	/// Removes the stack at X/Y and all its units.
	/// </summary>
	class DestroyStackAction : ScriptAction {
		SPos hex;

		public DestroyStackAction(IXMLNode node, ScriptEvent ev) : base(ev) {
			hex = ReadHex(node);
		}

		public override void Execute() {
			UnitStack st = UnitStack.GetStackAt(hex);
			// A hex with no stack is not an error; the action then does nothing.
			if (st != null) {
				StackHelper.RemoveUnitsAndDestroyStack(st);
			}
		}
	}
}
