using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	/// <summary>
	/// One projectile kind read from ProjectileTypes XML; all fields are fixed after LoadData.
	/// </summary>
	public class ProjectileType : SerializeByID
	{
		/* Data from Gamedata file */
		public string PrefabName; //Only used for initialization, do not use for creating projectile instances
		public string HitEffectPrefabName;
		public string ExplosionPrefabName;
		public string LaunchEffectPrefabName;
		public string HitBuildingEffectPrefabName;

		public int HitDamage;
		public int ExplosionDamage;
		public int TerrorFactor;
		public int BuildingDamage;
		public int FireDamage;
		
		public bool PoorVsArmor;
		public bool SoldierPiercing;

		/// <summary>
		/// Values above NumProjectileLevels are clamped to it when read.
		/// </summary>
		public int APLevel; //AP = Armor Penatrating apLevel -1 = don't allowed to penetrate armor, 1 = all damage occurs,
		public float ExplosionRadius;
		public float MinRange;
		public float MaxRange;
		public float LaunchAngle;
		public float HalfFiringArcDegrees; //Firing arc, symmetric about the direction
		public float AccuracyRange;
		public float AccuracyAngle; // 90 degrees means perfectly accurate
		
		public float LaunchVelocity;
		public float MinLaunchAngle;
		public float MaxLaunchAngle;
		
		public int PrefabIndex;

		/* Use None if no required Tech */
		public string RequiredTechName;

		/* Firing Sequence */
		public string FireSequenceName; //Name should be the same for effect in resources, null if no firing sequence
		public int NumReloadLoops; //Number of times reloading, will start the firing sequence this many times - 1
		public int NumShots; // How many times we should fire the projectile during a firing sequence, default is 1, used to be called FireCount
		public float FireDelay; //Delay in seconds from start of firing sequence to launch projectile

		public string FiringSound;  //reload only, played at firing point
		public string MissileSound;  //now played as projectile flies
		public string ReloadSound;  //played only during start of firing, other than missile sound
		public string HitSound;  //Played at end of projecile, unit
		public string ExplosionSound;  //Played at end of projecile, terrain
		public string HitBuildingSound;  //Played at end of projecile, building

		public const int NumProjectileLevels = 2;

		public CapabilityType KillBonusCapability = null;

		public static int NumProjectilePrefabs;
		
		/// <summary>
		/// Tangent of LaunchAngle, computed once; 45 degrees gives 1.
		/// </summary>
		public float SinOverCosLaunchAngle;


		public static List<ProjectileType> Types = new List<ProjectileType>();
		public static ProjectileType DefaultWallAmmo = null;

        const string defaultFolder = "Effects/Prefabs/High_Resolution/";

		/// <summary>
		/// No limit unless BuildingDamage sets MaxHPCanDamage.
		/// </summary>
		public int MaxHPCanDamage = int.MaxValue;
		
		public int NavalDamage
		{
			get
			{
				// Uses the larger of the two, not their sum, e.g. 30 and 50 gives 50.
				return BuildingDamage > FireDamage ? BuildingDamage : FireDamage; //no addition of firedamage                
            }
		}
		
		public static ProjectileType GetFromID (string ID)
		{
            ProjectileType p = Types.Find(x => x.ID == ID);

            return p;
        }
        
		//Load Data
		static public void LoadData()
		{
			SerializeByID.SetSerializtionData(typeof(ProjectileType), "ProjectileType", GetFromID);
			
			string path ="XML/ProjectileTypes";
			ResourceManager.ReadXmlFile(path, ReadTopLevelElement);


			// Must follow reading all types so every prefab gets an index.
			CaclulatePrefabIndexes();

			//Set Default ammo for walls
			DefaultWallAmmo = GetFromID ("Infantry Arrow");

			if (DefaultWallAmmo == null) {
				MyDebug.Error("Resources", "Unable to find Infantry Arrow projectile type needed for default wall projectile");
			}


		}
		
		
		private ProjectileType(IXMLNode xr)
		{	
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name)
				{
				case "ID": 
					ID = at.value;
					break;
				case "Prefab":
					PrefabName = at.value;
					break;
				case "RequiredTech":
					RequiredTechName = at.value;
					break;
				default:
					// ID is only known if the ID attribute came before this one.
					XmlErrorHelper.UnexpectedAttribute(at, "ProjectileType " + ID);
					break;
				}
			}
			
			foreach (IXMLNode child in xr.Children)
			{
				switch (child.value) {
				case "Firing":
					// Return values of the sub-readers are ignored; an unknown attribute just
					// stops that element's remaining attributes.
					ReadFiring(child);
					break;
				case "Explosion":
					ReadExplosion(child);
					break;
				case "Damage":
					ReadDamage(child);
					break;
				case "BuildingDamage":
					ReadBuildingDamage(child);
					break;
				case "FiringVelocity":
					ReadFiringVelocity(child);
					break;
				case "FiringSequence":
					ReadFiringSequence(child);
					break;
				default:
					XmlErrorHelper.UnexpectedElement(child, "ProjectileType " + ID);
					break;
				}
				
			}

			// LaunchAngle must be read first, which the loop above guarantees.
			float angle = LaunchAngle * Mathf.Deg2Rad;
            SinOverCosLaunchAngle = Mathf.Sin(angle)/Mathf.Cos(angle);
		}
		

		//Top Level Reader
		static bool ReadTopLevelElement(IXMLNode node)
		{
			bool foundIt = false;
			
			switch (node.value){
			case "Projectile":
				ProjectileType pt = new ProjectileType(node);
				 Types.Add(pt);
				foundIt = true;
				break;
			}
			
			return foundIt;
		}
		
		//Read Firing
		
		bool ReadFiring(IXMLNode xr)
		{
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name) {
				case "MinRange":
					MinRange = XmlHelper.ParseFloat(at.value);
					break;
				case "MaxRange":
					MaxRange = XmlHelper.ParseFloat(at.value);
					break;
				case "HalfFiringArcDegrees":
					HalfFiringArcDegrees = XmlHelper.ParseFloat(at.value);
					break;
				// Attribute name spelling must match the data files exactly.
				case "AccuraryAngleDegrees":
					AccuracyAngle = XmlHelper.ParseFloat(at.value);
					break;
				case "AccuracyRangePercent":
					AccuracyRange = XmlHelper.ParseFloat(at.value);
					break;
				case "LaunchAngleDegrees":
					LaunchAngle = XmlHelper.ParseFloat(at.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/Firing");
					return false;
				}
			}
			return true;
		}

		bool ReadFiringVelocity(IXMLNode xr)
		{
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name) {
				case "Velocity":
					LaunchVelocity = XmlHelper.ParseFloat(at.value);
					break;
				case "MaxFiringAngle":
					MaxLaunchAngle = XmlHelper.ParseFloat(at.value);
					break;
				case "MinFiringAngle":
					MinLaunchAngle = XmlHelper.ParseFloat(at.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/FiringVelocity");
					return false;
				}
			}
			return true;
		}

		bool ReadFiringSequence(IXMLNode xr)
		{
			// Defaults to one shot when the element exists but has no Shots attribute.
			NumShots = 1;
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name) {
				case "Name":
					FireSequenceName = at.value;
					break;
				case "FiringDelay":
					FireDelay = XmlHelper.ParseFloat(at.value);
					break;
				case "ReloadLoops":
					NumReloadLoops = int.Parse (at.value); //number of extra loops, -1 = continuous, 0 = none
					break;
				case "Shots":
					NumShots = int.Parse (at.value);
					break;

				case "FireEffectPrefab":
					if (!string.IsNullOrEmpty(at.value))
					{
						// Effect prefabs are loaded from the fixed folder; empty values leave the
						// name null.
						LaunchEffectPrefabName = defaultFolder + at.value; 
					}
					break;
				case "FiringSound":
					FiringSound = at.value; 
					break;
				case "MissileSound":
					MissileSound = at.value; 
					break;
				case "ReloadSound":
					ReloadSound = at.value; 
					break;

				default:
					XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/FiringSequence");
					return false;
				}
			}
			return true;
		}


		// This is how much damage fighters can cause. This value is also used by buildings against naval units
		//
		bool ReadDamage(IXMLNode xr)
		{
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name) {
					
				case "HitEffectPrefab":
					if (!string.IsNullOrEmpty(at.value))
					{
						HitEffectPrefabName = defaultFolder + at.value; 
					}
					break;
				case "Damage":
					HitDamage = int.Parse(at.value);
					break;
				case "TerrorFactor":
					TerrorFactor = int.Parse(at.value);
					break;
				case "APLevel":
					APLevel = int.Parse(at.value);
					if (APLevel > NumProjectileLevels)
					{
						APLevel = NumProjectileLevels;
					}
					break;
				case "PoorVsArmor":
					PoorVsArmor = bool.Parse(at.value);
					break;
				case "SoldierPiercing":
					SoldierPiercing = bool.Parse(at.value);
					break;
				case "Sound":
					HitSound = at.value; //Note, the sound might include more than one possible sound
					break;
				case "KillBonusCapability":
					// CapabilityType.Types must be loaded before projectiles for this lookup to
					// succeed.
					KillBonusCapability = CapabilityType.Types.Find(x => x.ID == at.value);
					if (KillBonusCapability == null)
					{
						XmlErrorHelper.UnknownReference(at.value, "Capability", "Projectile Type " + ID);
					}
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/Damage");
					return false;
				}
			}
			return true;
		}
		
		//BuildingDamage is how much buildings damage units around them on hit, also how much damage buildings take upon being hit, fighters need a different value
		//
		bool ReadBuildingDamage(IXMLNode xr)
		{
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name) {
				case "HitEffectPrefab":
					if (!string.IsNullOrEmpty(at.value))
					{
						HitBuildingEffectPrefabName = defaultFolder + at.value; 
					}
					break;
				case "Damage":
					BuildingDamage = int.Parse(at.value);
					break;
				case "FireDamage":
					FireDamage = int.Parse(at.value);
					break;
				case "Sound":
					HitBuildingSound = at.value; //Note, the sound might include more than one possible sound
					break;
				case "MaxHPCanDamage":
					MaxHPCanDamage = int.Parse(at.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/BuildingDamage");
					return false;
				}
			}
			return true;				
		}
		bool ReadExplosion(IXMLNode xr)
		{
			foreach (XMLAttribute at in xr.Attributes) {
				switch (at.name) {
				case "EffectPrefab":
					if (!string.IsNullOrEmpty(at.value))
					{
						ExplosionPrefabName = defaultFolder + at.value; 
					}
					break;
				case "Damage":
					ExplosionDamage = int.Parse(at.value);
					break;
				case "Radius":
					ExplosionRadius = XmlHelper.ParseFloat(at.value);
					break;
				case "Sound":
					ExplosionSound = at.value; //Note, the sound might include more than one possible sound
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/Explosion");
					return false;
				}
			}	
			return true;		
		}
		
		
		
		/// <summary>
		/// Gives types sharing a PrefabName the same index, numbered 0 upward in first-seen order;
		/// a null name counts as one prefab.
		/// </summary>
		static void CaclulatePrefabIndexes()
		{
			List<string> prefabNames = new List<string>();
			
			foreach (ProjectileType pt in Types)
			{
				string prefab = pt.PrefabName;
				int idx = prefabNames.IndexOf(prefab);
				if (idx == -1) {
					idx = prefabNames.Count;
					prefabNames.Add(prefab);
				}
				pt.PrefabIndex = idx;
			}
			
			NumProjectilePrefabs = prefabNames.Count;	
		}
		
		public override string ToString ()
		{
			return ID;
		}
	}
}
