using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// New settlements take their names from the faction's name set (Resources/XML/NameSets), each
	/// name once per game.
	/// </summary>
	[Collection("Name sets")]
	public class NameSetTests
	{
		static void Load()
		{
			EngineLoop.SetDataPath(ShippedData.AssetsPath);
			NameSet.LoadData();
			NameSet.ClearAll();
		}

		[Fact]
		public void EachNameIsGivenOnceUntilTheSetRunsOut()
		{
			Load();
			HashSet<string> given = new HashSet<string>();
			int count = NameSet.Sets.Find(x => x.Name == "Steppe").GetNames().Count;

			for (int i = 0; i < count; i++)
				Assert.True(given.Add(NameSet.GetName("Steppe")));

			Assert.Null(NameSet.GetName("Steppe"));
			Assert.Null(NameSet.GetName("NoSuchSet"));
		}
	}
}
