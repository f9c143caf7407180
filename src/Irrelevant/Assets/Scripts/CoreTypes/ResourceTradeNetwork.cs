/*
 * Defines trade routes as networks, each listing the trade items it supplies and the items it
 * requires, and adds every constructed network to the static Networks list. Initialize registers
 * the type for ID-based serialization and then creates the fixed set of routes. TradeItem data
 * must already be loaded at that point, because the constructor resolves item IDs through
 * TradeItem.GetFromID and sizes ProducedBitArray by TradeItem.Items.Count. GetFromID and
 * GetFromResource later search that list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
public class ResourceTradeNetwork: SerializeByID
{
  /// <summary>
  /// Position in Networks, assigned by Init when the network is added.
  /// </summary>
  public int Index;
  public int Demand;
  public List<TradeItem> ItemsSupplied;
  public List<TradeItem> ItemsRequired;
  /// <summary>
  /// One flag per trade item, indexed by TradeItem.Index, true for each supplied item.
  /// </summary>
  public bool[] ProducedBitArray;
  public string ResourceID;
  public ResourceTradeNetwork(string id, 
    int demand,
    string[] itemsSupplied, string[] itemsRequired)
  {
    ID= id;
    // The resource ID is the network ID itself, so GetFromID and GetFromResource find the same
    // network.
    ResourceID= id;
    Demand= demand;
    ItemsSupplied= new List<TradeItem>(itemsSupplied.Length);
    ItemsRequired= new List<TradeItem>(itemsRequired.Length);
    for (int i= 0; i < itemsRequired.Length; i ++)
    {
      TradeItem tr= TradeItem.GetFromID(itemsRequired[i]);
      // An unknown item ID is logged and skipped, so the list can end up shorter than the input
      // array.
      if (tr != null)
      {
        ItemsRequired.Add(tr);
      }
      else
      {
        MyDebug.Error("Resources", 
         "Trade item does not exist for resource trade network " + 
         itemsRequired[i]); 
      }
    }

    ProducedBitArray= new bool[TradeItem.Items.Count];
    for (int i= 0; i < itemsSupplied.Length; i ++)
    {
      TradeItem tr= TradeItem.GetFromID(itemsSupplied[i]);
      if (tr != null)
      {
        ItemsSupplied.Add(tr);
        ProducedBitArray[tr.Index]= true;
      }
      else
      {
        MyDebug.Error("Resources", 
         "Trade item does not exist for resource trade network " + 
         itemsSupplied[i]); 
      }
    }

    // Registration comes last, so a network enters Networks only after its item lists are filled.
    Init();
  }
  public static List<ResourceTradeNetwork> Networks= new List<ResourceTradeNetwork>();
  /// <summary>
  /// Returns the first network with this ID, or null if none exists. Init adds unconditionally, so
  /// a second call to Initialize would add duplicates and only the earlier ones would be found.
  /// </summary>
  public static ResourceTradeNetwork GetFromID(string id)
  {
    return Networks.Find( 
      delegate(ResourceTradeNetwork x)
      {
        return x.ID == id;
      }
    );  
  }
  public static ResourceTradeNetwork GetFromResource(string resName)
  {
    return Networks.Find( 
      delegate(ResourceTradeNetwork x)
      {
        return x.ResourceID == resName;
      }
    );  
  }
  public override string ToString()
  {
    return ID + " demand " + Demand;
  }
  void Init()
  {
    Index= Networks.Count;
    Networks.Add(this);
  }
  public static void Initialize()
  {
    SetSerializtionData(
      typeof(ResourceTradeNetwork), 
      "ResourceTradeNetwork",
      ResourceTradeNetwork.GetFromID);
    ResourceTradeNetwork silk= new ResourceTradeNetwork(
      "Silk Road West", 
      250,
      new string[] 
        { 
          "Silk",
          "Ceramics",
        },
      new string[] 
        { 
          "Carpets", 
          "Jade" 
        });  
    ResourceTradeNetwork silkEast= new ResourceTradeNetwork(
      "Silk Road East", 
      400,
      new string[] 
        { 
          "Carpets", 
          "Jade" 
        },
      new string[] 
        { 
          "Silk",
          "Ceramics",
        });  
    ResourceTradeNetwork silkCentral= new ResourceTradeNetwork(
      "Silk Road Central", 
      300,
      new string[] 
        { 
          "Carpets", 
          "Silk",
          "Ceramics",
        },
      new string[] 
        { 
          "Silk",
          "Jade" 
        });  
    // Spice Road supplies nothing, so its ProducedBitArray stays all false.
    ResourceTradeNetwork spice= new ResourceTradeNetwork(
      "Spice Road", 
      150,
      new string[] 
        { 
        },
      new string[] 
        { 
          "Silk",
          "Ceramics"
        });  
    ResourceTradeNetwork falcons= new ResourceTradeNetwork(
      "Falcon Road", 
      200,
      new string[] 
        { 
          "Falcons",
        },
      new string[] 
        { 
          "Falcons"
        });  
    ResourceTradeNetwork sable= new ResourceTradeNetwork(
      "Sable Road", 
      200,
      new string[] 
        { 
          "Sable Fur",
        },
      new string[] 
        { 
          "Sable Fur"
        });    
  }
}
}
