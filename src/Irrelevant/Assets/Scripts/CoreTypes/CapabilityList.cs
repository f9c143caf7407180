/*
 * Holds capability levels with at most one entry per type when filled through Add, which merges
 * entries by type: cumulative types add their levels and the others keep the higher one. The copy
 * constructor, XML loading and AddList all go through Add, and it stores a fresh Capability each
 * time, so these paths never share Capability objects with their sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Irrelevant.Assets.Scripts.Data_Management;


namespace Irrelevant.Assets.Scripts.CoreTypes
{
	[Serializable]
	public class CapabilityList : List< Capability >
	{
		private CapabilityList() { }
		public CapabilityList( int reserve ) : base( reserve ) {}

		public CapabilityList( CapabilityList oldList )
		{
			foreach( var oldCap in oldList )
				this.Add( new Capability(oldCap.Ability,oldCap.Level));
		}

		/// <summary>
		/// Returns the first matching entry's level, or 0 when the type is absent, which is also
		/// why Has treats a missing type as not held.
		/// </summary>
		public int Level( CapabilityType ct )
		{
			foreach( var a in this )
				if( a.Ability == ct )
					return a.Level;

			return 0;
		}

		public bool Has( CapabilityType ct ) { return this.Level( ct ) >= 1; }

		public void AddCapability( IXMLNode xr, CapabilityType.SuitableFor suitableFor )
		{
			String type = xr.Attributes.Find(x=>x.name == "Name").value;
			String levelString = xr.Attributes.Find(x=>x.name == "Level").value;
            int level = Int32.Parse(levelString);

			CapabilityType ct = CapabilityType.StringToType(type);

			if( ct == null )
				XmlErrorHelper.UnknownReference( type, "Capability", "Capabilities" );
			else if( (ct.Suitability & suitableFor) == 0 )
				XmlErrorHelper.DataError( xr, "Capability unsuitable for type "+ct.ID );
			else
				Add( new Capability( ct, level ) );
		}

		/// <summary>
		/// This method hides List.Add rather than overriding it, so a call made through a
		/// List&lt;Capability&gt; reference skips the merge.
		/// </summary>
		public void Add( Capability newCap )
		{
			foreach( var cap in this )
				if( cap.Ability == newCap.Ability )
				{
					if( cap.Ability.Cumulative )
					{
						int m = cap.Level + newCap.Level;
						Cydato.Utils.ClampMax( ref m, cap.Ability.MaxLevel );
						cap.Level = m;
					}
					else if( newCap.Level > cap.Level )
						cap.Level = newCap.Level;
					return;
				}

			base.Add( new Capability(newCap.Ability,newCap.Level) );
			
		}

		public void AddList( CapabilityList other )
		{
			foreach( Capability c in other )
				this.Add( c );
		}

		/// <summary>
		/// Returns what this list adds over otherList. A cumulative level of 5 over 3 gives 2, a
		/// non-cumulative level of 3 over 2 gives 3, and equal or lower levels are left out.
		/// </summary>
		internal CapabilityList GetImprovementsOn( CapabilityList otherList )
		{
			CapabilityList cl = new CapabilityList( this.Count );
			foreach( var cap in this )
			{
				var otherCap = otherList.Find( x => x.Ability == cap.Ability );
				if( otherCap == null )
					cl.Add( new Capability( cap.Ability, cap.Level ) );
				else if( cap.Level > otherCap.Level )
				{
					if( !cap.Ability.Cumulative )
						cl.Add( new Capability( cap.Ability, cap.Level ) );
					else
					{
						int l = cap.Level - otherCap.Level;
						cl.Add( new Capability( cap.Ability, l ) );
					}
				}
			}
	
			return cl;
		}
	}
}
