/*
 * Defines the messages shown in the event list and what clicking them does. The base message falls
 * back to a default icon and category colour with priority 30, and its Display only records itself
 * as LastMessageDisplayed. Location messages add a map position, take their location name from the
 * settlement controlling that hex, and on a click in the game screen move the camera there,
 * opening only on a double click. Settlement messages switch to their settlement when clicked from
 * the settlement screen, and construction messages open a panel about the finished building.
 */
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.UI.City;

using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    public class EventMessage
    {
        public string Name;
        public string IconName;
        public string LocationName=string.Empty;
        public Color CategoryColor;
        public int Priority;
        public string ID;

        public bool AutoShow = false;

        public static EventMessage LastMessageDisplayed=null;

        protected EventMessage(string name, string iconName)
        {
            Name = name;
            // A null or empty icon name falls back to the default event icon.
            if (string.IsNullOrEmpty(iconName))
                IconName = "G_Icon_List_EventDefault_01";
            else IconName = iconName;
            CategoryColor = UISettings.Instance.ListMessageDefault;
            Priority = 30;
        }

        /// <summary>
        /// Leaves the other fields at their defaults: IconName null, Priority 0 and CategoryColor
        /// the default Color.
        /// </summary>
        protected EventMessage() { }

        public virtual bool Urgent
        {
            get
            {
                return false;
            }
        }

        public virtual void OnClick()
        {
            ListDisplay.SelectMessage(this);
            Sound2D.PlayUI("DefaultButton");
            // A plain message opens as soon as it is clicked; LocationMessage overrides this to
            // move the camera instead.
            this.Display();
        }
        public virtual void OnDoubleClick()
        {
        }
        public virtual void Display() // When displaying normally, if necessary.  Autoshow and clicking.
        {
            LastMessageDisplayed = this;
        }
    }
    class LocationMessage : EventMessage
    {
        protected LocationMessage() { }
        protected LocationMessage(string name, string iconName, SPos pos)
            : base(name, iconName)
        {
            this.Position = pos;
            LocationName = string.Empty;

            // A hex off the map, or one no settlement controls, leaves LocationName empty.
            if (SMap.Current.OnMap(pos))
            {
                Settlement controllingSettlement = ControlMap.ControllingSettlement(pos);
                if (controllingSettlement != null)
                    LocationName = controllingSettlement.Name;
            }
        }

        public SPos Position;

        public override void OnClick()
        {
            ListDisplay.SelectMessage(this);
	        Sound2D.PlayUI("DefaultButton");

            if (UIManager.CurrentScreen == UIManager.Screen.Game &&	SMap.Current.OnMap(Position))
		    {
                Vector3 center = SMap.SquareCenterToWorld(Position);
                // The look-at point is raised to the apparent terrain height at that spot.
                center.y = HeightMapManager.GetApparentHeightAtPoint(center.x, center.z);

                UIHelper.LookAt(center, 200f);
	        }
        }
        public override void OnDoubleClick()
        { 
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
                this.Display();
        }
    }
    class SettlementMessage : LocationMessage
    {
        public SettlementMessage(string name, string iconName, Settlement st):
            base(name,iconName,st.Square)
        {
            // Replaces the name the base constructor took from ControlMap with the settlement's
            // own name.
            LocationName = st.Name;
        }
        protected SettlementMessage() { }
        public override void OnClick()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                // Switch cities
                Settlement st = Settlement.GetSettlementAt(Position);
                // The settlement is looked up again from Position; if none stands there, the click
                // does nothing.
                if(st != null)
                    CityCommon.OpenForSettlement(st);
            }
            else
            {
                base.OnClick();
            }
        }
    }
    class ConstructionCompleteMessage : SettlementMessage
    {
        public ConstructionCompleteMessage(Settlement st, BuildingType bt) 
            : base(bt.ScreenName, "G_Icon_List_EventBuilding_01", st)
        {
            this.building = bt;
            CategoryColor = UISettings.Instance.ListMessageConstruction;
            Priority = 30;
        }

        public ConstructionCompleteMessage(Settlement st, BuildingType bt, string translatedTitle, string translatedMsg)
            : base(translatedTitle, "G_Icon_List_EventBuilding_01", st)
        {
            this.building = bt;
            CategoryColor = UISettings.Instance.ListMessageConstruction;
            // The translated form gets priority 29, one below the plain construction message.
            Priority = 29;
            msg = translatedMsg;
        }

        protected ConstructionCompleteMessage() : base() { }

        BuildingType building;
        string msg = null;

        public override void Display()
        {
            // Set here because this override does not call the base Display.
            LastMessageDisplayed = this;
            // A translated message, when given, takes the place of the building's own description.
            string e = msg!=null? msg : building.Description;
            EventMessagePanel.Open("OE_Event_BuildingDefault", building.ScreenName, e, LocationName, this.Position);
            TriggerHelper.MessageOpened(this);
        }
    }   
}
