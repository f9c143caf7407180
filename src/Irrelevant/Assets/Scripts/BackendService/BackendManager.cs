/*
 * Picks one online backend (Steam, GOG or WeGame) at startup and routes platform-dependent
 * requests through it. Init tries only the preferred service. If that service's manager reports it
 * is initialized, Init records it in CurrentService and sets a flag so that Update pumps that
 * service on each call. The Get*Interface methods lazily create and cache one wrapper per feature
 * for the current service, while the identity, name, DLC and censoring helpers branch on
 * CurrentService directly. The debug console commands registered here go through the achievement
 * wrapper and mirror each change into the local Achievement list.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Multiplayer;
using Irrelevant.Assets.Scripts.Steamwork.NET;
using Steamworks;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.BackendService
{
    /// <summary>
    /// Keeps all backend state in static fields, so the whole process shares one active service.
    /// </summary>
    static class BackEndManager
    {
        /// <summary>
        /// Each needToUpdate flag is set only by a successful Init for that service and is never
        /// cleared here, so Update keeps pumping that service from then on.
        /// </summary>
        static bool needToUpdateSteam;
        static bool needToUpdateGOG=false;
        static bool needToUpdateWeGame = false;

        public enum Service
        {
            None, Steam, GOG, WeGame
        }

        /// <summary>
        /// Stays None if Init was never called, was given None, or the chosen service failed to
        /// start. Most methods below then fall back to a default: false, "NAME UNKNOWN", an empty
        /// UserID, the unchanged text or a null interface.
        /// </summary>
        public static Service CurrentService = Service.None;

        /// <summary>
        /// Wrappers are cached on the first Get call that can build one. A null result is not
        /// cached, so a later call tries again, for example once GOG reports LoggedOn.
        /// </summary>
        static IAchievementInterface achievementInterface;
        static ILobbyInterface lobbyInterface;
        static IP2PService p2pInterface;
        static IWorkshopInterface workshopInterface;

        public static event System.Action OnlineConnectionStateChanged;

        /// <summary>
        /// Only the preferred service is attempted, and there is no fallback to another one if it
        /// fails to start.
        /// </summary>
        public static void Init(Service preferredService)
        {
            if (preferredService == Service.Steam)
            {
                // Startup goes through SteamHelper, but success is read from
                // SteamManager.Initialized.
                SteamHelper.Initialize();
                if (SteamManager.Initialized)
                {
                    CurrentService = Service.Steam;
                    needToUpdateSteam = true;
                }
            }
            else if (preferredService == Service.GOG)
            {
                GOGManager.Initialize();
                if (GOGManager.Initialized)
                {
                    CurrentService = Service.GOG;
                    needToUpdateGOG = true;
                }
            }
            else if (preferredService == Service.WeGame)
            {
                WeGameManager.Initialize();
                if( WeGameManager.Initialized)
                {
                    CurrentService = Service.WeGame;
                    needToUpdateWeGame = true;
                }
            }

       
        
        }

        /// <summary>
        /// Only GOG and WeGame receive a shutdown call from this method; Steam and None get
        /// nothing.
        /// </summary>
        public static void OnQuit()
        {
            if( CurrentService== Service.GOG)
            {
                GOGManager.OnApplicationQuit();
            }
            else if(CurrentService==Service.WeGame)
            {
                WeGameManager.OnApplicationQuit();
            }
        }

        /// <summary>
        /// P2PManager.Update runs on every call, even when no service is active, and always before
        /// the service-specific pumps.
        /// </summary>
        public static void Update()
        {
            P2PManager.Update();
            if( needToUpdateSteam)
            {
                SteamHelper.Update();
            }
            if( needToUpdateGOG)
            {
                GOGManager.Update();
            }
            if( needToUpdateWeGame)
            {
                WeGameManager.Update();
            }
        }


        /// <summary>
        /// For GOG the wrapper is created only after GOGManager.LoggedOn, not merely Initialized;
        /// Steam and WeGame need only initialization.
        /// </summary>
        public static IAchievementInterface GetAchievementInterface()
        {
            if (achievementInterface == null)
            {
                if (CurrentService == Service.Steam && SteamManager.Initialized)
                {
                    achievementInterface = new SteamAchievementInterface();
                }
                else if (CurrentService == Service.GOG && GOGManager.LoggedOn)
                {
                    achievementInterface = new GOGAchievementInterface();
                }
                else if (CurrentService == Service.WeGame && WeGameManager.Initialized)
                {
                    achievementInterface = new WEGameAchievementInterface();
                }
            }
            return achievementInterface;
        }

        public static ILobbyInterface GetLobbyInterface()
        {
            if (lobbyInterface == null)
            {
                if (CurrentService == Service.Steam && SteamManager.Initialized)
                {
                    lobbyInterface = new SteamLobbyInterface();
                }
                else if (CurrentService == Service.GOG && GOGManager.LoggedOn)
                {
                    lobbyInterface = new GOGLobbyInterface();
                }
                else if( CurrentService==Service.WeGame && WeGameManager.Initialized)
                {
                    lobbyInterface = new WeGameLobbyInterface();
                }
            }
            return lobbyInterface;
        }

        public static IP2PService GetP2PInterface()
        {
            if( p2pInterface==null)
            {
                if (CurrentService == Service.Steam && SteamManager.Initialized)
                {
                    p2pInterface = new SteamP2PInterface();
                }
                else if (CurrentService == Service.GOG && GOGManager.LoggedOn)
                {
                    p2pInterface = new GOGP2PInterface();
                }
                else if( CurrentService==Service.WeGame && WeGameManager.Initialized)
                {
                    p2pInterface = new WeGameP2PInterface();
                }
            }
            return p2pInterface;
        }

        /// <summary>
        /// Only Steam has a workshop wrapper, so on GOG, WeGame or None this returns null.
        /// </summary>
        public static IWorkshopInterface GetWorkshopInterface()
        {
            if( workshopInterface==null)
            {
                if (CurrentService == Service.Steam && SteamManager.Initialized)
				{
					workshopInterface = new SteamWorkshopInterface();
				}
            }
            return workshopInterface;
        }

        public static string GetPersonalName()
        {
            // Each service supplies the display name from its own source: the Steam friends API,
            // the Galaxy friends API, or a name stored on WeGameManager.
            if (CurrentService == Service.Steam)
            {
                return SteamFriends.GetPersonaName();
            }
            else if( CurrentService== Service.GOG)
            {
                return Galaxy.Api.GalaxyInstance.Friends().GetPersonaName();
            }
            else if(CurrentService==Service.WeGame)
            {
                return WeGameManager.PlayerName;
            }
            else
            {
                return "NAME UNKNOWN";
            }
        }

        /// <summary>
        /// Check if this ID matches the one of the local player
        /// </summary>
        public static bool IsLocalPlayer(UserID player)
        {
            // Compares the UserID field that belongs to the active service. For WeGame, PlayerID
            // is cast to rail.RailComparableID so its raw id_ can be compared with GenericId.
            if (CurrentService == Service.Steam)
            {
                return player.SteamID.m_SteamID == SteamHelper.PlayerID.m_SteamID;
            }
            else if (CurrentService == Service.GOG)
            {
                return (player.GalaxyID == GOGManager.PlayerID);
            }
            else if (CurrentService == Service.WeGame)
            {
                return (player.GenericId == ((rail.RailComparableID)WeGameManager.PlayerID).id_);
            }

            return false;
        }

        /// <summary>
        /// Raw 64-bit variant: the GOG ID is converted with ToUint64 and the WeGame ID is unwrapped
        /// to id_, so all three services compare plain ulong values.
        /// </summary>
        public static bool IsLocalPlayer(ulong rawID)
        {
            if (CurrentService == Service.Steam)
            {
                return SteamHelper.PlayerID.m_SteamID == rawID;
            }
            else if (CurrentService == Service.GOG)
            {
                return GOGManager.PlayerID.ToUint64()==rawID;
            }
            else if (CurrentService == Service.WeGame)
            {
                return ((rail.RailComparableID)WeGameManager.PlayerID).id_ == rawID;
            }
            return false;
        }


        /// <summary>
        /// Returns a representation of the Local Player ID depending on the backend service used.
        /// </summary>
        public static UserID GetLocalPlayerID()
        {
            // The WeGame ID is stored as its raw id_ value. With no service, a default-constructed
            // UserID is returned.
            if( CurrentService== Service.Steam)
            {
                return new UserID( SteamHelper.PlayerID);
            }
            else if( CurrentService== Service.GOG)
            {
                return new UserID( GOGManager.PlayerID);
            }
            else if( CurrentService==Service.WeGame)
            {
                return new UserID(((rail.RailComparableID)WeGameManager.PlayerID).id_);
            }
            return new UserID();
        }

        /// <summary>
        /// Check if multiplayer can be used.
        /// </summary>
        public static bool IsMultiplayerAvailable()
        {
            // GOG needs both Initialized and LoggedOn, which matches the condition the interface
            // getters use for GOG.
            if( CurrentService== Service.Steam)
            {
                return SteamManager.Initialized;
            }
            else if( CurrentService == Service.GOG)
            {
                return GOGManager.Initialized && GOGManager.LoggedOn;
            }
            else if (CurrentService == Service.WeGame)
            {
                return WeGameManager.Initialized;
            }
            return false;
        }

        /// <summary>
        /// Called by the backend service when the user goes online/offline
        /// </summary>
        public static void OnOnlineConnectionChanged()
        {
              // The null check keeps the call from throwing when nothing has subscribed.
              if( OnlineConnectionStateChanged!=null)
                {
                    OnlineConnectionStateChanged();
              }
        }


      

        /// <summary>
        /// Some backend services may wish to censor offensive terms in multiplayer games.
        /// Before displaying text retreived from a multiplayer game, pass it through this.
        /// </summary>
        public static string GetCensoredText( string text)
        {
            // Only WeGame filters the text; every other service, including None, returns the input
            // unchanged.
            if( CurrentService==Service.WeGame)
            {
                return WeGameManager.GetCensoredText(text);
            }
            return text;
        }


        public static bool HasDLC( string name)
        {
            // WeGame and None always report false here.
            if( CurrentService== Service.Steam)
            {
                return SteamHelper.HasDLC(name);
            } else if(CurrentService==Service.GOG)
            {
                return GOGManager.HasDLC(name);
            }
            return false;
        }

           /// <summary>
           /// Wires the Cmd handlers below to the debug console.
           /// </summary>
           public static void RegisterCommands()
        {
            // Each handler returns true on success and sets msg to the text the console shows; the
            // help strings use a newline to separate the description from the usage line.
            CommandManager.AddCommand("UnlockAchievement", "Unlock an achievement\nUsage UnlockAchievement id", CmdUnlockAchievement);
            CommandManager.AddCommand("ClearAchievement", "Clear an achievement\nUsage ClearAchievement id", CmdClearAchievement);
            CommandManager.AddCommand("ResetStatsAndAchievements", "Reset all stats and achievements", CmdResetStatsAndAchievements);
            CommandManager.AddCommand("SetStat", "Set a stat\nUsage SetStat statName value", CmdSetStat);
        }

        /// <summary>
        /// Like the other commands, this refuses to run until the wrapper exists and StatsAreValid
        /// is true. The trimmed argument must match an Achievement ID exactly.
        /// </summary>
        static bool CmdUnlockAchievement(string args, out string msg)
        {
            IAchievementInterface iface = GetAchievementInterface();
            if (iface==null || !achievementInterface.StatsAreValid() )
            {
                msg = "Backend Service not initialized";
                return false;
            }

            args = args.Trim();

            Achievement ach = Achievement.GetFromID(args);
            if (ach == null)
            {
                msg = "Unknown achievement";
                return false;
            }

            iface.UnlockAchievement(ach.ID);
            // Mirrors the unlock on the local Achievement object, so local state agrees with the
            // backend call just made.
            ach.Achieved = true;

            msg = "Achievement unlocked";

            return true;
        }

        static bool CmdClearAchievement(string args, out string msg)
        {
            IAchievementInterface iface = GetAchievementInterface();
            if (iface == null || !achievementInterface.StatsAreValid())
            {
                msg = "Backend Service not initialized";
                return false;
            }

            args = args.Trim();

            Achievement ach = Achievement.GetFromID(args);
            if (ach == null)
            {
                msg = "Unknown achievement";
                return false;
            }

            iface.ResetAchievement(ach.ID);
            ach.Achieved = false;
            // Clearing also sets the local Progress back to 0.
            ach.Progress = 0;

            msg = "Achievement cleared";

            return true;
        }


        static bool CmdResetStatsAndAchievements(string args, out string msg)
        {
            IAchievementInterface iface = GetAchievementInterface();
            if (iface == null || !achievementInterface.StatsAreValid())
            {
                msg = "Backend Service not initialized";
                return false;
            }

            // Passes true for includeAchievements, then marks every known local achievement as not
            // achieved.
            iface.ResetStatsAndAchievements(true);

            foreach( var ach in Achievement.Achievements)
            {
                ach.Achieved = false;
            }

            msg = "Achievements and stats reset";

            return true;
        }

        static bool CmdSetStat(string args, out string msg)
        {
            IAchievementInterface iface = GetAchievementInterface();
            if (iface == null || !achievementInterface.StatsAreValid())
            {
                msg = "Backend Service not initialized";
                return false;
            }

            args = args.Trim();
            // Example: the argument " kills 5 " trims to "kills 5" and splits into ["kills", "5"].
            // A double space, as in "kills  5", produces an empty third term, so the length check
            // rejects it.
            var terms = args.Split(' ');

            if (terms.Length != 2)
            {
                msg = "Needs stat name and argument";
                return false;
            }

            string statName = terms[0];
            int value;

            // Accepts signed integers such as "-3"; a value like "5.0" fails and nothing is sent
            // to the backend.
            if (!int.TryParse(terms[1], out value))
            {
                msg = "Invalid value";
                return false;
            }
            
            iface.UpdateStat(statName, value);

            // Every achievement whose ProgressStatName equals this stat gets the same value, so
            // one stat can drive several achievements.
            foreach( var ach in Achievement.Achievements)
            {
                if( ach.ProgressStatName== statName)
                {
                    ach.Progress = value;
                }
            }


            msg = "Stat " + statName + " set to " + value;

            return true;
        }

        /// <summary>
        /// Callback shapes for creating and updating workshop items; this class only declares them.
        /// </summary>
        public delegate void CreateItemCallback(ulong id, bool userNeedsToAcceptTerms);

        public delegate void WorkshopUpdateCompletedCallback(bool ok, ulong itemID);

      }
}
