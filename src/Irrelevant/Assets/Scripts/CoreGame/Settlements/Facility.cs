using System;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
    /// <summary>
    /// A building standing in (or, with ExtBuilding, outside) a settlement.
    /// </summary>
    [Serializable]
    public class Facility
    {
        public BuildingType Type { get; private set; }
        public Settlement Settlement;
        public int SlotIndex;
        public bool IsDamaged;
        public ExternalBuilding ExtBuilding;
        public int BuilderIndex;

        Facility() { }

        public Facility(BuildingType bt, Settlement set, Player builder, int slotIndex)
        {
            Type = bt;
            Settlement = set;
            BuilderIndex = builder != null ? builder.Index : -1;
            SlotIndex = slotIndex;
        }

        /// <summary>
        /// City levels and other virtual buildings come and go with the settlement, not by order.
        /// </summary>
        public bool CannotBeDestroyedByPlayer
        {
            get { return Type.IsVirtualBuilding; }
        }

        /// <summary>
        /// The upgrade replaces the building and repairs it.
        /// </summary>
        public void UpgradeToType(BuildingType bt)
        {
            Type = bt;
            IsDamaged = false;
        }
    }
}
