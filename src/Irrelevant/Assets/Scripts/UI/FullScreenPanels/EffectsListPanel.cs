/*
 * Lays out a scrolling list of header and item labels as children of one NGUI object, using a
 * position cursor that each added element advances. Clear empties the list and rewinds the cursor.
 * AddHeader and AddItem then append in call order, and FinishContentUpdate resets the scroll view
 * once content is in place.
 */
namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Stacks headers and items downward from firstItemPos, tracking the next free slot in
    /// currentPos. Items move the slot by their own height, while a later header moves it by secondHeaderOffset.
    /// </summary>
    internal class EffectsListPanel
    {
        public GameObject GameObject;
        /// <summary>
        /// Holds every header and item made by AddHeader and AddItem; Clear destroys them all. Its
        /// Count tells whether an element being added is the first.
        /// </summary>
        private readonly List<GameObject> currentItems = new List<GameObject>();
        private GameObject mainheader;
        private GameObject headerTemplate;
        private GameObject itemsTemplate;
        private Vector3 firstItemPos;
        private float headerToItemOffset;
        private float secondHeaderOffset;
        private Vector3 currentPos;
        /// <summary>
        /// Set by AddHeader and cleared by AddItem and Clear, so only an item directly after a
        /// header gets headerToItemOffset.
        /// </summary>
        private bool lastItemWasHeader;

        public EffectsListPanel(GameObject baseObject, GameObject mainheader, GameObject headerTemplate, GameObject itemsTemplate)
        {
            this.GameObject = baseObject;
            this.mainheader = mainheader;
            this.headerTemplate = headerTemplate;
            this.itemsTemplate = itemsTemplate;
        }

        /// <summary>
        /// Only stores the values; they take effect at the next Clear, which copies firstItemPos
        /// into currentPos, so call this before Clear.
        /// </summary>
        public void SetSpacings(Vector3 firstItemPos, float header2Item, float item2Header)
        {
            this.firstItemPos = firstItemPos;
            this.headerToItemOffset = header2Item;
            this.secondHeaderOffset = item2Header;
        }

        public void SetHeaderText(string translatedText)
        {
            this.mainheader.GetComponent<UILabel>().text = translatedText;
        }

        public void Clear()
        {
            foreach (var item in this.currentItems)
            {
                GameObject.Destroy(item);
            }

            this.currentItems.Clear();

            // Rewinds the cursor; without this, new content would continue below the destroyed
            // list.
            this.currentPos = this.firstItemPos;
            this.lastItemWasHeader = false;

            this.GameObject.GetComponent<UIScrollView>().ResetPosition();
        }

        public void FinishContentUpdate()
        {
            this.GameObject.GetComponent<UIScrollView>().ResetPosition();
        }

        public void AddHeader(string translatedText)
        {
            GameObject newHeaderItem = NGUITools.AddChild(this.GameObject, this.headerTemplate);
            Vector3 boxPos = this.currentPos;

            // The first element, header or not, sits exactly at firstItemPos; only later headers
            // are shifted, and a header never advances the cursor by its own height.
            if (this.currentItems.Count != 0)
            {
                boxPos.y += this.secondHeaderOffset;
                this.currentPos = boxPos;
            }

            // currentPos now holds the header's y, so the following item is placed at that y
            // plus headerToItemOffset. That offset has to cover the header's height.
            newHeaderItem.transform.localPosition = boxPos;
            this.lastItemWasHeader = true;
            newHeaderItem.GetComponent<UILabel>().text = translatedText;

            this.currentItems.Add(newHeaderItem);
        }

        public void AddItem(string translatedText)
        {
            GameObject newListItem = NGUITools.AddChild(this.GameObject, this.itemsTemplate);
            Vector3 itemPos = this.currentPos;

            // Example: firstItemPos.y 0, headerToItemOffset -30, label height 20. The header sits
            // at 0, the item at -30, and the cursor moves to -50. The next item goes at -50 with
            // no offset, because the flag is now false.
            if (this.currentItems.Count != 0 && this.lastItemWasHeader)
            {
                itemPos.y += this.headerToItemOffset;
            }

            newListItem.transform.localPosition = itemPos;
            this.lastItemWasHeader = false;
            UILabel itemLabel = newListItem.GetComponent<UILabel>();
            itemLabel.text = translatedText;
            // Lays the label out with the new text, so the height read next matches that text.
            itemLabel.ProcessText();
            // Items stack downward: the cursor drops by the label height below where this item was
            // placed.
            this.currentPos.y = itemPos.y - itemLabel.height;

            this.currentItems.Add(newListItem);
        }
    }
}
