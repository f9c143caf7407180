using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// Hands out the UI atlases by their reference name ("Atlas01_Ref", "UIMapIconsAtlas_Ref"…),
    /// the HD or the SD set as the quality settings chose. The atlases are blank placeholders,
    /// held on an "Atlases" object under the UI root.
    /// </summary>
    internal static class AtlasAndFontHelper
    {
        private static readonly Dictionary<string, UIAtlas> atlases = new Dictionary<string, UIAtlas>();
        private static GameObject holder;

        public static bool UseHD { get; private set; }

        public static void GetFontsAndAtlases(GameObject uiRoot, bool useHD)
        {
            UseHD = useHD;
            if (holder == null)
            {
                holder = new GameObject("Atlases");
                holder.transform.parent = uiRoot.transform;
            }
        }

        public static UIAtlas GetAtlas(string name)
        {
            UIAtlas atlas;
            if (!atlases.TryGetValue(name, out atlas) || atlas == null)
            {
                GameObject go = new GameObject(name + (UseHD ? " HD" : " SD"));
                if (holder != null)
                    go.transform.parent = holder.transform;
                atlas = go.AddComponent<UIAtlas>();
                atlases[name] = atlas;
            }
            return atlas;
        }
    }
}
