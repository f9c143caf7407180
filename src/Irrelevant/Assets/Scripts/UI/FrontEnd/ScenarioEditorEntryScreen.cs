/*
 * Offers New Scenario and Load Scenario in a scenario editor entry submenu, kept as a lazily
 * created FrontEndOptionBase singleton. Either entry opens a multi-section file picker. The picked
 * file is passed to ScenarioEditor through one of two callbacks: a map to start a new scenario
 * from, or a saved scenario to reopen.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.Panels;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    internal class ScenarioEditorEntryScreen : FrontEndOptionBase
    {
        private static ScenarioEditorEntryScreen Instance;

        private ScenarioEditorEntryScreen() : base(UIManager.Screen.FE_ScenarioEntry)
        {
        }

        public static void Open()
        {
            if (Instance == null)
            {
                Instance = new ScenarioEditorEntryScreen();
            }

            // Refilled on each opening while closed, and filled before ChangeScreen so the base
            // class finds both entries when it lays out the buttons.
            if (!Instance.open)
            {
                Instance.menuActions.Clear();
                Instance.menuActions.Add(new FrontEndMenuAction(FrontEndMenuAction.Item.NewScenario, TextManager.Translate("UI SE New Scenario"), string.Empty, true));
                Instance.menuActions.Add(new FrontEndMenuAction(FrontEndMenuAction.Item.LoadScenario, TextManager.Translate("UI SE Load Scenario"), string.Empty, true));
                UIManager.ChangeScreen(UIManager.Screen.FE_ScenarioEntry);
            }
        }

        protected override void HandleMenuAction(FrontEndMenuAction.Item action)
        {
            switch (action)
            {
                case FrontEndMenuAction.Item.NewScenario:
                    Sound2D.PlayUI("DefaultButton");
                    // For a new scenario, the picker lists the map sections that MapEditor
                    // returns, and the pick goes to LoadMapHandler.
                    List<FileSelectionPanel.FileSection> newScenSet = MapEditor.GetAvailableMapSections();
                    FileSelectionPanel.OpenForLoadMultiSet(newScenSet, LoadMapHandler);
                    break;
                case FrontEndMenuAction.Item.LoadScenario:
                    Sound2D.PlayUI("DefaultButton");
                    List<FileSelectionPanel.FileSection> loadScenSet = ScenarioEditor.GetScenariosSectionsForLoading();
                    FileSelectionPanel.OpenForLoadMultiSet(loadScenSet, LoadScenarioHandler);
                    break;
            }
        }

        private static void LoadMapHandler(string selectedFileName, string selectedFileFolder)
        {
            // A null or empty name returns without opening the editor; otherwise the name and
            // folder go to ScenarioEditor.OpenForNew unchanged.
            if (string.IsNullOrEmpty(selectedFileName))
            {
                return;
            }

            ScenarioEditor.OpenForNew(selectedFileName, selectedFileFolder);
        }

        private static void LoadScenarioHandler(string selectedFileName, string selectedFileFolder)
        {
            // The same guard as LoadMapHandler applies, but the pick reopens an existing scenario
            // through ScenarioEditor.OpenForExisting.
            if (string.IsNullOrEmpty(selectedFileName))
            {
                return;
            }

            ScenarioEditor.OpenForExisting(selectedFileName, selectedFileFolder);
        }
    }
}
