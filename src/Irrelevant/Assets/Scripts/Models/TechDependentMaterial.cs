using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Models {
	/// <summary>
	/// A material from an existing model which will be replaced based on the tech level.
	/// </summary>
	internal class TechDependentMaterial {
		/// <summary>
		/// Every constructed instance adds itself here, and nothing shown ever removes one, so
		/// loading the same data twice registers duplicate entries.
		/// </summary>
		public static List<TechDependentMaterial> ReplaceableMaterials = new List<TechDependentMaterial>();

		private Material[] replacementMats;

		/// <summary>
		/// The base material which will be replaced.
		/// </summary>
		public Material ProxyMaterial {
			get;
			private set;
		}

		/// <summary>
		/// The type of capability which determines the material.
		/// </summary>
		public CapabilityType Capability {
			get;
			private set;
		}

		/// <summary>
		/// Load from the Capability node
		/// </summary>
		public TechDependentMaterial(IXMLNode node) {
			// load attributes
			string replacedValue = null;
			foreach(XMLAttribute attr in node.Attributes) {
				switch(attr.name) {
				case "Material":
					replacedValue = attr.value;
					ProxyMaterial = Resources.Load(attr.value, typeof(Material)) as Material;
					if(ProxyMaterial == null) {
						XmlErrorHelper.UnknownReference(attr.value, "Material", "TechDependentMaterial");
					}
					break;
				case "Capability":
					Capability = CapabilityType.StringToType(attr.value);
					if(Capability == null) {
						XmlErrorHelper.UnknownReference(attr.value, "Capability", "TechDependentMaterial");
					}
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(attr, "TechDependentMaterial");
					break;
				}
			}

			// init replacement array
			replacementMats = new Material[Capability.MaxLevel + 1];

			// replacement materials
			foreach(IXMLNode child in node.Children) {
				if(child.type != XMLNodeType.Element) {
					continue;
				}
				
				// Only "Replacement" elements are read; any other element is reported but the
				// remaining children are still processed.
				if(child.value == "Replacement") {
					// A Replacement without a Level attribute fills slot 0, and a later entry for
					// the same level overwrites the earlier one.
					int level = 0;
					Material mat = null;
					
					foreach(XMLAttribute attr in child.Attributes) {
						switch(attr.name) {
						case "Material":
							mat = Resources.Load(attr.value, typeof(Material)) as Material;
							if(mat == null) {
								XmlErrorHelper.UnknownReference(attr.value, "Material", "TechDependentMaterial");
							}
							break;
						case "Level":
							level = int.Parse(attr.value);
							// The error is reported but execution continues, so a level above
							// MaxLevel reaches the array store below, which is sized MaxLevel + 1.
							if(level > Capability.MaxLevel) {
								XmlErrorHelper.DataError(child, "Level greater than max for capability " + Capability.ID);
							}
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(attr, "TechDependentMaterial");
							break;
						}
					}

					// add it
					replacementMats[level] = mat;
				} else {
					// unexpected node type
					XmlErrorHelper.UnexpectedElement(child, "TechDependentMaterial");
				}
			}

			// push onto global list
			ReplaceableMaterials.Add(this);
		}
		
		/// <summary>
		/// Checks if one of the registered materials can be replaced for the specified capability list.
		/// Returns null if there is no replacement.
		/// </summary>
		public static Material GetReplacementMaterial(Material mat, CapabilityList caps) {
			Material newMat = null;
			// All registered entries are scanned, and mat is reassigned on each match, so
			// replacements chain: if A maps to B and a later entry maps B to C, the result is C.
			foreach(TechDependentMaterial tdMat in ReplaceableMaterials) {
				if(tdMat.ProxyMaterial == mat) {
					int level = caps.Level(tdMat.Capability);
					// Levels with no Replacement entry hold null, which callers read as "no
					// replacement".
					newMat = tdMat.replacementMats[level];
					mat = newMat;
				}
			}
			return newMat;
		}
	}
}
