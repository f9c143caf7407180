/*
 * Provides the front end's options submenu as a single, lazily created FrontEndOptionBase. Open
 * rebuilds the entry list whenever the screen is not already showing and then switches to
 * FE_Options. The chosen entry opens settings, the map editor or the scenario editor entry screen.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    internal class OptionMenuScreen : FrontEndOptionBase
    {
        /// <summary>
        /// Created on the first Open and then reused, so its panels and handlers are set up only
        /// once.
        /// </summary>
        private static OptionMenuScreen Instance;

        private OptionMenuScreen() : base(UIManager.Screen.FE_Options)
        {
        }

        public static void Open()
        {
            if (Instance == null)
            {
                Instance = new OptionMenuScreen();
            }

            // Entries are filled before the screen switch, because the base class lays out buttons
            // from menuActions when this screen opens. When AppController.UsePRCText is true, the
            // Scenario Editor entry is left out, giving two slots instead of three.
            if (!Instance.open)
            {
                Instance.menuActions.Clear();
                Instance.menuActions.Add(new FrontEndMenuAction(FrontEndMenuAction.Item.Settings,
                    TextManager.Translate("PM Settings"), string.Empty, true));
                Instance.menuActions.Add(new FrontEndMenuAction(FrontEndMenuAction.Item.MapEditor,
                    TextManager.Translate("Map Editor"), string.Empty, true));

                if (!AppController.UsePRCText())
                {
                    Instance.menuActions.Add(new FrontEndMenuAction(FrontEndMenuAction.Item.ScenarioEditor,
                    TextManager.Translate("Scenario Editor"), string.Empty, true));
                }
                UIManager.ChangeScreen(UIManager.Screen.FE_Options);
            }
        }

        protected override void HandleMenuAction(FrontEndMenuAction.Item action)
        {
            // Items that are not listed here, such as NewScenario, do nothing.
            switch (action)
            {
                case FrontEndMenuAction.Item.Settings:
                    Sound2D.PlayUI("DefaultButton");
                    SettingsScreen.OpenFromFrontEnd();
                    break;
                case FrontEndMenuAction.Item.MapEditor:
                    Sound2D.PlayUI("DefaultButton");
                    MapEditor.OpenFromFrontEnd();
                    break;
                case FrontEndMenuAction.Item.ScenarioEditor:
                    Sound2D.PlayUI("DefaultButton");
                    ScenarioEditorEntryScreen.Open();
                    break;
            }
        }

        protected override void BackButtonHandler(UnityEngine.GameObject go)
        {
            Sound.Sound2D.PlayUI("Cancel");
            UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }
    }
}
