/*
 * Shared colours and sizes for the UI, held in one instance whose fields are public and writable,
 * so a change is seen by every reader. The static helpers look up tech branch colours by branch
 * index.
 */
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
    /// <summary>
    /// The colours and sizes shared by the HUD, the lists, the cards and the tech screen.
    /// </summary>
    public class UISettings
    {
        /// <summary>
        /// The single shared instance read by the static helpers.
        /// </summary>
        public static readonly UISettings Instance = new UISettings();

        // List message categories
        public Color ListMessageDefault = new Color(0.75f, 0.75f, 0.75f);
        public Color ListMessageNews = new Color(0.35f, 0.6f, 0.9f);
        public Color ListMessageBadNews = new Color(0.85f, 0.2f, 0.2f);
        public Color ListMessageDiplomacy = new Color(0.9f, 0.75f, 0.2f);
        public Color ListMessageConstruction = new Color(0.55f, 0.4f, 0.25f);
        public Color ListMessageEncounter = new Color(0.6f, 0.35f, 0.8f);
        public Color ListMessageMission = new Color(0.3f, 0.75f, 0.45f);
        public Color ListMessageTech = new Color(0.3f, 0.8f, 0.8f);

        // Settlement list states
        public Color ListSettlementSmall = new Color(0.55f, 0.7f, 0.45f);
        public Color ListSettlementMedium = new Color(0.45f, 0.6f, 0.8f);
        public Color ListSettlementLarge = new Color(0.75f, 0.55f, 0.85f);
        public Color ListSettlementWarning = new Color(0.95f, 0.7f, 0.15f);
        public Color ListSettlementDanger = new Color(0.85f, 0.15f, 0.15f);

        public Color TextColor_Enemy = new Color(0.9f, 0.2f, 0.2f);
        /// <summary>
        /// A Color32 uses 0 to 255 channels; the other colours here use 0 to 1 floats.
        /// </summary>
        public Color32 ToolTipNumberColor = new Color32(255, 210, 90, 255);

        public Color availabiltyIcon_Ok = new Color(0.3f, 0.85f, 0.3f);
        public Color availabiltyIcon_Used = new Color(0.4f, 0.4f, 0.4f);

        // Formation lines 1 to 4
        public Color colorFLine1 = new Color(0.9f, 0.25f, 0.2f);
        public Color colorFLine2 = new Color(0.95f, 0.75f, 0.2f);
        public Color colorFLine3 = new Color(0.3f, 0.75f, 0.3f);
        public Color colorFLine4 = new Color(0.3f, 0.5f, 0.9f);

        // Unit card armour levels
        public Color colorUCard_Armour1 = new Color(0.7f, 0.55f, 0.35f);
        public Color colorUCard_Armour2 = new Color(0.7f, 0.7f, 0.75f);
        public Color colorUCard_Armour3 = new Color(0.95f, 0.8f, 0.3f);

        // Unit card classes
        public Color colorUCard_Regular = new Color(0.55f, 0.6f, 0.7f);
        public Color colorUCard_Levy = new Color(0.6f, 0.55f, 0.45f);
        public Color colorUCard_Tribal = new Color(0.55f, 0.45f, 0.3f);
        public Color colorUCard_Mercenary = new Color(0.7f, 0.6f, 0.3f);
        public Color colorUCard_Noble = new Color(0.6f, 0.4f, 0.7f);
        public Color colorUCard_Guard = new Color(0.7f, 0.3f, 0.3f);
        public Color colorUCard_Leader = new Color(0.9f, 0.75f, 0.3f);
        public Color colorUCard_Special = new Color(0.3f, 0.65f, 0.65f);

        // Settlement labour uses
        public Color LabourUseColour_Farming = new Color(0.45f, 0.7f, 0.3f);
        public Color LabourUseColour_Herding = new Color(0.75f, 0.65f, 0.35f);
        public Color LabourUseColour_Building = new Color(0.6f, 0.45f, 0.3f);
        public Color LabourUseColour_Military = new Color(0.75f, 0.25f, 0.25f);
        public Color LabourUseColour_Unemployed = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>Width of a drawn road in world units.</summary>
        public float RoadWidth = 2.0f;

        // Tech branches, indexed by Technology.Branch (Thought, Knowledge, Craft, Power)
        public Color[] TechBranchFill =
        {
            new Color(0.45f, 0.3f, 0.6f), new Color(0.25f, 0.45f, 0.7f),
            new Color(0.6f, 0.45f, 0.25f), new Color(0.7f, 0.25f, 0.25f)
        };
        /// <summary>
        /// Parallel to TechBranchFill, one lighter colour per branch in the same order.
        /// </summary>
        public Color[] TechBranchIcon =
        {
            new Color(0.75f, 0.6f, 0.95f), new Color(0.55f, 0.75f, 1f),
            new Color(0.95f, 0.8f, 0.5f), new Color(1f, 0.55f, 0.55f)
        };

        /// <summary>
        /// The branch is cast to an int index, so it is valid only for values 0 to 3; other values
        /// throw an out-of-range exception.
        /// </summary>
        public static Color GetFillColorTechForBranch(Technology.Branch branch)
        {
            return Instance.TechBranchFill[(int)branch];
        }

        /// <summary>
        /// Same lookup as the fill colour, from the icon array.
        /// </summary>
        public static Color GetIconColorTechForBranch(Technology.Branch branch)
        {
            return Instance.TechBranchIcon[(int)branch];
        }
    }
}
