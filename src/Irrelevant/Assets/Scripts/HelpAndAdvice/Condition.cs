using System.Collections.Generic;
using System.Globalization;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.HelpAndAdvice
{
	/// <summary>
	/// One test of a trigger, read from a Condition element and checked against the trigger's
	/// environment. ConditionF compares the float parameter Param with Value by Op (&lt;, &lt;=,
	/// &gt;, &gt;=, == or !=); ConditionF2 compares Param with the float parameter Param2 the same
	/// way; ConditionB holds when the bool parameter Param equals Value (true when absent);
	/// ConditionS holds when the string parameter Param is (Op == or absent) or is not (Op !=)
	/// Value. Parameters are read from the environment's player and fail when it has none.
	/// </summary>
	internal class Condition
	{
		private static readonly Dictionary<string, FloatParamaterDelegate> floatParams = new Dictionary<string, FloatParamaterDelegate> {
			{ "Turn", env => GameController.CurrentTurn },
			{ "Money", env => env.Player.Money },
			{ "Era", env => env.Player.CurrentEra },
			{ "Authority", env => env.Player.GetAuthority() },
			{ "NumEnemies", env => env.Player.Relations.NumEnemies() },
		};

		private static readonly Dictionary<string, BoolParamaterDelegate> boolParams = new Dictionary<string, BoolParamaterDelegate> {
			{ "IsHuman", env => env.Player.IsHuman },
			{ "AtWar", env => env.Player.Relations.AtWarWithAny() },
			{ "HasCapital", env => env.Player.Capital != null },
			{ "Eliminated", env => env.Player.Eliminated },
		};

		private static readonly Dictionary<string, StringParamaterDelegate> stringParams = new Dictionary<string, StringParamaterDelegate> {
			{ "Faction", env => env.Player.Faction.ID },
		};

		private string kind;
		private string param;
		private string param2;
		private string op;
		private string value;

		/// <summary>
		/// Null, after reporting, when the element names an unknown parameter or operator.
		/// </summary>
		public static Condition Read(IXMLNode node, Triggers trigger)
		{
			Condition c = new Condition();
			c.kind = node.value;
			c.param = node.GetAttributeValue("Param");
			c.param2 = node.GetAttributeValue("Param2");
			c.op = node.GetAttributeValue("Op");
			c.value = node.GetAttributeValue("Value");

			bool known;
			switch (c.kind) {
			case "ConditionF":
				known = c.param != null && floatParams.ContainsKey(c.param) && Compare(0f, c.op, 0f).HasValue;
				break;
			case "ConditionF2":
				known = c.param != null && c.param2 != null && floatParams.ContainsKey(c.param) && floatParams.ContainsKey(c.param2)
				        && Compare(0f, c.op, 0f).HasValue;
				break;
			case "ConditionB":
				known = c.param != null && boolParams.ContainsKey(c.param);
				break;
			default:
				known = c.param != null && stringParams.ContainsKey(c.param) && (c.op == null || c.op == "==" || c.op == "!=");
				break;
			}
			if (!known) {
				XmlErrorHelper.DataError(node, "Unknown parameter or operator in trigger " + trigger);
				return null;
			}
			return c;
		}

		public bool Evaluate(TriggerEnvironment env)
		{
			if (env == null || env.Player == null) {
				return false;
			}
			switch (kind) {
			case "ConditionF":
				return Compare(floatParams[param](env), op, XmlHelper.ParseFloat(value)) == true;
			case "ConditionF2":
				return Compare(floatParams[param](env), op, floatParams[param2](env)) == true;
			case "ConditionB":
				bool wanted = value == null || bool.Parse(value);
				return boolParams[param](env) == wanted;
			default:
				bool equal = stringParams[param](env) == value;
				return op == "!=" ? !equal : equal;
			}
		}

		/// <summary>
		/// Null when op is not a known operator.
		/// </summary>
		private static bool? Compare(float a, string op, float b)
		{
			switch (op) {
			case "<":
				return a < b;
			case "<=":
				return a <= b;
			case ">":
				return a > b;
			case ">=":
				return a >= b;
			case "==":
				return a == b;
			case "!=":
				return a != b;
			}
			return null;
		}

		public override string ToString()
		{
			string right = kind == "ConditionF2" ? param2 : value;
			return param + " " + (op ?? "==") + " " + right;
		}
	}
}
