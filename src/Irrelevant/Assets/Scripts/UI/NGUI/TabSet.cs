/*
 * Keeps a group of tab controls with at most one active, showing the panel paired with the active
 * tab and hiding the previous one. Tabs and their optional panels sit in parallel lists filled by
 * AddTab, which also hooks each tab's click to TabPressedHandler. SetActiveTab switches the state
 * and then raises ActiveChanged.
 */
#region

using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Custom.NGUI;


#endregion

namespace Irrelevant.Assets.Scripts.UI.NGUI
{
    internal class TabSet
    {
        /// <summary>
        /// tabs and tabPanels share indices; a tab added without a panel has a null entry, which
        /// the switch code skips.
        /// </summary>
        private readonly List<UITabBase> tabs = new List<UITabBase>();
        private readonly List<GameObject> tabPanels = new List<GameObject>();

        public event Action ActiveChanged;

        public UITabBase ActiveTab { get; private set; }

        public void AddTab(UITabBase tabController)
        {
            AddTab(tabController, null);
        }

        public void AddTab(UITabBase tabController, GameObject panel)
        {
            tabs.Add(tabController);
            tabPanels.Add(panel);
            EventListenerEx.Get(tabController.gameObject).onClick += TabPressedHandler;
        }

        /// <summary>
        /// Passing null turns the current tab off and leaves none active, while a tab not in the
        /// set is logged as an error and ignored. The old tab is turned off before the new one is
        /// turned on, and the event fires only after ActiveTab is updated, so listeners read the
        /// new tab.
        /// </summary>
        public void SetActiveTab(UITabBase newTab)
        {
            if (newTab == ActiveTab)
                return;

            int newIndex = tabs.IndexOf(newTab);
            if (newIndex == -1 && newTab != null)
            {
                MyDebug.Error("UI", "Attempt to activate tab that isn't in panel");
                return;
            }

            // Turn origional off
            if (ActiveTab != null)
            {
                int oldIndex = tabs.IndexOf(ActiveTab);
                if (tabPanels[oldIndex] != null)
                {
                    NGUITools.SetActive(tabPanels[oldIndex], false);
                }
                ActiveTab.Active = false;
            }

            // Turn new one on
            if (newTab != null)
            {
                if (tabPanels[newIndex] != null)
                {
                    NGUITools.SetActive(tabPanels[newIndex], true);
                }
                newTab.Active = true;
            }

            ActiveTab = newTab;

            if (ActiveChanged != null)
                ActiveChanged();
        }

        public void TabPressedHandler(GameObject go)
        {
            // Try and get the UITabBase component.
            var tab = go.GetComponent<UITabBase>();
            if (tab == null)
            {
                // Failed, so assume this is one of those UIColorTab tabs.
                tab = go.GetComponent<UIColorTab>();
            }

            // Clicks on the already active tab or on a disabled tab do nothing, so the tab sound
            // plays only on an actual switch.
            if (tab == ActiveTab)
                return;

            if (tab.isEnabled == false)
                return;
            
            Sound2D.PlayUI("DefaultTab");
            SetActiveTab(tab);
        }
    }
}
