/*
 * A pooled, clickable edict label. LoadTemplate must run before the first Allocate, since the
 * constructor clones the template. Allocate reuses the most recently released item or builds a new
 * one, then resets its edict, text, position and both flags. Release only hides the item and
 * returns it to the pool. The label colour is derived from the selected and enabled flags, and a
 * click reports the item to EdictScreen.EdictSelected.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// An edict in the issued or the available list of the edict screen: its name, greyed when
    /// it cannot be chosen, marked when selected. Clicking it selects it on the screen. Items are
    /// cloned from one template and pooled.
    /// </summary>
    internal class EdictItem
    {
        private static GameObject template;
        /// <summary>
        /// Released items kept for reuse as a stack; items are never destroyed here.
        /// </summary>
        private static readonly List<EdictItem> freeList = new List<EdictItem>();

        public readonly GameObject gameObject;
        private readonly UILabel label;
        private bool isEnabled = true;
        private bool isSelected;

        public Edict Edict { get; private set; }

        /// <summary>
        /// Builds the template once: a clickable label.
        /// </summary>
        public static void LoadTemplate()
        {
            // Repeat calls do nothing, so the template is built once.
            if (template != null)
                return;
            template = new GameObject("Edict Item Template");
            template.AddComponent<UILabel>();
            // Adds a collider alongside the label so the object can receive clicks.
            template.AddComponent<BoxCollider>();
            // The template stays inactive; Allocate activates each clone.
            template.SetActive(false);
        }

        private EdictItem(GameObject parent)
        {
            gameObject = NGUITools.AddChild(parent, template);
            label = gameObject.GetComponent<UILabel>();
            // The handler is attached once per object, so a reused item keeps it and still reports
            // this same instance.
            EventListenerEx.Get(gameObject).onClick += go => EdictScreen.EdictSelected(this);
        }

        public static EdictItem Allocate(GameObject parent, Edict edict, Vector3 pos)
        {
            EdictItem item;
            if (freeList.Count > 0)
            {
                item = freeList[freeList.Count - 1];
                freeList.RemoveAt(freeList.Count - 1);
                // A pooled item may come from another parent, so it is moved under the new one.
                item.gameObject.transform.parent = parent.transform;
            }
            else
            {
                item = new EdictItem(parent);
            }
            item.Edict = edict;
            item.label.text = edict.ScreenName;
            item.gameObject.transform.localPosition = pos;
            // Both flags are reset so a reused item keeps no old state; each setter recolours the
            // label.
            item.IsSelected = false;
            item.IsEnabled = true;
            NGUITools.SetActive(item.gameObject, true);
            return item;
        }

        public static void Release(EdictItem item)
        {
            // The item keeps its Edict until the next Allocate overwrites it.
            NGUITools.SetActive(item.gameObject, false);
            freeList.Add(item);
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                UpdateColor();
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                UpdateColor();
            }
        }

        private void UpdateColor()
        {
            // Selection wins over availability: a selected item is yellow even when disabled;
            // otherwise white if enabled, grey if not.
            label.color = isSelected ? Color.yellow : isEnabled ? Color.white : Color.gray;
        }
    }
}
