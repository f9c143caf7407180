using System.IO;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreTypes;
using Xunit;

namespace Game.Tests.Ui
{
	/// <summary>
	/// The file dialog that saving, loading and the map and scenario pickers go through.
	/// </summary>
	public class FileSelectionTests
	{
		[Fact]
		public void ASaveGetsItsExtensionAndTheFolderItWasOpenedOn()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ui-tests-" + Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "Old.oesave"), "");
			File.WriteAllText(Path.Combine(dir, "Notes.txt"), "");
			string chosen = null, folder = null;

			FileSelectionPanel.OpenForSave(dir, "oesave", (f, d) => { chosen = f; folder = d; }, "Han");

			Assert.Equal(new[] { "Old.oesave" }, FileSelectionPanel.Sections[0].FileNames);
			FileSelectionPanel.Select("Han");
			Assert.Equal("Han.oesave", chosen);
			Assert.Equal(dir, folder);
			Assert.Equal(FileLocation.Local, FileSelectionPanel.LastSelectedFileLocation);
			Assert.False(FileSelectionPanel.IsOpen);
		}

		[Fact]
		public void AListedResourceIsHandedOnAsFolderAndNameAndCancelGivesNothing()
		{
			var sections = new System.Collections.Generic.List<FileSelectionPanel.FileSection>
			{
				new FileSelectionPanel.FileSection(new System.Collections.Generic.List<string> { "@Maps/ChinaPro" }, "Game", FileLocation.Resource),
			};
			string chosen = "unset", folder = "unset";
			int calls = 0;
			FileSelectionPanel.FileSelectedDelegate cb = (f, d) => { chosen = f; folder = d; calls++; };

			FileSelectionPanel.OpenForLoadMultiSet(sections, cb);
			FileSelectionPanel.Select("@Maps/ChinaPro", 0);
			Assert.Equal("ChinaPro", chosen);
			Assert.Equal("@Maps", folder);
			Assert.Equal(FileLocation.Resource, FileSelectionPanel.LastSelectedFileLocation);

			FileSelectionPanel.OpenForLoadMultiSet(sections, cb);
			FileSelectionPanel.Cancel();
			FileSelectionPanel.Cancel();
			Assert.Null(chosen);
			Assert.Null(folder);
			Assert.Equal(2, calls);
		}
	}
}
