/*
 * Each test drives the static CommandManager with ProcessCommand and reads its reply from the
 * shared static m_msg afterwards. The handlers registered here echo, record or throw, so the
 * assertions can see exactly what text the manager passed on and how it reported the result.
 */
using Irrelevant.Assets.Scripts.Debugging;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// The debug console hands each typed line to CommandManager, which finds the command by the
	/// longest registered name the line starts with and passes it the rest of the line.
	/// </summary>
	public class ConsoleCommandTests
	{
		/// <summary>
		/// Static and shared between tests, so it holds whatever argument string the most recent
		/// Echo call received.
		/// </summary>
		static string lastArgs;

		/// <summary>
		/// Always succeeds and prefixes "echo " to the arguments, so "two words" yields "echo two
		/// words".
		/// </summary>
		static bool Echo(string args, out string msg)
		{
			lastArgs = args;
			msg = "echo " + args;
			return true;
		}

		static bool EchoLong(string args, out string msg)
		{
			msg = "long " + args;
			return true;
		}

		/// <summary>
		/// Never sets msg or returns; the exception shows how the manager reports a handler that
		/// fails.
		/// </summary>
		static bool Throws(string args, out string msg)
		{
			throw new System.InvalidOperationException();
		}

		[Fact]
		public void TheHelpCommandAnswers()
		{
			Assert.True(CommandManager.ProcessCommand("Help"));

			Assert.StartsWith("Select a command from the command box", CommandManager.m_msg);
		}

		[Fact]
		public void ACommandGetsTheRestOfTheLineTrimmed()
		{
			CommandManager.AddCommand("DataTestEcho", "Echo help", Echo);

			// The arguments have three spaces before them and two after, yet the handler receives
			// "two words": outer whitespace is trimmed and the inner space is kept.
			Assert.True(CommandManager.ProcessCommand("DataTestEcho   two words  "));

			Assert.Equal("two words", lastArgs);
			Assert.Equal("echo two words", CommandManager.m_msg);
		}

		[Fact]
		public void TheLongestMatchingNameWinsAndAQuestionMarkGivesHelp()
		{
			CommandManager.AddCommand("DataTestPick", "Short help", Echo);
			CommandManager.AddCommand("DataTestPickLong", "Long help", EchoLong);

			// This line starts with both registered names; the longer one is chosen, so EchoLong
			// answers "long x".
			Assert.True(CommandManager.ProcessCommand("DataTestPickLong x"));
			Assert.Equal("long x", CommandManager.m_msg);

			// A lone "?" as the argument returns the help text given to AddCommand instead of
			// calling the handler.
			Assert.True(CommandManager.ProcessCommand("DataTestPick ?"));
			Assert.Equal("Short help", CommandManager.m_msg);
		}

		[Fact]
		public void AFailingCommandIsReportedWithItsHelp()
		{
			CommandManager.AddCommand("DataTestThrows", "Throws help", Throws);

			// The exception becomes a false result, and the message is "Failed", a newline, then
			// the command's help text.
			Assert.False(CommandManager.ProcessCommand("DataTestThrows now"));
			Assert.Equal("Failed\nThrows help", CommandManager.m_msg);
		}
	}
}
