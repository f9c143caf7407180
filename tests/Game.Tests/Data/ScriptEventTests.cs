using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// A scenario names its script; ScriptManager loads it (here from a mod folder, which wins over
	/// Resources) and fires each event whose trigger happens and whose conditions hold.
	/// </summary>
	public class ScriptEventTests
	{
		const string Script = @"<Script>
	<FactionScript Any=""true"">
		<Event ID=""Opening"">
			<Trigger Time=""StartScenario""/>
			<ActionSet><TriggerEvent EventID=""Reached""/></ActionSet>
		</Event>
		<Event ID=""HumansOnly"">
			<Trigger Time=""StartScenario""><ConditionB Param=""IsHuman""/></Trigger>
			<ActionSet><TriggerEvent EventID=""Reached2""/></ActionSet>
		</Event>
		<Event ID=""Repeating"">
			<Trigger Time=""StartTurn""/>
			<ActionSet MinTimesToActivate=""2"" Always=""true""><TriggerEvent EventID=""Counted""/></ActionSet>
		</Event>
		<Event ID=""Reached""><Trigger Time=""Never""/></Event>
		<Event ID=""Reached2""><Trigger Time=""Never""/></Event>
		<Event ID=""Counted""><Trigger Time=""Never""/></Event>
	</FactionScript>
</Script>";

		static void Load()
		{
			string dir = Path.Combine(Path.GetTempPath(), "DataTestMod");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "DataTestScript.xml"), Script);
			ResourceManager.Init(new List<string> { dir });
			ScriptManager.LoadScript("DataTestScript");
		}

		[Fact]
		public void AFiredEventRunsItsActionsButAFailedConditionBlocksItsEvent()
		{
			Load();

			ScriptManager.TriggerEvents(Triggers.StartScenario, new TriggerEnvironment(null));

			Assert.Equal(1, ScriptEvent.GetTriggerCount("Opening"));
			Assert.Equal(1, ScriptEvent.GetTriggerCount("Reached"));
			Assert.Equal(0, ScriptEvent.GetTriggerCount("HumansOnly"));
			Assert.Equal(0, ScriptEvent.GetTriggerCount("Reached2"));
		}

		[Fact]
		public void AnActionSetWaitsForItsMinimumThenRunsOnEveryTrigger()
		{
			Load();

			for (int i = 0; i < 4; i++)
			{
				ScriptManager.TriggerEvents(Triggers.StartTurn, new TriggerEnvironment(null));
			}

			Assert.Equal(4, ScriptEvent.GetTriggerCount("Repeating"));
			Assert.Equal(3, ScriptEvent.GetTriggerCount("Counted"));
		}
	}
}
