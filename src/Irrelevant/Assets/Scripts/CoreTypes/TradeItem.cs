/*
 * Defines the fixed catalog of trade goods, built once by the static constructor. Each TradeItem
 * constructor calls Init, which registers GetFromID for ID-based serialization, translates the
 * screen name from the ID and creates a Produce capability for the item. Init also appends the
 * item to Items, so an item's Index is its position in that list. The values given in the object
 * initializers are applied after Init has finished.
 */
using System;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
public class TradeItem : SerializeByID
{
    #region "Members"
    public int Index;
    public string ScreenName;
    public int Value;
    public bool TradeEvenIfProduced = false;
	public bool Luxury = false;
	public bool AllowInternalTrade = false;
	public CapabilityType ProductionCapability = CapabilityType.None;
	public CapabilityType ValueBonusCapability = CapabilityType.None;

	// false for horses, cloth
	public bool ValueDependsOnCulture = false;
    #endregion

	#region "Initialization"
    /// <summary>
    /// for compatibility with enum Types
    /// </summary>
    /// <param name="id"></param>
    /// <param name="value"></param>
    public TradeItem(string id, int value) {
		// Init appends this item to Items, so every constructor call adds a catalog entry.
		this.ID = id;
        this.Value = value;
		Init ();
    } // method


    #endregion

    #region "Static"
	#region "Static Members"
    /// <summary>
    /// Static field initializers run before the static constructor body, so these lists exist when
    /// it builds items.
    /// </summary>
    public static List<TradeItem> Items = new List<TradeItem>();
	public static List<CapabilityType> ProductionCapabilities = new List<CapabilityType>();
    #endregion

	#region "Static TradeItems"
	/// <summary>
	/// Built first, so its Index is 0.
	/// </summary>
	public static TradeItem LocalItems;
	#endregion

	#region "Static Initialization"
    static TradeItem()
    {

        // new translation method - just uses ID of item.
		LocalItems = new TradeItem ("Local Items", 100) { ValueDependsOnCulture=true, AllowInternalTrade = true, TradeEvenIfProduced = true, }; // 0
        // The new objects are not stored here; each one is reached through Items or GetFromID.
        new TradeItem("Copper",  80);
		new TradeItem("Jade",    160) { Luxury = true};
        new TradeItem("Ceramics",135) { Luxury = true, AllowInternalTrade = true, ValueDependsOnCulture = true, ValueBonusCapability = CapabilityType.CeramicsTradeValue};
		new TradeItem("Silk",    120) { Luxury = true, AllowInternalTrade = true, ValueDependsOnCulture = true, ValueBonusCapability = CapabilityType.SilkTradeValue }; // 4
        new TradeItem("Tea",     150) { Luxury = true, AllowInternalTrade = true};
        new TradeItem("Horses",  100);
        new TradeItem("Pilgrims",100);
        new TradeItem("Iron",     60) { AllowInternalTrade = true, ValueBonusCapability = CapabilityType.IronTradeValue };
        new TradeItem("Bronze",   60) { AllowInternalTrade = true, ValueBonusCapability = CapabilityType.BronzeTradeValue }; // 9
        new TradeItem("Zhennan Wood", 300) {Luxury = true};
        new TradeItem("Falcons", 200) {Luxury = true};
        new TradeItem("Bamboo",   100);
        new TradeItem("Sable Fur", 200) {Luxury = true}; // 13
		new TradeItem("Carpets", 150) {Luxury = true};
        new TradeItem("Glass", 120) { Luxury = true, AllowInternalTrade=true };
		new TradeItem("Textiles", 80) { AllowInternalTrade = true};
    }
    #endregion

	#region "Static Methods"
    /// <summary>
    /// Linear search returning the first item with this ID, or null.
    /// </summary>
    public static TradeItem GetFromID(string id) {
        TradeItem ct = TradeItem.Items.Find(delegate(TradeItem x) {
            return x.ID == id;
        });

        return ct;
    } // GetFromID
    #endregion
    #endregion

    #region "Overrides"
    public override string ToString() {
        return this.ID;
    }
    #endregion

    #region "Methods"
	void Init () {
		// v2.63 using special serialization
		SerializeByID.SetSerializtionData (typeof (TradeItem), "TradeItem", new GetObjectDelegate(GetFromID));

		this.ScreenName = TextManager.Translate("TI " + this.ID);

		// Set up a capability type for the item (manual bonus / cost)
		CapabilityType ct = new CapabilityType ("Produce " + this.ID, CapabilityType.SuitableFor.Building, 999);
		CapabilityType.Types.Add(ct);

		this.ProductionCapability = ct;
		ProductionCapabilities.Add (ct);

		Index = Items.Count;
		Items.Add (this);
	}
    #endregion
} // clss
} // namespace
