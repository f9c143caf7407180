using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// One piece of advice, read from an Item element of XML/Advice: its trigger and conditions,
	/// how often it may show (points accrue per trigger: shown at PointsToShow, then every
	/// PointsToRepeat more, at most MaxTimesToShow times, 0 for no limit), its text and how it is
	/// presented (the advisor's bubble, or a dialog: a help screen or a hint message).
	/// </summary>
	internal class AdviceItem
	{
		public enum PresentationStyle
		{
			Bubble,
			Dialog,
		}

		public readonly string ID;
		public readonly Triggers Trigger;
		public readonly int Priority;
		public readonly bool Replace;
		public readonly PresentationStyle Style;
		public readonly bool TutorialOnly;
		public readonly bool IsInstanceCount;
		public readonly int MaxTimesToShow = 1;
		public readonly int PointsToShow = 1;
		public readonly int PointsToRepeat = 1;
		public readonly string Title;
		public readonly string Text;
		/// <summary>For a dialog: "Hint" for a hint message, else the help screen to open.</summary>
		public readonly string HelpScreenToShow;
		/// <summary>The player's switch that silences this advice, or null.</summary>
		public readonly Advisor.PlayerAdviceBlocker Blocker;
		public readonly List<Condition> Conditions = new List<Condition>();

		public Advisor.AdviceRecord Record;
		public AdviceItem Previous;
		public AdviceItem Next;

		public AdviceItem(IXMLNode node)
		{
			ID = XmlHelper.GetAttributeValue(node, "ID");
			Trigger = TriggerHelper.StringToTrigger(XmlHelper.GetAttributeValue(node, "Trigger"));
			Priority = ReadInt(node, "Priority", 0);
			Replace = XmlHelper.GetAttributeValue(node, "Replace") == "true";
			TutorialOnly = XmlHelper.GetAttributeValue(node, "TutorialOnly") == "true";
			IsInstanceCount = XmlHelper.GetAttributeValue(node, "InstanceCount") == "true";
			MaxTimesToShow = ReadInt(node, "MaxTimesToShow", MaxTimesToShow);
			PointsToShow = ReadInt(node, "PointsToShow", PointsToShow);
			PointsToRepeat = ReadInt(node, "PointsToRepeat", PointsToRepeat);
			HelpScreenToShow = XmlHelper.GetAttributeValue(node, "HelpScreen");
			Style = HelpScreenToShow == null ? PresentationStyle.Bubble : PresentationStyle.Dialog;
			Title = TextManager.Translate("Advice " + ID + " Title");
			Text = TextManager.Translate("Advice " + ID);

			string blockerName = XmlHelper.GetAttributeValue(node, "Blocker");
			if (blockerName != null)
			{
				Blocker = Advisor.UserBlockers.Find(b => b.Name == blockerName);
				if (Blocker == null)
				{
					Blocker = new Advisor.PlayerAdviceBlocker(blockerName);
					Advisor.UserBlockers.Add(Blocker);
				}
			}

			foreach (IXMLNode child in node.Children)
			{
				if (child.type != XMLNodeType.Element)
					continue;
				Condition c = Condition.Read(child, Trigger);
				if (c != null)
					Conditions.Add(c);
			}
		}

		private static int ReadInt(IXMLNode node, string name, int defaultValue)
		{
			string s = XmlHelper.GetAttributeValue(node, name);
			int v;
			if (s == null)
				return defaultValue;
			if (!int.TryParse(s, out v))
			{
				MyDebug.Error("XML", "Advice " + name + " is not a number: " + s);
				return defaultValue;
			}
			return v;
		}

		/// <summary>
		/// Empty Conditions means the advice always applies.
		/// </summary>
		public bool TestConditions(TriggerEnvironment env)
		{
			foreach (Condition c in Conditions)
			{
				if (!c.Evaluate(env))
					return false;
			}
			return true;
		}
	}
}
