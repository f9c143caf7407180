using Irrelevant.Assets.Scripts.Debugging;
using Steamworks;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Steamwork.NET
{
    /// <summary>
    /// Keeps the Steam API up for the run: the first query of Initialized creates the one instance,
    /// which initialises the API; each frame it runs the Steam callbacks, and it shuts the API down
    /// on quit.
    /// </summary>
    public class SteamManager : MonoBehaviour
    {
        private static SteamManager instance;
        private bool initialized;

        public static bool Initialized
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("SteamManager");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SteamManager>();
                }
                return instance.initialized;
            }
        }

        void Awake()
        {
            instance = this;
            initialized = SteamAPI.Init();
            if (!initialized)
            {
                MyDebug.Error("Steam", "SteamAPI.Init failed");
            }
        }

        void Update()
        {
            if (initialized)
            {
                SteamAPI.RunCallbacks();
            }
        }

        void OnApplicationQuit()
        {
            if (initialized)
            {
                SteamAPI.Shutdown();
                initialized = false;
            }
        }
    }
}
