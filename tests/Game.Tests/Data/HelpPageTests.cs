using System;
using System.IO;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using UnityEngine;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// The help screen's pages are read at start from Resources/XML/Help.
	/// </summary>
	public class HelpPageTests
	{
		[Fact]
		public void HelpPagesAreReadFromTheGameData()
		{
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "src", "Irrelevant", "Assets", "Resources")))
				dir = Path.GetDirectoryName(dir);
			EngineLoop.SetDataPath(Path.Combine(dir, "src", "Irrelevant", "Assets"));

			HelpPage.ReadData(false);
			int count = HelpPage.Pages.Count;
			HelpPage.ReadData(true);

			Assert.Equal(count, HelpPage.Pages.Count);
			Assert.Equal("Help Settlements Title", HelpPage.Get("Settlements").Title);
			Assert.Null(HelpPage.Get("Nowhere"));
		}
	}
}
