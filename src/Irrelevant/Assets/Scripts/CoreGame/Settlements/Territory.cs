using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements
{
	/// <summary>
	/// The hexes a settlement controls, the ring of hexes just outside them, and the map resources
	/// it has claimed. A resource is claimed when it lies in the territory or next to it and the
	/// settlement may take it (MapResourceInstance.CanClaimAdjacent).
	/// </summary>
	public class Territory
	{
		private Settlement settlement;
		public List<SPos> hexes = new List<SPos>();
		public List<SPos> adjacentHexes = new List<SPos>();
		public List<MapResourceInstance> claimedResources = new List<MapResourceInstance>();

		public Territory(Settlement set)
		{
			settlement = set;
		}

		private Territory()
		{
			// for the save game serializer
		}

		public List<SPos> Hexes
		{
			get { return hexes; }
		}

		public List<MapResourceInstance> ClaimedResources
		{
			get { return claimedResources; }
		}

		/// <summary>
		/// Takes control of pos and claims the resources that this gives the settlement.
		/// </summary>
		public void Add(SPos pos)
		{
			if (!hexes.Contains(pos))
				hexes.Add(pos);
			ControlMap.SetControl(settlement, pos);
			UpdateAdjacentHexes();

			MapResourceInstance inHex = MapResourceInstance.GetResourceInHex(pos);
			if (inHex != null && inHex.OwningSettlement != settlement)
				ClaimResource(inHex);
			foreach (SPos n in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
			{
				MapResourceInstance mri = MapResourceInstance.GetResourceInHex(n);
				if (mri != null && mri.OwningSettlement != settlement && mri.CanClaimAdjacent(settlement))
					ClaimResource(mri);
			}
		}

		/// <summary>
		/// Gives up pos, and the resource in it if this settlement held it.
		/// </summary>
		public void RelinquishControl(SPos pos)
		{
			hexes.Remove(pos);
			ControlMap.SetNoControl(pos);
			UpdateAdjacentHexes();
			MapResourceInstance mri = MapResourceInstance.GetResourceInHex(pos);
			if (mri != null && mri.OwningSettlement == settlement)
			{
				mri.ReleaseClaim(settlement);
				claimedResources.Remove(mri);
			}
		}

		public void ClaimResource(MapResourceInstance mri)
		{
			mri.Claim(settlement);
			if (!claimedResources.Contains(mri))
				claimedResources.Add(mri);
		}

		/// <summary>
		/// Called when another settlement takes a resource from this one.
		/// </summary>
		public void ResourceClaimedByOther(MapResourceInstance mri)
		{
			claimedResources.Remove(mri);
		}

		public int CountAdjacentTerritoryHexes(SPos hex)
		{
			int count = 0;
			foreach (SPos n in hex.Neighbours(SMap.CurWidth, SMap.CurHeight))
			{
				if (hexes.Contains(n))
					++count;
			}
			return count;
		}

		/// <summary>
		/// An adjacent hex may be used unless it also touches another settlement's land.
		/// </summary>
		public bool CanUseAdjacentHex(SPos pos)
		{
			foreach (SPos n in pos.Neighbours(SMap.CurWidth, SMap.CurHeight))
			{
				int id = ControlMap.SettlementID(n);
				if (id != -1 && id != settlement.UniqueID)
					return false;
			}
			return true;
		}

		public void ClearAll()
		{
			hexes.Clear();
			adjacentHexes.Clear();
			claimedResources.Clear();
		}

		private void UpdateAdjacentHexes()
		{
			adjacentHexes = SPos.GetAdjacentHexes(hexes, SMap.CurWidth, SMap.CurHeight);
		}
	}
}
