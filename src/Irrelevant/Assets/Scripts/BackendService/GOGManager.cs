/*
 * Connects the game to the GOG Galaxy SDK. Initialize starts the SDK, registers four listeners,
 * records installed DLC and starts sign-in, and after that Update must run every frame to pump SDK
 * events through ProcessData. The listeners write back into the shared static flags SignedIn,
 * LoggedOn and StatsRetrieved. Update reads those flags to request the player's stats once logged
 * on and to flush a store requested through StoreStatsAndAchievements. When retrieval succeeds,
 * achievement state from the service is copied onto the game's Achievement objects, and
 * OnApplicationQuit unregisters the same listeners and shuts the SDK down.
 */
using Galaxy.Api;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.BackendService
{
    static class GOGManager
    {
        private static string appID = "YOUR_APP_ID";
        /// <summary>
        /// Client ID and secret are the credentials passed into InitParams by Initialize.
        /// </summary>
        private static string clientID = "YOUR_CLIENT_ID";
        private static string clientSecret = "YOUR_CLIENT_SECRET";
        private static string ticketPrivateKey = "YOUR_TICKET_PRIVATE_KEY";
        private static string serverkey = "YOUR_SERVER_KEY";

        /// <summary>
        /// Product IDs queried with IsDlcInstalled during Initialize; each installed one adds its
        /// display name to AvailableDLC.
        /// </summary>
        private static ulong GenghisAppID = 1532691380;
        private static ulong ThreeKingdomsAppID = 1638853827;

        /// <summary>
        /// Written by the auth and operational-state listeners. SignedIn can be true while LoggedOn
        /// is false, and in that case Update stores stats without retrieving them first.
        /// </summary>
        public static bool SignedIn;
        public static bool LoggedOn;
        /// <summary>
        /// Stays false if GalaxyInstance.Init throws, which makes Update do nothing.
        /// </summary>
        public static bool Initialized;
        public static bool StatsRetrieved;
        public static GalaxyID PlayerID;

        private static GalaxyAuthListener authListener;
        private static GalaxyOpStateListener opStateListener;
        private static GalaxyStatsAndAchievementsRetrievalListener statsRetrievalListener;
        private static GalaxyAchievementsListener achievementListener;

        /// <summary>
        /// Set by StoreStatsAndAchievements and cleared by Update just before it asks the SDK to
        /// store, so several requests made between frames collapse into one store.
        /// </summary>
        private static bool needToSaveStats;

        /// <summary>
        /// Filled only in Initialize, so DLC installed while the game runs is not seen by HasDLC.
        /// </summary>
        private static List<string> AvailableDLC = new List<string>();

        public static void Initialize()
        {
            // If Init throws, the method returns before any listener is registered or sign-in is
            // started, leaving Initialized false.
            try
            {
                InitParams initParams = new InitParams(clientID, clientSecret, GetGalaxyPeerDLLPath());
                GalaxyInstance.Init(initParams);
                Initialized = true;
            }
            catch (Exception exception)
            {
                MyDebug.Error("Progress", "Exception thrown initializing GOG\n" + exception);
                return;
            }

            // Listeners are registered before SignIn so that the sign-in outcome, delivered later
            // through ProcessData, has a receiver.
            authListener = new GalaxyAuthListener();
            GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerAuth.GetListenerType(), authListener);

            opStateListener = new GalaxyOpStateListener();
            GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerOperationalStateChange.GetListenerType(), opStateListener);

            statsRetrievalListener = new GalaxyStatsAndAchievementsRetrievalListener();
            GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve.GetListenerType(), statsRetrievalListener);

            achievementListener = new GalaxyAchievementsListener();
            GalaxyInstance.ListenerRegistrar().Register(GalaxyTypeAwareListenerStatsAndAchievementsStore.GetListenerType(), achievementListener);

            if (GalaxyInstance.Apps().IsDlcInstalled(GenghisAppID))
            {
                AvailableDLC.Add("Genghis");
            }

            if (GalaxyInstance.Apps().IsDlcInstalled(ThreeKingdomsAppID))
            {
                AvailableDLC.Add("Three Kingdoms");
            }

            GalaxyInstance.User().SignIn();
        }

        /// <summary>
        /// Must be called every frame after Initialize. ProcessData dispatches queued SDK events to
        /// the listeners, so none of the flags change without it.
        /// </summary>
        public static void Update()
        {
            if (Initialized)
            {
                GalaxyInstance.ProcessData();

                // Retrieval has priority: while logged on with stats not yet retrieved, a pending
                // store waits, because the else branch needs StatsRetrieved or an offline session.
                // Example: calling StoreStatsAndAchievements during retrieval leaves
                // needToSaveStats true until the success callback sets StatsRetrieved, and the
                // next frame stores. A failed retrieval clears RetrievalInProgress, so the next
                // frame requests again.
                if (LoggedOn && !StatsRetrieved && !GalaxyStatsAndAchievementsRetrievalListener.RetrievalInProgress)
                {
                    GalaxyStatsAndAchievementsRetrievalListener.RetrievalInProgress = true;
                    GalaxyInstance.Stats().RequestUserStatsAndAchievements();
                }
                else if(SignedIn && needToSaveStats && (StatsRetrieved || !LoggedOn))
                {
                    // Cleared before the call; a failed store is only logged by
                    // GalaxyAchievementsListener and does not set the flag again.
                    needToSaveStats = false;
                    GalaxyInstance.Stats().StoreStatsAndAchievements();
                }
            }
        }

        /// <summary>
        /// First removes the lobby interface's callbacks, then unregisters the same four listener
        /// instances Initialize registered, disposes the registrar and shuts the SDK down.
        /// </summary>
        public static void OnApplicationQuit()
        {
            GOGLobbyInterface.UnregisterCallbacks();
            GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerAuth.GetListenerType(), authListener);
            GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerOperationalStateChange.GetListenerType(), opStateListener);
            GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerUserStatsAndAchievementsRetrieve.GetListenerType(), statsRetrievalListener);
            GalaxyInstance.ListenerRegistrar().Unregister(GalaxyTypeAwareListenerStatsAndAchievementsStore.GetListenerType(), achievementListener);

            GalaxyInstance.ListenerRegistrar().Dispose();
            Debug.Log("about to call GOG shutdown");
            GalaxyInstance.Shutdown();
        }

        /// <summary>
        /// Only marks the stats as pending; the actual store happens in a later Update once
        /// SignedIn and the retrieval conditions allow it.
        /// </summary>
        public static void StoreStatsAndAchievements()
        {
            needToSaveStats = true;
        }

        /// <summary>
        /// Exact, case-sensitive match against the names added in Initialize, "Genghis" or "Three
        /// Kingdoms".
        /// </summary>
        public static bool HasDLC(string name)
        {
            return AvailableDLC.Contains(name);
        }

        /// <summary>
        /// Returns "." as the peer DLL path handed to InitParams in Initialize.
        /// </summary>
        private static string GetGalaxyPeerDLLPath()
        {
            string fullPath = Path.GetFullPath(UnityEngine.Application.dataPath);
            fullPath = fullPath.Substring(fullPath.LastIndexOf(Path.DirectorySeparatorChar));

            return ".";
        }

        class GalaxyAuthListener : IAuthListener
        {
            /// <summary>
            /// Only logs; SignedIn and LoggedOn keep their previous values.
            /// </summary>
            public override void OnAuthFailure(IAuthListener.FailureReason failureReason)
            {
                MyDebug.Error("GOG", "Auth Failure " + failureReason);
            }

            public override void OnAuthLost()
            {
                MyDebug.Error("GOG", "Auth Lost");
                SignedIn = false;
                LoggedOn = false;
            }

            /// <summary>
            /// Signed in does not imply online. LoggedOn is read from the SDK and may be false, in
            /// which case Update skips retrieval and can store directly.
            /// </summary>
            public override void OnAuthSuccess()
            {
                SignedIn = true;
                LoggedOn = GalaxyInstance.User().IsLoggedOn();
                PlayerID = GalaxyInstance.User().GetGalaxyID();
            }
        }

        class GalaxyOpStateListener : IOperationalStateChangeListener
        {
            /// <summary>
            /// Bit flags within operationalState: a state of 3 sets both SignedIn and LoggedOn, 1
            /// sets SignedIn only, and 0 clears both.
            /// </summary>
            private const uint StateSignedIn = 1u;
            private const uint StateLoggedOn = 2u;

            public override void OnOperationalStateChanged(uint operationalState)
            {
                SignedIn = ((operationalState & StateSignedIn) == StateSignedIn);
                LoggedOn = ((operationalState & StateLoggedOn) == StateLoggedOn);

                // The backend layer is notified only after both flags are updated, so it sees a
                // consistent pair.
                BackEndManager.OnOnlineConnectionChanged();
            }
        }
    }

    /// <summary>
    /// Receives the results of store requests issued by GOGManager.Update; success needs no action.
    /// </summary>
    class GalaxyAchievementsListener : IStatsAndAchievementsStoreListener
    {
        public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason)
        {
            MyDebug.Error("GOG", "Failed to store stats");
        }

        public override void OnUserStatsAndAchievementsStoreSuccess()
        {
        }
    }

    class GalaxyStatsAndAchievementsRetrievalListener : IUserStatsAndAchievementsRetrieveListener
    {
        /// <summary>
        /// Set by GOGManager.Update when it sends a request and cleared by either callback, so at
        /// most one retrieval request is outstanding.
        /// </summary>
        public static bool RetrievalInProgress = false;

        public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
        {
            MyDebug.Error("GOG", "Stats and Achievements retrieval error");
            RetrievalInProgress = false;
        }

        public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID)
        {
            // Set before the loop, so Update stops requesting even if individual achievements
            // below fail.
            GOGManager.StatsRetrieved = true;

            foreach (Achievement achievement in Achievement.Achievements)
            {
                // Each achievement is read in its own try, so one failing ID is logged and the
                // rest are still copied.
                try
                {
                    bool achieved = false;
                    uint unlockTime = 0;
                    // Fills achieved and unlockTime through the ref arguments; only achieved is
                    // copied to the game's Achievement.
                    GalaxyInstance.Stats().GetAchievement(achievement.ID, ref achieved, ref unlockTime);
                    string name = GalaxyInstance.Stats().GetAchievementDisplayName(achievement.ID);
                    string desc = GalaxyInstance.Stats().GetAchievementDescription(achievement.ID);

                    achievement.Achieved = achieved;
                }
                catch (Exception ex)
                {
                    MyDebug.Error("GOG", "Exception thrown retrieving achievements " + ex);
                }
            }

            RetrievalInProgress = false;
        }
    }
}
