/*
 * Gives each faction a color set and a banner symbol texture. LoadData reads colors once from two
 * resource textures into static pixel arrays, four pixels per set, and the static getters index
 * into them. Each instance copies six colors when it is built or when ChangeColorSet runs. A
 * static flag array tracks which of the 128 set indices are taken; FindFreeSetWithSimilarColor
 * searches it and ClearUsed resets it. Banner textures are resolved through several Resources
 * paths and an optional file load, then cached statically, while per-instance caches hold tinted
 * copies of materials. LoadData must run before any instance is built or any color getter is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
public class SymbolSet
{
	/// <summary>
	/// Size of indicesInUse and the upper bound used by FindFreeSetWithSimilarColor. The color
	/// textures may hold a different number of sets, which NumColorSets reports.
	/// </summary>
	private const int numColorSets = 128;
	/// <summary>
	/// GetBannerTexture combines this folder with a symbol name to build a file path for names not
	/// in ResourceSymbolNames. While it is null or empty, the file-load fallback is skipped.
	/// </summary>
	public static string BannerTextureSearchFolder = string.Empty;

	/// <summary>
	/// GetBannerTexture uses a name from this array as its own cache key. Any other name is keyed
	/// by the file path built from BannerTextureSearchFolder.
	/// </summary>
	public static string[] ResourceSymbolNames = new string[]{
		// 33 asian symbols;
		"OE_FactionSymbol_01",
		"OE_FactionSymbol_02",
		"OE_FactionSymbol_03",
		"OE_FactionSymbol_04",
		"OE_FactionSymbol_05",
		"OE_FactionSymbol_06",
		"OE_FactionSymbol_07",
		"OE_FactionSymbol_08",
		"OE_FactionSymbol_09",
		"OE_FactionSymbol_10",
		"OE_FactionSymbol_11",
		"OE_FactionSymbol_12",
		"OE_FactionSymbol_13",
		"OE_FactionSymbol_14",
		"OE_FactionSymbol_15",
		"OE_FactionSymbol_16",					
		"OE_FactionSymbol_17",
		"OE_FactionSymbol_18",
		"OE_FactionSymbol_19",
		"OE_FactionSymbol_20",
		"OE_FactionSymbol_21",
		"OE_FactionSymbol_22",
		"OE_FactionSymbol_23",
		"OE_FactionSymbol_24",
		"OE_FactionSymbol_25",
		"OE_FactionSymbol_26",
		"OE_FactionSymbol_27",
		"OE_FactionSymbol_28",
		"OE_FactionSymbol_29",
		"OE_FactionSymbol_30",
		"OE_FactionSymbol_31",
		"OE_FactionSymbol_32",
		"OE_FactionSymbol_33",

		// 11 asian symbols;
        "OE_FactionSymbol_Bamboo",
		"OE_FactionSymbol_Bell",
		"OE_FactionSymbol_Coin",
		"OE_FactionSymbol_Halberd",
		"OE_FactionSymbol_Junk",
		"OE_FactionSymbol_Knife Money",
		"OE_FactionSymbol_TombGuardian",
		"OE_FactionSymbol_Trident",
		"OE_FactionSymbol_Wall",
		"OE_FactionSymbol_WineVessal",
		"OE_FactionSymbol_WiseMan",

		// 7 mongol symbols;
		"OE_FactionSymbol_50",
		"OE_FactionSymbol_51",
		"OE_FactionSymbol_52",
		"OE_FactionSymbol_53",
		"OE_FactionSymbol_54",
		"OE_FactionSymbol_55",
		"OE_FactionSymbol_56",

		// Warring States symbols
		"OE_FactionSymbol_Jin",
		"OE_FactionSymbol_Lu",
		"OE_FactionSymbol_Qi",
		"OE_FactionSymbol_Song",
		"OE_FactionSymbol_Wei",
		"OE_FactionSymbol_Yan",
		"OE_FactionSymbol_Yue",
		"OE_FactionSymbol_Zhao",
		"OE_FactionSymbol_Zheng",
		"OE_FactionSymbol_Zhongshan",

		// Dynasty Symbols
		"OE_FactionSymbol_CelticCross_01",
		"OE_FactionSymbol_CelticCross_02",
		"OE_FactionSymbol_Flame_01",
		"OE_FactionSymbol_JinCharacter_01",
		"OE_FactionSymbol_MerkitMask_01",
		"OE_FactionSymbol_MerkitMask_02",
		"OE_FactionSymbol_MerkitMask_03",
		"OE_FactionSymbol_MongolBaldManHead_01",
		"OE_FactionSymbol_MongolBaldManHead_01",
		"OE_FactionSymbol_MongolFalcon_01",
		"OE_FactionSymbol_MongolFatManlHead_01",
		"OE_FactionSymbol_MongolFatManlHead_02",
		"OE_FactionSymbol_MongolGirlHead_01",
		"OE_FactionSymbol_MongolGirlHead_02",
		"OE_FactionSymbol_MongolGirlHead_03",
		"OE_FactionSymbol_SongCharacter_01",
		"OE_FactionSymbol_Sulde_01",
		"OE_FactionSymbol_Sulde_02",
		"OE_FactionSymbol_Sulde_03",
		"OE_FactionSymbol_TimuridShield_01",
		"OE_FactionSymbol_TimuridSymbol_01",
		"OE_FactionSymbol_TurkishHelmet_01",
		"OE_FactionSymbol_TurkishHelmet_02",
		"OE_FactionSymbol_WolfHead_01",
		"OE_FactionSymbol_WolfHead_02",
		"OE_FactionSymbol_YuanFlag_01",
		"OE_FactionSymbol_Yurt_01",
		"OE_FactionSymbol_Cart_01",
		"OE_FactionSymbol_Moutain_01",
		"OE_FactionSymbol_Moutain_01",
		"OE_FactionSymbol_Moutain_02",
		"OE_FactionSymbol_Moutain_03",
		"OE_FactionSymbol_Moutain_04",
		"OE_FactionSymbol_Moutain_05",
		"OE_FactionSymbol_Pagoda_02",
		"OE_FactionSymbol_Pagoda_01",
		"OE_FactionSymbol_TibetanStupa_01",
		"OE_FactionSymbol_CaoCharacter_01",
		"OE_FactionSymbol_DongCharacter_01",
		"OE_FactionSymbol_GongSunCharacter_01",
		"OE_FactionSymbol_HanCharacter_01",
		"OE_FactionSymbol_KongCharacter_01",
		"OE_FactionSymbol_LiuCharacter_01",
		"OE_FactionSymbol_LubuCharacter_01",
		"OE_FactionSymbol_ShiCharacter_01",
		"OE_FactionSymbol_SunCharacter_01",
		"OE_FactionSymbol_TaoCharacter_01",
		"OE_FactionSymbol_YuanCharacter_01",
		"OE_FactionSymbol_ZhangCharacter_01",
		"OE_FactionSymbol_HanSuiCharacter_01",
		"OE_FactionSymbol_HeiShunCharacter_01",
		"OE_FactionSymbol_MaCharacter_01",
		"OE_FactionSymbol_FivePecks_01",
		"OE_FactionSymbol_FivePecks_02",
		"OE_FactionSymbol_YellowTurbans_01",
	};
	
	
    /// <summary>
    /// Set index last passed to the constructor or ChangeColorSet; each set spans four consecutive
    /// pixels in the color tables.
    /// </summary>
    public int ColorSetIndex;
    public string SymbolName;
	/// <summary>
	/// Filled by LoadTextures in the public constructor; the attribute keeps it out of serializers
	/// that honor NonSerialized.
	/// </summary>
	[NonSerialized]
	private Texture2D _bannerSymbol;
	

    // These are set by ChangeColorSet
	public Color PrimaryColor;
	public Color HelperColor;
	public Color SecondaryColor;
	public Color PrimaryColorUI;
	public Color HelperColorUI;
	public Color SecondaryColorUI;

	public Texture2D BannerSymbol {
		get { return _bannerSymbol; }
		set { _bannerSymbol = value; }
		}

    // Access these colors via get primary color etc.
    private static Color[] factionColors;
	/// <summary>
	/// Same four-per-set layout as factionColors, read from the UI variant texture. Both arrays
	/// stay null until LoadData runs.
	/// </summary>
	private static Color[] factionUIColors;
	/// <summary>
	/// One flag per set index, shared by all instances. The public constructor sets a flag and only
	/// ClearUsed clears them; numInUse counts indices claimed for the first time.
	/// </summary>
	private static bool[] indicesInUse = new bool[numColorSets];
	private static int numInUse = 0;
    /// <summary>
    /// Texture cache shared by all instances and kept for the life of the process, keyed by symbol
    /// name or file path. Failed loads are cached too, as a placeholder.
    /// </summary>
    private static Dictionary<string, Texture2D> bannerSymbols = new Dictionary<string, Texture2D>();
	/// <summary>
	/// Per-instance caches of tinted material copies, keyed by the source material's instance ID.
	/// </summary>
	private Dictionary<int, Material> primaryColorMaterials = new Dictionary<int, Material>();
	private Dictionary<int, Material> secondaryColorMaterials = new Dictionary<int, Material>();

    /// <summary>
    /// Needs LoadData to have run, since ChangeColorSet indexes the static color arrays, and needs
    /// colorIndex between 0 and 127 for the flag array. Claiming an index already in use only logs
    /// a warning: the set is still built and numInUse is not raised again.
    /// </summary>
    public SymbolSet(int colorIndex, string symbolName) {
		if (indicesInUse[colorIndex]) {
			MyDebug.Warning("Symbol Index In Use " + colorIndex);
		} else {
			numInUse++;
		}

        this.SymbolName = symbolName;
        this.ChangeColorSet(colorIndex);
        this.LoadTextures();

		indicesInUse[colorIndex] = true;
    }

	/// <summary>
	/// Leaves every color at its default and the banner null, and claims no set index.
	/// </summary>
	private SymbolSet() {
	}

	/// <summary>
	/// Copies the six colors for the set into fields. The in-use flags are not touched, and
	/// materials already cached by GetPrimaryColorMat or GetSecondaryColorMat keep the color they
	/// were made with.
	/// </summary>
	public void ChangeColorSet(int colorIndex) {
		ColorSetIndex = colorIndex;
        PrimaryColor = GetPrimaryColor(colorIndex);
		SecondaryColor = GetSecondaryColor(colorIndex);
		HelperColor = GetHelperColor(colorIndex);
        PrimaryColorUI = GetPrimaryColorUI(colorIndex);
		SecondaryColorUI = GetSecondaryColorUI(colorIndex);
		HelperColorUI = GetHelperColorUI(colorIndex);
	}

	/// <summary>
	/// Loads the color tables on the first call only; later calls return at once while
	/// factionColors is set.
	/// </summary>
	public static void LoadData() {
		if (factionColors == null) {
			LoadColors();
		}
	}

	/// <summary>
	/// Frees every set index at once, so later constructors and FindFreeSetWithSimilarColor see all
	/// sets as free.
	/// </summary>
	public static void ClearUsed() {
		// Clear used during new game generate
		Array.Clear(indicesInUse, 0, indicesInUse.Length);
		numInUse = 0;
	}

	#region "Faction Symbols"
		/// <summary>
		/// For set 3, this reads pixel 12, the helper getter reads pixel 13 and the secondary
		/// getter pixel 14. An index past NumColorSets - 1 throws IndexOutOfRangeException.
		/// </summary>
		public static Color GetPrimaryColor(int index) {
			return factionColors[index * 4];
		}

		public static Color GetSecondaryColor(int index) {
			return factionColors[index * 4 + 2];
		}

		public static Color GetHelperColor(int index) {
			return factionColors[index * 4 + 1];
		}

		public static Color GetPrimaryColorUI(int index) {
			return factionUIColors[index * 4];
		}

		public static Color GetSecondaryColorUI(int index) {
			return factionUIColors[index * 4 + 2];
		}

		public static Color GetHelperColorUI(int index) {
			return factionUIColors[index * 4 + 1];
		}
	#endregion

	/// <summary>
	/// Returns one tinted copy per source material per instance. The first call clones mat and sets
	/// its color to PrimaryColor, and later calls with the same material return that same clone.
	/// </summary>
	internal Material GetPrimaryColorMat(Material mat) {
		Material mRet;
		int key = mat.GetInstanceID ();
		if (primaryColorMaterials.TryGetValue (key, out mRet)) {
			return mRet;
		}

		mRet = new Material (mat);
		mRet.color = PrimaryColor;

		primaryColorMaterials.Add (key, mRet);

		return mRet;
	}

	/// <summary>
	/// Caches like GetPrimaryColorMat but uses its own dictionary and SecondaryColor, so one source
	/// material can have both a primary and a secondary copy.
	/// </summary>
	internal Material GetSecondaryColorMat(Material mat) {
		Material mRet;
		int key = mat.GetInstanceID ();
		if (secondaryColorMaterials.TryGetValue (key, out mRet)) {
			return mRet;
		}

		mRet = new Material (mat);
		mRet.color = SecondaryColor;

		secondaryColorMaterials.Add (key, mRet);

		return mRet;
	}

    #region "Helper Methods"
		/// <summary>
		/// Looks for a free set at the same position modulo 8, stepping by 8. For 70, start is 6,
		/// so it tries 70, 78 up to 126 and, if all are taken, 6, 14 up to 62. For an index under
		/// 64 the first pass runs over the whole range, including 64 and above. If that pass finds
		/// nothing, every index from 0 up is scanned, and numColorSets is returned when all are
		/// taken. The result is not marked in use.
		/// </summary>
		internal static int FindFreeSetWithSimilarColor(int originalIndex) {
			int start = originalIndex % 8;
			bool asian = originalIndex < 64;

			// Most that occur will be free
			int retVal = numColorSets;

			// Find free in the same set
			if (asian) {
				retVal = start;
				for (; retVal < numColorSets && indicesInUse[retVal]; retVal += 8) { }
			} else {
				retVal = start + 64;
				for (; retVal < numColorSets && indicesInUse[retVal]; retVal += 8) { }

				// Now try asian set
				if (retVal >= numColorSets) {
					retVal = start;
					for (; retVal < 64 && indicesInUse[retVal]; retVal += 8) { }
				}
			}

			// Find free anywhere
			if (retVal >= numColorSets) {
				retVal = 0;
				for (; retVal < numColorSets && indicesInUse[retVal]; retVal++) { }
			}

			return retVal;
		}

        /// <summary>
        /// Resolves a symbol name to a texture. On a cache miss it tries Resources.Load with the
        /// bare name, then the PRC subfolder when AppController.UsePRCFactionSymbols() returns
        /// true, then the general faction symbol folder, then a file load from the search folder. A
        /// name that still fails is passed to MyDebug.Assert and gets a 2 by 2 placeholder. The
        /// placeholder is cached, so later calls return it without retrying.
        /// </summary>
        internal static Texture2D GetBannerTexture(string bannerTexName)
        {
            Texture2D theTexture;

            string fullPath;

            if (Array.IndexOf(ResourceSymbolNames,bannerTexName) != -1)
            {
                fullPath = bannerTexName;

            }
            else
            {
                string www_filePath = UIHelper.GetWWWFilePath(SymbolSet.BannerTextureSearchFolder, bannerTexName, "png");

                fullPath = www_filePath;
            }

            // For names not in the list, the key differs from the load name: Resources.Load below
            // still uses bannerTexName, while the cache and the WWW request use fullPath.
            if (!SymbolSet.bannerSymbols.TryGetValue(fullPath, out theTexture))
            {
                theTexture = Resources.Load(bannerTexName, typeof(Texture2D)) as Texture2D;

                if (theTexture == null)
                {
					if (AppController.UsePRCFactionSymbols()) {
						string prc_path = "UI/Textures/Faction_Symbols/PRC Faction Names/" + bannerTexName;
						theTexture = Resources.Load(prc_path, typeof(Texture2D)) as Texture2D;
					}

					if (theTexture == null) {
						string path = "UI/Textures/Faction_Symbols/" + bannerTexName;
						theTexture = Resources.Load(path, typeof(Texture2D)) as Texture2D;
					}

                    if (theTexture == null && !string.IsNullOrEmpty(SymbolSet.BannerTextureSearchFolder))
                    {
                        // WWW class will convert a PNG to the appropriate texture format - see http://docs.unity3d.com/Documentation/ScriptReference/WWW-textureNonReadable.html

                        WWW www = new WWW(fullPath);
                        
						if (www != null) {
                            // Blocks the calling thread, polling every millisecond, until the
                            // request finishes.
                            while (!www.isDone) {
                                Thread.Sleep(1);
							}

							// textureNonReadable gives a texture whose pixels cannot be read back
							// on the CPU; the request is disposed once the texture is taken.
							theTexture = www.textureNonReadable;
							www.Dispose();
						} else {
							MyDebug.Error("Resources", "Unable to open banner symbol" + fullPath);
						}
                    }
                }

                MyDebug.Assert(theTexture != null,
                               "Unable to load faction symbol " + bannerTexName);

                if (theTexture == null)
                {
                    theTexture = new Texture2D(2, 2);
                }

				SymbolSet.bannerSymbols.Add(fullPath, theTexture);
            }

            return theTexture;
        }

        internal static Texture2D GetUnknownFactionTexture()
        {
            // This name is not in ResourceSymbolNames, so it is cached under the path built from
            // BannerTextureSearchFolder.
            return GetBannerTexture("OE_FactionSymbol_99");
        }
    #endregion

    #region "Private/internal Properties And Methods"
        /// <summary>
        /// Counts the sets in the loaded table at four pixels each, so a 512-pixel texture gives
        /// 128. Throws NullReferenceException before LoadData.
        /// </summary>
        public static int NumColorSets { get { return factionColors.Length / 4; } }

		/// <summary>
		/// Throws if either texture is missing. The pixel order that GetPixels returns decides
		/// which colors each set index maps to.
		/// </summary>
		private static void LoadColors() {
			// Resources Load paths are relative to the Resources folder.
			Texture2D factionColorResource = Resources.Load("Misc/Faction Colors", typeof(Texture2D)) as Texture2D;

			if (factionColorResource == null) {
				MyDebug.Error("Unable to load faction colors");
				throw new Exception("Unable to load faction colors");
			}

			factionColors = factionColorResource.GetPixels();
            
			Texture2D factionUIColorResource = Resources.Load("Misc/Faction Colors_UI", typeof(Texture2D)) as Texture2D;
            
			if (factionUIColorResource == null) {
				MyDebug.Error("Unable to load UI faction colors");
				throw new Exception("Unable to load UI faction colors");
			}

			factionUIColors = factionUIColorResource.GetPixels();
		}

        /// <summary>
        /// Loads the data for the faction texture
        /// </summary>
        private void LoadTextures() {
            // Goes through the shared cache, so instances with the same symbol name share one
            // Texture2D.
            Texture2D bannerSymbol = SymbolSet.GetBannerTexture(this.SymbolName);

            this.BannerSymbol = bannerSymbol;
        }
    #endregion
}
}
