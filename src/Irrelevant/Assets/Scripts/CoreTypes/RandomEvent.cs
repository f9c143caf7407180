using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	/// <summary>
	/// A chance event, such as a flood or plague, that may strike any settlement at the start of a
	/// turn. Chance is the percent chance per settlement and turn; each Reduce element names a
	/// technology that, once the owner has it, cuts the chance by Percent. KillPopulation and
	/// KillAnimals effects take Value people or flocks at once; every other effect is recorded on
	/// the settlement with Value as its parameter for Turns turns.
	/// </summary>
	public class RandomEvent
	{
		public class Effect
		{
			public EventEffectType Type;
			public float Value;
			public int Turns;
		}

		public class Reduction
		{
			public string TechID;
			public float Percent;
		}

		public static List<RandomEvent> Events = new List<RandomEvent>();

		public string ID;
		public float Chance;
		public string Title;
		public string Text;
		public string Picture;
		public List<Effect> Effects = new List<Effect>();
		public List<Reduction> Reductions = new List<Reduction>();

		private RandomEvent(IXMLNode node)
		{
			ID = node.GetAttributeValue("ID");
			Chance = XmlHelper.ParseFloat(node.GetAttributeValue("Chance") ?? "0");
			Title = node.GetAttributeValue("Title");
			Text = node.GetAttributeValue("Text");
			Picture = node.GetAttributeValue("Picture");
			foreach (IXMLNode child in node.Children)
			{
				if (child.type != XMLNodeType.Element)
				{
					continue;
				}
				switch (child.value)
				{
				case "Effect":
					Effect e = new Effect();
					e.Type = (EventEffectType)System.Enum.Parse(typeof(EventEffectType), child.GetAttributeValue("Type"));
					e.Value = XmlHelper.ParseFloat(child.GetAttributeValue("Value") ?? "0");
					e.Turns = int.Parse(child.GetAttributeValue("Turns") ?? "1");
					Effects.Add(e);
					break;
				case "Reduce":
					Reduction r = new Reduction();
					r.TechID = child.GetAttributeValue("Tech");
					r.Percent = XmlHelper.ParseFloat(child.GetAttributeValue("Percent") ?? "0");
					Reductions.Add(r);
					break;
				default:
					XmlErrorHelper.UnexpectedElement(child, "RandomEvent " + ID);
					break;
				}
			}
		}

		public static void ReadData()
		{
			Events.Clear();
			XmlHelper.ReadXmlResource("XML/RandomEvents", ReadTopLevelElement);
		}

		private static bool ReadTopLevelElement(IXMLNode node)
		{
			if (node.value != "Event")
			{
				return false;
			}
			Events.Add(new RandomEvent(node));
			return true;
		}

		/// <summary>
		/// The percent chance of this event in a settlement of the given owner, after the owner's
		/// technologies have cut it.
		/// </summary>
		public float GetChance(Player owner)
		{
			float chance = Chance;
			foreach (Reduction r in Reductions)
			{
				Technology tech = Technology.GetItem(r.TechID);
				if (tech != null && owner.TechManager.HasTechnology(tech))
				{
					chance *= 1f - r.Percent / 100f;
				}
			}
			return chance;
		}

		/// <summary>
		/// Rolls every event for every settlement, in event order.
		/// </summary>
		public static void DoEventsForTurn()
		{
			foreach (Settlement s in new List<Settlement>(Settlement.Settlements))
			{
				foreach (RandomEvent ev in Events)
				{
					if (GameController.GameRandom.Range(10000) < ev.GetChance(s.Owner) * 100f)
					{
						ev.Apply(s);
					}
				}
			}
		}

		/// <summary>
		/// Applies the event's effects to the settlement and tells its owner.
		/// </summary>
		public void Apply(Settlement s)
		{
			foreach (Effect e in Effects)
			{
				switch (e.Type)
				{
				case EventEffectType.KillPopulation:
					s.PopManager.RemovePopulation((int)e.Value);
					break;
				case EventEffectType.KillAnimals:
					s.PopManager.RemoveFlocks((int)e.Value);
					break;
				default:
					s.AddEventEffect(new EventEffectRecord(e.Type, e.Value, GameController.CurrentTurn + e.Turns));
					break;
				}
			}
			s.Unrest.UpdateForEvents(true);
			s.Unrest.UpdateForPopulation();

			string title = TextManager.Translate(Title);
			string text = TextManager.Translate(Text);
			s.Owner.AddMessage(new DisaasterMessageBase(title, s.Square, title, s.Name + ": " + text, Picture));
		}

		/// <summary>
		/// One line for each event whose chance the technology cuts, or an empty string.
		/// </summary>
		public static string GetTechEffectsDescription(Technology tech)
		{
			string result = string.Empty;
			foreach (RandomEvent ev in Events)
			{
				foreach (Reduction r in ev.Reductions)
				{
					if (r.TechID == tech.ID)
					{
						if (result.Length != 0)
						{
							result += "\n";
						}
						result += string.Format(TextManager.Translate("Tech Reduces Event Chance"), TextManager.Translate(ev.Title), r.Percent);
					}
				}
			}
			return result;
		}

		public static void RegisterCommands()
		{
			CommandManager.AddCommand("RandomEvent", "Make a random event happen in a settlement\nUsage RandomEvent eventID settlementName", CmdRandomEvent);
		}

		private static bool CmdRandomEvent(string args, out string msg)
		{
			int space = args.IndexOf(' ');
			string id = space < 0 ? args : args.Substring(0, space);
			RandomEvent ev = Events.Find(x => x.ID == id);
			if (ev == null)
			{
				msg = "Unknown event " + id;
				return false;
			}
			string name = space < 0 ? string.Empty : args.Substring(space + 1).Trim();
			Settlement s = Settlement.Settlements.Find(x => x.Name == name);
			if (s == null)
			{
				msg = "Unknown settlement " + name;
				return false;
			}
			ev.Apply(s);
			// The player sees this one now, as the turn's messages are shown at its start.
			if (s.Owner == GameController.CurrentPlayer)
				Irrelevant.Assets.Scripts.UI.HUD.ListDisplay.ShowMessagesIfAny();
			msg = ev.ID + " happened in " + s.Name;
			return true;
		}
	}
}
