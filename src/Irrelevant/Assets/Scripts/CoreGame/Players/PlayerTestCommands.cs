/*
 * Debug console commands let a tester change a player's money, technologies, era, diplomatic
 * standing and human or AI control, show victory or defeat screens, and issue multiplayer cheat
 * orders. RegisterCommands binds each command name and its help text to a handler in
 * CommandManager. Every handler takes the raw argument text, reads tokens from its front with the
 * CommandManager.TryRead helpers, and sets msg to a line of feedback. It returns true when the
 * command ran and false with a reason when an argument is missing or unknown. Several handlers
 * fall back to GameController.CurrentPlayer when no player name can be read.
 */
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    internal static class PlayerTestCommands
    {
        /// <summary>
        /// Must run before any of these commands can be typed. Each call pairs a command name, the
        /// help text shown to the user, and a handler with the shape (string args, out string msg)
        /// returning bool.
        /// </summary>
        public static void RegisterCommands()
        {
            // The handler tries to read a player name first and uses the current player if that
            // fails, so both "AddMoney amount" and "AddMoney player amount" reach the amount read.
            CommandManager.AddCommand("AddMoney", "Add money to current or specified player\nUsage AddMoney amount or AddMoney player amount", CmdAddMoney);
            CommandManager.AddCommand("AddTech", "Add a technology to a player\nUsage AddTech player tech", CmdAddTech);
            CommandManager.AddCommand("AddAllTech", "Adds all technology to a player\nUsage AddTech player", CmdAddAllTech);
            CommandManager.AddCommand("SetEra", "Sets the era for current or specified player. Era is 0, 1 or 2\nUsage SetEra era or SetEra player era", CmdSetEra);
            CommandManager.AddCommand("SetValidCharacterNamesInScenario", "Check all names are valid, changing invalid ones. Save scenario after.\nUsage SetValidCharacterNamesInScenario", CmdSetValidCharacterNamesInScenario);
            CommandManager.AddCommand("DeclareWar", "Make first player declare war on second\nUsage DeclareWar player1 player2", CmdDeclareWar);
            CommandManager.AddCommand("MakePeace", "Make peace between the players\nUsage MakePeace player1 player2", CmdMakePeace);
            CommandManager.AddCommand("MakeNAPact", "Make a non aggression pact between two players\nUsage MakeNAPact player1 player2", CmdMakeNAPact);
            CommandManager.AddCommand("MakeDefensiveAlliance", "Make a defensive alliance between two players\nUsage MakeDefensiveAlliance player1 player2", CmdMakeDefensiveAlliance);
            CommandManager.AddCommand("MakeVassal", "Make first player a vassal of second\nUsage MakeVassal player1 player2", CmdMakeVassal);
            CommandManager.AddCommand("RecognizeEmperor", "Make first player recognize second as emperor\nUsage RecognizeEmperor player1 player2", CmdMakeRecognizeEmperor);
            CommandManager.AddCommand("EmbargoTrade", "Make first player declare a trade embargo against the second\nUsage EmbargoTrade player1 player2", CmdEmbargoTrade);
            CommandManager.AddCommand("Control", "Make player human controlled\nUsage Control player", CmdControl);
            CommandManager.AddCommand("AIControl", "Make player ai controlled. Can be used to make computer play all\nUsage AIControl player", CmdAIControl);
        }

        /// <summary>
        /// Adds one named technology to the named player, or to the current player if no name is
        /// read. Unlike AddAllTech it does not check whether the player already has the technology
        /// or whether its static requirements are met.
        /// </summary>
        private static bool CmdAddTech(string args, out string msg)
        {
            Player player;
            // args is passed by ref, so the reader can hand back the remaining text for the
            // technology read that follows.
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                player = GameController.CurrentPlayer;
            }
            // Covers both a failed name read with no current player and any other null result, so
            // the later Faction access is never reached with null.
            if (player == null)
            {
                msg = "Unknown player";
                return false;
            }

            Technology tech;
            if (!CommandManager.TryReadTechName(ref args, out tech))
            {
                msg = "Unknown technology";
                return false;
            }

            // Recorded with the Invented method, so the technology goes into the player's records
            // as if researched.
            player.TechManager.AddTechnology(tech, TechManager.InventionRecord.InventionMethod.Invented);
            msg = tech.ID + " Added for " + player.Faction.FullName;
            return true;
        }

        /// <summary>
        /// Grants every technology the player lacks and is allowed to have. Here the null check
        /// only runs on the fallback path; a name that is read is used as is.
        /// </summary>
        private static bool CmdAddAllTech(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                player = GameController.CurrentPlayer;
                if (player == null)
                {
                    msg = "Unknown player";
                    return false;
                }
            }

            int count = 0;
            // One pass over Technology.Items. For example, with three unowned techs of which two
            // meet their static requirements, two are added and msg reads "2 Techs added for ...".
            // A second run right after reports 0.
            foreach (Technology tech in Technology.Items)
            {
                // The HasTechnology test keeps owned techs from being added twice and keeps the
                // count to new techs only; StaticRequirements.Met skips techs this player cannot
                // hold.
                if (!player.TechManager.HasTechnology(tech) && tech.StaticRequirements.Met(player))
                {
                    player.TechManager.AddTechnology(tech, TechManager.InventionRecord.InventionMethod.Invented);
                    count++;
                }
            }
            msg = count + " Techs added for " + player.Faction.FullName;
            return true;
        }

        private static bool CmdAddMoney(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                player = GameController.CurrentPlayer;
            }
            if (player == null)
            {
                msg = "Unknown player";
                return false;
            }
            int amount;
            if (!CommandManager.TryReadInt(ref args, out amount))
            {
                msg = "no amount given";
                return false;
            }
            // The money is booked under the Unknown income source.
            player.AddMoney(IncomeSummary.Source.Unknown, amount);
            msg = amount + " added for " + player.Faction.FullName;
            // The HUD is refreshed for the current player even when the money went to someone
            // else, since the money display shows the viewing player.
            CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
            return true;
        }

        private static bool CmdSetEra(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                player = GameController.CurrentPlayer;
            }
            if (player == null)
            {
                msg = "Unknown player";
                return false;
            }
            int arg;
            if (!CommandManager.TryReadInt(ref args, out arg))
            {
                msg = "no era given";
                return false;
            }
            player.CurrentEra = arg;
            // Only the current player's stats are on the HUD, so a change to another player needs
            // no refresh.
            if (player == GameController.CurrentPlayer)
            {
                CreateHUD.UpdateFactionStatsDisplay(player);    
            }
            msg = player.Faction.FullName + " is now in era " + arg;
            return true;
        }

        /// <summary>
        /// Both players are required here, with no fallback to the current player, and the first
        /// player named is the one who declares.
        /// </summary>
        private static bool CmdDeclareWar(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }

            // The war is tagged with the TestAndDebug reason, and null is passed for the second
            // argument.
            player.Relations.DeclareWar(player2, null, Diplomacy.WarRecord.Reason.TestAndDebug);
            msg = player.Faction.FullName + " declares war vs " + player2.Faction.FullName;
            return true;
        }

        private static bool CmdMakePeace(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }

            // Peace is set from the first player's relations toward the second.
            player.Relations.SetAtPeace(player2, true);
            msg = player.Faction.FullName + " makes peace with " + player2.Faction.FullName;
            return true;
        }

        /// <summary>
        /// Diplomatic agreements go through a Negotiation rather than by setting relations
        /// directly: create it between the two players, add a single item, then call
        /// Conclude(true).
        /// </summary>
        private static bool CmdMakeNAPact(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }
            Diplomacy.Negotiation neg = new Diplomacy.Negotiation(player, player2);
            // This constructor takes the term first and the players after; the defensive alliance
            // constructor takes the players first and the term last.
            Diplomacy.NegotiationNonAggression item = new Diplomacy.NegotiationNonAggression(GeneralRules.AgreementTermLong, player, player2);
            neg.AddOfferItem(item);
            neg.Conclude(true);
            msg = player.Faction.FullName + " makes a non aggression agreement with " + player2.Faction.FullName;
            return true;
        }

        private static bool CmdMakeDefensiveAlliance(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }
            Diplomacy.Negotiation neg = new Diplomacy.Negotiation(player, player2);
            Diplomacy.NegotiationDefensiveAlliance item = new Diplomacy.NegotiationDefensiveAlliance(player, player2, GeneralRules.AgreementTermLong);
            // Unlike the other agreement commands, the alliance is added as a demand item rather
            // than an offer item.
            neg.AddDemandItem(item);
            neg.Conclude(true);
            msg = player.Faction.FullName + " makes a defensive alliance with " + player2.Faction.FullName;
            return true;
        }

        /// <summary>
        /// The first player named becomes the vassal and the second the overlord, through the same
        /// one-item negotiation pattern.
        /// </summary>
        private static bool CmdMakeVassal(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }
            Diplomacy.Negotiation neg = new Diplomacy.Negotiation(player, player2);
            Diplomacy.NegotiationBecomeVassal item = new Diplomacy.NegotiationBecomeVassal(player, player2, false);
            neg.AddOfferItem(item);
            neg.Conclude(true);
            msg = player.Faction.FullName + " is now a vassal of " + player2.Faction.FullName;
            return true;
        }

        /// <summary>
        /// The first player named recognizes the second as emperor, again as a single offer item
        /// concluded with true.
        /// </summary>
        private static bool CmdMakeRecognizeEmperor(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }
            Diplomacy.Negotiation neg = new Diplomacy.Negotiation(player, player2);
            Diplomacy.NegotiationRecognizeEmperor item = new Diplomacy.NegotiationRecognizeEmperor(player, player2, false);
            neg.AddOfferItem(item);
            neg.Conclude(true);
            msg = player.Faction.FullName + " recognizes the Emperor " + player2.Faction.FullName;
            return true;
        }

        /// <summary>
        /// The embargo is declared by the first player against the second through a negotiation
        /// holding just this item.
        /// </summary>
        private static bool CmdEmbargoTrade(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            Player player2;
            if (!CommandManager.TryReadPlayerName(ref args, out player2))
            {
                msg = "Unknown player";
                return false;
            }
            Diplomacy.Negotiation neg = new Diplomacy.Negotiation(player, player2);
            Diplomacy.NegotiationTradeEmbargo item = new Diplomacy.NegotiationTradeEmbargo(player, player2);
            neg.AddOfferItem(item);
            neg.Conclude(true);
            msg = player.Faction.FullName + " embargoes trade with " + player2.Faction.FullName;
            return true;
        }

        /// <summary>
        /// Hands the named player to the AI by clearing IsHuman. If the player is already AI
        /// controlled, nothing changes and the command still counts as a success.
        /// </summary>
        private static bool CmdAIControl(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            if (player.IsAI)
            {
                msg = "Player is already AI controlled";
                return true;
            }
            player.IsHuman = false;
            msg = player.Faction.FullName + " set to AI control";
            return true;
        }

        /// <summary>
        /// Makes the named player the human one. Asking for a player who is already human returns
        /// success without touching anyone.
        /// </summary>
        private static bool CmdControl(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                msg = "Unknown player";
                return false;
            }
            if (player.IsHuman)
            {
                msg = "Player is already human controlled";
                return true;
            }
            // Clears IsHuman on every player before setting it on the target, so afterwards the
            // target is the one human-controlled player.
            for (int i = 0; i < Player.Players.Count; i++)
            {
                if (Player.Players[i].IsHuman)
                {
                    Player.Players[i].IsHuman = false;
                }
            }
            player.IsHuman = true;
            // The UI is switched to the new player only during the PlayerTurn phase; in other
            // phases only the control flag changes.
            if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn)
            {
                GameController.SetUIPlayer(player);
            }
            msg = player.Faction.FullName + " set to human control";
            return true;
        }

        /// <summary>
        /// Forces a victory for the named player, or for the current player if none is read. The
        /// first letter of the remaining text picks the type: H for SonOfHeaven, C for Conquest, K
        /// for Culture, P for Points. For example "K" gives a Culture victory.
        /// </summary>
        private static bool CmdShowVictory(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                player = GameController.CurrentPlayer;
            }
            // Trimming lets the letter test ignore leading spaces. StartsWith is case sensitive,
            // so a lower case "k" falls to the error branch.
            args = args.Trim();
            VPCounter.VictoryType victoryType = VPCounter.VictoryType.Points;
            if (args.StartsWith("H")) {           
                victoryType = VPCounter.VictoryType.SonOfHeaven;
            }
            else if (args.StartsWith("C")) {       
                victoryType = VPCounter.VictoryType.Conquest;
            }
            else if (args.StartsWith("K")) {       
                victoryType = VPCounter.VictoryType.Culture;
            }
            else if (args.StartsWith("P")) {       
                victoryType = VPCounter.VictoryType.Points;
            }
            else
            {
                msg = "Victory type must be HPC or K";
                return false;
            }
            // Only the current player gets the player victory screen and the game-won achievement;
            // any other player gets the other-player victory screen. OnGameCompleted runs after
            // either branch.
            if (player == GameController.CurrentPlayer)
            {
                VictoryDefeatScreen.PlayerVictory(victoryType);
                msg = "Player Victory";
                Achievement.OnGameWon(victoryType);
            }
            else
            {
                VictoryDefeatScreen.OtherPlayerVictory(player, victoryType);
                msg = "Forced victory for " + player.Faction.FullName;
            }
            Achievement.OnGameCompleted();
            return true;
        }

        /// <summary>
        /// Shows the elimination screen only when the target is the current player. For anyone else
        /// it just sets a message, and it returns true in both cases.
        /// </summary>
        private static bool CmdShowDefeat(string args, out string msg)
        {
            Player player;
            if (!CommandManager.TryReadPlayerName(ref args, out player))
            {
                player = GameController.CurrentPlayer;
            }

            if (player == GameController.CurrentPlayer)
            {
                VictoryDefeatScreen.PlayerEliminated();
                msg = "Player Eliminated";
            }
            else
            {
                msg = "Message for other player elimiated is not yet implemented";
            }
            return true;
        }

        /// <summary>
        /// For each faction in the current scenario it finds the player owning that faction and
        /// totals the names ForceValidPersonalNames reports as changed. The check is by faction
        /// reference.
        /// </summary>
        private static bool CmdSetValidCharacterNamesInScenario(string args, out string msg)
        {
            int count = 0;
            foreach (Faction faction in Scenario.Current.Factions)
            {
                var f = faction;
                var player = Player.Players.Find(x => x.Faction == f);
                // Stops at the first faction with no matching player and returns false. Names
                // already changed for earlier factions stay changed.
                if (player == null)
                {
                    msg = "Unable to find player for faction " + f.FullName;
                    return false;
                }
                count += player.Faction.ForceValidPersonalNames(player);
            }
            // Zero changes means every name was already valid; otherwise the total goes into the
            // message, as in "Changed 3 Names".
            if (count == 0)
            {
                msg = "All names are valid";
            }
            else
            {
                msg = "Changed " + count + " Names";
            }
            return true;
        }

        /// <summary>
        /// The multiplayer variants always act on the current player and go through
        /// Orders.MPCheatOrder calls instead of changing player state directly.
        /// </summary>
        private static bool CmdMPAddMoney(string args, out string msg)
        {
            Player player = GameController.CurrentPlayer;
            int amount;
            if (!CommandManager.TryReadInt(ref args, out amount))
            {
                msg = "no amount given";
                return false;
            }
            Orders.MPCheatOrderAddMoney(player, amount);
            msg = amount + " added for " + player.Faction.FullName;
            CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
            return true;
        }

        /// <summary>
        /// Unlike CmdAddTech, no player name is read; only the technology name is taken from args.
        /// </summary>
        private static bool CmdMPAddTech(string args, out string msg)
        {
            Player player = GameController.CurrentPlayer;
            if (player == null)
            {
                msg = "Unknown player";
                return false;
            }

            Technology tech;
            if (!CommandManager.TryReadTechName(ref args, out tech))
            {
                msg = "Unknown technology";
                return false;
            }

            Orders.MPCheatOrderAddTech(player, tech);
            msg = tech.ID + " Added for " + player.Faction.FullName;
            return true;
        }

        /// <summary>
        /// Adds a unit of the named type to the stack selected in the UI. It needs a selected
        /// stack, a known unit type and CanAddUnit to allow it before the order is sent.
        /// </summary>
        private static bool CmdMPAddUnit(string args, out string msg)
        {
            UnitStack stack = StackUIManager.SelectedStack;
            if (stack == null)
            {
                msg = "Must select a stack to add unit too";
                return false;
            }

            UnitType type;
            if (!CommandManager.TryReadUnitType(ref args, out type))
            {
                msg = "Unknown unit type";
                return false;
            }

            if (!stack.CanAddUnit(type))
            {
                msg = "Can't add that unit here";
                return false;
            }

            // The order is issued for the current player at the stack's LastMapPos.
            Orders.MPCheatOrderAddUnit(GameController.CurrentPlayer, type, stack.LastMapPos);

            msg = type.ID + " Added";
            return true;
        }
    }
}
