using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// Adds the item's own script to a newly cloned row.
    /// </summary>
    public delegate ExpandableListItem CreateScriptDelegate(GameObject go);

    /// <summary>
    /// A pooled row of a UITable, cloned from a template. A header row holds child rows that are
    /// released with it.
    /// </summary>
    public class ExpandableListItem : MonoBehaviour
    {
        /// <summary>Released rows per template.</summary>
        private static readonly Dictionary<GameObject, List<ExpandableListItem>> pools =
            new Dictionary<GameObject, List<ExpandableListItem>>();

        /// <summary>The height of a header row, measured when it is allocated.</summary>
        public int headerHeight;

        private readonly List<ExpandableListItem> children = new List<ExpandableListItem>();
        private GameObject template;

        public GameObject GameObject
        {
            get { return gameObject; }
        }

        public static ExpandableListItem Allocate(GameObject template, UITable table)
        {
            return AllocateInternal(template, table, go => go.AddComponent<ExpandableListItem>());
        }

        /// <summary>
        /// Takes a released row of the template, or clones a new one and adds its script, and
        /// places it, active, last in the table.
        /// </summary>
        public static ExpandableListItem AllocateInternal(GameObject template, UITable table, CreateScriptDelegate createScript)
        {
            ExpandableListItem item = null;
            List<ExpandableListItem> pool;
            if (pools.TryGetValue(template, out pool) && pool.Count > 0)
            {
                // the first released first, so that refilled rows keep the order they were made in
                item = pool[0];
                pool.RemoveAt(0);
                item.transform.parent = table.transform;
                // after the rows placed before it, as a new clone stands
                item.transform.SetAsLastSibling();
            }
            else
            {
                GameObject go = NGUITools.AddChild(table.gameObject, template);
                item = createScript(go);
                item.template = template;
                item.FindComponents();
            }
            NGUITools.SetActive(item.gameObject, true);
            item.InitComponents();
            return item;
        }

        /// <summary>
        /// Releases every row directly under the parent.
        /// </summary>
        public static void ReleaseItems(GameObject parent)
        {
            foreach (GameObject child in ObjectHelper.GetListOfChildren(parent, false))
            {
                ExpandableListItem item = child.GetComponent<ExpandableListItem>();
                if (item != null && child.activeSelf)
                    item.Release();
            }
        }

        /// <summary>
        /// Looks up the row's widgets once, when it is cloned.
        /// </summary>
        protected virtual void FindComponents()
        {
        }

        /// <summary>
        /// Resets the row each time it is allocated.
        /// </summary>
        protected virtual void InitComponents()
        {
            children.Clear();
        }

        /// <summary>
        /// Places the row under this header, after the rows added to it before.
        /// </summary>
        public void AddItem(ExpandableListItem child)
        {
            Transform after = children.Count > 0 ? children[children.Count - 1].transform : transform;
            child.transform.SetSiblingIndex(after.GetSiblingIndex() + 1);
            children.Add(child);
            NGUITools.SetActive(child.gameObject, true);
        }

        public void ReleaseChildren()
        {
            foreach (ExpandableListItem child in children)
                child.Release();
            children.Clear();
        }

        /// <summary>
        /// Hides the row and its children and returns them to their pools.
        /// </summary>
        public void Release()
        {
            ReleaseChildren();
            NGUITools.SetActive(gameObject, false);
            if (template == null)
                return;
            List<ExpandableListItem> pool;
            if (!pools.TryGetValue(template, out pool))
            {
                pool = new List<ExpandableListItem>();
                pools.Add(template, pool);
            }
            if (!pool.Contains(this))
                pool.Add(this);
        }
    }
}
