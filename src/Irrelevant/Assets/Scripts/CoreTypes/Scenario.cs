/*
 * Scenario holds a game setup read from XML: its description, game flags, rules, map choice,
 * preset map resources, extras and factions. It also keeps static state for the one current
 * scenario and where it came from. The loaders find the text in a local file, a workshop folder or
 * Unity Resources and parse it with XMLParser. The private constructor then applies defaults,
 * reads each element and resolves translated names, and MakeCurrent publishes the result in the
 * static fields. After loading, LoadMap, CreateResources and CreateAllFactions build the live
 * game. The editor methods change the same lists, and WriteData saves them in the element layout
 * that ReadData accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Cydato;
using UnityEngine;
using Irrelevant.Assets.Scripts.BackendService;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Instances come either from XML through the private constructor or empty by name for the
    /// editor. The static fields below are shared by every loader and by LoadMap, so they describe
    /// whichever scenario was made current last.
    /// </summary>
    public class Scenario
    {
        /// <summary>
        /// Set from the File attribute of a Scripting element. While it is null, WriteData writes
        /// no Scripting element.
        /// </summary>
        public string ScriptFileName;
        /// <summary>
        /// Assigned by MakeCurrent together with CurrentPath. MakeCurrent also accepts null, so
        /// this can be cleared.
        /// </summary>
        public static Scenario Current;
        /// <summary>
        /// LoadMap resolves .bytes and .oemap map names against this path's directory. For
        /// scenarios loaded from Resources it is a made-up .xml path in DefaultScenarioFolder that
        /// need not exist on disk.
        /// </summary>
        public static string CurrentPath;
        /// <summary>
        /// LoadAndMakeCurrent sets this only when a scenario was read. LoadFromSimpleName sets it
        /// to Local before searching and to Resource when it falls back to Resources.
        /// </summary>
        public static FileLocation CurrentLocation;
        /// <summary>
        /// The workshop loader in LoadAndMakeCurrent sets this whenever the file exists, before it
        /// checks whether parsing succeeded. LoadFromSimpleName resets it to 0.
        /// </summary>
        public static ulong CurrentWorkshopID;

        /// <summary>
        /// SetDefaultData does not touch this, so it stays false unless Game carries a Tutorial
        /// attribute.
        /// </summary>
        public bool Tutorial { get; private set; }
        /// <summary>
        /// Defaults to true, both here and in SetDefaultData. Rules/UseRoyalCourt can override it.
        /// </summary>
        public bool UseRoyalCourt = true;
        /// <summary>
        /// An empty value makes GetFactionSelectionImageFilePath use its built-in default image. It
        /// also skips the scenario-folder lookup there.
        /// </summary>
        public string FactionSelectionImage = string.Empty;

        /// <summary>
        /// The order matters. Defaults come first, so elements missing from the XML keep sane
        /// values and the lists exist before ReadData appends to them. GetNames comes last, so
        /// translations are looked up under the final ID, which a Game ID attribute may have
        /// replaced. Exceptions from this constructor are caught by ReadDataFromString, which then
        /// returns null.
        /// </summary>
        Scenario(IXMLNode xr, string scenarioID)
        {
            ID = scenarioID;
            SetDefaultData();
            ReadData(xr);
            GetNames();
        }

        /// <summary>
        /// This editor path reads no XML and no translations. Name is the raw name and Description
        /// is empty, not the "Description Missing" text that GetNames would give.
        /// </summary>
        public Scenario(string name)
        {
            ID = name;
            SetDefaultData();
            Name = name;
            Description = string.Empty;
        }

        #region Properties

        /// <summary>
        /// Starts as the file name without extension, or as the full resource name. A Game ID
        /// attribute overrides it. GetNames builds its translation keys from it.
        /// </summary>
        public string ID
        {
            get;
            private set;
        }

        /// <summary>
        /// Comes from the "&lt;ID&gt; SCName" translation, falling back to ID. ChangeID sets it
        /// back to the raw ID.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// The trimmed Description text from the XML is replaced by the "&lt;ID&gt; SCDesc"
        /// translation when one exists. When neither exists it becomes "Description Missing".
        /// </summary>
        public string Description
        {
            get;
            private set;
        }

        public bool ShowSetupScreen
        {
            get;
            private set;
        }

        public bool ShowFactionStats
        {
            get;
            private set;
        }

        /// <summary>
        /// Null unless Game has a StartCameraLookAt child. WriteData writes the element only when
        /// this is non-null.
        /// </summary>
        public StartCameraLookAt CameraLookAt
        {
            get;
            private set;
        }

        /// <summary>
        /// Defaults to 0 and is set only by Rules/MaxTurnForRandomBandits.
        /// </summary>
        public int MaxTurnForRandomBandits
        {
            get;
            set;
        }

        public bool CanWinByDomination
        {
            get;
            set;
        }

        public bool CanWinByCulturalVictory
        {
            get;
            set;
        }

        public bool CanWinByPoints
        {
            get;
            set;
        }

        public bool CanWinBySOH
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to 300 turns in SetDefaultData.
        /// </summary>
        public int TurnLimit
        {
            get;
            set;
        }

        public float ResearchRate
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to 1.0. WriteData omits it at exactly 1.0, and reading the file back then keeps
        /// that same default.
        /// </summary>
        public float GrowthRate
        {
            get;
            set;
        }

        /// <summary>
        /// SetDefaultData does not set this, so it is 0 unless Rules supplies it. WriteData writes
        /// it unconditionally.
        /// </summary>
        public int WeeksPerTurn
        {
            get;
            set;
        }

        /// <summary>
        /// Null by default. WriteData omits the attribute while it is null.
        /// </summary>
        public string SeasonalCycle
        {
            get;
            set;
        }

        /// <summary>
        /// True when MapFileName is null or empty. For example, a Map element with FileName=""
        /// still counts as a random map. WriteData uses this to choose between a RandomMap and a
        /// Map element.
        /// </summary>
        public bool RandomMap
        {
            get
            {
                return string.IsNullOrEmpty(MapFileName);
            }
        }

        /// <summary>
        /// Defaults to 100, as does MapHeight. Only a RandomMap element changes them.
        /// </summary>
        public int MapWidth
        {
            get;
            private set;
        }

        public int MapHeight
        {
            get;
            private set;
        }

        /// <summary>
        /// LoadMap treats names ending in .bytes or .oemap as files and every other name as a
        /// Resources map under "Maps/".
        /// </summary>
        public string MapFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to true. Both Map and RandomMap can set it, and a later element wins.
        /// CreateResources adds random resources only when this is true and it is not running for
        /// the editor.
        /// </summary>
        public bool RandomResources
        {
            get;
            set;
        }

        /// <summary>
        /// Pairs a resource type with a map position. Duplicates are allowed; RemoveMapResource
        /// removes every matching pair.
        /// </summary>
        public List<Pair<MapResource, SPos>> PresetResources
        {
            get;
            private set;
        }

        /// <summary>
        /// Named positions. ReadExtras drops entries without a Name, but AddExtra does not check
        /// the name.
        /// </summary>
        public List<Extra> Extras
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds both standard factions, shared objects from Faction.GetFromID, and custom ones.
        /// Editor changes replace a standard entry with a custom copy at the same index.
        /// </summary>
        public List<Faction> Factions
        {
            get;
            private set;
        }

        #endregion

        #region Loaders

        /// <summary>
        /// Returns null and leaves Current untouched when no file is found or parsing fails. For
        /// Local, a file of the same name in DefaultScenarioFolder is preferred over the given
        /// path. For example, "D:/x/Foo.xml" is first tried as DefaultScenarioFolder/Foo.xml and
        /// only then as D:/x/Foo.xml.
        /// </summary>
        public static Scenario LoadAndMakeCurrent(string scenarioPath, FileLocation location)
        {
            Scenario scen = null;
            string simpleName = Path.GetFileName(scenarioPath);
            string path = scenarioPath;

            if (location == FileLocation.Workshop)
            {
                if (File.Exists(path))
                {
                    scen = ReadDataFromFile(path);
                    // This runs whenever the file exists, so the workshop ID changes even if
                    // ReadDataFromFile returned null.
                    CurrentWorkshopID = BackEndManager.GetWorkshopInterface().GetIDOfFilePath(path);
                }
            }
            else if (location == FileLocation.Local)
            {
                path = Path.Combine(PathConfigManager.DefaultScenarioFolder, simpleName);
                if (File.Exists(path))
                {
                    scen = ReadDataFromFile(path);
                }
                else if (File.Exists(scenarioPath))
                {
                    scen = ReadDataFromFile(scenarioPath);
                    path = scenarioPath;
                }
            }
            else
            {
                // Only the file name without extension is kept. For example, "Foo.xml" becomes the
                // resource "Scenarios/Foo".
                string resourceName = "Scenarios/" + Path.GetFileNameWithoutExtension(simpleName);
                scen = ReadDataFromResource(resourceName);
                // Resources have no directory, so CurrentPath is given an .xml path in the default
                // folder. LoadMap and the banner folder in MakeCurrent then have a directory to
                // work from.
                path = Path.Combine(PathConfigManager.DefaultScenarioFolder, simpleName);
                path = Path.ChangeExtension(path, "xml");
                
            }

            if (scen != null)
            {
                MakeCurrent(scen, path);
                CurrentLocation = location;
            }

            return scen;
        }

        /// <summary>
        /// Resource names are returned unchanged. Other locations reduce the input to a bare .xml
        /// file name, so "a/b/Foo.txt" becomes "Foo.xml". That name is then placed in
        /// DefaultScenarioFolder for Local, or in the workshop item's folder for Workshop.
        /// </summary>
        public static string ScenarioGetPathForLocaiton(string nameOrPath, FileLocation loc, ulong workshopID)
        {
            if (loc == FileLocation.Resource)
            {
                return nameOrPath;
            }

            string path = Path.GetFileNameWithoutExtension(nameOrPath);
            path = Path.ChangeExtension(path, "xml");

            if (loc == FileLocation.Local)
            {
                return Path.Combine(PathConfigManager.DefaultScenarioFolder, path);
            }

            if (loc == FileLocation.Workshop)
            {
                IWorkshopInterface wi = BackEndManager.GetWorkshopInterface();
                if (wi != null)
                {
                    string folder = wi.GetFolder(workshopID);
                    if(folder != null)
                        return Path.Combine(folder, path);
                }
            }

            // Reached when the workshop interface or its folder is null, or for a location that
            // none of the branches above handles. The input is returned as given.
            MyDebug.Error("Scenario", "Unable to get file path for location " + nameOrPath + " at " + loc.ToString());
            return nameOrPath;
        }

        /// <summary>
        /// The search order is: the name as given, then DefaultScenarioFolder, then the old editor
        /// folder, then Resources. The location statics are reset first, so they change even when
        /// nothing loads.
        /// </summary>
        public static Scenario LoadFromSimpleName(string scenarioName)
        {
            Scenario scen = null;
            CurrentLocation = FileLocation.Local;
            CurrentWorkshopID = 0;

            string path = Path.ChangeExtension(scenarioName, "xml");

            // The existence check uses scenarioName as given, while the read uses its .xml form.
            // The two are the same path when the name already ends in .xml.
            if (File.Exists(scenarioName))
            {
                scen = ReadDataFromFile(path);
            }
            else if (File.Exists(Path.Combine(PathConfigManager.DefaultScenarioFolder, path)))
            {
                path = Path.Combine(PathConfigManager.DefaultScenarioFolder, path);
                scen = ReadDataFromFile(path);
            }
            else if (File.Exists(Path.Combine(PathConfigManager.oldEditorDefaultScenarioFolder, path)))
            {
                // The file is read from the old editor folder, but the path recorded is in the new
                // default folder. CurrentPath, and with it LoadMap's map directory, therefore
                // point there.
                string oldPath = Path.Combine(PathConfigManager.oldEditorDefaultScenarioFolder, path);
                scen = ReadDataFromFile(oldPath);
                path = Path.Combine(PathConfigManager.DefaultScenarioFolder, path);
            }
            else
            {
                // Unlike LoadAndMakeCurrent, the extension is not stripped here. The name is
                // appended to "Scenarios/" exactly as passed.
                string resourceName = "Scenarios/" + scenarioName;
                scen = ReadDataFromResource(resourceName);
                CurrentLocation = FileLocation.Resource;
                path = Path.Combine(PathConfigManager.DefaultScenarioFolder, scenarioName);
                path = Path.ChangeExtension(path, "xml");
            }

            if (scen != null)
            {
                MakeCurrent(scen, path);
            }

            return scen;
        }

        /// <summary>
        /// CurrentPath and Current are updated even for null, which clears them. The editor and
        /// banner search folder are only updated for a real scenario. Banner textures are then
        /// looked up in the directory that holds the scenario path.
        /// </summary>
        public static void MakeCurrent(Scenario scen, string path)
        {
            Current = scen;
            CurrentPath = path;

            if (scen != null)
            {
                ObjectEditor.SetScenario(scen, path);
                SymbolSet.BannerTextureSearchFolder = Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Any failure to open or read the file is reported and yields null. The reader is disposed
        /// in finally on both paths. SetCurrentFile runs only after a successful read, so later XML
        /// error reports name this file. The file name without extension becomes the scenario ID.
        /// </summary>
        public static Scenario ReadDataFromFile(string path)
        {
            StreamReader sr = null;
            string data = null;
            try
            {
                sr = new StreamReader(path);
                data = sr.ReadToEnd();
            }
            catch
            {
                XmlErrorHelper.UnableToOpenResource(path);
                return null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Dispose();
                }
            }

            XmlErrorHelper.SetCurrentFile(path);

            string simpleName = Path.GetFileNameWithoutExtension(path);
            return ReadDataFromString(simpleName, data);
        }

        public static Scenario ReadDataFromResource(string resourceName)
        {
            // Resources.Load yields null for a missing asset, and the as-cast yields null for a
            // non-text asset; both are reported and return null.
            TextAsset ta = Resources.Load(resourceName, typeof(TextAsset)) as TextAsset;
            if (ta == null)
            {
                XmlErrorHelper.UnableToOpenResource(resourceName);
                return null;
            }

            XmlErrorHelper.SetCurrentFile(resourceName);
            // The full resource name, including the "Scenarios/" prefix, becomes the ID.
            // Translation keys then look like "Scenarios/Foo SCName" unless a Game ID attribute
            // replaces it.
            return ReadDataFromString(resourceName, ta.text);
        }

        /// <summary>
        /// This runs in two stages. XML syntax errors are reported as a root-element exception. Any
        /// exception from reading the content, such as a bad bool.Parse or int.Parse in ReadGame or
        /// ReadRules, is logged and turned into a null result.
        /// </summary>
        public static Scenario ReadDataFromString(string name, string data)
        {
            XMLParser p;
            try
            {
                p = new XMLParser(data);
                p.Parse();
            }
            catch (Exception e)
            {
                XmlErrorHelper.Exception(e, "Root Element");
                return null;
            }

            Scenario scenario = null;
            try
            {
                scenario = new Scenario(p.XMLRootElement, name);
            }
            catch
            {
                MyDebug.Error("Scenerio", "Exception reading scenerio " + name);
            }
            return scenario;
        }

        #endregion
        
        #region Load-Post

        /// <summary>
        /// Map files ending in .bytes or .oemap are first looked up beside the scenario file; when
        /// none is there (the SMap is left "Unnamed"), the bare filename is tried next. A map saved
        /// as "Unnamed" loads under that name. Other names load from Resources under "Maps/".
        /// </summary>
        internal void LoadMap(string defaultMapName="")
        {
            SMap m = null;
            // An empty MapFileName falls back to the caller's default name.
            string filename = MapFileName;
            if (string.IsNullOrEmpty(filename))
            {
                filename = defaultMapName;
            }
            if (!string.IsNullOrEmpty(filename))
            {
                if (filename.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase) || filename.EndsWith(".oemap", StringComparison.OrdinalIgnoreCase))
                {
                    // CurrentPath is static, so this uses the directory of the current scenario
                    // rather than this instance's. Call MakeCurrent first, or the map is looked up
                    // beside whichever scenario was current before.
                    string dir = Path.GetDirectoryName(CurrentPath);
                    string folderPath = Path.Combine(dir, filename);
                    m = new SMap(folderPath);
                    if (m.Name == "Unnamed" && !File.Exists(folderPath))
                    {
                        m = new SMap(filename);
                    }
                }
                else
                {
                    string resourceName = "Maps/" + filename;
                    m = new SMap(resourceName);
                }
            }
            // Reached only when both MapFileName and defaultMapName are empty. SMap is then built
            // from that empty default name.
            if (m == null)
            {
                m = new SMap(defaultMapName);
            }
            SMap.SetCurrent(m);
        }

        /// <summary>
        /// The lookup order is: the scenario folder, tried only when a custom image is set; then
        /// StreamingAssets/FrontEnd/Low_Resolution. For example, "Islands" becomes "Islands.png"
        /// and is tried as scenarioFolder/Islands.png, then
        /// StreamingAssets/FrontEnd/Low_Resolution/Islands.png. Otherwise the default
        /// OE_FE_Map_01.png path is returned without checking that it exists.
        /// </summary>
        public string GetFactionSelectionImageFilePath(string scenarioFolder)
        {
            string fileName = FactionSelectionImage;
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "OE_FE_Map_01";
            }
            // Path.ChangeExtension replaces any extension the configured name carries. For
            // example, "Islands.jpg" becomes "Islands.png".
            fileName = Path.ChangeExtension(fileName, "png");

            if (!string.IsNullOrEmpty(scenarioFolder) && !string.IsNullOrEmpty(FactionSelectionImage))
            {
                string alternate = Path.Combine(scenarioFolder, fileName);
                if (File.Exists(alternate))
                    return alternate;
            }

            string result = Path.Combine(PathConfigManager.StreamingAssetsFolder, "FrontEnd");
            result = Path.Combine(result, "Low_Resolution");
            result = Path.Combine(result, fileName);

            if (File.Exists(result))
            {
                return result;
            }

            result = Path.Combine(PathConfigManager.StreamingAssetsFolder, "FrontEnd");
            result = Path.Combine(result, "Low_Resolution");
            result = Path.Combine(result, "OE_FE_Map_01.png");
            return result;
        }

        #endregion

        #region WriteScenario

        /// <summary>
        /// Any exception while opening or writing is logged and reported as false. The writer is
        /// disposed in finally whether or not the write succeeded.
        /// </summary>
        public bool Save(string path)
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(path);
                WriteData(sw);
            }
            catch
            {
                MyDebug.Error("Scenario", "Error saving scenario to file " + path);
                return false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Dispose();
                }
            }
            return true;
        }

        public void AddExtra(string name, float x, float y)
        {
            // Unlike ReadExtras, this does not check the name. An extra with an empty name is
            // saved but dropped when the file is read back.
            Extra extra = new Extra();
            extra.Name = name;
            extra.Pos = new Vector2(x, y);
            Extras.Add(extra);
        }

        public void AddUnit(Player p, SPos pos, GameUnit gu)
        {
            // The player's faction is first made custom within Factions, so the unit is stored in
            // this scenario's copy rather than in a shared standard faction.
            Faction fac = GetOrCreateCustomFactionForPlayer(p);
            fac.AddUnit(pos, gu);
        }

        public void AddMapResource(MapResource mr, SPos pos)
        {
            PresetResources.Add(new Pair<MapResource, SPos>(mr, pos));
        }

        public void RemoveMapResource(MapResource mr, SPos pos)
        {
            // Every pair whose resource and position both compare equal with == is removed, so
            // duplicates go together.
            PresetResources.RemoveAll(x => x.first == mr && x.second == pos);
        }

        /// <summary>
        /// Name becomes the raw ID. No translation lookup is done, unlike GetNames at load time.
        /// </summary>
        public void ChangeID(string newID)
        {
            ID = newID;
            Name = ID;
        }

        public void ChangeDescription(string newDesc)
        {
            Description = newDesc;
        }

        /// <summary>
        /// This appends the player's faction object as it is, with no check for duplicates.
        /// </summary>
        public void AddFaction(Player p)
        {
            Factions.Add(p.Faction);
        }

        public void AddSettlement(Player p, SPos pos, Settlement set)
        {
            Faction fac = GetOrCreateCustomFactionForPlayer(p);
            fac.AddSettlement(pos, set);
        }

        /// <summary>
        /// Every stored settlement on the same hex as set.Square is removed. As in AddSettlement, a
        /// standard faction is first replaced by a custom copy, even when nothing ends up being
        /// removed.
        /// </summary>
        public void RemoveSettlement(Player p, Settlement set)
        {
            Faction fac = GetOrCreateCustomFactionForPlayer(p);
            fac.Settlements.RemoveAll(x => x.Hex == set.Square);
        }

        #endregion

        #region Interface

        /// <summary>
        /// The order matters. Every player exists before InitAferAllPlayersCreated runs.
        /// Settlements, forces and characters exist before court relationships and initial
        /// relations are set. All settlements exist before their food, trade and unrest passes.
        /// Bandit and rebel players are created with starting era -1.
        /// </summary>
        internal static void CreateAllFactions(Scenario scenario, bool createRebealsAndBandits = true)
        {
            foreach (Faction fac in scenario.Factions)
            {
                CreatePlayerForFaction(fac);
            }

            if(createRebealsAndBandits)
                EnsurePeasantRebelAndBanditFactions(-1);

            foreach (Player player in Player.Players)
            {
                player.InitAferAllPlayersCreated();
            }
            // With fog of war off, every player starts knowing every other player.
            if (!PlayerSettings.Instance.fogOfWar)
            {
                foreach (Player player in Player.Players)
                {
                    player.Relations.MakeAllPlayersKnown();
                }
            }

            foreach (Player player in Player.Players)
            {
                CreateItemsForPlayer(player);
            }

            if (GameData.Current.UseRoyalCourt)
            {
                foreach (Player player in Player.Players)
                {
                    player.Faction.SetCharacterRelationships(player);
                }
            }

            foreach(Player player in Player.Players)
            {
                player.Faction.SetInitialRelations(player);
            }

            foreach (Settlement settlement in Settlement.Settlements)
            {

                settlement.PopManager.UpdateFoodProductionHexes();
                settlement.TradeManager.CheckNewOutgoingRoutes();
                settlement.TradeManager.OnResourceAcquired();
            }
            UnrestManager.UpdateAll();
        }

        /// <summary>
        /// A player that already has a faction with the same ID is reused rather than duplicated.
        /// The era, technology, capability, exploration and edict setup below runs for reused and
        /// new players alike.
        /// </summary>
        internal static Player CreatePlayerForFaction(Faction f)
        {
            Player result = Player.Players.Find(x => x.Faction.ID == f.ID);
            if (result == null)
            {
                // The cast wraps values above int.MaxValue to negatives in the default unchecked
                // context. The player seed therefore can be negative.
                uint rand = GameController.GameRandom.Next();
                result = new Player(f, (int)rand);
                // A faction with settlements or forces starts active, and one with neither is
                // eliminated. A bandit faction with nothing keeps whatever state the Player
                // constructor gave it.
                if (f.Settlements.Count != 0 || f.Forces.Count != 0)
                {
                    result.SetActive();
                }
                else if (!f.IsBandit)
                {
                    result.SetEliminated();
                }
            }

            result.CurrentEra = f.StartingEra;

            List<Technology> techs = f.GetTechForEra(result, f.StartingEra);
            foreach (Technology tech in techs)
            {
                // Technologies the player already holds are skipped, so a reused player does not
                // get them added twice.
                if (!result.TechManager.HasTechnology(tech))
                {
                    result.TechManager.AddTechnology(tech, TechManager.InventionRecord.InventionMethod.Start);
                }
            }

            result.Capabilities.AddList(f.Capabilities);

            f.SetExploredLocations(result);

            f.IssueStartingEdicts(result);

            return result;
        }

        /// <summary>
        /// Settlements are created first, so a garrisoned force below can find the settlement on
        /// its square. The first settlement created becomes capital when the player has none. Each
        /// settlement and each force reveals the area around it in that player's knowledge.
        /// </summary>
        internal static void CreateItemsForPlayer(Player player)
        {
            Faction f = player.Faction;

            foreach (Faction.FacSettlement fs in f.Settlements)
            {
                Settlement set = fs.Create(player);
                NameSet.MarkUsedIfName(set.Name);
                if (player.Capital == null)
                {
                    player.ChangeCapital(set);
                }
                player.Knowledge.SetExploredRegion(set.Square, SettlementRules.SettlementVisionRadius);
            }

            foreach (Faction.Force ff in f.Forces)
            {
                UnitStack us = ff.Create(player);
                // Forces whose creation yields no stack are skipped entirely.
                if (us == null)
                    continue;

                us.Player.Knowledge.SetExploredRegion(us.LastMapPos, us.GetVisionRadius());

                // A garrisoned stack that contains a TravellingHorde unit can turn its settlement
                // into a horde settlement. The first such unit found is used for the conversion.
                if (us.InGarrison)
                {
                    if (us.Units.Exists(x => x.UnitType.Has(CapabilityType.TravellingHorde)))
                    {
                        Settlement set = Settlement.Map.Get(us.LastMapPos);

                        if (HordeSettlement.CanConvertToHordeSettlement(set))
                        {
                            GameUnit unit = us.Units.Find(x => x.UnitType.Has(CapabilityType.TravellingHorde));
                            HordeSettlement.ConvertToHordeSettlement(set, unit);
                        }
                    }
                }
            }

            foreach (Faction.FacCourtCharacter chars in f.CourtCharacters)
            {
                // Reserve characters are not created; they are handed to ReserveCharacterManager
                // for this player instead.
                if (!chars.ReserveCharacter)
                {
                    chars.Create(player);
                }
                else
                {
                    ReserveCharacterManager.AddReserveCharacter(player, chars);
                }
            }
        }

        /// <summary>
        /// At most one bandit player is added: the first base faction marked IsBandit, and only
        /// when no bandit player exists. When no rebel player exists, every base faction marked
        /// IsPeasantRebel gets a player. Each new player also receives those default edicts for the
        /// era whose static requirements it meets.
        /// </summary>
        internal static void EnsurePeasantRebelAndBanditFactions(int startingEra)
        {
            List<Edict> edicts = Edict.GetDefaultEdictsForStartingEra(startingEra);

            if (!Player.Players.Exists(x => x.Faction.IsBandit))
            {
                Faction baf = Faction.BaseFactions.Find(x => x.IsBandit);
                // The faction is a fresh copy of the base faction under the same ID, so the era
                // change below does not touch the shared base object.
                Faction f = new Faction(baf, baf.ID);
                f.StartingEra = startingEra;
                Player p = CreatePlayerForFaction(f);

                foreach (Edict e in edicts)
                {
                    if (e.StaticRequirements.Met(p))
                    {
                        p.Edicts.AddStartingEdict(e);
                    }
                }
            }

            if (!Player.Players.Exists(x => x.Faction.IsPeasantRebel))
            {
                foreach (Faction pfac in Faction.BaseFactions)
                {
                    if (pfac.IsPeasantRebel)
                    {
                        Faction f = new Faction(pfac, pfac.ID);
                        f.StartingEra = startingEra;
                        Player p = CreatePlayerForFaction(f);

                        foreach (Edict e in edicts)
                        {
                            if (e.StaticRequirements.Met(p))
                            {
                                p.Edicts.AddStartingEdict(e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Preset resources are placed in every case. Random ones are added only in game, never in
        /// the editor, and only when RandomResources is set.
        /// </summary>
        internal void CreateResources(bool forEditor)
        {
            foreach (Pair<MapResource, SPos> item in PresetResources)
            {
                MapResourceInstance.Add(item.second, item.first);
            }

            if (RandomResources && !forEditor)
            {
                MapResourceInstance.GenerateRandom();
            }
        }

        internal void RemoveFaction(Faction facToDelete)
        {
            // Factions are matched by ID, so every entry sharing that ID is removed. The remaining
            // factions are then told to forget it.
            Factions.RemoveAll(x => x.ID == facToDelete.ID);

            foreach (Faction f in Factions)
            {
                f.ForgetFaction(facToDelete);
            }
        }

        #endregion

        #region ReadDataFromFile

        /// <summary>
        /// Non-element nodes such as text or comments are skipped. Unknown elements are reported
        /// and reading continues. Factions are appended in file order, and that order is what
        /// WriteData later writes back.
        /// </summary>
        void ReadData(IXMLNode xr)
        {
            foreach (IXMLNode child in xr.Children)
            {
                if (child.type != XMLNodeType.Element)
                    continue;

                switch (child.value)
                {
                    case "Description":
                        if (child.Children != null)
                        {
                            // Only the first text child is used, trimmed. If several Description
                            // elements appear, the last one wins.
                            IXMLNode text = child.Children.Find(x => x.type == XMLNodeType.Text);
                            if (text != null)
                            {
                                Description = text.value.Trim();
                            }
                        }
                        break;
                    case "Game":
                        ReadGame(child);
                        break;
                    case "Rules":
                        ReadRules(child);
                        break;
                    case "Scripting":
                        ReadScripting(child);
                        break;
                    case "Map":
                        ReadMap(child);
                        break;
                    case "MapResource":
                        ReadMapResource(child);
                        break;
                    case "RandomMap":
                        ReadRandomMap(child);
                        break;
                    case "Extras":
                        ReadExtras(child);
                        break;
                    case "StandardFaction":
                        ReadStandardFaction(child);
                        break;
                    case "CustomFaction":
                        ReadCustomFaction(child);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(child, "Scenario " + ID);
                        break;
                }
            }
        }

        void ReadGame(IXMLNode xr)
        {
            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    // This replaces the file-derived ID before GetNames runs, so translations are
                    // keyed by this value. Error messages for later attributes also use it.
                    case "ID":
                        ID = atr.value;
                        break;
                    case "ShowSetupScreen":
                        // bool.Parse accepts only "true" or "false", in any case. Any other value
                        // throws, which aborts the constructor, and ReadDataFromString then
                        // returns null.
                        ShowSetupScreen = bool.Parse(atr.value);
                        break;
                    case "ShowFactionStats":
                        ShowFactionStats = bool.Parse(atr.value);
                        break;
                    case "Tutorial":
                        Tutorial = bool.Parse(atr.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/Game " + ID);
                        break;
                }
            }

            foreach (IXMLNode child in xr.Children)
            {
                if (child.type != XMLNodeType.Element)
                    continue;
                switch (child.value)
                {
                    case "StartCameraLookAt":
                        CameraLookAt = new StartCameraLookAt(child);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(child, "Scenario/Game " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// A malformed number or bool in any of these attributes throws. That exception makes the
        /// whole scenario load return null.
        /// </summary>
        void ReadRules(IXMLNode xr)
        {
            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    case "CanWinByDomination":
                        CanWinByDomination = bool.Parse(atr.value);
                        break;
                    case "CanWinByCulturalVictory":
                        CanWinByCulturalVictory = bool.Parse(atr.value);
                        break;
                    case "CanWinBySOH":
                        CanWinBySOH = bool.Parse(atr.value);
                        break;
                    case "CanWinByPoints":
                        CanWinByPoints = bool.Parse(atr.value);
                        break;
                    case "TurnLimit":
                        TurnLimit = int.Parse(atr.value);
                        break;
                    case "ResearchRate":
                        ResearchRate = XmlHelper.ParseFloat(atr.value);
                        break;
                    case "GrowthRate":
                        GrowthRate = XmlHelper.ParseFloat(atr.value);
                        break;
                    case "WeeksPerTurn":
                        WeeksPerTurn = int.Parse(atr.value);
                        break;
                    case "MaxTurnForRandomBandits":
                        MaxTurnForRandomBandits = int.Parse(atr.value);
                        break;
                    case "SeasonalCycle":
                        SeasonalCycle = atr.value;
                        break;
                    case "UseRoyalCourt":
                        UseRoyalCourt = bool.Parse(atr.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/Rules " + ID);
                        break;
                }
            }
        }

        void ReadScripting(IXMLNode xr)
        {
            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    case "File":
                        ScriptFileName = atr.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/Scripting " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// FactionSelectionImage can only be read from Map, and WriteData only writes it there. It
        /// is therefore not saved for a random-map scenario.
        /// </summary>
        void ReadMap(IXMLNode xr)
        {
            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    case "FileName":
                        MapFileName = atr.value;
                        break;
                    case "RandomResources":
                        RandomResources = bool.Parse(atr.value);
                        break;
                    case "FactionSelectionImage":
                        FactionSelectionImage = atr.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/Map " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// This does not clear MapFileName. If a Map element also supplies a name, the scenario
        /// still counts as a fixed map.
        /// </summary>
        void ReadRandomMap(IXMLNode xr)
        {
            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    case "Width":
                        MapWidth = int.Parse(atr.value);
                        break;
                    case "Height":
                        MapHeight = int.Parse(atr.value);
                        break;
                    case "RandomResources":
                        RandomResources = bool.Parse(atr.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/RandomMap " + ID);
                        break;
                }
            }
        }

        void ReadMapResource(IXMLNode xr)
        {
            int x = 0;
            int y = 0;
            // This local shadows the ID property, which is why the error message uses this.ID.
            string ID = string.Empty;

            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    case "X":
                        x = int.Parse(atr.value);
                        break;
                    case "Y":
                        y = int.Parse(atr.value);
                        break;
                    case "Type":
                        ID = atr.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/MapResource " + this.ID);
                        break;
                }
            }

            // X or Y default to 0 when missing. An unknown Type yields a null MapResource, and the
            // entry is then skipped with no report from this method.
            MapResource mr = MapResource.GetFromID(ID);
            if (mr != null)
            {
                SPos pos = new SPos(x, y);
                PresetResources.Add(new Pair<MapResource, SPos>(mr, pos));
            }
        }

        void ReadStandardFaction(IXMLNode xr)
        {
            foreach (XMLAttribute atr in xr.Attributes)
            {
                switch (atr.name)
                {
                    case "Name":
                        // The shared standard faction object is stored, not a copy. Editor changes
                        // go through GetOrCreateCustomFactionForPlayer, which swaps in a copy
                        // before modifying.
                        Faction f = Faction.GetFromID(atr.value);
                        if (f == null)
                        {
                            XmlErrorHelper.UnknownReference(atr.value, "Faction", "Scenario");
                            // This continue applies to the attribute loop, so an unknown faction
                            // name is skipped and the remaining attributes are still read.
                            continue;
                        }

                        Factions.Add(f);

                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(atr, "Scenario " + ID);
                        break;
                }
            }
        }

        void ReadExtras(IXMLNode xr)
        {
            // The child element's name is not checked, so any element is accepted. WriteData
            // writes "Item".
            foreach (IXMLNode child in xr.Children)
            {
                if (child.type != XMLNodeType.Element)
                    continue;
                Extra extra = new Extra();
                foreach (XMLAttribute atr in child.Attributes)
                {
                    switch (atr.name)
                    {
                        case "Name":
                            extra.Name = atr.value;
                            break;
                        case "x":
                            float x = XmlHelper.ParseFloat(atr.value);
                            // x and y each update one component and keep the other. An attribute
                            // that is missing leaves that component at 0.
                            extra.Pos = new Vector2(x, extra.Pos.y);
                            break;
                        case "y":
                            float y = XmlHelper.ParseFloat(atr.value);
                            extra.Pos = new Vector2(extra.Pos.x, y);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(atr, "Scenario/Extras " + ID);
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(extra.Name))
                {
                    Extras.Add(extra);
                }
            }
        }

        void ReadCustomFaction(IXMLNode xr)
        {
            Faction f = null;
            // Errors inside a custom faction are caught here, so only that faction is lost. Errors
            // in other elements abort the whole scenario.
            try
            {
                f = new Faction(xr);
            }
            catch (Exception e)
            {
                XmlErrorHelper.Exception(e, "Custom Faction");
            }

            if (f != null)
            {
                Factions.Add(f);
            }
        }

        /// <summary>
        /// For example, with ID "Foo", Name is the "Foo SCName" translation or else "Foo".
        /// Description is the "Foo SCDesc" translation if there is one, otherwise the XML text,
        /// otherwise "Description Missing".
        /// </summary>
        void GetNames()
        {
            Name = TextManager.TranslateNoError(ID + " SCName");
            if (Name == null)
            {
                Name = ID;
            }

            string desc = TextManager.TranslateNoError(ID + " SCDesc");
            if (desc != null)
            {
                Description = desc;
            }
            if (Description == null)
            {
                Description = "Description Missing";
            }
        }

        /// <summary>
        /// This does not reset Tutorial, WeeksPerTurn, MapFileName, ScriptFileName or
        /// FactionSelectionImage. Those keep their field defaults unless the XML sets them. The
        /// lists are created here and nowhere else in this class.
        /// </summary>
        void SetDefaultData()
        {
            ShowSetupScreen = true;
            ShowFactionStats = false;
            CanWinByDomination = true;
            CanWinByCulturalVictory = true;
            CanWinBySOH = true;
            CanWinByPoints = true;
            CameraLookAt = null;
            float defValue = 1.0f;
            GrowthRate = ResearchRate = defValue;
            SeasonalCycle = null;
            TurnLimit = 300;
            MaxTurnForRandomBandits = 0;
            RandomResources = true;
            UseRoyalCourt = true;

            Extras = new List<Extra>();
            Factions = new List<Faction>();
            MapWidth = MapHeight = 100;
            PresetResources = new List<Pair<MapResource, SPos>>();
        }

        #endregion

        #region WriteToFile

        /// <summary>
        /// Writes the same element and attribute names that ReadData and its helpers accept, so a
        /// saved file loads back into equal settings. The exceptions are defaults that are omitted,
        /// and Description, which is trimmed when it is read.
        /// </summary>
        void WriteData(StreamWriter sw)
        {
            XmlHelper.WriteHeader(sw, "Scenario", "OrientalEmpires", "OrientalEmpires Scenario.xsd");

            if (!string.IsNullOrEmpty(Description))
            {
                XmlHelper.OpenElementLine(sw, "Description");
                sw.WriteLine(Description);
                XmlHelper.CloseElement(sw, "Description");
            }

            XmlHelper.OpenElement(sw, "Game");
            XmlHelper.WriteAttribute(sw, "ID", ID);
            XmlHelper.WriteAttribute(sw, "ShowSetupScreen", ShowSetupScreen);
            XmlHelper.WriteAttribute(sw, "ShowFactionStats", ShowFactionStats);
            XmlHelper.WriteAttribute(sw, "Tutorial", Tutorial);
            XmlHelper.EndOpenElement(sw);

            if (CameraLookAt != null)
            {
                CameraLookAt.WriteXml(sw);
            }

            XmlHelper.CloseElement(sw, "Game");

            XmlHelper.OpenElement(sw, "Rules");
            XmlHelper.WriteAttribute(sw, "CanWinByDomination", CanWinByDomination);
            XmlHelper.WriteAttribute(sw, "CanWinByCulturalVictory", CanWinByCulturalVictory);
            XmlHelper.WriteAttribute(sw, "CanWinBySOH", CanWinBySOH);
            XmlHelper.WriteAttribute(sw, "CanWinByPoints", CanWinByPoints);
            XmlHelper.WriteAttribute(sw, "TurnLimit", TurnLimit);
            XmlHelper.WriteAttribute(sw, "ResearchRate", ResearchRate);
            // The attribute is left out at 1.0 because SetDefaultData restores that value on load.
            if (GrowthRate != 1.0f)
            {
                XmlHelper.WriteAttribute(sw, "GrowthRate", GrowthRate);
            }

            XmlHelper.WriteAttribute(sw, "WeeksPerTurn", WeeksPerTurn);
            if (SeasonalCycle != null)
                XmlHelper.WriteAttribute(sw, "SeasonalCycle", SeasonalCycle);
            XmlHelper.WriteAttribute(sw, "MaxTurnForRandomBandits", MaxTurnForRandomBandits);
            XmlHelper.WriteAttribute(sw, "UseRoyalCourt", UseRoyalCourt);
            XmlHelper.CloseElement(sw);

            if (ScriptFileName != null)
            {
                XmlHelper.OpenElement(sw, "Scripting");
                XmlHelper.WriteAttribute(sw, "File", ScriptFileName);
                XmlHelper.CloseElement(sw);
            }

            // Exactly one of RandomMap or Map is written, chosen by whether MapFileName is empty.
            if (RandomMap)
            {
                XmlHelper.OpenElement(sw, "RandomMap");
                XmlHelper.WriteAttribute(sw, "Width", MapWidth);
                XmlHelper.WriteAttribute(sw, "Height", MapHeight);
                XmlHelper.WriteAttribute(sw, "RandomResources", RandomResources);
                XmlHelper.CloseElement(sw);
            }
            else
            {
                XmlHelper.OpenElement(sw, "Map");
                XmlHelper.WriteAttribute(sw, "FileName", MapFileName);
                XmlHelper.WriteAttribute(sw, "RandomResources", RandomResources);
                XmlHelper.WriteAttribute(sw, "FactionSelectionImage", FactionSelectionImage);
                XmlHelper.CloseElement(sw);
            }

            foreach (Pair<MapResource, SPos> pair in PresetResources)
            {
                XmlHelper.OpenElement(sw, "MapResource");
                XmlHelper.WriteAttribute(sw, "Type", pair.first.ID);
                XmlHelper.WriteAttribute(sw, "X", pair.second.X);
                XmlHelper.WriteAttribute(sw, "Y", pair.second.Y);
                XmlHelper.CloseElement(sw);
            }

            if (Extras.Count != 0)
            {
                XmlHelper.OpenElementLine(sw, "Extras");
                foreach (Extra extra in Extras)
                {
                    XmlHelper.OpenElement(sw, "Item");
                    XmlHelper.WriteAttribute(sw, "Name", extra.Name);
                    XmlHelper.WriteAttribute(sw, "x", extra.Pos.x);
                    XmlHelper.WriteAttribute(sw, "y", extra.Pos.y);
                    XmlHelper.CloseElement(sw);
                }
                XmlHelper.CloseElement(sw, "Extras");
            }



            foreach (Faction f in Factions)
            {
                if (f.Standard)
                {
                    // Standard bandit and peasant-rebel factions are not saved.
                    // EnsurePeasantRebelAndBanditFactions recreates them when a game starts.
                    // Custom versions of them are still written by the branch below.
                    if (f.IsPeasantRebel || f.IsBandit)
                    {
                        continue;
                    }
                    XmlHelper.OpenElement(sw, "StandardFaction");
                    XmlHelper.WriteAttribute(sw, "Name", f.ID);
                    XmlHelper.CloseElement(sw);
                }
                else
                {
                    f.WriteCustomFaction(sw, "CustomFaction");
                }
            }

            XmlHelper.CloseElement(sw, "Scenario");
        }

        /// <summary>
        /// The lookup order is: the player's own faction object, then a scenario faction BasedOn
        /// that faction's ID, then the player's faction appended as new. A standard result is then
        /// replaced at the same list index by a new Faction built from the player's faction, which
        /// keeps the saved order. The player's own Faction reference stays as it was; only this
        /// list points at the copy.
        /// </summary>
        Faction GetOrCreateCustomFactionForPlayer(Player p)
        {
            Faction fac = null;
            if (Factions.Contains(p.Faction))
            {
                fac = p.Faction;
            }
            else
            {
                fac = Factions.Find(x => x.BasedOn == p.Faction.ID);
                if (fac == null)
                {
                    Factions.Add(p.Faction);
                    fac = p.Faction;
                }
            }

            if (fac.Standard)
            {
                Faction custom = new Faction(p.Faction, p.Faction.ID);
                int index = Factions.IndexOf(fac);
                Factions[index] = custom;
                fac = custom;
            }
            return fac;
        }

        /// <summary>
        /// A named free position stored as floats. WriteData saves it as an Item element with
        /// lowercase x and y attributes.
        /// </summary>
        public class Extra
        {
            public string Name;
            public Vector2 Pos;
        }

        #endregion

        #region StartCameraLookAt
        /// <summary>
        /// Distance and Facing are floats but are read with int.Parse and written with an int cast.
        /// For example, a Distance of 12.7 set in code is saved as 12. Missing or malformed
        /// attributes throw out of ReadGame and fail the scenario load.
        /// </summary>
        public class StartCameraLookAt
        {
            public SPos TargetSquare;
            public float Distance;
            public float Facing;
            

            public StartCameraLookAt(IXMLNode xr)
            {
                int x = int.Parse(XmlHelper.GetAttributeValue(xr, "X"));
                int y = int.Parse(XmlHelper.GetAttributeValue(xr, "Y"));
                TargetSquare = new SPos(x, y);
                Distance = int.Parse(XmlHelper.GetAttributeValue(xr, "Dist"));
                Facing = int.Parse(XmlHelper.GetAttributeValue(xr, "Facing"));
            }

            public void WriteXml(StreamWriter sw)
            {
                XmlHelper.OpenElement(sw, "StartCameraLookAt");
                XmlHelper.WriteAttribute(sw, "X", TargetSquare.X);
                XmlHelper.WriteAttribute(sw, "Y", TargetSquare.Y);
                XmlHelper.WriteAttribute(sw, "Dist", (int)Distance);
                XmlHelper.WriteAttribute(sw, "Facing", (int)Facing);
                XmlHelper.CloseElement(sw);
            }
        }
        #endregion
    }
}
