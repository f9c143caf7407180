/*
 * Pools portrait widgets. Allocate reuses the most recently released item, moving it under the new
 * parent, or builds a new one. It then scales, places and fills the item and shows it. Release
 * hides the item and returns it to one pool shared by every parent, and callers must stop using an
 * item once it is released.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.RoyalCourt;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// A court character's portrait with the name under it, pooled; a large one is drawn at
    /// LargeScale. It may be hidden (disabled) and shown again with another character.
    /// </summary>
    public class CourtPortraitItem
    {
        public const float LargeScale = 1.5f;

        /// <summary>
        /// Shared by all parents; items are taken from the end, so the last one released is reused
        /// first.
        /// </summary>
        private static readonly List<CourtPortraitItem> freeList = new List<CourtPortraitItem>();

        public readonly GameObject gameObject;
        private readonly UILabel nameLabel;

        public CourtCharacter Character { get; private set; }

        private CourtPortraitItem(GameObject parent)
        {
            gameObject = NGUITools.AddChild(parent);
            gameObject.name = "Court Portrait";
            NGUITools.AddChild<UITexture>(gameObject).name = "Texture (Portrait)";
            nameLabel = NGUITools.AddChild<UILabel>(gameObject);
            nameLabel.name = "Label (Name)";
        }

        public bool IsEnabled
        {
            get { return gameObject.activeSelf; }
            set { NGUITools.SetActive(gameObject, value); }
        }

        public static CourtPortraitItem Allocate(GameObject parent, CourtCharacter cc, bool large, Vector3 pos)
        {
            CourtPortraitItem item;
            if (freeList.Count > 0)
            {
                item = freeList[freeList.Count - 1];
                freeList.RemoveAt(freeList.Count - 1);
                // A reused item keeps its GameObject and is only moved under the new parent.
                item.gameObject.transform.parent = parent.transform;
            }
            else
            {
                item = new CourtPortraitItem(parent);
            }
            // Large gives a scale of 1.5 on x and y and leaves z at 1.
            float scale = large ? LargeScale : 1f;
            item.gameObject.transform.localScale = new Vector3(scale, scale, 1f);
            item.gameObject.transform.localPosition = pos;
            item.SetCharacter(cc);
            item.IsEnabled = true;
            return item;
        }

        public static void Release(CourtPortraitItem item)
        {
            // A released item keeps its Character until it is allocated again.
            item.IsEnabled = false;
            freeList.Add(item);
        }

        public void SetCharacter(CourtCharacter cc)
        {
            Character = cc;
            // cc must not be null, since its Name is read.
            nameLabel.text = cc.Name;
        }
    }
}
