using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// The building mode of the settlement screen: the buildings the settlement may put in its
    /// construction queue, each with its cost, and the queue itself. Choosing a building queues
    /// it (when it can be built now; in the editor it stands at once) and refreshes the lists and
    /// the settlement's details (the HUD's money among them), or shows why it cannot be built.
    /// Choosing a queued building cancels it.
    /// </summary>
    internal static class InternalBuildings
    {
        private static GameObject panel;
        private static GameObject buttonHolder;
        private static GameObject queueHolder;
        private static UILabel reasonsLabel;
        private static readonly List<BuildingType> shown = new List<BuildingType>();

        public static void Start()
        {
            panel = CityPanelParts.CreatePanel("Internal Buildings Panel", CreateHUD.anchor_CC);
            buttonHolder = NGUITools.AddChild(panel);
            buttonHolder.name = "Buildings";
            queueHolder = NGUITools.AddChild(panel);
            queueHolder.name = "Queue";
            reasonsLabel = CityPanelParts.AddLabel(panel, "Label (Reasons)");
        }

        public static void Open(bool freshOpen)
        {
            Refresh();
            NGUITools.SetActive(panel, true);
        }

        public static void Close()
        {
            if (panel != null)
                NGUITools.SetActive(panel, false);
        }

        public static void Refresh()
        {
            Settlement set = CityCommon.CurrentSettlement;
            ObjectHelper.DestroyAllChildren(buttonHolder);
            shown.Clear();
            foreach (BuildingType bt in ConstructionHelper.GetTypesToDisplayForConstruction(set, set.InternalBuildQueue))
            {
                int index = shown.Count;
                shown.Add(bt);
                CityPanelParts.AddButton(buttonHolder, "Building " + bt.ID, bt.ScreenName + " (" + bt.ConstructionCost + ")", go => Build(index));
            }
            ObjectHelper.DestroyAllChildren(queueHolder);
            foreach (BuildingQueue.QueueItem item in set.InternalBuildQueue.Items)
                CityPanelParts.AddButton(queueHolder, "Queued " + item.Building.ID, item.Building.ScreenName, go => Cancel(item));
            reasonsLabel.text = string.Empty;
        }

        /// <summary>
        /// Queues the shown building at the index (the editor adds it), when the settlement can build it now; else shows the reasons.
        /// </summary>
        public static void Build(int index)
        {
            Settlement set = CityCommon.CurrentSettlement;
            BuildingType bt = shown[index];
            // the editor pays nothing and queues nothing
            if (!ConstructionHelper.CanBeConstructed(bt, set, GameController.InGame))
            {
                Sound2D.PlayUI("DefaultButtonFail");
                reasonsLabel.text = string.Join("\n", ConstructionHelper.GetResaonsBuildingCantBeConstructed(bt, set, GameController.InGame).ToArray());
                return;
            }
            Sound2D.PlayUI("DefaultButton");
            if (GameController.InEditor)
            {
                if (bt.UpgradeTo == null)
                    set.AddBuilding(bt);
                else
                    set.UpgradeBuilding(bt);
                ScenarioEditor.NoteDataChanged();
            }
            else
                Orders.QueueBuilding(GameController.CurrentPlayer, set, bt);
            Refresh();
            CityCommon.UpdateDetails();
        }

        /// <summary>
        /// Cancels the queued building, asking first, as the external cards do, when it was paid for and labour spent on it (no refund then).
        /// </summary>
        public static void Cancel(BuildingQueue.QueueItem item)
        {
            Sound2D.PlayUI("DefaultButton");
            if (item.PaidFor && item.LabourSpent > 0)
                ConfirmationBox.OpenSmallYesNo(item.Building.ScreenName, TextManager.Translate("UI Confirm Cancel Construction No Refund"), ok => { if (ok) CancelConfirmed(item); });
            else
                CancelConfirmed(item);
        }

        private static void CancelConfirmed(BuildingQueue.QueueItem item)
        {
            Settlement set = CityCommon.CurrentSettlement;
            Orders.CancelQueuedItem(set.Owner, set, item);
            Refresh();
            CityCommon.UpdateDetails();
        }
    }
}
