using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Sits on the "UIObjects" object: holds the skin of the Unity GUI windows and draws the file
    /// dialog while FileSelectionPanel is open.
    /// </summary>
    public class FileBrowser : MonoBehaviour
    {
        public GUISkin guiSkin;

        // null until the open dialog has been drawn once: then the caller's default name fills the field, and only then;
        // while it is open, a click on it is no tap on the map
        private string saveName;
        // the screen it was opened on: leaving that screen (as Play does) cancels it
        private UIManager.Screen openedOn;
        private static readonly Rect area = new Rect(20, 20, 400, 440);
        // the rows scroll in the box above the name field
        private Vector2 scrollPosition;

        void OnGUI()
        {
            if (!FileSelectionPanel.IsOpen)
            {
                if (saveName != null)
                    InputManager.ReleaseAllUnityGUIAreas(this);
                saveName = null;
                return;
            }
            if (saveName == null)
            {
                saveName = FileSelectionPanel.DefaultName ?? string.Empty;
                InputManager.RegisterUnityGUIArea(this, area);
                openedOn = UIManager.NextScreen;
                scrollPosition = Vector2.zero;
            }
            else if (UIManager.NextScreen != openedOn)
            {
                FileSelectionPanel.Cancel();
                return;
            }

            float y = 40;
            GUI.Box(area, string.Empty);
            float rowsHeight = FileSelectionPanel.Sections.Sum(section => 22 * (1 + section.FileNames.Count));
            scrollPosition = GUI.BeginScrollView(new Rect(30, 40, 380, 352), scrollPosition, new Rect(30, 40, 365, rowsHeight));
            for (int s = 0; s < FileSelectionPanel.Sections.Count; ++s)
            {
                var section = FileSelectionPanel.Sections[s];
                GUI.Label(new Rect(30, y, 380, 20), section.Title);
                y += 22;
                foreach (string name in section.FileNames)
                {
                    // a workshop item is listed by its file's name, not the path it is installed under
                    if (GUI.Button(new Rect(30, y, 380, 20), section.Location == FileLocation.Workshop ? Path.GetFileName(name) : name))
                    {
                        if (FileSelectionPanel.ForSave)
                            saveName = name;
                        else
                            FileSelectionPanel.Select(name, s);
                    }
                    y += 22;
                }
            }
            GUI.EndScrollView();
            if (FileSelectionPanel.ForSave)
            {
                saveName = GUI.TextField(new Rect(30, 400, 280, 20), saveName);
                if (GUI.Button(new Rect(320, 400, 90, 20), TextManager.Translate("UI GUIHelper OK")))
                    FileSelectionPanel.Select(saveName);
            }
            if (GUI.Button(new Rect(320, 428, 90, 20), TextManager.Translate("UI GUIHelper Cancel")))
                FileSelectionPanel.Cancel();
        }
    }
}
