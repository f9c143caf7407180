/*
 * Holds a static registry of developer console commands and routes typed text to them. Each
 * command pairs a name, a help string and a handler that takes the text after the name and returns
 * success plus a message. ProcessCommand picks the handler, runs it, and leaves the resulting text
 * in m_msg for the caller to show. The handlers here change the season, toggle video capture,
 * export names and unit data to text files in the save game folder, and adjust soldier display
 * settings. The public TryRead helpers each pull one leading value off an argument string and hand
 * back the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Scripting;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using Irrelevant.Assets.Scripts.Terrain;
using Cydato;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Debugging
{
	public class CommandManager
	{
		/// <summary>
		/// Shared list of every registered command, searched in order by ProcessCommand. Duplicate
		/// names are not rejected; among equal names the first one added wins, because
		/// ProcessCommand only replaces a match with a strictly longer one.
		/// </summary>
		public static List<CCommand> comList = new List<CCommand>();

		/// <summary>
		/// Message from the most recent ProcessCommand call: help text, an error, or the handler's
		/// own output.
		/// </summary>
		public static string m_msg = string.Empty;

		public static string m_msg2 = string.Empty;

		private static Matches<UnitType> bpg;

		/// <summary>
		/// Runs the first time the class is used, so the list is filled before any lookup.
		/// </summary>
		static CommandManager()
		{
			RegisterCommands();
		}

		/// <summary>
		/// Public so other classes can add commands to the same list. Help text is shown when the
		/// command name is followed by "?".
		/// </summary>
		public static void AddCommand(string cmdname, string help, ConsoleCommandMethod func)
		{
			CCommand cCommand = new CCommand();
			cCommand.Method = func;
			cCommand.m_helpmsg = help;
			cCommand.comname = cmdname;
			comList.Add(cCommand);
		}

		/// <summary>
		/// Registration order matters only for commands with identical names, where the earlier one
		/// is found first.
		/// </summary>
		private static void RegisterCommands()
		{
			AddCommand("Help", string.Empty, ComHelp);
			AddCommand("SetSeason", "Help: SetSeason seasonname", ComSeasonType);
			Irrelevant.Assets.Scripts.CoreGame.Settlements.SettlementTestCommands.RegisterCommands();
			PlayerSettings.RegisterCommands();
			Irrelevant.Assets.Scripts.EnvironmentInfo.EnvironmentPosManager.RegisterCommands();
			Irrelevant.Assets.Scripts.CoreGame.Players.PlayerTestCommands.RegisterCommands();
			Irrelevant.Assets.Scripts.CoreTypes.RandomEvent.RegisterCommands();
			Irrelevant.Assets.Scripts.CoreGame.MapEncounterInstance.RegisterCommands();
			global::Irrelevant.Assets.Scripts.BackendService.BackEndManager.RegisterCommands();
			global::Irrelevant.Assets.Scripts.BackendService.WorkshopHelper.RegisterCommands();
			global::Irrelevant.Assets.Scripts.Multiplayer.MPTestCommands.RegisterCommands();
			Irrelevant.Assets.Scripts.CoreGame.Scripting.ScriptEvent.RegisterCommands();
			AddCommand("EnableVideoCapture", "Enables video capture. Capture is started/stopped with F12 key.\nOptionally specify sequence name as argument eg EnableVideoCapture MyFrameSequence\nTurn off wiht EnableVideoCapture Off", ComEnableVideoCapture);
			AddCommand("ExportMapToPng", "Saves the map to png file in save game folder. Mainly useful to help make map for faction selection screen", CmdSaveMapAsPng);
			AddCommand("ExportUnitNames", "Save the unit IDs and screen names to a file", ComExportUnitNames);
			AddCommand("ExportScenarioSettlementNames", "Save names of settlements in the current scenario to a file", ComExportScenarioSettlementNames);
			AddCommand("ExportCurrentCharacterNames", "Save names of characters in current game to a file", ComExportCurrentCharacterNames);
			AddCommand("SoldierSettingsNumModels", "Sets the number of models allowed for soldier display", ComSoldierSettingsNumModels);
			AddCommand("SoldierSettingsNoSprites", "Stop or allow models turning into sprites", ComSoldierSettingsNoSprites);
		}

		/// <summary>
		/// Returns false for an unknown command, in multiplayer, on handler failure, or when the
		/// handler itself reports failure.
		/// </summary>
		public static bool ProcessCommand(string cmd)
		{
			CCommand cCommand = null;
			// Longest-prefix match: if both "X" and "XY" were registered, the input "XY 3" picks
			// "XY". No separator is needed after the name, so "Helpme" still matches Help with the
			// argument "me".
			for (int i = 0; i < comList.Count; i++)
			{
				string comname = comList[i].comname;
				if (cmd.StartsWith(comname) && (cCommand == null || comname.Length > cCommand.comname.Length))
				{
					cCommand = comList[i];
				}
			}
			if (cCommand == null)
			{
				m_msg = "Unknown Command";
				return false;
			}
			// The argument text is everything after the matched name, trimmed at both ends, so
			// handlers get for example "Off" from "EnableVideoCapture  Off ".
			cmd = cmd.Substring(cCommand.comname.Length).Trim();
			// Help is answered before the multiplayer check, so "?" still works in multiplayer
			// games.
			if (cmd == "?")
			{
				m_msg = cCommand.m_helpmsg;
				return true;
			}
			if (GameController.IsMultiPlayer)
			{
				m_msg = "Not allowed in multiplayer games";
				return false;
			}
			try
			{
				// The handler writes straight into m_msg through the out parameter.
				return cCommand.Method(cmd, out m_msg);
			}
			catch
			{
				// Any exception from the handler replaces its message with "Failed" followed by
				// the command's help text.
				m_msg = "Failed\n" + cCommand.m_helpmsg;
				return false;
			}
		}

		private static bool ComHelp(string cmd, out string msg)
		{
			msg = "Select a command from the command box then type in whatever paramaters are needed.\n";
			msg += "and press return. ";
			msg += "Or just type in a command.\n";
			msg += "Type the name of the command followed by a ? for help.";
			msg += "\nTo enter parameters either type them directly, or select from the combo boxes on the right";
			return true;
		}

		/// <summary>
		/// Sets the player number on the main camera's SettlementAtMouse component. A non-numeric
		/// string makes int.Parse throw, and the catch turns that into false. A number equal to or
		/// above the player count is also rejected.
		/// </summary>
		private static bool SelectPlayer(string cmd)
		{
			try
			{
				int playerNumber = int.Parse(cmd);
				GameObject mainCamera = GameObject.Find("Main Camera");
				if (mainCamera == null)
				{
					MyDebug.Error("Resources", "Can't find gameObject");
					return false;
				}
				SettlementAtMouse settlementAtMouse = mainCamera.GetComponent("SettlementAtMouse") as SettlementAtMouse;
				if (settlementAtMouse == null)
				{
					MyDebug.Error("Resources", "Can't find Script");
					return false;
				}
				if (playerNumber >= Irrelevant.Assets.Scripts.CoreGame.Players.Player.Players.Count)
				{
					return false;
				}
				settlementAtMouse.PlayerNumber = playerNumber;
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Accepts only an exact, case-sensitive match against the enum names below NumSeasons. On
		/// a miss it lists the valid names in the message and leaves the season unchanged.
		/// </summary>
		private static bool ComSeasonType(string cmd, out string msg)
		{
			bool known = false;
			for (int i = 0; i < (int)SeasonType.NumSeasons; i++)
			{
				string seasonName = ((SeasonType)i).ToString();
				if (cmd == seasonName)
				{
					known = true;
					break;
				}
			}
			if (!known)
			{
				msg = "Unknown season. Use one of:";
				for (int j = 0; j < (int)SeasonType.NumSeasons; j++)
				{
					if (j != (int)SeasonType.NumSeasons)
					{
						msg = msg + " " + (SeasonType)j;
					}
				}
				return false;
			}
			// The string has already matched an enum name exactly, so this parse always finds a
			// value.
			SeasonType newSeason = (SeasonType)Enum.Parse(typeof(SeasonType), cmd, true);
			GameWorldController.ChangeSeason(newSeason);
			msg = "Success";
			return true;
		}

		/// <summary>
		/// Removes one PlayerPrefs key named by the trimmed argument, and reports failure if the
		/// key does not exist.
		/// </summary>
		private static bool ComClearPlayerPref(string args, out string msg)
		{
			string key = args.Trim();
			if (PlayerPrefs.HasKey(key))
			{
				PlayerPrefs.DeleteKey(key);
				msg = key + " cleared";
				return true;
			}
			msg = "No such setting exists";
			return false;
		}

		private static bool ComClearAllPlayerPrefs(string args, out string msg)
		{
			PlayerPrefs.DeleteAll();
			msg = "All player prefs deleted";
			return true;
		}

		private static bool ComCountWords(string cmd, out string msg)
		{
			int wordCount = StringDB.CountWords();
			msg = "Total Word Count = " + wordCount;
			return true;
		}

		/// <summary>
		/// "off" in any case disables capture. Any other argument, including none, enables it.
		/// </summary>
		private static bool ComEnableVideoCapture(string args, out string msg)
		{
			bool enable = true;
			if (args.Trim().ToLower() == "off")
			{
				enable = false;
			}
			global::Irrelevant.Assets.Scripts.ArtTest.FrameCapture frameCapture = UnityEngine.Object.FindObjectOfType<global::Irrelevant.Assets.Scripts.ArtTest.FrameCapture>();
			frameCapture.enabled = enable;
			if (enable)
			{
				// A non-empty argument becomes the capture sequence name. With no argument the
				// component keeps whatever name it already had.
				if (!string.IsNullOrEmpty(args))
				{
					frameCapture.seqName = args.Trim();
				}
				msg = "Video capture enabled. Use key F12 to start and stop recording";
			}
			else
			{
				msg = "Video capture disabled";
			}
			return true;
		}

		/// <summary>
		/// Fails with a message when no map is loaded. Otherwise the file name comes back from the
		/// map editor's export.
		/// </summary>
		private static bool CmdSaveMapAsPng(string args, out string msg)
		{
			if (SMap.Current == null)
			{
				msg = "No map currently loaded";
				return false;
			}
			string fileName = global::Irrelevant.Assets.Scripts.UI.MapEditor.ExportMapToPNG();
			msg = "Saved as " + fileName;
			return true;
		}

		/// <summary>
		/// Writes two files. Place Names.csv gets every name from every NameSet, one per line, each
		/// followed by a comma. Personal Names.csv gets a culture header for each PersonalNameSet,
		/// then its names in the same format.
		/// </summary>
		private static bool ComExportNamesAsCSV(string args, out string msg)
		{
			string placeNamesPath = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, "Place Names.csv");
			string personalNamesPath = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, "Personal Names.csv");
			FileStream fileStream = File.Create(placeNamesPath);
			if (fileStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter streamWriter = new StreamWriter(fileStream);
			// Place names carry no set header, so names from different sets run together in one
			// list.
			foreach (Irrelevant.Assets.Scripts.CoreTypes.NameSet set in Irrelevant.Assets.Scripts.CoreTypes.NameSet.Sets)
			{
				List<string> names = set.GetNames();
				foreach (string item in names)
				{
					streamWriter.WriteLine(item + ",");
				}
			}
			streamWriter.Close();
			fileStream.Close();
			FileStream personalNamesStream = File.Create(personalNamesPath);
			if (personalNamesStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter personalNamesWriter = new StreamWriter(personalNamesStream);
			foreach (PersonalNameSet personalSet in PersonalNameSet.Sets)
			{
				// The header marks family-name sets; every other set type is labelled as given
				// names.
				if (personalSet.Type == PersonalNameSet.NameType.Family)
				{
					personalNamesWriter.WriteLine(personalSet.Culture + " : Family Names");
				}
				else
				{
					personalNamesWriter.WriteLine(personalSet.Culture + " : Given Names");
				}
				foreach (string name in personalSet.names)
				{
					personalNamesWriter.WriteLine(name + ",");
				}
			}
			personalNamesWriter.Close();
			personalNamesStream.Close();
			msg = "Saved in save game folder as Personal Names.csv and Place Names.csv";
			return true;
		}

		/// <summary>
		/// Writes Unit Names.txt with unit types grouped by UnitSetName. Each group gets a header
		/// line, one line per unit with ID, screen name and era range, then a blank line.
		/// </summary>
		private static bool ComExportUnitNames(string args, out string msg)
		{
			string path = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, "Unit Names.txt");
			FileStream fileStream = File.Create(path);
			if (fileStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter streamWriter = new StreamWriter(fileStream);
			// Units whose UnitSetName values compare equal go into the same group, so all units
			// with a null set name share one group.
			List<List<UnitType>> groups = Utils.Group(UnitType.Types.Values, (UnitType x, UnitType y) => x.UnitSetName == y.UnitSetName);
			foreach (List<UnitType> group in groups)
			{
				// The first member's set name stands for the whole group, since all members share
				// it.
				string setName = group[0].UnitSetName;
				if (setName != null)
				{
					streamWriter.WriteLine("Unit Set " + setName);
				}
				else
				{
					streamWriter.WriteLine("Common Unit Set");
				}
				foreach (UnitType unitType in group)
				{
					streamWriter.WriteLine(unitType.ID + "  Screen name " + unitType.ScreenName + " Era " + unitType.MinEra + " - " + unitType.MaxEra);
				}
				streamWriter.WriteLine();
			}
			streamWriter.Close();
			fileStream.Close();
			msg = "Saved in save game folder as Unit Names.txt";
			return true;
		}

		/// <summary>
		/// With the argument "u", only settlement names for which NameSet.MarkUsedIfName returns
		/// false are written. Otherwise each line pairs the name with its translation.
		/// </summary>
		private static bool ComExportScenarioSettlementNames(string args, out string msg)
		{
			bool onlyUnused = args.Trim() == "u";
			string path = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, "Scenario Settlement Names.txt");
			FileStream fileStream = File.Create(path);
			if (fileStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter streamWriter = new StreamWriter(fileStream);
			foreach (Irrelevant.Assets.Scripts.CoreTypes.Faction faction in Scenario.Current.Factions)
			{
				streamWriter.WriteLine(faction.ID);
				foreach (Irrelevant.Assets.Scripts.CoreTypes.Faction.FacSettlement settlement in faction.Settlements)
				{
					if (onlyUnused)
					{
						// MarkUsedIfName is called for every settlement in this mode, not only for
						// the ones written.
						if (!NameSet.MarkUsedIfName(settlement.Name))
						{
							streamWriter.WriteLine(settlement.Name);
						}
						continue;
					}
					// Translation keys are the settlement name with a "PN_" prefix. A null result
					// is written as "NO TRANSLATION".
					string translated = TextManager.TranslateName("PN_" + settlement.Name);
					if (translated == null)
					{
						translated = "NO TRANSLATION";
					}
					streamWriter.WriteLine(settlement.Name + ", " + translated);
				}
				streamWriter.WriteLine();
			}
			streamWriter.Close();
			fileStream.Close();
			msg = "Saved in save game folder as Scenario Settlement Names.txt";
			return true;
		}

		/// <summary>
		/// For each player, writes the faction ID, then the names of leaders whose Player is that
		/// player, then a blank line. Every leader is scanned once per player.
		/// </summary>
		private static bool ComExportCurrentCharacterNames(string args, out string msg)
		{
			string path = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, "Current Character Names.txt");
			FileStream fileStream = File.Create(path);
			if (fileStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter streamWriter = new StreamWriter(fileStream);
			foreach (Irrelevant.Assets.Scripts.CoreGame.Players.Player player in Irrelevant.Assets.Scripts.CoreGame.Players.Player.Players)
			{
				streamWriter.WriteLine(player.Faction.ID);
				foreach (Irrelevant.Assets.Scripts.CoreGame.Leader leader in Irrelevant.Assets.Scripts.CoreGame.Leader.Leaders)
				{
					if (leader.Player == player)
					{
						// A missing first or last name is replaced by "...", for example "...
						// Smith" when FirstName is null.
						if (leader.FirstName == null)
						{
							streamWriter.WriteLine("... " + leader.LastName);
						}
						else if (leader.LastName == null)
						{
							streamWriter.WriteLine(leader.FirstName + " ...");
						}
						else
						{
							streamWriter.WriteLine(leader.FirstName + " " + leader.LastName);
						}
					}
				}
				streamWriter.WriteLine();
			}
			streamWriter.Close();
			fileStream.Close();
			msg = "Saved in save game folder as Current Character Names.txt";
			return true;
		}

		/// <summary>
		/// Writes Translated Character Names.txt for each scenario faction. Lines come from unit
		/// leaders in its forces and then from its court characters. Each line holds the original
		/// name, the translated first and last parts joined with no space between them, and a role.
		/// </summary>
		private static bool CmdExportTranslatedScenarioNamesAsCSV(string args, out string msg)
		{
			string path = System.IO.Path.Combine(PathConfigManager.SaveGameFolder, "Translated Character Names.txt");
			FileStream fileStream = File.Create(path);
			if (fileStream == null)
			{
				msg = "Unable to open file";
				return false;
			}
			StreamWriter streamWriter = new StreamWriter(fileStream);
			foreach (Irrelevant.Assets.Scripts.CoreTypes.Faction faction in Scenario.Current.Factions)
			{
				streamWriter.WriteLine(faction.ID);
				foreach (Irrelevant.Assets.Scripts.CoreTypes.Faction.Force force in faction.Forces)
				{
					foreach (Irrelevant.Assets.Scripts.CoreTypes.Faction.Unit unit in force.Units)
					{
						// Units without a leader are skipped, and every unit leader gets the role
						// "General".
						if (unit.Leader != null)
						{
							string first;
							string last;
							Irrelevant.Assets.Scripts.CoreTypes.Faction.FacRelationship.GetTranslatedName(unit.Leader.FirstName, unit.Leader.LastName, false, out first, out last);
							string role = "General";
							// When the last name is empty, only the first name and the translated
							// first part are written.
							if (string.IsNullOrEmpty(unit.Leader.LastName))
							{
								streamWriter.WriteLine(unit.Leader.FirstName + ", " + first + ", " + role);
							}
							else
							{
								streamWriter.WriteLine(unit.Leader.FirstName + " " + unit.Leader.LastName + ", " + first + last + ", " + role);
							}
						}
					}
				}
				foreach (Irrelevant.Assets.Scripts.CoreTypes.Faction.FacCourtCharacter courtCharacter in faction.CourtCharacters)
				{
					string first;
					string last;
					// Only FemaleNoble portraits pass true to GetTranslatedName.
					Irrelevant.Assets.Scripts.CoreTypes.Faction.FacRelationship.GetTranslatedName(courtCharacter.FirstName, courtCharacter.LastName, courtCharacter.PortraitType == Irrelevant.Assets.Scripts.GraphicsHelpers.PortraitType.FemaleNoble, out first, out last);
					// Role from portrait type: FemaleNoble gives "Female", MaleCivilian gives
					// "Civilian", and any other type gives "General".
					string role = ((courtCharacter.PortraitType == Irrelevant.Assets.Scripts.GraphicsHelpers.PortraitType.FemaleNoble) ? "Female" : ((courtCharacter.PortraitType != Irrelevant.Assets.Scripts.GraphicsHelpers.PortraitType.MaleCivilian) ? "General" : "Civilian"));
					if (string.IsNullOrEmpty(courtCharacter.LastName))
					{
						streamWriter.WriteLine(courtCharacter.FirstName + ", " + first + ", " + role);
					}
					else
					{
						streamWriter.WriteLine(courtCharacter.FirstName + " " + courtCharacter.LastName + ", " + first + last + ", " + role);
					}
				}
				streamWriter.WriteLine();
			}
			streamWriter.Close();
			fileStream.Close();
			msg = "Saved in save game folder as Translated Character Names.txt";
			return true;
		}

		/// <summary>
		/// The number is parsed before the front-end check, so bad input reports the parse error
		/// even outside the opening menu.
		/// </summary>
		private static bool ComSoldierSettingsNumModels(string args, out string msg)
		{
			int result;
			if (!int.TryParse(args.Trim(), out result))
			{
				msg = "Must specify the number of models";
				return false;
			}
			if (!global::Irrelevant.Assets.Scripts.UI.UIManager.InFrontEnd())
			{
				msg = "This command only works if issued from the opening menu";
				return false;
			}
			// Stores the parsed value as is; zero and negative numbers are not rejected here.
			SoldierGlobalSettings.Instance._NumModels = result;
			msg = "Number of models set to " + result;
			return true;
		}

		private static bool ComSoldierSettingsNoSprites(string args, out string msg)
		{
			bool result;
			// bool.TryParse accepts only "true" or "false", so "on" or "1" fails with the usage
			// message.
			if (!bool.TryParse(args.Trim().ToLower(), out result))
			{
				msg = "Must specify true or false";
				return false;
			}
			SoldierGlobalSettings.Instance._noSprites = result;
			msg = "NoSprites set to " + result;
			return true;
		}

		/// <summary>
		/// Returns the avatar object cache report from AvatarObjectRef as the message.
		/// </summary>
		private static bool ComShowBuildingCache(string args, out string msg)
		{
			msg = global::Irrelevant.Assets.Scripts.Avatars.AvatarObjectRef.GetCacheDetails();
			return true;
		}

		/// <summary>
		/// Reads only the first space-delimited word and accepts true, false, on or off in any
		/// case. On success that word is removed from args; for example "On 5" gives true and
		/// leaves "5". On failure args is unchanged and value is false.
		/// </summary>
		public static bool TryReadBool(ref string args, out bool value)
		{
			value = false;
			string word = args;
			int spaceIndex = args.IndexOf(' ');
			if (spaceIndex != -1)
			{
				word = args.Substring(0, spaceIndex);
			}
			word = word.ToLower();
			if (word == "true")
			{
				value = true;
			}
			else if (word == "false")
			{
				value = false;
			}
			else if (word == "on")
			{
				value = true;
			}
			else if (word == "off")
			{
				value = false;
			}
			else
			{
				return false;
			}
			// word.Length equals the length of the word removed, because ToLower keeps the length
			// of these ASCII words.
			args = args.Substring(word.Length).Trim();
			return true;
		}

		/// <summary>
		/// Tries every prefix that ends at a space, and then the whole string. For "a b c" it looks
		/// up "a", "a b" and "a b c", and the last prefix that names a building wins. The matched
		/// ID's length is then cut from the front of args.
		/// </summary>
		public static bool TryReadBuildingName(ref string args, out BuildingType bt)
		{
			int start = 0;
			bt = null;
			while (true)
			{
				int spaceIndex = args.IndexOf(' ', start);
				string id = ((spaceIndex == -1) ? args : args.Substring(0, spaceIndex));
				BuildingType buildingType = BuildingType.IDToType(id);
				if (buildingType != null)
				{
					bt = buildingType;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			// With no match, args is left as it was and bt stays null.
			if (bt == null)
			{
				return false;
			}
			args = args.Substring(bt.ID.Length).Trim();
			return true;
		}

		/// <summary>
		/// Uses the same longest-prefix scan as TryReadBuildingName, looking up technologies by ID.
		/// </summary>
		public static bool TryReadTechName(ref string args, out Technology tech)
		{
			int start = 0;
			tech = null;
			while (true)
			{
				int spaceIndex = args.IndexOf(' ', start);
				string id = ((spaceIndex == -1) ? args : args.Substring(0, spaceIndex));
				Technology item = Technology.GetItem(id);
				if (item != null)
				{
					tech = item;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			if (tech == null)
			{
				return false;
			}
			args = args.Substring(tech.ID.Length).Trim();
			return true;
		}

		/// <summary>
		/// Uses the same longest-prefix scan, looking up unit types by ID. Multi-word IDs are found
		/// because every prefix ending at a space is tried.
		/// </summary>
		public static bool TryReadUnitType(ref string args, out UnitType outType)
		{
			int start = 0;
			outType = null;
			while (true)
			{
				int spaceIndex = args.IndexOf(' ', start);
				string id = ((spaceIndex == -1) ? args : args.Substring(0, spaceIndex));
				UnitType fromID = UnitType.GetFromID(id);
				if (fromID != null)
				{
					outType = fromID;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			if (outType == null)
			{
				return false;
			}
			args = args.Substring(outType.ID.Length).Trim();
			return true;
		}

		/// <summary>
		/// Longest-prefix scan over faction names. At each prefix the full name is tried first and
		/// the short name second. matchedShortName records which kind matched last, so the right name
		/// length is cut from args.
		/// </summary>
		public static bool TryReadPlayerName(ref string args, out Irrelevant.Assets.Scripts.CoreGame.Players.Player player)
		{
			int start = 0;
			player = null;
			bool matchedShortName = false;
			while (true)
			{
				// Each pass extends the candidate by one more word, up to the whole argument
				// string.
				int spaceIndex = args.IndexOf(' ', start);
				string name = ((spaceIndex == -1) ? args : args.Substring(0, spaceIndex));
				Irrelevant.Assets.Scripts.CoreGame.Players.Player playerFromFullName = GetPlayerFromFullName(name);
				if (playerFromFullName == null)
				{
					playerFromFullName = GetPlayerFromShortName(name);
					if (playerFromFullName != null)
					{
						matchedShortName = true;
					}
				}
				else
				{
					matchedShortName = false;
				}
				if (playerFromFullName != null)
				{
					player = playerFromFullName;
				}
				if (spaceIndex == -1)
				{
					break;
				}
				start = spaceIndex + 1;
			}
			if (player == null)
			{
				return false;
			}
			// matchedShortName only changes when a name matches, so it belongs to the same prefix as
			// player.
			if (matchedShortName)
			{
				args = args.Substring(player.Faction.ShortName.Length).Trim();
			}
			else
			{
				args = args.Substring(player.Faction.FullName.Length).Trim();
			}
			return true;
		}

		/// <summary>
		/// Returns the first player whose faction full name matches exactly, or null.
		/// </summary>
		private static Irrelevant.Assets.Scripts.CoreGame.Players.Player GetPlayerFromFullName(string name)
		{
			return Irrelevant.Assets.Scripts.CoreGame.Players.Player.Players.Find((Irrelevant.Assets.Scripts.CoreGame.Players.Player x) => x.Faction.FullName == name);
		}

		/// <summary>
		/// Returns the first player whose faction short name matches exactly, or null.
		/// </summary>
		private static Irrelevant.Assets.Scripts.CoreGame.Players.Player GetPlayerFromShortName(string name)
		{
			return Irrelevant.Assets.Scripts.CoreGame.Players.Player.Players.Find((Irrelevant.Assets.Scripts.CoreGame.Players.Player x) => x.Faction.ShortName == name);
		}

		/// <summary>
		/// Reads the leading run of digits, with an optional minus sign only as the first
		/// character, and removes that many characters from args. For example "-12 abc" gives -12
		/// and leaves "abc".
		/// </summary>
		public static bool TryReadInt(ref string args, out int value)
		{
			value = 0;
			string trimmed = args.Trim();
			int i = 0;
			List<char> digits = new List<char>();
			for (; i < trimmed.Length; i++)
			{
				char c = trimmed[i];
				// A minus sign after the first position ends the number, so "5-3" reads 5 and
				// leaves "-3".
				if (!char.IsDigit(c) && (i != 0 || c != '-'))
				{
					break;
				}
				digits.Add(c);
			}
			string digitText = new string(digits.ToArray());
			// Fails and leaves args unchanged when nothing numeric was collected, when there is
			// only a lone "-", or when the value overflows an int.
			if (!int.TryParse(digitText, out value))
			{
				return false;
			}
			args = args.Substring(digits.Count).Trim();
			return true;
		}
	}
}
