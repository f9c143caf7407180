/*
 * Builds the context for each game event and passes it to Fire. Fire runs the scenario script
 * events first and then the advice for that trigger. Most entry points start from the current
 * player's environment and add the settlement, message or position involved. Stack and mission
 * events instead build the environment for the stack's owner or the mission's player. Advice is
 * considered only once Advisor.TriggerItems exists, and the items whose conditions pass are sent
 * on together in one call.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// Raises the triggers of the game: each one runs the scenario script events for it, then
	/// offers the advice items of that trigger whose conditions hold to the advisor.
	/// </summary>
	internal static class TriggerHelper
	{
		/// <summary>
		/// The trigger named in data; no name gives the default trigger, an unknown name Never.
		/// </summary>
		public static Triggers StringToTrigger(string s)
		{
			if (s == null)
				return default(Triggers);
			Triggers t;
			// Num is rejected just like an unparsed name, so data can never select it.
			if (Enum.TryParse(s, out t) && t != Triggers.Num)
				return t;
			MyDebug.Error("XML", "Unknown trigger " + s);
			return Triggers.Never;
		}

		public static void Fire(Triggers trig, TriggerEnvironment env)
		{
			// Scripts run before advice is gathered, so advice conditions are tested against the
			// state the scripts leave behind.
			ScriptManager.TriggerEvents(trig, env);

			// Until the advisor's items are set up, only the scripts run.
			if (Advisor.TriggerItems == null)
				return;
			List<AdviceInstance> items = new List<AdviceInstance>();
			// The item lists are indexed by the trigger's numeric value, one list per trigger.
			foreach (AdviceItem it in Advisor.TriggerItems[(int)trig])
			{
				if (it.TestConditions(env))
					items.Add(new AdviceInstance(it, env));
			}
			// The advisor is not called at all when no condition holds.
			if (items.Count > 0)
				Advisor.StandardProcessItems(items);
		}

		private static TriggerEnvironment CurrentEnv()
		{
			// Each call builds a fresh environment, so fields set for one event never carry into
			// the next.
			return new TriggerEnvironment(GameController.CurrentPlayer);
		}

		public static void StartScenarioTrigger()
		{
			Fire(Triggers.StartScenario, CurrentEnv());
		}

		public static void StartTurnTrigger()
		{
			Fire(Triggers.StartTurn, CurrentEnv());
		}

		public static void ScreenOpened()
		{
			Fire(Triggers.ScreenOpened, CurrentEnv());
		}

		public static void OpenOwnSettlement(Settlement s)
		{
			TriggerEnvironment env = CurrentEnv();
			env.Settlement = s;
			// The position is the settlement's own square, so position-based conditions see where
			// it stands.
			env.Pos = s.Square;
			Fire(Triggers.OpenOwnSettlement, env);
		}

		public static void StackSelectedTrigger(UnitStack stack)
		{
			// Selecting and embarking use the stack's last map position, while move orders and
			// failures use the target hex.
			Fire(Triggers.StackSelected, StackEnv(stack, stack.LastMapPos));
		}

		public static void MoveOrderedTrigger(UnitStack stack, SPos target)
		{
			Fire(Triggers.MoveOrdered, StackEnv(stack, target));
		}

		public static void MoveFailedTrigger(UnitStack stack, SPos target)
		{
			Fire(Triggers.MoveFailed, StackEnv(stack, target));
		}

		public static void UnitsEmbarked(UnitStack stack)
		{
			Fire(Triggers.UnitsEmbarked, StackEnv(stack, stack.LastMapPos));
		}

		private static TriggerEnvironment StackEnv(UnitStack stack, SPos pos)
		{
			// The environment belongs to the stack's owner, who need not be the current player.
			TriggerEnvironment env = new TriggerEnvironment(stack.Player);
			env.Stack = stack;
			env.Pos = pos;
			return env;
		}

		public static void MessageOpened(EventMessage message)
		{
			TriggerEnvironment env = CurrentEnv();
			env.Message = message;
			Fire(Triggers.MessageOpened, env);
		}

		public static void MessageClosed()
		{
			Fire(Triggers.MessageClosed, CurrentEnv());
		}

		public static void MissionCompleted(PlayerMission mission)
		{
			Fire(Triggers.MissionCompleted, MissionEnv(mission));
		}

		public static void MissionFailed(PlayerMission mission)
		{
			Fire(Triggers.MissionFailed, MissionEnv(mission));
		}

		private static TriggerEnvironment MissionEnv(PlayerMission mission)
		{
			// Mission events are judged for the player the mission was issued to, at the mission's
			// target hex.
			TriggerEnvironment env = new TriggerEnvironment(mission.IssuedToPlayer);
			env.Mission = mission;
			env.Pos = mission.TargetHex;
			return env;
		}
	}
}
