/*
 * Checks the model data: requirement lists read from XML snippets, changed, dropped and evaluated,
 * and the shipped buildings, edicts and factions loaded by ShippedData.Load. Read parses an XML
 * string and fills a Requirements list from its root element, so the root's name does not matter;
 * the tests use R. A custom faction is also written to a string and read back through the same
 * parser.
 */
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace Game.Tests.Model
{
	/// <summary>
	/// The game's model data as DataHelper.LoadDataPreGameStart reads it from Resources/XML:
	/// styles and settlements, buildings, techs, edicts, offices and factions, with requirements
	/// resolved once all is read.
	/// </summary>
	[Collection("Model")]
	public class ModelDataTests
	{
		static Requirements Read(string xml)
		{
			// Read builds the list under test and also the lists passed to Change and Drop.
			Requirements reqs = new Requirements();
			XMLParser p = new XMLParser(xml);
			p.Parse();
			reqs.ReadXMLElement(p.XMLRootElement);
			return reqs;
		}

		[Fact]
		public void ABuildingRequirementIsMetByTheBuildingOrAnUpgradeOfItOnly()
		{
			ShippedData.Load();
			BuildingType granary = BuildingType.IDToType("Granary");
			Assert.True(granary.Requirements.RequiresBuilding(BuildingType.IDToType("Market")));
			Assert.True(granary.Requirements.RequiresBuilding(BuildingType.IDToType("Great Market")));
			Assert.False(granary.Requirements.RequiresBuilding(BuildingType.IDToType("Palace")));
		}

		[Fact]
		public void ChangedAndDroppedRequirementsReplaceOrRemoveTheMatchingOnesAndReportMisses()
		{
			Requirements reqs = Read("<Requirements><Era Value=\"1\"/><FactionTag Tag=\"Farmers\"/><All><Never/></All></Requirements>");
			// The count of 3 covers the two top-level entries and the All group with its Never.
			Assert.Equal(3, Requirements.AllSimpleRequirements(reqs).Count());

			// Change replaces the entry of the same kind and tag and returns true; a tag that is
			// not present, such as Herders, leaves the list alone and returns false.
			Assert.True(reqs.Change(Read("<R><FactionTag Tag=\"Farmers\" Condition=\"false\"/></R>")));
			Assert.False(reqs.Find(x => x is RequireFactionTag).RequireTrue);
			Assert.False(reqs.Change(Read("<R><FactionTag Tag=\"Herders\"/></R>")));

			// Drop matches by kind, so Era 2 removes the Era 1 entry; an Edict entry, of which
			// there is none, reports false.
			Assert.True(reqs.Drop(Read("<R><Era Value=\"2\"/></R>")));
			Assert.DoesNotContain(reqs, x => x is RequireEra);
			Assert.False(reqs.Drop(Read("<R><Edict Item=\"Festival\"/></R>")));
		}

		[Fact]
		public void WithoutASquareOnlyThePlayersOwnRequirementsAreChecked()
		{
			// settlement checks are left out; the nested Never still fails
			Assert.True(Read("<R><Population Num=\"5\"/><Building Type=\"Market\"/></R>").Met(null));
			// Evaluate gives the error kind rather than a bool, and a nested group is still
			// checked with a null argument.
			Assert.Equal(RequirementError.Never, Read("<R><Population Num=\"5\"/><All><Never/></All></R>").Evaluate(null));
			Assert.True(Read("<R><Alternative><Population Num=\"5\"/></Alternative></R>").Met(null));
		}

		[Fact]
		public void TheEraEdictNeedsItsTechsAndStartingEdictsFollowTheEra()
		{
			ShippedData.Load();
			// Tax Collection is a default edict at era 0 and Festival is not at era 2. The
			// Imperial Era edict's effects are all immediate, and it needs a number of techs.
			Assert.Contains(Edict.GetFromID("Tax Collection"), Edict.GetDefaultEdictsForStartingEra(0));
			Assert.DoesNotContain(Edict.GetFromID("Festival"), Edict.GetDefaultEdictsForStartingEra(2));
			Edict era = Edict.GetFromID("Imperial Era");
			Assert.True(era.AllEffectsImmediate());
			Assert.False(Edict.GetFromID("Festival").AllEffectsImmediate());
			Assert.Contains(era.Requirements, x => x is RequireNumTechs);
		}

		[Fact]
		public void ACustomFactionIsWrittenAsTheScenarioReadsItBack()
		{
			ShippedData.Load();
			Faction qin = Faction.GetFromID("Qin");
			Faction custom = new Faction(qin, "Qin 2");
			custom.AddDiplomaticRelations(Faction.GetFromID("Zhao")).Relations = Faction.DiplomaticRelation.Relationship.AtWar;
			custom.AddLackingTech(Technology.GetItem("Agriculture"));

			StringWriter sw = new StringWriter();
			// The faction is written under the element name CustomFaction, then parsed and rebuilt
			// by the Faction constructor that takes an XML element.
			custom.WriteCustomFaction(sw, "CustomFaction");
			XMLParser p = new XMLParser(sw.ToString());
			p.Parse();
			Faction back = new Faction(p.XMLRootElement);

			Assert.Equal("Qin", back.BasedOn);
			Assert.Equal(Faction.DiplomaticRelation.Relationship.AtWar, back.GetRelations(Faction.GetFromID("Zhao")).Relations);
			Assert.DoesNotContain(Technology.GetItem("Agriculture"), back.GetTechForEra(null, 0));
			// The lacking tech goes to the copy only; the Qin it was based on gains no Agriculture
			// entry.
			Assert.DoesNotContain("Agriculture", qin.LackingTechs);
		}

		[Fact]
		public void BanditsAndRebelsAreNotOfferedToPlayersAndRebelsCopyTheirFaction()
		{
			ShippedData.Load();
			Assert.True(Faction.GetFromID("Qin").PlayableByHuman());
			Assert.False(Faction.BaseFactions.Find(x => x.IsBandit).PlayableByHuman());
			// Noble rebels made from Qin count as noble rebels and as rebels-or-bandits, point
			// back at Qin and start with no settlements.
			Faction rebels = Faction.CreateNobleRebelFaction(Faction.GetFromID("Qin"));
			Assert.True(rebels.IsNobleRebel && rebels.IsRebelOrBandit);
			Assert.Equal("Qin", rebels.RebellionAgainst.ID);
			Assert.Empty(rebels.Settlements);
		}
	}
}
