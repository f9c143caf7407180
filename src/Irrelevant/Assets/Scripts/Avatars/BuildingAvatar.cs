/*
 * Builds and manages the visible parts of one building on the map from a prefab. The constructor
 * walks the prefab's direct children. Plain children become pooled object references, and
 * recognised proxy children become banners, particle effects, bridges, nested avatars, or lists of
 * environment and ambient placements. SetVisible, SetMinorPartsVisible, SetShowDestroyedEffects
 * and SetSubObjectsVisible toggle these parts and forward to nested avatars, and Destroy releases
 * them. AvatarObjectRef stands for one placement and takes instances from static pools keyed by
 * the source object's instance ID. It records each source's material set once, so a reused
 * instance can be given materials for roof tiles and climate again.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using Irrelevant.Assets.Scripts.UnityUtils;
using Cydato;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// Represents the avatar for a Building if it is showing visually on the global map.
    /// </summary>
    class BuildingAvatar
    {
        #region Fields

        /// <summary>
        /// Filled only when the prefab has ambient proxy children; otherwise it stays null.
        /// </summary>
        public List<AmbientManager.AmbientPlacement> AmbientItems;
        /// <summary>
        /// Filled only when the prefab has environment proxy children; otherwise it stays null.
        /// </summary>
        public List<ItemPlacement> EnvironmentItems;
        /// <summary>
        /// Banners from banner proxies, created inactive and switched on and off with the minor
        /// parts.
        /// </summary>
        protected List<GameObject> banners;
        /// <summary>
        /// Bridge instance from a bridge proxy without the moat crossing flag; it is shown only
        /// while the avatar is visible and the settlement has a moat.
        /// </summary>
        protected GameObject bridge;
        protected GameObject crossing;
        /// <summary>
        /// Nested avatars from general proxies; Destroy and each visibility call are passed on to
        /// every one of them.
        /// </summary>
        protected List<BuildingAvatar> generalProxies;
        /// <summary>
        /// Position of this avatar among its siblings; nested avatars receive it as their parent
        /// ID, which feeds their random seed.
        /// </summary>
        protected int Index;
        /// <summary>
        /// Runs parallel to particleSystems and sounds: entry i in all three lists belongs to the
        /// same effect, because CreateParticleProxy appends to all three together.
        /// </summary>
        protected List<ParticleProxy> particleSystemProxies;
        protected List<GameObject> particleSystems;
        /// <summary>
        /// One slot per particle system, null until an activated effect with a sound name gets a
        /// source.
        /// </summary>
        protected List<DynamicSoundSource> sounds;
        /// <summary>
        /// All game objects created for this avatar, which are destroyed
        /// during destruction time.
        /// </summary>
        protected List<GameObject> subObjects = new List<GameObject>();
        /// <summary>
        /// Object reference used to create and destroy game objects on demand.
        /// </summary>
        protected List<AvatarObjectRef> subObjectRefs = new List<AvatarObjectRef>();
        
        private bool crossingVisible;
        /// <summary>
        /// Taken from the settlement's moat flag in the constructor and combined with the avatar's
        /// visibility in SetVisible.
        /// </summary>
        private bool bridgeVisible;
        /// <summary>
        /// The last value given to SetMinorPartsVisible, reapplied when the destroyed-effects flag
        /// changes.
        /// </summary>
        private bool minorPartsVisible;
        /// <summary>
        /// Extra condition for particle effects whose use is Destroyed.
        /// </summary>
        private bool destroyedEffectsVisible;
        private bool avatarVisible;
        private bool subObjectsVisible;
        #endregion Fields

        /// <summary>
        /// Leaves every optional list null and the two sub-object lists empty.
        /// </summary>
        protected BuildingAvatar()
        {
        }

        /// <summary>
        /// Uses the transform's world position and rotation as the parent placement, and the
        /// settlement's unique ID as the parent ID for nested seeds.
        /// </summary>
        public BuildingAvatar(GameObject prefab, Transform trans, SettlementAvatar sa, int index)
            : this(prefab, trans.position, trans.rotation, sa, index, sa.Settlement.UniqueID)
        {
        }

        public BuildingAvatar(GameObject prefab, Vector3 parentPos, Quaternion parentRot, SettlementAvatar sa, int index, int parentID)
        {

            Settlement set = sa.Settlement;
            string parentName = prefab.name;
            List<ProxyRef> environmentProxies = null;
            List<ProxyRef> ambientProxies = null;
            CapabilityList caps = set.VisualCapabilities;
            // The climate of the settlement's square, passed to every material replacement.
            ClimateType ct = SMap.Current.GetClimate(set.Square);
            FastRandom generalRand = null;
            Index = index;
            // The bridge shows only when the settlement has a moat.
            bridgeVisible = sa.Settlement.HasMoat;
            // With a LOD group, the whole prefab is later instantiated as one pooled object with
            // its proxy children stripped, so plain children must not also be created one by one.
            bool hasLodGroup = prefab.GetComponent<LODGroup>() != null;
            
            // Only direct children are examined; grandchildren move with their parent.
            foreach (Transform child in prefab.transform)
            {
                var b = child.gameObject;
                // The same name check appears in CreateObjectsWithLODGroup, so such a child is
                // neither created nor stripped.
                if (b.name == parentName)
                    continue;

                // The child's local offset is rotated by parentRot, then parentPos and the
                // settlement origin are added. Example: local (1,0,0) with a 90° Y rotation gives
                // (0,0,-1); with parentPos (2,0,0) and WorldPos (100,0,50) the result is
                // (102,0,49).
                Vector3 tfPos = parentRot * b.transform.localPosition + parentPos + set.WorldPos;
                var tfRot = parentRot * b.transform.localRotation;
                // Looked up by the child's name; null means plain geometry.
                ProxyDescription pd = ProxyDescription.GetProxyDescription(b.name);

                /* simple object without proxy, just add it as sub object */
                if (pd == null)
                {
                    // Children whose names start with OE_Gate are never created from here, and
                    // they are also stripped from LOD-group instances.
                    if (b.name.StartsWith("OE_Gate"))
                        continue;

                    // Plain children of a LOD-group prefab already come with the whole-prefab
                    // instance.
                    if (hasLodGroup == false)
                        CreateSimpleObject(caps, ct, b, tfPos, tfRot);
                    continue;
                }

                /* proxy replacement */
                if (pd is BannerProxy)
                {
                    tfPos = CreateBannerProxy(set.Owner, tfPos, pd);
                }
                else if (pd is ParticleProxy)
                {
                    tfPos = CreateParticleProxy(tfPos, pd);
                }
                else if (pd is PositionProxy)
                {
                    // Creates nothing: a NewBannerPosition proxy only reports its world position
                    // to the settlement avatar.
                    tfPos = CreatePositionProxy(prefab, sa, tfPos, pd);
                }
                else if (pd is BridgeProxy)
                {
                    // Without a moat the bridge proxy is skipped entirely, so bridge and crossing
                    // stay null.
                    if (set.HasMoat == false)
                        continue;
                    CreateBridgeProxy(caps, ct, b, ref tfPos, ref tfRot, pd);
                }
                else if (pd is EnvironmentProxy)
                {
                    // Environment and ambient proxies are only collected here; after the loop they
                    // are expanded together around the building's origin.
                    if (environmentProxies == null)
                        environmentProxies = new List<ProxyRef>();
                    environmentProxies.Add(new ProxyRef(pd, b));
                    continue;
                }
                else if (pd is AmbientProxy)
                {
                    if (ambientProxies == null)
                        ambientProxies = new List<ProxyRef>();
                    ambientProxies.Add(new ProxyRef(pd, b));
                    continue;
                }
                else if (pd is GeneralProxy)
                {
                    GeneralProxy gpDesc = pd as GeneralProxy;
                    if (generalRand == null)
                        generalRand = new FastRandom(index + 97 * parentID);
                    CreateGeneralProxy(sa, set, generalRand, ref tfPos, ref tfRot, gpDesc);
                }
                else
                {
                    // Any other proxy type is reported and its child skipped.
                    MyDebug.Error(pd.GetType().ToString() + " not allowed in prefab " + prefab.name);
                    continue;
                }
            }
            if (environmentProxies != null || ambientProxies != null)
            {
                // Placement lists are anchored at the building's origin, not at a child.
                Vector3 tfPos = parentPos + set.WorldPos;
                Quaternion tfRot = parentRot;
                // Seed from the truncated sum of x, y and index, e.g. position (102.7, 3.2, 49)
                // with index 1 gives (int)106.9 = 106; both lists draw from this one generator.
                FastRandom rand = new FastRandom((int)(tfPos.x + tfPos.y + index));
                if (environmentProxies != null)
                    EnvironmentItems = SettlementAvatar.CreateEnvironmentItemList(environmentProxies, tfPos, tfRot, ct, rand);
                if (ambientProxies != null)
                    AmbientItems = SettlementAvatar.CreateAmbientItemList(ambientProxies, tfPos, tfRot, rand);
            }

            /* create top level object (=prefab without child objects)
             * if needed */
            CreateTopLevelObject(prefab, parentPos, parentRot, set.WorldPos, caps, ct);
        }

        /// <summary>
        /// Plain objects are destroyed, pooled references return their instances, banners are
        /// handed back, effects, sounds, bridge and crossing are removed, then nested avatars are
        /// destroyed. Nulling the lists makes a second call skip those loops.
        /// </summary>
        public void Destroy()
        {
            if (subObjects != null)
            {
                foreach (GameObject obj in subObjects)
                    ObjectHelper.Destroy(obj);
                subObjects = null;
            }
            if (subObjectRefs != null)
            {
                // Freed instances go back into the shared pool and can be reused by any reference
                // to the same source object.
                foreach (AvatarObjectRef objRef in subObjectRefs)
                    objRef.FreeObject();
                subObjectRefs = null;
            }
            if (banners != null)
            {
                foreach (GameObject o in banners)
                    Banners.ReleaseUnitOrMiniBanner(o);
            }
            banners = null;
            if (particleSystems != null)
            {
                foreach (GameObject system in particleSystems)
                    Object.Destroy(system);
            }
            particleSystems = null;
            if (sounds != null)
            {
                // Each removed source leaves a null slot, so the list stays aligned with
                // particleSystems.
                for (int i = 0; i < sounds.Count; i++)
                {
                    if (sounds[i] != null)
                    {
                        DynamicSoundSource.Remove(sounds[i]);
                        sounds[i] = null;
                    }
                }
            }
            if (bridge != null)
                ObjectHelper.Destroy(bridge);
            if (crossing != null)
                ObjectHelper.Destroy(crossing);
            bridge = null;
            crossing = null;

            if (generalProxies != null)
            {
                foreach (BuildingAvatar ba in generalProxies)
                    ba.Destroy();
            }
        }

        /// <summary>
        /// Switches banners, particle effects and their sounds, then nested avatars, and stores the
        /// value for SetShowDestroyedEffects.
        /// </summary>
        internal void SetMinorPartsVisible(bool visible)
        {
            if (banners != null)
            {
                foreach (GameObject o in banners)
                    ObjectHelper.Activate(o, visible);
            }

            if (particleSystems != null)
            {
                for (int i = 0; i < particleSystems.Count; i++)
                {
                    GameObject go = particleSystems[i];
                    bool activate = false;
                    
                    var use = particleSystemProxies[i].Use;
                    switch (use)
                    {
                        // Needs both flags: with visible true and destroyedEffectsVisible false,
                        // the effect stays off.
                        case ParticleProxy.EffectUse.Destroyed:
                            // destroyed towns should have a different effect set
                            activate = visible && destroyedEffectsVisible;
                            break;
                        default:
                            activate = visible;
                            break;
                    }

                    ObjectHelper.Activate(go, activate);
                    // The sound source exists only while its effect is active; effects without a
                    // sound name never touch their sounds slot.
                    if (!string.IsNullOrEmpty(particleSystemProxies[i].SoundName))
                    {
                        if (activate)
                        {
                            // The null check keeps repeated calls with true from creating a second
                            // source.
                            if (sounds[i] == null)
                                sounds[i] = DynamicSoundSource.Create(particleSystemProxies[i].SoundName, go.transform.position, true);
                        }
                        else
                        {
                            if (sounds[i] != null)
                            {
                                DynamicSoundSource.Remove(sounds[i]);
                                sounds[i] = null;
                            }
                        }
                    }
                }
            }

            if (generalProxies != null)
            {
                foreach (BuildingAvatar ba in generalProxies)
                    ba.SetMinorPartsVisible(visible);
            }
            minorPartsVisible = visible;
        }

        /// <summary>
        /// Stores the flag and passes it on, then reapplies the last minor-parts value so effects
        /// with Destroyed use are switched without changing that value.
        /// </summary>
        internal void SetShowDestroyedEffects(bool visible)
        {
            destroyedEffectsVisible = visible;

            if (generalProxies != null)
            {
                foreach (BuildingAvatar ba in generalProxies)
                    ba.SetShowDestroyedEffects(visible);
            }
            SetMinorPartsVisible(minorPartsVisible);
        }

        
        /// <summary>
        /// Minor parts and sub-objects follow the avatar's visibility directly, and the bridge also
        /// needs a moat.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            avatarVisible = visible;
            SetMinorPartsVisible(visible);

            if (bridge != null)
                ObjectHelper.SetActive(bridge, visible && bridgeVisible);
            if (crossing != null)
                ObjectHelper.SetActive(crossing, visible && crossingVisible);
            SetSubObjectsVisible(visible);

            if (generalProxies != null)
            {
                foreach (BuildingAvatar ba in generalProxies)
                    ba.SetVisible(visible);
            }
        }

        /// <summary>
        /// Plain objects are toggled in place. Pooled references take an instance from the pool
        /// when shown and return it when hidden, so a hidden building holds no pooled instance.
        /// </summary>
        internal void SetSubObjectsVisible(bool visible)
        {
            subObjectsVisible = visible;
            if (subObjects != null)
            {
                foreach (GameObject obj in subObjects)
                    ObjectHelper.SetActive(obj, visible);
            }
            if (subObjectRefs != null)
            {
                if (visible)
                {
                    foreach (AvatarObjectRef objRef in subObjectRefs)
                        objRef.ActivateObject();
                }
                else
                {
                    foreach (AvatarObjectRef objRef in subObjectRefs)
                        objRef.FreeObject();
                }
            }
            if (generalProxies != null)
            {
                foreach (BuildingAvatar ba in generalProxies)
                    ba.SetSubObjectsVisible(visible);
            }
        }

        /// <summary>
        /// With a LOD group, the whole prefab becomes one pooled reference. Otherwise a mesh on the
        /// prefab root is copied as a static object, and a prefab with neither gets no top-level
        /// object.
        /// </summary>
        protected void CreateTopLevelObject(GameObject prefab, Vector3 parentPos, Quaternion parentRot, Vector3 worldPos, CapabilityList caps, ClimateType ct)
        {
            bool withLodGroup = prefab.GetComponent<LODGroup>() != null;
            if (withLodGroup)
            {
                CreateObjectsWithLODGroup(prefab, parentPos, parentRot, worldPos, caps, ct);
            }
            else if (prefab.GetComponent<MeshFilter>())
            {
                // buildings defined as statics: just take mesh information
                CreateBasicTopLevelObject(prefab, parentPos, parentRot, worldPos, caps, ct);
            }
        }

        protected void CreateBasicTopLevelObject(GameObject prefab, Vector3 parentPos,
            Quaternion parentRot, Vector3 worldPos, CapabilityList caps, ClimateType ct)
        {
            GameObject topobj;
            /* Create the main building */
            topobj = new GameObject();
            // Registered so Destroy and SetSubObjectsVisible reach it.
            subObjects.Add(topobj);
            var mf = topobj.AddComponent<MeshFilter>();
            // Mesh and materials are assigned by reference from the prefab; the replacement below
            // swaps them per capability and climate.
            mf.sharedMesh = prefab.GetComponent<MeshFilter>().sharedMesh;
            var mr = topobj.AddComponent<MeshRenderer>();
            mr.sharedMaterials = prefab.GetComponent<MeshRenderer>().sharedMaterials;
            
            SettlementAvatar.ReplaceMaterials(topobj, caps, ct);

            topobj.transform.position = parentPos + worldPos;
            topobj.transform.rotation = parentRot;
            // Created inactive; SetSubObjectsVisible shows it.
            ObjectHelper.Deactivate(topobj);
        }

        /// <summary>
        /// The LOD flag makes activation instantiate the whole prefab and strip its proxy children,
        /// instead of instantiating a single child.
        /// </summary>
        protected void CreateObjectsWithLODGroup(GameObject prefab, Vector3 parentPos, Quaternion parentRot, Vector3 worldPos, CapabilityList caps, ClimateType ct)
        {
            Vector3 tfPos = parentPos + worldPos;
            Quaternion tfRot = parentRot;
            AvatarObjectRef objRef = new AvatarObjectRef(caps, ct, prefab, tfPos, tfRot, true);
            subObjectRefs.Add(objRef);
        }

        /// <summary>
        /// Creates a nested building avatar from a random replacement of a general proxy.
        /// </summary>
        /// <param name="sa"></param>
        /// <param name="set"></param>
        /// <param name="generalRand"></param>
        /// <param name="tfPos"></param>
        /// <param name="tfRot"></param>
        /// <param name="gpDesc"></param>
        protected void CreateGeneralProxy(SettlementAvatar sa, Settlement set, FastRandom generalRand,
            ref Vector3 tfPos, ref Quaternion tfRot,
            GeneralProxy gpDesc)
        {
            // Chosen from the founder faction's architecture with the shared generator, so the
            // order of general proxies in the prefab decides which draw each one gets.
            GameObject go = gpDesc.GetRandomReplacement(generalRand,
                sa.Settlement.Founder.Faction.Architecture);
            if (generalProxies == null)
                generalProxies = new List<BuildingAvatar>();
            // The settlement origin is subtracted because the nested constructor adds it back. The
            // nested index is the count before adding (0, 1, 2, …), and this avatar's Index
            // becomes its parent ID.
            BuildingAvatar ba = new BuildingAvatar(go, tfPos - set.WorldPos, tfRot, sa,
                generalProxies.Count, Index);
            generalProxies.Add(ba);
        }

        protected void CreateBridgeProxy(CapabilityList caps, ClimateType ct,
            GameObject b,
            ref Vector3 tfPos, ref Quaternion tfRot,
            ProxyDescription pd)
        {
            BridgeProxy bridgeDesc = pd as BridgeProxy;
            // Bridges are instantiated directly rather than pooled and stay inactive until
            // SetVisible.
            GameObject go = Object.Instantiate(b,
                tfPos, tfRot)
                as GameObject;
            SettlementAvatar.ReplaceMaterials(go, caps, ct);
            // The MoatCrossing flag picks the slot; each slot is asserted to be filled at most
            // once per building.
            if (bridgeDesc.MoatCrossing)
            {
                MyDebug.Assert(crossing == null, "Only one moat crossing allowed per building");
                crossing = go;
                 ObjectHelper.SetActive(go, false);
            }
            else
            {
                MyDebug.Assert(bridge == null, "Only one moat crossing allowed per building");
                bridge = go;
                ObjectHelper.SetActive(go, false);
            }
        }

        protected Vector3 CreateParticleProxy(Vector3 tfPos, ProxyDescription pd)
        {
            ParticleProxy particleDesc = pd as ParticleProxy;
            if (particleSystems == null)
            {
                particleSystems = new List<GameObject>();
                particleSystemProxies = new List<ParticleProxy>();
            }
            // Created inactive. A null sound slot is added below to keep the three lists aligned.
            GameObject go = particleDesc.Create(tfPos);
            particleSystems.Add(go);
            particleSystemProxies.Add(particleDesc);
            // make sure that systems pertaining to destroyed settlements are turned off
            // during alive state
            ObjectHelper.Deactivate(go);
            if (sounds == null)
                sounds = new List<DynamicSoundSource>();
            sounds.Add(null);

            return tfPos;
        }

        protected Vector3 CreateBannerProxy(CoreGame.Players.Player owner, Vector3 tfPos, ProxyDescription pd)
        {
            BannerProxy bannerDesc = pd as BannerProxy;
            // Owned by the settlement's owner and handed back through
            // Banners.ReleaseUnitOrMiniBanner in Destroy.
            var go = bannerDesc.Create(owner, tfPos);
            if (banners == null)
                banners = new List<GameObject>();
            banners.Add(go);
            ObjectHelper.Deactivate(go);
            return tfPos;
        }

        /// <summary>
        /// Nothing is created; the position is returned unchanged.
        /// </summary>
        private static Vector3 CreatePositionProxy(GameObject prefab, SettlementAvatar sa, Vector3 tfPos, ProxyDescription pd)
        {
            PositionProxy positionDesc = pd as PositionProxy;
            if (positionDesc.Type == PositionProxy.PositionType.NewBannerPosition)
                sa.SetNewBannerPos(tfPos);
            return tfPos;
        }

        /// <summary>
        /// Only records the placement; nothing is instantiated until SetSubObjectsVisible(true).
        /// </summary>
        protected void CreateSimpleObject(CapabilityList caps, ClimateType ct,
            GameObject b,
            Vector3 tfPos, Quaternion tfRot)
        {
            AvatarObjectRef objRef = new AvatarObjectRef(caps, ct, b, tfPos, tfRot, false);
            subObjectRefs.Add(objRef);
        }
    }

    /// <summary>
    /// Associates a unit prefab with a material index. Class does not extend
    /// the unit but holds a reference to the object. Created objects are kept
    /// in a static pool per prefab and reused when the object is activated again.
	/// </summary>
    class AvatarObjectRef
    {
        #region Fields

        /// <summary>
        /// Source object per instance ID, registered when the first reference to it is built.
        /// </summary>
        private static Dictionary<int, GameObject> objectDic = new Dictionary<int, GameObject>();
        /// <summary>
        /// Material set index per source ID, recorded when the first instance is created; -1 means
        /// no renderer materials were found.
        /// </summary>
        private static Dictionary<int, int> materialSets = new Dictionary<int, int>();
        /// <summary>
        /// Inactive instances per source ID ready for reuse, created together with the objectDic
        /// entry.
        /// </summary>
        private static Dictionary<int, List<GameObject>> freeObjects = new Dictionary<int, List<GameObject>>();
        /// <summary>
        /// Two fixed lists: index 0 is empty and index 1 holds RoofTiles. capsIndex picks one, so
        /// only the roof-tile capability affects pooled materials.
        /// </summary>
        private static List<CapabilityList> techCaps = new List<CapabilityList>();

        private ClimateType climate;
        private Vector3 pos;
        private Quaternion rot;
        private int objectID;
        private int capsIndex;
        private bool withLodGroup = false;

        /// <summary>
        /// The instance held while active; null while freed.
        /// </summary>
        public GameObject currentObject = null;
        #endregion Fields

        public AvatarObjectRef(CapabilityList caps, ClimateType ct, GameObject b, Vector3 tfPos, Quaternion tfRot, bool hasLodGroup)
        {
            this.climate = ct;
            this.pos = tfPos;
            this.rot = tfRot;
            // Keyed by the source object's instance ID, so every reference to the same prefab
            // child shares one pool.
            int id = b.GetInstanceID();
            if (!objectDic.ContainsKey(id))
            {
                objectDic.Add(id, b);
                List<GameObject> freeObjs = new List<GameObject>(10);
                freeObjects.Add(id, freeObjs);
            }
            objectID = id;
            withLodGroup = hasLodGroup;
            capsIndex = 0;
            // A settlement with roof tiles selects techCaps[1]; any other capability list selects
            // the empty techCaps[0].
            if (caps.Has(CapabilityType.RoofTiles))
                capsIndex = 1;
        }

        static AvatarObjectRef()
        {
            CapabilityList caps = new CapabilityList(1);
            techCaps.Add(caps);
            CapabilityList caps2 = new CapabilityList(1);
            caps2.Add(new Capability(CapabilityType.RoofTiles, 1));
            techCaps.Add(caps2);
        }

        /// <summary>
        /// Reuses the most recently freed instance (last in, first out) or creates a new one,
        /// applies the recorded material set, and keeps the instance until FreeObject.
        /// </summary>
        public void ActivateObject()
        {
            List<GameObject> freeObjs;
            if (!freeObjects.TryGetValue(objectID, out freeObjs))
            {
                MyDebug.Error("Avatars", "No object list found for id " + objectID);
                return;
            }
            // Already holding an instance, so repeated calls take no more from the pool.
            if (currentObject != null)
                return;
            GameObject go;
            if (freeObjs.Count == 0)
            {
                if (withLodGroup)
                    go = CreateObjectsWithLODGroup();
                else
                    go = CreateSimpleObject();
                // Creation returns null only when the source is missing; currentObject then stays
                // null.
                if (go == null)
                    return;
            }
            else
            {
                int lastIdx = freeObjs.Count - 1;
                go = freeObjs[lastIdx];
                freeObjs.RemoveAt(lastIdx);
                // A reused instance is moved to this reference's placement; new instances are
                // created there already.
                go.transform.position = pos;
                go.transform.rotation = rot;
            }
            int materialSetIdx;
            // Materials are applied on every activation because a pooled instance may last have
            // served a reference with another climate or roof-tile setting.
            if (materialSets.TryGetValue(objectID, out materialSetIdx))
            {
                if (materialSetIdx != -1)
                    MaterialSet.SetMaterials(go, materialSetIdx, techCaps[capsIndex], climate);
            }
            ObjectHelper.SetActive(go, true);
            currentObject = go;
        }

        /// <summary>
        /// Deactivates the instance and returns it to the pool instead of destroying it.
        /// </summary>
        public void FreeObject()
        {
            if (currentObject == null)
                return;
            List<GameObject> freeObjs;
            if (!freeObjects.TryGetValue(objectID, out freeObjs))
            {
                MyDebug.Error("Avatars", "No object list found for id " + objectID);
                return;
            }
            ObjectHelper.SetActive(currentObject, false);
            freeObjs.Add(currentObject);
            currentObject = null;
        }

        /// <summary>
        /// Lists "id count: " for each non-empty pool and then the number of empty pools. Example:
        /// pools 12 with 3 entries and 40 with none give "12 3: " followed by a line break and
        /// "Unused keys 1".
        /// </summary>
        public static string GetCacheDetails()
        {
            string s = string.Empty;
            int unused = 0;
            foreach (KeyValuePair<int, List<GameObject>> listPair in freeObjects)
            {
                List<GameObject> lst = listPair.Value;
                if (lst.Count == 0)
                    unused++;
                else
                    s += listPair.Key + " " + lst.Count + ": ";
            }
            s += "\nUnused keys " + unused;
            return s;
        }

        /// <summary>
        /// Instantiates the source at the placement; the first instance of a source records its
        /// material set.
        /// </summary>
        protected GameObject CreateSimpleObject()
        {
            GameObject prefab;
            if (!objectDic.TryGetValue(objectID, out prefab))
            {
                MyDebug.Error("Avatars", "No object found for id " + objectID);
                return null;
            }
            var inst = UnityEngine.Object.Instantiate(prefab, pos, rot) as GameObject;
            if (!materialSets.ContainsKey(objectID))
            {
                int materialSet = MaterialSet.GetMaterialSetIndex(inst);
                materialSets.Add(objectID, materialSet);
            }
            return inst;
        }

        /// <summary>
        /// Instantiates the whole prefab and removes its proxy and OE_Gate children, because
        /// BuildingAvatar builds those parts itself.
        /// </summary>
        protected GameObject CreateObjectsWithLODGroup()
        {
            GameObject prefab;
            if (!objectDic.TryGetValue(objectID, out prefab))
            {
                MyDebug.Error("Avatars", "No object found for id " + objectID);
                return null;
            }

            string parentName = prefab.name;
            var topobj = UnityEngine.Object.Instantiate(prefab) as GameObject;
            List<GameObject> proxiesToDestroy = null;
            // Matches are collected first and removed after the loop, so the children are not
            // changed while being enumerated.
            foreach (Transform child in topobj.transform)
            {
                var b = child.gameObject;
                if (b.name == parentName)
                    continue;
                ProxyDescription pd = ProxyDescription.GetProxyDescription(b.name);
                /* proxy found */
                if (pd != null || child.name.StartsWith("OE_Gate"))
                {
                    if (proxiesToDestroy == null)
                        proxiesToDestroy = new List<GameObject>();
                    proxiesToDestroy.Add(b);
                }
            }

            if (proxiesToDestroy != null)
            {
                foreach (GameObject proxyGo in proxiesToDestroy)
                {
                    // Detaching takes the proxy out of the instance's hierarchy at once, so the
                    // material-set lookup below no longer reaches it.
                    proxyGo.transform.parent = null;
                    ObjectHelper.DestroyWithChildren(proxyGo);
                }
            }

            topobj.transform.position = pos;
            topobj.transform.rotation = rot;
            ObjectHelper.SetActive(topobj, true);
            if (!materialSets.ContainsKey(objectID))
            {
                int materialSet = MaterialSet.GetMaterialSetIndex(topobj);
                materialSets.Add(objectID, materialSet);
            }
            return topobj;
        }

        #region Nested Classes (1)

        /// <summary>
        /// Registry of distinct material arrays; a set's position in Sets is its index.
        /// </summary>
        private class MaterialSet
        {
            #region Fields (1)

            public static List<Material[]> Sets = new List<Material[]>();

            #endregion Fields

            #region Methods (3)

            // Public Methods (1)

            public static int GetMaterialSetIndex(GameObject go)
            {
                // Only the first renderer found, on the root or else in the children, defines the
                // set.
                MeshRenderer r = go.GetComponent<MeshRenderer>();
                if (r == null)
                {
                    r = go.GetComponentInChildren<MeshRenderer>();
                    if (r == null)
                    {
                        r = ObjectHelper.GetComponentInChild<MeshRenderer>(go, true);
                        if (r == null)
                            return -1;
                    }
                }
                Material[] components = r.sharedMaterials;
                if (components == null || components.Length == 0)
                    return -1;
                // An array equal slot by slot to a stored one reuses that one's index.
                int idx = GetMatSetIndex(components);
                if (idx != -1)
                    return idx;
                // Stored as its own array, so later changes to a renderer do not alter the
                // registered set.
                var toInsert = new Material[components.Length];
                for (int i = 0; i < components.Length; i++)
                    toInsert[i] = components[i];
                // The new index is the count before adding, e.g. 0 for the first set.
                idx = Sets.Count;
                Sets.Add(toInsert);
                return idx;
            }
            // Private Methods (1)

            private static int GetMatSetIndex(Material[] mats)
            {
                // Arrays match only with equal length and the same material reference in every
                // slot, so order matters.
                for (int i = 0; i < Sets.Count; i++)
                {
                    Material[] set = Sets[i];
                    if (set.Length != mats.Length)
                        continue;
                    bool foundMismatch = false;
                    for (int j = 0; j < set.Length; j++)
                    {
                        if (mats[j] != set[j])
                        {
                            foundMismatch = true;
                            break;
                        }
                    }
                    if (foundMismatch == false)
                        return i;
                }
                return -1;
            }
            // Internal Methods (1)

            internal static void SetMaterials(GameObject b, int materialSetIdx, CapabilityList caps, ClimateType ct)
            {
                // Each slot starts from the registered material. A tech replacement is applied
                // first, then a climate replacement, which wins when both exist. Example: set
                // [A,B], A replaced by A2 for tech, B by B3 for climate → [A2,B3].
                if (materialSetIdx == -1)
                    return;
                var set = Sets[materialSetIdx];
                var r = b.GetComponent<MeshRenderer>();
                if (r != null)
                {
                    var sharedMats = r.sharedMaterials;
                    bool changedMats = false;
                    for (int i = 0; i < sharedMats.Length; i++)
                    {
                        // Slots beyond the registered set keep their current material.
                        if (i >= set.Length)
                            break;
                        Material replacement = TechDependentMaterial.GetReplacementMaterial(
                            set[i], caps);
                        if (replacement != null)
                        {
                            sharedMats[i] = replacement;
                            changedMats = true;
                        }

                        Material climateMat = AutoClimateMaterial.CheckClimateMaterials(set[i], ct);
                        if (climateMat != null)
                        {
                            sharedMats[i] = climateMat;
                            changedMats = true;
                        }
                    }
                    if (changedMats)
                        r.sharedMaterials = sharedMats;
                }
                // Children are handled with the same set index, so their renderers receive the
                // root's registered materials slot by slot.
                foreach (Transform child in b.transform)
                    SetMaterials(child.gameObject, materialSetIdx, caps, ct);
            }
            #endregion Methods
        }
        #endregion Nested Classes
    }
}
