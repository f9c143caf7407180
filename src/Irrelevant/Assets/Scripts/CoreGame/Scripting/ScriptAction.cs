/*
 * Abstract base for scripted actions: it keeps the owning event, leaves Execute to each subclass,
 * and offers static helpers that read positions, booleans, integers and faction IDs from XML
 * attributes. GetPlayer and GetScriptPlayer resolve a Player by faction ID, falling back to the
 * faction of ScriptManager.ExecutingFactionScript. That fallback, and GetScriptPlayer, can only
 * work while a faction script is executing.
 */
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.Scripting {
	abstract class ScriptAction {
		public ScriptEvent Event;

		public abstract void Execute();

		protected ScriptAction(ScriptEvent ev) {
			Event = ev;
		}
		
		/// <summary>
		/// Both X and Y must be present, otherwise (-1, -1) is returned as a no-position marker; a
		/// present but non-numeric value throws.
		/// </summary>
		protected static SPos ReadHex(IXMLNode xr) {
			string sx = XmlHelper.GetAttributeValue(xr, "X");
			string sy = XmlHelper.GetAttributeValue(xr, "Y");

			if (sx != null && sy != null) {
				return new SPos(int.Parse(sx), int.Parse(sy));
			}

			return new SPos(-1, -1);
		}

		/// <summary>
		/// A null ID means the faction whose script is executing; an unknown faction is logged and
		/// null is returned, so callers must handle null.
		/// </summary>
		protected static Player GetPlayer(string factionID) {
			string fID = factionID;

			if(factionID == null) {
				fID = ScriptManager.ExecutingFactionScript.FactionID;
			}

			Player p = Player.Players.Find(x => x.Faction.ID == fID);

			if(p == null) {
				MyDebug.Error("Scripting", "Unknown faction " + factionID);
			}

			return p;
		}

		/// <summary>
		/// Unlike GetPlayer, a missing player is returned as null without logging.
		/// </summary>
		protected static Player GetScriptPlayer() {
			string fID = ScriptManager.ExecutingFactionScript.FactionID;
			return Player.Players.Find(x => x.Faction.ID == fID);
		}
		
		/// <summary>
		/// An absent attribute gives false, and so does unparsable text, because TryParse sets its
		/// output to false on failure.
		/// </summary>
		protected static bool ReadDefaultFalseBool(IXMLNode xr, string name) {
			bool result = false;
			string sval = XmlHelper.GetAttributeValue(xr, name);

			if (sval != null) {
				bool.TryParse(sval, out result);
			}

			return result;
		}

		/// <summary>
		/// An absent or non-integer attribute gives 0.
		/// </summary>
		protected static int ReadDefaultZeroInt(IXMLNode xr, string name) {
			int result = 0;
			string sval = XmlHelper.GetAttributeValue(xr, name);

			if (sval != null) {
				if (int.TryParse(sval, out result)) {
					return result;
				}
			}

			return 0;
		}

		/// <summary>
		/// An unknown faction is logged but its ID is still returned; an absent or empty attribute
		/// is returned unchecked as null or empty.
		/// </summary>
		protected static string ReadFactionID(IXMLNode xr) {
			string factionID = XmlHelper.GetAttributeValue(xr, "FactionID");

			if(!string.IsNullOrEmpty(factionID)) {
				var faction = Player.Players.Find(x => x.Faction.ID == factionID);

				if(faction == null) {
					MyDebug.Error("Scripting", "Unknown faction " + factionID);
				}
			}

			return factionID;
		}
	}

	
}
