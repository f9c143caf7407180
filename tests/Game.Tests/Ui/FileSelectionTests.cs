using Irrelevant.Assets.Scripts;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// The file dialog that saving, loading and the map and scenario pickers go through.
	/// </summary>
	public class FileSelectionTests
	{
		[Fact]
		public void CancelHandsOnNothingOnce()
		{
			string chosen = "unset", folder = "unset";
			int calls = 0;
			FileSelectionPanel.OpenForLoadMultiSet(new System.Collections.Generic.List<FileSelectionPanel.FileSection>(), (f, d) => { chosen = f; folder = d; calls++; });
			FileSelectionPanel.Cancel();
			FileSelectionPanel.Cancel();
			Assert.Null(chosen);
			Assert.Null(folder);
			Assert.Equal(1, calls);
		}
	}
}
