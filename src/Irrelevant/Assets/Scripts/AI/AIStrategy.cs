using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.AI
{
	/// <summary>
	/// A way for an AI player to run its empire: how much of its income goes to the army and to
	/// buildings, how far ahead it plans and whether it raids. Read from Resources/XML/AIStrategies;
	/// a strategy with a Base is the variant of that strategy for its own modes.
	/// </summary>
	public class AIStrategy : SerializeByID
	{
		public static List<AIStrategy> Strategies = new List<AIStrategy>();

		/// <summary>
		/// The strategy with ID "Default", used until the director has chosen one.
		/// </summary>
		public static AIStrategy Default = new AIStrategy();

		public AIStrategy BaseType;
		public List<GlobalDirector.StrategyMode> Modes = new List<GlobalDirector.StrategyMode>();
		public int Lookahead = 10;                 // turns over which costs and gains are weighed
		public float MinArmyUpkeep = 0.15f;        // proportions of income
		public float MaxArmyUpkeep = 0.4f;
		public float MaxBuildingUpkeep = 0.3f;
		public bool RaidActions;

		AIStrategy()
		{
			ID = "Default";
			for (var m = GlobalDirector.StrategyMode.First; m < GlobalDirector.StrategyMode.Num; m++)
				Modes.Add(m);
		}

		AIStrategy(IXMLNode node)
		{
			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "ID": ID = a.value; break;
					case "Base": BaseType = GetFromID(a.value); break;
					case "Modes":
						foreach (string m in a.value.Split(','))
							Modes.Add((GlobalDirector.StrategyMode)Enum.Parse(typeof(GlobalDirector.StrategyMode), m.Trim()));
						break;
					case "Lookahead": Lookahead = int.Parse(a.value); break;
					case "MinArmyUpkeep": MinArmyUpkeep = XmlHelper.ParseFloat(a.value); break;
					case "MaxArmyUpkeep": MaxArmyUpkeep = XmlHelper.ParseFloat(a.value); break;
					case "MaxBuildingUpkeep": MaxBuildingUpkeep = XmlHelper.ParseFloat(a.value); break;
					case "Raid": RaidActions = bool.Parse(a.value); break;
					default: XmlErrorHelper.UnexpectedAttribute(a, "AIStrategy " + ID); break;
				}
			}
		}

		public static void ReadData()
		{
			SetSerializtionData(typeof(AIStrategy), "AIStrategy", GetFromID);
			Strategies.Clear();
			XmlHelper.ReadXmlResource("XML/AIStrategies", node => {
				if (node.value != "Strategy") return false;
				Strategies.Add(new AIStrategy(node));
				return true;
			});
			Default = GetFromID("Default") ?? new AIStrategy();
		}

		public static AIStrategy GetFromID(string id)
		{
			return Strategies.Find(x => x.ID == id);
		}

		/// <summary>
		/// Fits the mode; a new choice (newChoice) is made only among base strategies, their
		/// variants being reached from them when the mode changes.
		/// </summary>
		public bool SuitableFor(GlobalDirector.StrategyMode mode, bool newChoice)
		{
			if (newChoice && BaseType != null) return false;
			return Modes.Contains(mode);
		}
	}
}
