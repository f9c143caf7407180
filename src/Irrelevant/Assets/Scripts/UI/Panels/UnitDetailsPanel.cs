using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    /// <summary>
    /// The unit details shown under a unit's description (recruitment, unit popup): cost,
    /// upkeep, size and capabilities of a unit type, plus its description in the advanced form.
    /// One panel is shared; it is attached under whichever panel shows it, one line per detail.
    /// </summary>
    internal static class UnitDetailsPanel
    {
        public const int LineHeight = 20;

        private static GameObject panel;
        private static UILabel label;
        private static GameObject attachedTo;

        private static List<string> GetLines(UnitType ut, bool advanced)
        {
            List<string> lines = new List<string>();
            lines.Add(ut.ScreenName);
            lines.Add(ut.RecruitmentCost + " / " + ut.UpkeepCost);
            lines.Add(ut.NumElements.ToString());
            foreach (Capability cap in ut.Capabilities)
                lines.Add(cap.Description);
            if (advanced)
                lines.Add(ut.Description);
            return lines;
        }

        public static int GetHeightForType(UnitType ut, bool advanced)
        {
            return GetLines(ut, advanced).Count * LineHeight;
        }

        public static void SetDetailsForType(UnitType ut, bool advanced)
        {
            label.text = string.Join("\n", GetLines(ut, advanced).ToArray());
        }

        public static void Attach(GameObject parent, Vector3 pos, int height, bool advanced)
        {
            if (panel == null)
            {
                panel = NGUITools.AddChild(parent);
                panel.name = "Unit Details Panel";
                label = NGUITools.AddChild<UILabel>(panel);
            }
            panel.transform.parent = parent.transform;
            panel.transform.localPosition = pos;
            attachedTo = parent;
            SetHeight(height);
            NGUITools.SetActive(panel, true);
        }

        public static void AdjustAttachment(Vector3 pos)
        {
            if (panel != null)
                panel.transform.localPosition = pos;
        }

        /// <summary>
        /// Recruitment sizes the panel for a pool before it first attaches it; Attach then takes the height.
        /// </summary>
        public static void SetHeight(int height)
        {
            if (label != null)
                label.height = height;
        }

        public static bool IsAttachedTo(GameObject parent)
        {
            return attachedTo == parent && panel != null && panel.activeSelf;
        }

        public static void Detach()
        {
            attachedTo = null;
            if (panel != null)
                NGUITools.SetActive(panel, false);
        }
    }
}
