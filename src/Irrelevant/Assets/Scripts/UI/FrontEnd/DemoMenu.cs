using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    /// <summary>
    /// The short front end of a demo build: play the demo map (or the test scenario, when one
    /// is set up), or go on to the full main menu.
    /// </summary>
    internal class DemoMenu : MonoBehaviour
    {
        private static DemoMenu instance;
        private ScenarioTest scenarioTest;
        private string mapPath;
        private SeasonType startSeason;

        public static void Open(ScenarioTest scenarioTest, string mapPath, SeasonType startSeason)
        {
            if (instance == null)
                instance = new GameObject("DemoMenu").AddComponent<DemoMenu>();
            instance.scenarioTest = scenarioTest;
            instance.mapPath = mapPath;
            instance.startSeason = startSeason;
            instance.enabled = true;
            SoundManager.StartSetIfNotPlaying("OpenningMenu", string.Empty, true);
        }

        public static void Close()
        {
            if (instance != null)
                instance.enabled = false;
        }

        /// <summary>
        /// Starts the demo game: the test scenario when it asks for one, else a custom game on the
        /// demo map.
        /// </summary>
        public static void Play()
        {
            DemoMenu m = instance;
            Close();
            UIManager.MapDisplayEnabled = true;
            if (m.scenarioTest != null && m.scenarioTest.LoadScenario && !string.IsNullOrEmpty(m.scenarioTest.scenario))
            {
                m.scenarioTest.LoadFromScenario(m.mapPath, m.startSeason);
            }
            else
            {
                SMap.SetCurrent(new SMap(m.mapPath));
                GameWorldController.InitForNewMap(m.startSeason);
                GameWorldController.ClearForNewGame();
                GameWorldController.InitForNewGame();
                GameData.CreateForCustom();
                if (m.scenarioTest != null && m.scenarioTest.enabled)
                    m.scenarioTest.Setup();
            }
            if (Player.Players != null && Player.Players.Count > 0)
                GameController.BeginGame();
            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        public static void OpenMainMenu()
        {
            Close();
            MainMenu.Open();
        }

        void OnGUI()
        {
            Rect r = new Rect(Screen.width / 2 - 100, Screen.height / 2 - 40, 200, 30);
            if (GUI.Button(r, "Play"))
                Play();
            r.y += 40;
            if (GUI.Button(r, "Main Menu"))
                OpenMainMenu();
        }
    }
}
