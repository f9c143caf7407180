/*
 * Builds and runs the 3D view of one settlement on the map. The constructor makes props, compound
 * buildings, slot buildings, walls, banners, smoke and bridges from the settlement description,
 * and it deactivates the loose props right away. Each frame, UpdateAllViews calls UpdateView on
 * every avatar in Active. UpdateView switches groups on and off by camera distance, using a
 * frustum test and a 5% hysteresis band. The groups are chained: walls come on first, then large
 * buildings, then small items, then ambient creatures. Trees and creatures from the settlement and
 * from every building avatar are merged into lists for EnvironmentManager and AmbientManager,
 * under IDs taken lazily; slot and wall changes rebuild the affected avatars and then those lists.
 */
using Cydato;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using UnityEngine;
using Irrelevant.Assets.Scripts.Environment;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UnityUtils;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// An instance adds itself to Active when constructed, so it is updated every frame until
    /// Destroy removes it.
    /// </summary>
    public class SettlementAvatar
    {   
        /// <summary>
        /// Distances are measured from the camera to the settlement edge, that is, centre distance
        /// minus radius. Each group hides beyond 105% of its distance and shows within 95%, so
        /// small items hide past 840 and come back at 760 or closer.
        /// </summary>
        const float smallItemsVisibleDistance = 800f;
        /// <summary>
        /// Large buildings hide past 1890 and show at 1710 or closer, but they only hide once the
        /// icon is fully opaque.
        /// </summary>
        const float largeBuildingVisibleDistance = 1800f;
        /// <summary>
        /// Walls share the 1800 threshold but start the chain, so large buildings can only come on
        /// once walls are already shown.
        /// </summary>
        const float wallVisibleDistance = largeBuildingVisibleDistance;
        /// <summary>
        /// Creatures show at 475 or closer while small items are on, and hide past 525 or whenever
        /// the bounds leave the frustum.
        /// </summary>
        const float ambientCreaturesVisibleDistance = 500f;
        public readonly Settlement Settlement;
        
        // garrison banner pos
        public Vector3 GarrisonBannerPos;
        /// <summary>
        /// These flags hold what was last applied. UpdateView compares against them rather than
        /// querying the objects, so they must stay in step with the Set...Visibility methods.
        /// </summary>
        bool smallItemsVisible, largeBuildingsVisible, wallsVisible, ambientCreaturesVisible, envItemsVisible = false;
        /// <summary>
        /// -1 means no manager ID has been taken yet. The Rebuild methods request one the first
        /// time their merged list is non-empty.
        /// </summary>
        int envManagerID = -1, ambManagerID=-1;
        /// <summary>
        /// This is the patch LOD last passed to ResetEnviromentItems. Any other level seen first
        /// triggers a reset.
        /// </summary>
        int lastPatchLODLevel = -1;
        /// <summary>
        /// ambientItems is the merged list handed to AmbientManager, and ownAmbientItems holds the
        /// settlement's own proxies. RebuildAmbientItemList refills the merged list rather than
        /// replacing it.
        /// </summary>
        List<AmbientManager.AmbientPlacement> ambientItems = null, ownAmbientItems;
        /// <summary>
        /// environmentItems is the merged list handed to EnvironmentManager, and ownEnvItems holds
        /// the tree placements from the settlement description itself.
        /// </summary>
        List<ItemPlacement> ownEnvItems = null, environmentItems;
        List<BuildingAvatar> wallParts, compoundItems;
        /// <summary>
        /// Both arrays are indexed by slot number and sized to the description's slot proxy count;
        /// an entry is null when nothing of that kind is in the slot. slotBuildings holds the
        /// facility building, and slotBuildingReplacements holds a filler or empty-slot piece.
        /// </summary>
        BuildingAvatar[] slotBuildingReplacements, slotBuildings;
        /// <summary>
        /// These lists stay null when the description yields none of that kind, and every loop over
        /// them checks for null first.
        /// </summary>
        List<GameObject> simpleItems, particleSystems, banners, bridges, crossings;

        /// <summary>
        /// Seeded with the settlement's unique ID, so proxy replacements and tree and creature
        /// picks repeat each time the avatar is built.
        /// </summary>
        FastRandom avtRand;

        SettlementIcon icon = null;
        GameObject nameTab, nameHolder, tabGlow;
        Material tabMaterial;
        /// <summary>
        /// Set in UpdateIconAndTab from the icon's scale and alpha, and returned by
        /// GetBannerHeightAdjustment.
        /// </summary>
        float bannerHeightAdjustment = 0f;
        /// <summary>
        /// Axis-aligned box centred on the settlement's world position, spanning the base rect in x
        /// and z with a height of 1; UpdateView uses it for the frustum test.
        /// </summary>
        public Bounds Bounds;
        /// <summary>
        /// Subtracted from the camera distance in UpdateView, so thresholds apply to the
        /// settlement's edge rather than its centre.
        /// </summary>
        float radius;

        /// <summary>
        /// Order matters here. Settlement must be assigned before SetDefaultBannerPos, which reads
        /// it. The default banner position is also set before the position proxies are read, so a
        /// BannerPos proxy overrides it.
        /// </summary>
        public SettlementAvatar(Settlement set)
        {
            this.Settlement = set;
            CapabilityList caps = set.VisualCapabilities;


            var ssDesc = set.SettlementDescription;
            SetDefaultBannerPos();

            avtRand = new FastRandom(set.UniqueID);
            // The climate picks climate-specific materials in ReplaceMaterials and
            // climate-specific trees in CreateEnvironmentItemList.
            ClimateType clim = SMap.Current.GetClimate(set.Square);
            var arch = set.Architecture;

            radius = set.Base.GetRadius();

            Rect rect = set.Base.Bounds;
            
            // For example, a base rect from (-40,-30) to (40,30) gives a box 80 wide, 1 high and
            // 60 deep.
            Bounds = new Bounds(set.WorldPos, new Vector3(rect.xMax - rect.xMin, 1, rect.yMax - rect.yMin));

            // SIMPLE ITEMS
            List<GameObject> sis = ssDesc.GetSimpleItems();
            // The list is only allocated when there is something to add. For an empty description
            // the loop body never runs and simpleItems stays null.
            if (sis.Count != 0) {
                simpleItems = new List<GameObject>();
            }
            foreach (GameObject g in sis)
            {
                // Prefab positions are relative to the settlement, so the world position is added
                // to place the copy.
                var go = GameObject.Instantiate(g, g.transform.position + set.WorldPos, g.transform.rotation) as GameObject;
                ReplaceMaterials(go, caps, clim);
                simpleItems.Add(go);
                // Stays hidden until SetLargeBuilidingsVisibility turns simple items on.
                go.Deactivate();
            }

            // COMPOUND ITEMS
            List<GameObject> cis = ssDesc.GetCompoundItems();
            if (cis.Count != 0) {
                compoundItems = new List<BuildingAvatar>();
            }
            foreach (GameObject g in cis)
            {
                // The last argument is the avatar's index in compoundItems, read before the add.
                var avt = new BuildingAvatar(g, g.transform, this, compoundItems.Count);
                compoundItems.Add(avt);
            }
            List<ProxyRef> proxs = ssDesc.GetGeneralProxies();
            // General proxies share compoundItems, and the list is created here if no compound
            // item already created it.
            if (proxs.Count != 0 && compoundItems == null) {
                compoundItems = new List<BuildingAvatar>();
            }
            foreach (var p in proxs)
            {
                // Draws from avtRand, so the piece chosen depends on how many draws came before it
                // in this constructor.
                var prefab = ((GeneralProxy)p.Description).GetRandomReplacement(avtRand, arch);
                var avt = new BuildingAvatar(prefab, p.Placeholder.transform, this, compoundItems.Count);
                compoundItems.Add(avt);
            }
            // fill trees proxies
            var treepx = ssDesc.GetTreeProxies();
            // With identity rotation, each tree's position is its placeholder's local position
            // plus the settlement's world position.
            ownEnvItems = CreateEnvironmentItemList(treepx, set.WorldPos, Quaternion.identity, clim, avtRand);
            envManagerID = -1; // create it later

            // AMBIENT CREATURES
            var ambientpx = ssDesc.GetAmbientProxies();
            ownAmbientItems = CreateAmbientItemList(ambientpx, set.WorldPos, Quaternion.identity, avtRand);
            ambManagerID = -1; // create it later

            // BANNERS
            List<ProxyRef> bps = ssDesc.GetBannerProxies();
            if (bps.Count != 0) {
                banners = new List<GameObject>();
            }
            foreach (ProxyRef r in bps)
            {
                Vector3 pos = r.Placeholder.transform.position + set.WorldPos;
                BannerProxy desc = r.Description as BannerProxy;
                // Banners come from the owner and are later handed back through
                // Banners.ReleaseUnitOrMiniBanner in Destroy instead of being destroyed.
                GameObject ban = desc.Create(set.Owner, pos);
                banners.Add(ban);
                ban.Deactivate();
            }

            // PARTICLES/SMOKE
            List<ProxyRef> smokes = ssDesc.GetSmokeProxies();
            if (smokes.Count != 0) {
                particleSystems = new List<GameObject>();
            }
            foreach (ProxyRef r in smokes)
            {
                Vector3 pos = r.Placeholder.transform.position + set.WorldPos;
                ParticleProxy desc = r.Description as ParticleProxy;
                GameObject psys = desc.Create(pos);
                particleSystems.Add(psys);
                psys.Deactivate();
            }

            // BRIDGES/RIVER CROSSINGS
            if (set.HasMoat)
            {
                var brps = ssDesc.GetBridgeProxies();
                foreach (ProxyRef r in brps)
                {
                    Transform pos = r.Placeholder.transform;
                    // The placeholder itself is cloned at its settlement-relative position plus
                    // the world position, and then its materials are swapped.
                    var bri = GameObject.Instantiate(r.Placeholder, pos.position + set.WorldPos, pos.rotation) as GameObject;
                    ReplaceMaterials(bri, caps, clim);
                    BridgeProxy desc = r.Description as BridgeProxy;
                    if (desc.MoatCrossing) {
                        if (crossings == null) {
                            crossings = new List<GameObject>();
                        }
                        crossings.Add(bri);
                        bri.Deactivate();
                        
                    } else
                    {
                        if (bridges == null)
                            bridges = new List<GameObject>();
                        bridges.Add(bri);
                        bri.Deactivate();
                    }

                }
            }           

            // WALLS
            var wps = ssDesc.GetWallProxies(0);
            // wallParts is always allocated here, even when GetWallProxies returns null.
            wallParts = new List<BuildingAvatar>();
            if (wps != null)
            {
                for (int i = 0; i < wps.Count; i++)
                {
                    var r = wps[i];
                    // DamagedWallSections holds proxy indices, so a damaged section i is built
                    // from the destroyed prefab.
                    bool wallDestroyed = Settlement.DamagedWallSections.Contains(i);
                    var wallproxy = r.Description as WallProxy;
                    var info = wallproxy.GetLevelReplacement(set.WallLevel, set.WallTechLevel, set.TowerUpgradeLevel, set.Architecture);
                    
                    // Sections with no replacement for the current wall, tech and tower levels and
                    // architecture are left out.
                    if (info == null) continue;

                    var prefab = wallDestroyed ? info.DestroyedPrefab : info.Prefab;

                    var avt = new BuildingAvatar(prefab, r.Placeholder.transform, this, wallParts.Count);
                    wallParts.Add(avt);
                }
            }
            // POSITIONS

            var positionProxies = ssDesc.GetPositionProxies();
            if (positionProxies != null)
            {
                foreach (ProxyRef r in positionProxies)
                {
                    var utility = r.Description as PositionProxy;
                    // Only BannerPos entries are used. If there are several, the last one wins,
                    // because each call overwrites GarrisonBannerPos.
                    if (utility.Type == PositionProxy.PositionType.BannerPos)
                    {
                        Vector3 pos = r.Placeholder.transform.position;
                        pos += set.WorldPos;
                        SetNewBannerPos(pos);
                    }
                }
            }

            // SLOT BUILDINGS
            var slotDescriptions = ssDesc.GetSlotProxies();
            slotBuildingReplacements = new BuildingAvatar[slotDescriptions.Count];
            slotBuildings = new BuildingAvatar[slotDescriptions.Count];
            // A separate generator with the same seed as avtRand, so slot picks don't depend on
            // draws made by earlier proxies. ChangeSlotBuilding recreates it to redo one slot.
            FastRandom slotrand = new FastRandom(set.UniqueID);
            for (int i = 0; i < slotDescriptions.Count; i++)
            {
                // A null entry in SlotUsage marks an empty slot, which gets a random empty-slot
                // piece instead.
                Facility fi = Settlement.SlotUsage[i];
                FillSlotBuilding(fi, i, slotDescriptions, arch, slotrand);
            }
            // Every group starts hidden, and UpdateView brings walls up first once the camera is
            // near enough.
            smallItemsVisible = largeBuildingsVisible = wallsVisible = false;
            icon = new SettlementIcon(set);
            
            CreateTab();
            // The merged lists are built only after all building avatars exist, because they
            // collect items from compound items, walls and slots.
            RebuildAmbientItemList();
            RebuildEnviromentItemsList();
            Active.Add(this);            
        }
        /// <summary>
        /// Avatars driven by UpdateAllViews. The constructor adds to this list, and Destroy removes
        /// from it unless the icon and tab are kept.
        /// </summary>
        public static List<SettlementAvatar> Active = new List<SettlementAvatar>();
        /// <summary>
        /// With keepIconAndNameTab true, the avatar stays in Active and keeps its icon and name tab
        /// while every 3D piece is released. The collections are set to null so later visibility
        /// calls skip them.
        /// </summary>
        public void Destroy(bool keepIconAndNameTab=false)
        {
            if (!keepIconAndNameTab) Active.Remove(this);
            // Called while ambManagerID is still set so AmbientManager drops any creatures it
            // spawned; it does nothing if they weren't shown.
            SetAmbientCreatureVisibility(false);
            // Trees are only removed from EnvironmentManager when they were last reported as
            // shown.
            if (envItemsVisible) {
                EnvironmentManager.OwnerDestroyed(envManagerID);
            }
            if (simpleItems != null) {
                foreach (GameObject g in simpleItems) {
                    g.Destroy();
                }
            }
            simpleItems = null;

            if (banners != null) {
                foreach (GameObject b in banners) {
                    // Banners go back through the banner helper rather than being destroyed
                    // directly.
                    Banners.ReleaseUnitOrMiniBanner(b);
                }
            }
            banners = null;

            if (bridges != null) {
                foreach (GameObject b in bridges) {
                    b.Destroy();
                }
            }
            if (crossings != null)
            {
                foreach (GameObject c in crossings)
                {
                    c.Destroy();
                }
            }
            bridges = null;
            crossings = null;
            if (compoundItems != null) {
                foreach (BuildingAvatar b in compoundItems) {
                    b.Destroy();
                }
            }
            compoundItems = null;
            if (wallParts != null) {
                foreach (BuildingAvatar b in wallParts)
                {
                    b.Destroy();
                }
            }
            wallParts = null;
            if (slotBuildingReplacements != null) {
                foreach (var v in slotBuildingReplacements) {
                    if (v != null)
                        v.Destroy();
                }
            }
            slotBuildingReplacements = null;
            if (slotBuildings != null) {
                foreach (var v in slotBuildings) {
                    if (v != null)
                        v.Destroy();
                }
            }
            slotBuildings = null;
            if (particleSystems != null) {
                foreach (var psys in particleSystems) {
                    UnityEngine.GameObject.Destroy(psys);
                }
            }
            particleSystems = null;
            if (icon != null && !keepIconAndNameTab) {
                icon.Destroy();
                ObjectHelper.DestroyWithChildren(nameTab);
                nameTab = nameHolder = null;
                icon = null;
            }
        }
         
        /// <summary>
        /// Returns 0 while the icon is fully transparent, otherwise 0.95 times the icon's scale
        /// times its alpha, as last computed in UpdateIconAndTab.
        /// </summary>
        internal float GetBannerHeightAdjustment()
        {
            return bannerHeightAdjustment;
        }

        /// <summary>
        /// Destroys whatever occupies the slot, both the facility building and any filler or
        /// empty-slot piece. It then refills the slot and re-merges the tree and creature lists, so
        /// items from the new building are included.
        /// </summary>
        internal void ChangeSlotBuilding(Facility newFac, int slot)
        {
            if (slotBuildings[slot] != null)
            {
                slotBuildings[slot].Destroy();
                slotBuildings[slot] = null;
            }
            if (slotBuildingReplacements[slot] != null)
            {
                slotBuildingReplacements[slot].Destroy();
                slotBuildingReplacements[slot] = null;
            }
            var slotDescriptions = Settlement.SettlementDescription.GetSlotProxies();
            // Here the architecture is taken from the owning faction.
            var arch = Settlement.Owner.Faction.Architecture;
            FastRandom ssrand = new FastRandom(Settlement.UniqueID);
            // The generator restarts from the settlement's seed and is advanced once per earlier
            // slot; slot 3, for example, advances it three times before FillSlotBuilding draws.
            for (int i = 0; i < slot; i++)
            {
                ssrand.Next(); // fast forward 
            }
            
            FillSlotBuilding(newFac, slot, slotDescriptions, arch, ssrand);
            RebuildAmbientItemList();
            RebuildEnviromentItemsList();
        }

        /// <summary>
        /// Every wall part is rebuilt from the settlement's current wall state, not from newLevel.
        /// Level 0 clears the walls, rebuilds the item lists and returns.
        /// </summary>
        internal void ChangeWall(int newLevel)
        {          
            // WALLS
            if (wallParts != null)
            {
                foreach (BuildingAvatar b in wallParts)
                {
                    b.Destroy();
                }
            }
            // After level 0, wallParts stays null until the next non-zero call.
            wallParts = null;
            if (newLevel == 0) {             
                RebuildAmbientItemList();
                RebuildEnviromentItemsList();
                return;
            }
                var set = Settlement;
                var ssDesc = set.SettlementDescription;

            var wps = ssDesc.GetWallProxies(0);
                wallParts = new List<BuildingAvatar>();
                if (wps != null)
                {
                    for (int i = 0; i < wps.Count; i++)
                    {
                        var r = wps[i];
                        bool wallDestroyed = Settlement.DamagedWallSections.Contains(i);
                        var wallproxy = r.Description as WallProxy;
                        var info = wallproxy.GetLevelReplacement(set.WallLevel, set.WallTechLevel, set.TowerUpgradeLevel, set.Architecture);

                        if (info == null) continue;

                        var prefab = wallDestroyed ? info.DestroyedPrefab : info.Prefab;

                    var avt = new BuildingAvatar(prefab, r.Placeholder.transform, this, wallParts.Count);
                        wallParts.Add(avt);
                }
                }
            // The merged lists are rebuilt only after the new wall parts exist, so their trees and
            // creatures are picked up.
            RebuildAmbientItemList();
            RebuildEnviromentItemsList();
            // Applies the wall visibility that was in effect before the change to the newly built
            // parts.
            SetWallVisibility(wallsVisible);
        }

        /// <summary>
        /// Swaps a single wall part between its intact and destroyed prefab, keeping its position
        /// in wallParts. The new part is shown only if walls are currently shown.
        /// </summary>
        internal void SetWallPartDestroyed(int wallIndex, bool isDestroyed)
        {
            if (wallIndex >= wallParts.Count) return;
            if (wallParts != null)
            {
                wallParts[wallIndex].Destroy();
            }

            // The proxy is looked up again so the replacement uses the settlement's current wall,
            // tech and tower levels and architecture.
            var wps = Settlement.SettlementDescription.GetWallProxies(0);
            if (wps != null)
            {
                var r = wps[wallIndex];
                var wallproxy = r.Description as WallProxy;
                var info = wallproxy.GetLevelReplacement(Settlement.WallLevel, Settlement.WallTechLevel, Settlement.TowerUpgradeLevel, Settlement.Architecture);
                if (info != null)
                {

                    var prefab = isDestroyed ? info.DestroyedPrefab : info.Prefab;
                    // Happens when the matching intact or destroyed prefab is missing from the
                    // level replacement; the proxy's prefab name is logged.
                    if (prefab == null) {
                        MyDebug.Error("Settlements", "Attempted to set wall destroyed with null proxy " + r.Description.PrefabName);
                        return;
                    }
                    var avt = new BuildingAvatar(prefab, r.Placeholder.transform, this, wallIndex);
                    wallParts[wallIndex] = avt;
                    avt.SetVisible(wallsVisible);
                }

            }
        }
        /// <summary>
        /// Switches the damage effects of one wall part; wallIndex has to be a valid index into
        /// wallParts.
        /// </summary>
        internal void ShowWallPartDestroyedEffects(int wallIndex, bool visible) {
            if (wallParts != null) {
                wallParts[wallIndex].SetShowDestroyedEffects(visible);
            }
        }
        /// <summary>
        /// Also tells the garrison stack's avatar, if any, so its banner follows the new position.
        /// </summary>
        internal void SetNewBannerPos(Vector3 pos)
        {
            GarrisonBannerPos = pos;
            if (Settlement.GarrisonStack != null)
            {
                var avt = Settlement.GarrisonStack.Avatar;
                if (avt != null)
                    avt.BannerPosUpdated();
            }
        }

        /// <summary>
        /// The default is 18 units above the apparent terrain height at the settlement centre.
        /// </summary>
        private void SetDefaultBannerPos()
        {
            Vector3 pos = Settlement.WorldPos;
            float h = HeightMapManager.GetApparentHeightAtPoint(pos.x, pos.z);
            float y = h + 18f;
            pos.y = y;
            SetNewBannerPos(pos);
        }


        /// <summary>
        /// The text is shown in upper case, while the tab object's name keeps the name as given.
        /// Nothing happens before CreateTab has set nameHolder.
        /// </summary>
        internal void ChangeName(string newName)
        {
            if (nameHolder != null) {
                var textMesh = nameHolder.GetComponent<TextMesh>();
                if (textMesh != null) {
                    textMesh.text = newName.ToUpper();
                }

                if (nameTab != null) {
                    nameTab.name = "TAB: " + newName;
                }
            }
        }

        internal void ShowTab(bool toggle) {
            if (nameTab != null) {
                nameTab.SetActive(toggle);
            }
        }

        internal void SetTabGlow(bool toggle) {
            if (tabGlow != null) {
                tabGlow.SetActive(toggle);
            }
        }
        /// <summary>
        /// Loaded once on first use and shared by every avatar.
        /// </summary>
        static GameObject nameTabPrefab = null;
        void CreateTab() {
            if (nameTabPrefab == null) {
                nameTabPrefab = UnityEngine.Resources.Load("UI/Prefabs/OE_UI_SettlementTab") as GameObject;
                if (nameTabPrefab == null) {
                    MyDebug.Error("Resources", "Unable to load name tab prefab for settlement");
                }
            }

            // A second call while a tab exists logs an error and keeps the existing tab.
            if (nameTab != null) {
                MyDebug.Error("Settlement", "Creating name tab when previous still exists");
                return;
            }
            nameTab = GameObject.Instantiate(nameTabPrefab) as GameObject;
            nameTab.name = "TAB: " + Settlement.Name;
            nameTab.layer = LayerMask.NameToLayer("NoGlobalFog");

            tabGlow = ObjectHelper.GetChildByName(nameTab, "OE_SettlementTab_Glow", true);

            // The tab mesh needs at least four materials. Slot 3 gets a primary-colour material
            // made from slot 3, and slots 0 to 2 share one made from slot 2.
            var mats = nameTab.GetComponent<MeshRenderer>().sharedMaterials;
            tabMaterial = Settlement.Owner.SymbolSet.GetPrimaryColorMat(mats[3]);
            // The tab is drawn at queue 3035 and its text at 3036, so the text renders after the
            // tab it sits on.
            tabMaterial.renderQueue = 3035;

            Material[] newMats = new Material[4];
            newMats[3] = tabMaterial;
            Material newMat = Settlement.Owner.SymbolSet.GetPrimaryColorMat(mats[2]);
            newMat.renderQueue = 3035;
            newMats[2] = newMat;
            newMats[1] = newMat;
            newMats[0] = newMat;

            nameTab.GetComponent<MeshRenderer>().sharedMaterials = newMats;

            nameHolder = ObjectHelper.GetChildByName(nameTab, "Text", false);
            var meshR = nameHolder.GetComponent<MeshRenderer>();

            var textMesh = nameHolder.GetComponent<TextMesh>();
            textMesh.text = Settlement.Name.ToUpper();

            Material newFontMat = Settlement.Owner.SymbolSet.GetSecondaryColorMat(meshR.sharedMaterial);
            newFontMat.renderQueue = 3036;
            meshR.sharedMaterial = newFontMat;

            // Starts 50 units above the settlement centre; UpdateIconAndTab later moves it to the
            // garrison stack's tab position.
            PositionNameTab();
        }
        void PositionNameTab()
        {
            var vpos = Settlement.WorldPos;
            vpos.y += 50;
            nameTab.transform.position = vpos;
        }

        /// <summary>
        /// Recolours the tab and text materials in place to the owner's current colours. Because
        /// these are sharedMaterials, any other renderer using the same material objects changes
        /// too.
        /// </summary>
        internal void UpdateTabColors() {
            if (nameTab == null) return;

            var mats = nameTab.GetComponent<MeshRenderer>().sharedMaterials;
            mats[2].color = Settlement.Owner.SymbolSet.PrimaryColor;
            mats[3].color = Settlement.Owner.SymbolSet.PrimaryColor;
            nameTab.GetComponent<MeshRenderer>().sharedMaterials = mats;

            var fontMat = nameHolder.GetComponent<MeshRenderer>().sharedMaterial;
            fontMat.color = Settlement.Owner.SymbolSet.SecondaryColor;
            nameHolder.GetComponent<MeshRenderer>().sharedMaterial = fontMat;
        }

     
        /// <summary>
        /// Run once per frame for each avatar in Active with the shared frustum. It drives the
        /// grouped visibility chain, the patch LOD check for trees, and finally the icon and tab.
        /// </summary>
        void UpdateView(float deltaRealTime, Plane[] frustum)
        {
                        
            var cam = Camera.main;
            var camPos = cam.transform;

            // For example, a camera 1000 units from the centre with a radius of 150 gives dist
            // 850.
            float dist = (camPos.position - Settlement.WorldPos).magnitude;
            dist -= radius;

            bool visible = GeometryUtility.TestPlanesAABB(frustum, Bounds);
            // GROUPED VISIBILITY
            if (smallItemsVisible)
            {
                if (dist > smallItemsVisibleDistance * 1.05f)
                {
                    SetSmallItemsVisibility(false);
                }
            }
            else if(visible && largeBuildingsVisible && dist <= smallItemsVisibleDistance * 0.95f)
            {
                // Small items only come on while large buildings are shown and the bounds are in
                // view, so they follow the buildings they belong to.
                SetSmallItemsVisibility(true);
            }

            if (largeBuildingsVisible)
            {
                // Hiding waits for icon.Alpha to reach exactly 1, so buildings stay up while the
                // icon fades in.
                if (dist > largeBuildingVisibleDistance * 1.05f && icon.Alpha == 1)
                {
                    SetLargeBuilidingsVisibility(false);
                }
            }
            else if (visible && wallsVisible && dist <= largeBuildingVisibleDistance * 0.95f)
            {
                // Large buildings only come on once walls are shown and the bounds are in view.
                SetLargeBuilidingsVisibility(true);
            }

            if (wallsVisible)
            {
                if (dist > wallVisibleDistance * 1.05f && icon.Alpha == 1)
                {
                    SetWallVisibility(false);
                }
            }
            else
            {
                if (visible && dist <= wallVisibleDistance * 0.95f)
                {
                    // In flight camera mode, at most one settlement per UpdateAllViews pass gets
                    // its walls switched on. Other camera modes have no limit.
                    if (avatarsEnabledThisFrame < 1 || CameraController.Instance.CurrentMode != CameraController.CameraMode.Flight)
                    {
                        SetWallVisibility(true);
                        avatarsEnabledThisFrame++;
                    }
                }
            }
            if (ambientCreaturesVisible)
            {
                // Unlike the other groups, creatures also hide as soon as the bounds leave the
                // frustum.
                if (!visible || dist > ambientCreaturesVisibleDistance * 1.05f)
                {
                    SetAmbientCreatureVisibility(false);
                }
            }
            else
            {
                if (visible && smallItemsVisible && dist <= ambientCreaturesVisibleDistance * 0.95f)
                {
                    SetAmbientCreatureVisibility(true);
                }
            }

            // ENVIRONMENT ITEM PATCH LOD CHECK
            if (envManagerID != -1)
            {
                // Only checked once an environment manager ID exists, that is, once the merged
                // tree list has had items.
                int mapPatchLOD = MapPatch.GetCurrentLODLevel(this.Settlement.Square);
                if (mapPatchLOD != lastPatchLODLevel)
                {
                    // The reset runs only when the level changes, and lastPatchLODLevel is updated
                    // after it.
                    ResetEnviromentItems(mapPatchLOD);
                    lastPatchLODLevel = mapPatchLOD;
                }
            }
            UpdateIconAndTab(deltaRealTime, dist);
        }

        /// <summary>
        /// d2c is the edge distance from UpdateView. The icon is updated on every call, but
        /// everything after that needs an active name tab.
        /// </summary>
        void UpdateIconAndTab(float deltaRealTime, float d2c)
        {
            icon.Update(deltaRealTime, d2c);
            if (!nameTab.IsActive()) return;
            var cam = Camera.main;
            var camPos = cam.transform;
            Vector3 cpos = Settlement.WorldPos - camPos.position;
            // flatforward is the camera forward scaled by the settlement's depth along it. Its y
            // is more negative the further below the camera the settlement lies.
            Vector3 flatforward = camPos.forward * Vector3.Dot(cpos, camPos.forward);
            float ox = camPos.eulerAngles.x;
            // For example, flatforward.y = -100 gives reli = 40, and any y above -20 gives 0. The
            // camera pitch ox is then passed through Utils.ClampMax with reli.
            float reli = Mathf.Max(-flatforward.y*0.5f - 10 , 0);
            Utils.ClampMax(ref ox, reli);

            if (icon.Alpha == 0)
            {
                bannerHeightAdjustment = 0;
            }
            else
            {
                // For example, scale 2 at alpha 0.5 gives 0.95.
                bannerHeightAdjustment = 0.95f * icon.Scale * icon.Alpha;
            }
            if (nameTab.IsActive())
            {
                var pos2d = nameTab.transform;
                if (Settlement.GarrisonStack == null)
                    return; // local fog of war setting
                if (Settlement.GarrisonStack.Avatar == null)
                    return; // local fog of war setting
                float backupScale;
                Vector3 backupPos;
                // The garrison stack's avatar supplies the tab position and a scale, and the tab
                // is drawn at 40% of that scale.
                Settlement.GarrisonStack.Avatar.GetTabPositioningInfo(out backupPos, out backupScale);
                pos2d.position = backupPos;
                float scaleAdj = backupScale * 0.4f;
                pos2d.localScale = new Vector3(scaleAdj, scaleAdj, scaleAdj);

                // The tab is turned to yaw 180 plus the camera yaw and pitched by minus ox, so it
                // faces the camera. It is then pushed one unit along its own forward axis.
                float iox1 = -ox;
                float iyr1 = 180f + camPos.eulerAngles.y;
                var toP = Quaternion.AngleAxis(iyr1, new Vector3(0f, 1f, 0f));
                var upP = Quaternion.AngleAxis(iox1, new Vector3(1f, 0f, 0f));

                var toLook = toP * upP;
                pos2d.rotation = toLook;
                pos2d.position += toLook * Vector3.forward;
            }
        }
        
        /// <summary>
        /// Toggles banners and particles and the minor parts of every building avatar; the main
        /// building meshes are handled by SetLargeBuilidingsVisibility.
        /// </summary>
        void SetSmallItemsVisibility(bool visible)
        {
            if (banners != null) {
                foreach (GameObject g in banners) {
                    g.Activate(visible);
                }
            }
            if (compoundItems != null) {
                foreach (BuildingAvatar avt in compoundItems) {
                    avt.SetMinorPartsVisible(visible);
                }
            }
            if (slotBuildingReplacements != null) {
                foreach (BuildingAvatar avt in slotBuildingReplacements) {
                    if (avt != null)
                        avt.SetMinorPartsVisible(visible);
                }
            }
            if (wallParts != null) {
                foreach (BuildingAvatar avt in wallParts) {
                    avt.SetMinorPartsVisible(visible);
                }
            }
            if (slotBuildings != null) {
                foreach (BuildingAvatar avt in slotBuildings) {
                    if (avt != null)
                        avt.SetMinorPartsVisible(visible);
                }
            }
            if (particleSystems != null) {
                foreach (var psys in particleSystems) {
                    psys.Activate(visible);
                }
            }
          
            
            smallItemsVisible = visible;
        }



        /// <summary>
        /// Shows or hides simple props, compound items, slot buildings and fillers. Bridges and
        /// crossings are shown only while the settlement still has a moat.
        /// </summary>
        void SetLargeBuilidingsVisibility(bool visible)
        {

            if (simpleItems != null) {
                foreach (GameObject g in simpleItems) {
                    ObjectHelper.SetActive(g, visible);
                }
            }
            if (compoundItems != null) {
                foreach (BuildingAvatar avt in compoundItems) {
                    avt.SetVisible(visible);
                }
            }
            if (slotBuildingReplacements != null) {
                foreach (var v in slotBuildingReplacements) {
                    if (v != null)
                        v.SetVisible(visible);
                }
            }
            if (bridges != null) {
                foreach (var g in bridges) {
                    ObjectHelper.SetActive(g, visible && Settlement.HasMoat);
                }
            }

            if (crossings != null) {
                foreach (var g in crossings) {
                    ObjectHelper.SetActive(g, visible && Settlement.HasMoat);
                }
            }
           
            if (slotBuildings != null) {
                foreach (var v in slotBuildings) {
                    if (v != null)
                        v.SetVisible(visible);
                }
            }
          
            largeBuildingsVisible = visible;
        }

        /// <summary>
        /// Only calls AmbientManager when an ID exists and the state actually changes, so repeat
        /// calls do nothing. The flag is updated even when there is no ID.
        /// </summary>
        void SetAmbientCreatureVisibility(bool visible)
        {
            if (ambManagerID != -1 && visible != ambientCreaturesVisible) {

                if (visible) {
                    AmbientManager.CreateItems(ambientItems, ambManagerID);
                } else {
                    AmbientManager.OwnerDestroyed(ambManagerID);
                }
            }
            ambientCreaturesVisible = visible;
        }

        /// <summary>
        /// Hides current creatures first, because AmbientManager holds the old placements under
        /// ambManagerID. The merged list is then refilled from the settlement's own placements and
        /// those of every building avatar. Creatures are not shown again here; UpdateView does that
        /// on a later pass.
        /// </summary>
        void RebuildAmbientItemList()
        {
            if (ambientCreaturesVisible)
                SetAmbientCreatureVisibility(false); // destroy existing
            if (ambientItems == null)
                ambientItems = new List<AmbientManager.AmbientPlacement>();
            else
                ambientItems.Clear();
            ambientItems.AddRange(ownAmbientItems);
            if (compoundItems != null) {
                foreach (BuildingAvatar b in compoundItems) {
                    if (b.AmbientItems != null && b.AmbientItems.Count != 0) {
                        ambientItems.AddRange(b.AmbientItems);  
                    }
                }
            }
            if (slotBuildingReplacements != null) {
                foreach (BuildingAvatar b in slotBuildingReplacements) {
                    if (b != null && b.AmbientItems != null && b.AmbientItems.Count != 0) {
                        ambientItems.AddRange(b.AmbientItems);
                    }
                }
            }
            if (wallParts != null) {
                foreach (BuildingAvatar b in wallParts) {
                    if (b.AmbientItems != null && b.AmbientItems.Count != 0) {
                        ambientItems.AddRange(b.AmbientItems);
                    }
                }
            }
            if (slotBuildings != null) {
                foreach (BuildingAvatar b in slotBuildings) {
                    if (b != null && b.AmbientItems != null && b.AmbientItems.Count != 0) {
                        ambientItems.AddRange(b.AmbientItems);
                    }
                }
            }
            // The ID is taken only once, and later rebuilds reuse it even if the list becomes
            // empty.
            if (ambManagerID == -1 && ambientItems.Count != 0) {
                ambManagerID = AmbientManager.GetNextID();
            }
        }

        /// <summary>
        /// -1 removes the trees from the manager. Any other level asks EnvironmentManager to place
        /// the merged list with a minimum view distance taken from the terrain LOD table.
        /// </summary>
        void ResetEnviromentItems(int mapPatchLOD)
        {

            if (mapPatchLOD == -1) { // hide items
                if (envItemsVisible) {
                    EnvironmentManager.OwnerDestroyed(envManagerID); // remove all
                    envItemsVisible = false;
                }

            } else {
                // Level 0 leaves maxDist at 0.
                float maxDist = 0;
                // FIND MAX DISTANCE
                if (mapPatchLOD > 0) {
                    // The level is clamped to the table: level 3 with a two-entry table uses index
                    // 1, the last entry.
                    int index = mapPatchLOD - 1;
                    if (index >= TerrainGlobalSettings.Instance._MapPatchLODDistances.Length)
                        index = TerrainGlobalSettings.Instance._MapPatchLODDistances.Length - 1;
                    maxDist = TerrainGlobalSettings.Instance._MapPatchLODDistances[index];
                }

                // Passed squared, so a table distance of 300 becomes 90000.
                maxDist *= maxDist;
                // envItemsVisible takes whatever the manager reports.
                envItemsVisible = EnvironmentManager.ResetItemsForMinViewDistance(envManagerID, environmentItems, maxDist);
            }
        }

        /// <summary>
        /// Removes the trees from EnvironmentManager if they were shown, then refills the merged
        /// list the same way RebuildAmbientItemList does.
        /// </summary>
        void RebuildEnviromentItemsList()
        {
            if (envItemsVisible) {
                EnvironmentManager.OwnerDestroyed(envManagerID);
            }
            if (environmentItems == null)
                environmentItems = new List<ItemPlacement>();
            else
                environmentItems.Clear();
            environmentItems.AddRange(ownEnvItems);
            if (compoundItems != null) {
                foreach (BuildingAvatar b in compoundItems) {
                    if (b.EnvironmentItems != null && b.EnvironmentItems.Count != 0) {
                        environmentItems.AddRange(b.EnvironmentItems);
                    }
                }
            }
            if (slotBuildingReplacements != null) {
                foreach (BuildingAvatar b in slotBuildingReplacements) {
                    if (b != null && b.EnvironmentItems != null && b.EnvironmentItems.Count != 0) {
                        environmentItems.AddRange(b.EnvironmentItems);
                    }
                }
            }
            if (wallParts != null) {
                foreach (BuildingAvatar b in wallParts) {
                    if (b.EnvironmentItems != null && b.EnvironmentItems.Count != 0) {
                        environmentItems.AddRange(b.EnvironmentItems);
                    }
                }
            }
            if (slotBuildings != null) {
                foreach (BuildingAvatar b in slotBuildings) {
                    if (b != null && b.EnvironmentItems != null && b.EnvironmentItems.Count != 0) {
                        environmentItems.AddRange(b.EnvironmentItems);
                    }
                }
            }
            if (envManagerID == -1 && environmentItems.Count != 0) {
                envManagerID = EnvironmentManager.GetNextID();
            }
        }     

        /// <summary>
        /// The flag is set before the loop, so it is updated even when wallParts is null.
        /// </summary>
        void SetWallVisibility(bool visible)
        {
            wallsVisible = visible;
            if (wallParts != null) {
                foreach (BuildingAvatar b in wallParts) {
                    b.SetVisible(visible);
                }
            }
        }

        
        /// <summary>
        /// A renderer's isVisible is true when any camera renders it, so an off-screen tab that
        /// some other camera draws still counts.
        /// </summary>
        public bool TabOrIconVisible()
        {
            if (nameTab != null && nameTab.activeInHierarchy && nameTab.GetComponent<MeshRenderer>().isVisible) {
                return true;
            }
            if (icon != null && icon.Visible) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reset at the start of each UpdateAllViews pass and used to limit wall activations in
        /// flight mode.
        /// </summary>
        static int avatarsEnabledThisFrame = 0;
        public static void UpdateAllViews(float deltaRealTime) {
            avatarsEnabledThisFrame = 0;

            var cam = Camera.main;
            // The frustum planes are computed once per frame and shared by every avatar.
            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(cam);		
            foreach (var avt in Active) avt.UpdateView(deltaRealTime, frustum);
        }
        
        /// <summary>
        /// Searches every settlement, not just Active, and matches the collider on an active name
        /// tab. Returns null when nothing matches.
        /// </summary>
        public static SettlementAvatar GetAvatarWithCollider(Collider col) {
            foreach (Settlement s in Settlement.Settlements) {
                if (s.Avatar != null) {
                    var go = s.Avatar.nameTab;
                    if (go.activeInHierarchy && go.GetComponent<Collider>() == col) return s.Avatar;
                }
            }            
            return null;
        }


        /// <summary>
        /// Fills one slot. A facility goes into slotBuildings, with a filler in
        /// slotBuildingReplacements when it is smaller than the slot. An empty slot gets a random
        /// piece in slotBuildingReplacements.
        /// </summary>
        public void FillSlotBuilding(Facility newFac, int slot, List<ProxyRef> slotProxies, ArchitecturalStyle arch, FastRandom slotRand)
        {
           
                BuildingAvatar avt;
                if (newFac != null) {
                    Vector3 adjust = Vector3.zero;
                    var slotDesc = slotProxies[slot].Description as BuildingSlotProxy;
                    // A facility smaller than the slot is shifted within the slot's local frame,
                    // and a filler piece occupies the space left over.
                    if (slotDesc.Level > newFac.Type.SlotSize) {
                        Vector3 adjustPos = Vector3.zero;
                        // For example, a level 3 slot with a size 2 facility gives diff -1 and a
                        // shift of (4,0,-4). Level 3 with size 1 gives diff -2 and no shift. Level
                        // 2 with size 1 gives diff -1 and a shift of (2,0,-2).
                        int diff = newFac.Type.SlotSize - slotDesc.Level;
                        if (slotDesc.Level == 2) {
                            adjustPos = new Vector3(2, 0, -2);
                        } else if (slotDesc.Level == 3) {
                            if (newFac.Type.SlotSize == 2) {
                                adjustPos = new Vector3(4, 0, -4);
                            }                   
                        }

                        // The shift is rotated by the placeholder's rotation, so it follows the
                        // slot's orientation.
                        adjust = slotProxies[slot].Placeholder.transform.rotation * adjustPos;

                        var prefab = slotDesc.GetFillerPrefab(arch, diff);
                        if (prefab != null) {
                            Vector3 pos = slotProxies[slot].Placeholder.transform.position;
                            Quaternion rot = slotProxies[slot].Placeholder.transform.rotation;
                            // The filler is placed at the unshifted placeholder position.
                            var fillBuilding = new BuildingAvatar(prefab, pos, rot, this, slot, Settlement.UniqueID);
                            slotBuildingReplacements[slot] = fillBuilding;
                        }


                    }

                    var slotPrefab = newFac.Type.GetPrefab(arch);

                    var pos1 = slotProxies[slot].Placeholder.transform.position + adjust;
                    var rot1 = slotProxies[slot].Placeholder.transform.rotation;
                    avt = new BuildingAvatar(slotPrefab, pos1, rot1, this, slot, Settlement.UniqueID);
                    slotBuildings[slot] = avt;
                    // A filled slot consumes one draw from slotRand.
                    slotRand.Next();
                } else { // empty
                    var slotDesc = slotProxies[slot].Description as BuildingSlotProxy;
                    // An empty slot draws its random piece from slotRand.
                    var prefab = slotDesc.GetRandomReplacement(slotRand, arch);
                    avt = new BuildingAvatar(prefab, slotProxies[slot].Placeholder.transform, this, slot);
                    slotBuildingReplacements[slot] = avt;
                }
                // If buildings are already on screen, the new slot avatar is shown at once, with
                // its minor parts matching the small-item state.
                if (largeBuildingsVisible) {
                    avt.SetVisible(true);
                    avt.SetMinorPartsVisible(smallItemsVisible);
                }
            
        }


        /// <summary>
        /// Turns environment proxies into placements. Each placeholder's local transform is rotated
        /// by worldRot and offset by worldPos, and each item type is picked with rand for the given
        /// climate.
        /// </summary>
        public static List<ItemPlacement> CreateEnvironmentItemList(List<ProxyRef> proxyList, Vector3 worldPos, Quaternion worldRot, ClimateType ct, FastRandom rand)
        {
            var list = new List<ItemPlacement>();
            foreach (ProxyRef r in proxyList) {
                var desc = r.Description as EnvironmentProxy;

                EnvironmentItemType item = desc.PickRandom(ct, rand);

                var tm = r.Placeholder.transform;

                // For example, with identity rotation, a local position of (5,0,3) at world
                // position (100,0,200) ends up at (105,0,203).
                var finalEnvItemPos = (worldRot * tm.localPosition + worldPos);

                var finalRotation = worldRot * tm.localRotation;
                var eienv = new ItemPlacement(item, finalEnvItemPos, finalRotation);
                list.Add(eienv);
            }
            return list;
        }

        /// <summary>
        /// Same transform as CreateEnvironmentItemList, but it picks ambient items and stores a
        /// facing instead of a rotation.
        /// </summary>
        internal static List<AmbientManager.AmbientPlacement> CreateAmbientItemList(List<ProxyRef> proxyList, Vector3 worldPos, Quaternion worldRot, FastRandom rand)
        {
            var list = new List<AmbientManager.AmbientPlacement>();
            foreach (ProxyRef r in proxyList) {
                var desc = r.Description as AmbientProxy;

                AmbientItem item = desc.PickRandom(rand);

                var tm = r.Placeholder.transform;

                var finalEnvItemPos = (worldRot * tm.localPosition + worldPos);

                var finalRotation = worldRot * tm.localRotation;
                // Only the yaw of the final rotation is kept, converted to a facing by
                // GameUtils.AngleToFacing.
                float d = GameUtils.AngleToFacing(finalRotation.eulerAngles.y);
                var eienv = new AmbientManager.AmbientPlacement { Item = item, Pos = finalEnvItemPos, Facing = d };
                list.Add(eienv);
            }
            return list;
        }
        /// <summary>
        /// Swaps materials on this object and recursively on every child. Each material first gets
        /// a tech-dependent replacement, then a climate check that is applied to the result of the
        /// first step.
        /// </summary>
        public static void ReplaceMaterials(GameObject b, CapabilityList caps, ClimateType ct) {
            var mr = b.GetComponent<MeshRenderer>();
            if (mr != null) {
                var mats = mr.sharedMaterials;
                bool didSet = false;
                for (int i = 0; i < mats.Length; i++) {
                    var newM = TechDependentMaterial.GetReplacementMaterial(mats[i], caps);
                    if (newM != null) {
                        mats[i] = newM;
                        didSet = true;
                    }
                    Material mnew = AutoClimateMaterial.CheckClimateMaterials(mats[i], ct);
                    if (mnew != null) {
                        mats[i] = mnew;
                        didSet = true;
                    }
                }
                // The array is written back only when something changed, which leaves untouched
                // renderers alone.
                if (didSet) {
                    mr.sharedMaterials = mats;
                }
            }
            foreach (Transform sub in b.transform) {
                ReplaceMaterials(sub.gameObject, caps, ct);
            }
        }

    }
}
