/*
 * Gives each unit stack on the map a pooled visual: a banner that stays upright facing the camera,
 * a unit-count icon seen from afar, and, once the camera comes close, per-unit avatars and soldier
 * sprites. Allocate takes an instance from the army or fleet free list (or builds one) and calls
 * InitForNewStack, and Release returns it to that list. UpdateAllViews runs once per frame over
 * the active list and passes one camera frustum to each UpdateView. UpdateView uses distance bands
 * with slack around them to create or release unit avatars and sprites, then places the banner and
 * icon and fades them. OnStackChanged and UnitVisibilityChanged resync banner, icon and avatars
 * when the stack changes.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;

namespace Irrelevant.Assets.Scripts.Avatars {

    /// <summary>
    /// Instances are never destroyed; Release parks them on a free list keyed by naval or land, so
    /// the banner and icon objects are reused by later stacks of the same kind.
    /// </summary>
    public class StackAvatar {

        /// <summary>
        /// All four distances share 700 world units; avatar creation and the fades use 0.95 and
        /// 1.05 of it (665 and 735), so a camera hovering near 700 does not flip state every frame.
        /// </summary>
        const float CreateSpritesDistance = 700;
        const float CreateUnitsDistance = 700;
        const float farTextureTransDist = 700;
        const float iconTransDist = 700;
        /// <summary>
        /// Fraction of a full fade per real second, so a complete banner or icon fade takes about 1
        /// / 0.75 = 1.33 seconds.
        /// </summary>
        const float fadeRate = 0.75f;

        /// <summary>
        /// Non-null only while soldier sprites exist; set by CreateSprites and cleared by
        /// ReleaseSprites.
        /// </summary>
        SoldierSpriteManager.StackSpriteHolder spriteHolder;     // may be null

        GameObject banner;
        GameObject icon;
        Material iconMaterial;
        /// <summary>
        /// farTextureAmount runs from 1 (fully far texture, the state after init) down to 0 (near
        /// look) while fading.
        /// </summary>
        float groundHeightAtBannerPos, farTextureAmount = 1;
        float iconAlpha = 1;
        public float bannerScale = 1;
        Vector3 bannerBaseWorldPos;			// Horizontal ground position (with apparent height)
        /// <summary>
        /// False until UpdateBannerAndIcon completes once; UpdateView keeps calling it every frame
        /// until then, even when out of view.
        /// </summary>
        bool positionEverSet;
        /// <summary>
        /// Fade directions: -1 fading toward the near look, +1 fading back, 0 idle.
        /// </summary>
        int bannerFadeDir = 0, iconFadeDir = 0;
        bool anyVisibleUnits, useIcon;
		bool isNaval;
        public Vector3 settlementTabPosition;

        /// <summary>
        /// Per-instance number from a static counter; its low four bits pick which of every 16
        /// frames refreshes this banner while off-screen.
        /// </summary>
        int uniqueTag;
        public UnitStack UnitStack { get; private set; }
        public bool ReleasingSprites { get; private set; }
        public bool UnitAvatarsCreated { get; private set; }

        static GameObject iconPrefab;
        static Texture2D[] iconTextures;

        /// <summary>
        /// Instances currently bound to a stack; UpdateAllViews and the collider lookups scan only
        /// this list.
        /// </summary>
        static List<StackAvatar> activeList = new List<StackAvatar>(100);
        static List<StackAvatar> freeArmyList = new List<StackAvatar>(100);
        static List<StackAvatar> freeFleetList = new List<StackAvatar>(100);

        static int nextUniqueTag = 1;

        // ------------------------------------------------------------------
        private StackAvatar(UnitStack us) {

            // The banner must be created before the icon, because CreateIcon positions the icon
            // from bannerBaseWorldPos, which PositionBanner fills in.
            uniqueTag = nextUniqueTag++;
            UnitStack = us;
			isNaval = us.IsNaval;

            CreateBanner();
            CreateIcon();
            InitForNewStack(us);
        }

        public static StackAvatar Allocate(UnitStack us) {
            StackAvatar a;
            // Fleets and armies are pooled apart because the banner is built with the naval flag
            // and is not rebuilt on reuse.
            List<StackAvatar> free =  us.IsNaval ? freeFleetList : freeArmyList;
            if (free.Count > 0) {
                // Takes the last pooled instance; InitForNewStack then rebinds it and resets its
                // fade and banner state for the new stack.
                a = free[free.Count-1];
                free.Remove(a);
                activeList.Add(a);
                a.InitForNewStack(us);
            } else {
                a = new StackAvatar(us);
                activeList.Add(a);
            }
            return a;
        }

        // There are two types of StackAvatar, fleet and army -- return to the right free list
        public static void Release(StackAvatar av) {
            // Release must only be called on an instance from Allocate that is not already
            // released, or it would be added to a free list twice.
            MyDebug.Assert(activeList.Contains(av), "Units", "Releasing StackAvatar that is not on active list");
            activeList.Remove(av);
			if (av.isNaval) {
				freeFleetList.Add(av);
			} else {
				freeArmyList.Add(av);
			}
            // Banner and icon are hidden but kept, so a later Allocate can reactivate them instead
            // of building new objects.
            av.banner.SetActive(false);
            av.icon.SetActive(false);
            if (av.spriteHolder != null) {
                av.ReleaseSprites();
            }
            // Sprites are released first, because ReleaseSprites walks unit avatars that still
            // exist; the unit avatars are dropped after that.
            if (av.UnitAvatarsCreated) {
                foreach (GameUnit gu in av.UnitStack.Units) {
                    if (gu.Avatar != null) {
                        gu.ReleaseAvatar();
                    }
                }
            }
            av.UnitAvatarsCreated = false;
        }

        public static void UpdateAllViews(float deltaRealTime) {
            Camera cam = Camera.main;
            // The frustum is computed once per frame and shared by all stacks, rather than once
            // per stack.
            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(cam);
            foreach (StackAvatar sa in activeList) {
                sa.UpdateView(deltaRealTime, frustum);
            }
        }

        // ------------------------------------------------------------------
        public void GetTabPositioningInfo (out Vector3 pos, out float scale) {
            // For a garrison this is the tab point UpdateBannerAndIcon computes above the banner;
            // otherwise it holds whatever was last stored.
            pos = settlementTabPosition;
            scale = bannerScale;
        }

        public void BannerPosUpdated() {
            PositionBanner();
        }

        public void SetWorldPosition (Vector3 newPos) {
            // Uses the apparent height, unlike PositionBanner, which uses the limited height; the
            // icon follows immediately when it is in use.
            groundHeightAtBannerPos = HeightMapManager.GetApparentHeightAtPoint (newPos);
            bannerBaseWorldPos = newPos;
            bannerBaseWorldPos.y = groundHeightAtBannerPos;
            if (useIcon) {
                PositionIcon();
            }
        }

        // ------------------------------------------------------------------
        internal void OnStackChanged() {

            PositionBanner();
            if (useIcon) {
                PositionIcon();
            }
            SetIconTexture();
            CheckAnyVisibleUnits();
            SetBannerStrength();
            Banners.ConfigureStackForLeader(banner, Leader.StackLeader(UnitStack), UnitStack.InGarrison);
            Banners.ConfigureStackForBattle(banner, UnitStack.CurrentBattle != null);

            if (UnitAvatarsCreated) {
                foreach (GameUnit gu in UnitStack.Units) {
                    if (!gu.Hidden && gu.Avatar == null) {
                        gu.CreateAvatar(this);
                    }
                }
                if (spriteHolder != null) {
                    ReleaseSprites();
                }
            }

        }

        /// <summary>
        /// Same resync as OnStackChanged for a single unit being shown or hidden, except banner
        /// position, leader and battle state are left alone.
        /// </summary>
        internal void UnitVisibilityChanged(GameUnit gu) {

            if (UnitAvatarsCreated) {
                if (gu.Avatar == null && !gu.Hidden) {
                    gu.CreateAvatar(this);
                }
            }

            SetIconTexture();
            CheckAnyVisibleUnits();
            SetBannerStrength();
            if (spriteHolder != null) {
                ReleaseSprites();
            }
        }

        internal void SetBannerStrength() {
            // Passed straight through as the banner fill; for example 0.5 gives a half-full
            // strength display.
            float amount = StackHelper.GetProportionFull (UnitStack);
            // The proportion is used directly as the fill for the banner.
            float fill = amount;
            Banners.SetBannerStrength (banner, fill);
        }

        internal void SetTerrorLevel (int level) {
            Banners.ConfigureBannerForTerrorLevel (banner, level);
        }

        internal void Show (bool toggle) {
            banner.SetActive (toggle);
        }

        // Return the UnitStack this belongs to if any of its banners has this 
        // collider, else return null
        internal static UnitStack GetStackWithCollider (Collider c) {
            foreach (StackAvatar sav in activeList) {
                if (sav.banner.activeInHierarchy && sav.banner.collider == c) {
                    return sav.UnitStack;
                }
            }
            return null;
        }

        // Return the GameUnit this belongs to if any of its banners has this 
        // collider, else return null
        internal static GameUnit GetUnitWithCollider (Collider c) {
            foreach (StackAvatar sav in activeList) {
                if (sav.banner.activeInHierarchy && sav.UnitAvatarsCreated) {
                    foreach (GameUnit gu in sav.UnitStack.Units) {
                        if (gu.Avatar != null && gu.Avatar.mainBanner != null && gu.Avatar.mainBanner.collider == c) {
                            return gu;
                        }
                    }
                }
            }
            return null;
        }

        public Vector3 GetBannerWorldPos() {
            if (banner != null) {
                return banner.transform.position;
            } else {
                // Returns the origin when no banner exists, so callers cannot tell that from a
                // banner placed at the origin.
                return Vector3.zero;
            }
        }

        public void ShowSelected (bool toggle) {
            // Expects a child named OE_Banner_Glow on the banner; the result is used without a
            // null check.
            GameObject glow = ObjectHelper.GetChildByName(banner, "OE_Banner_Glow", false);
            glow.SetActive(toggle);
        }
        // ------------------------------------------------------------------
        #region Internals

        void UpdateView (float deltaRealTime, Plane[] frustum) {

            // With the map display off nothing is updated at all, including unit avatars.
            if (!UIManager.MapDisplayEnabled) {
                return;
            }

            Camera cam = Camera.main;
            Transform camTrans = cam.transform;

            // Get approx dist from cam to centre of units
            float distFromCam = (camTrans.position - UnitStack.UnitBounds.center).magnitude;
            // Subtracting the half-diagonal gives roughly the distance to the nearest edge of the
            // stack; it goes negative when the camera is inside the bounds.
            distFromCam -= UnitStack.UnitBounds.extents.magnitude;

            bool isInView = GeometryUtility.TestPlanesAABB(frustum, UnitStack.UnitBounds);

            // The stack bounds may not cover all units, so separately test for units being in view.
            bool seeAnyUnits = isInView;
            if (!seeAnyUnits) {
                // The per-unit test is only paid for when units may have moved outside the stack
                // bounds: under battle control, fleeing, or once avatars exist.
                if (UnitStack.UnderBattleController || UnitStack.Order == UnitStack.StackOrder.Flee || UnitAvatarsCreated) {
                    seeAnyUnits = TestAnyUnitsInFrustum(frustum);
                }
            }

            if (!UnitAvatarsCreated && anyVisibleUnits) {
                // In quick battles unit avatars are never created here; only the banner and icon
                // show.
                if (UnitStack.CurrentBattle == null || !UnitStack.CurrentBattle.IsQuickBattle) {
                    if (distFromCam < CreateUnitsDistance * 0.95f && seeAnyUnits) {
                        UnitAvatarsCreated = true;
                        foreach (GameUnit gu in UnitStack.Units) {
                            if (!gu.Hidden && gu.Avatar == null) {
                                gu.CreateAvatar(this);
                            }
                        }
                    }
                }
            } else {
                // This branch also runs when no units are visible, but then releases only past 735
                // units; between 665 and 735 avatars keep their current state.
                if (distFromCam > CreateUnitsDistance * 1.05f) {
                    if (spriteHolder != null) {
                        ReleaseSprites();
                    }
                    foreach (GameUnit gu in UnitStack.Units) {
                        if (gu.Avatar != null) {
                            gu.ReleaseAvatar();
                        }
                    }
                    UnitAvatarsCreated = false;
                }
            }

            if (spriteHolder == null) {
                // Sprites need unit avatars to attach to, so they appear only after the avatars
                // and when units are within 700 and in view.
                if (UnitAvatarsCreated && (distFromCam < CreateSpritesDistance && seeAnyUnits)) {
                    CreateSprites();
                }
            } else {
                if (isInView) {
                    // In view, sprites are kept out to 770 units; out of view they go once past
                    // 350, saving sprites for stacks behind the camera.
                    if (distFromCam > CreateSpritesDistance + 70) {
                        ReleaseSprites();
                    }
                } else {
                    if (distFromCam > CreateSpritesDistance - 350) {
                        ReleaseSprites();
                    }
                }
            }

            // Only update the banner when it is roughly in view
            float bannerSize = bannerScale * 15;
            // A cube 15 times the banner scale around the stack centre roughly stands in for the
            // banner's screen footprint; for a scale of 10 that is a 150-unit cube.
            Bounds roughBanner = new Bounds (UnitStack.UnitBounds.center, new Vector3 (bannerSize, bannerSize, bannerSize));
            bool inView = GeometryUtility.TestPlanesAABB (frustum, roughBanner);
            if (!inView) {
                // Still update out-of-view banners occasionally
                if ((GameController.TotalLogicFrameCount & 15) == (uniqueTag & 15)) {
                    inView = true;
                }
            }
            if (inView || !positionEverSet) {
                UpdateBannerAndIcon (deltaRealTime);
            }

            foreach (GameUnit gu in UnitStack.Units) {
                if (gu.Avatar != null) {
                    gu.Avatar.UpdateView (camTrans, deltaRealTime);
                }
            }
        }

        bool TestAnyUnitsInFrustum (Plane[] frustum) {
            foreach (GameUnit gu in UnitStack.Units) {
                if (!gu.Hidden) {
                    // A box as wide as width plus depth and 4 units tall around each visible
                    // unit's apparent position; hidden units never count.
                    float size = gu.FormationWidth + gu.FormationDepth;
                    Bounds b = new Bounds (gu.GetApparentWorldPos(), new Vector3 (size, 4f, size));
                    if (GeometryUtility.TestPlanesAABB (frustum, b))
                        return true;
                }
            }
            return false;
        }

        void CreateSprites() {
            spriteHolder = SoldierSpriteManager.AllocateStackSpriteHolder(UnitStack);
            // Running index of the first soldier slot in the shared holder; units of 60 and 40
            // full-strength elements start at 0 and 60. Units without an avatar get no slots.
            int soldier = 0;
            foreach (GameUnit gu in UnitStack.Units) {
                if (gu.Avatar != null) {
                    gu.CreateSoldierAvatars(spriteHolder, soldier);
                    soldier += gu.NumElementsFullStrength;
                }
            }
        }

        void ReleaseSprites() {
            MyDebug.Assert(spriteHolder != null, "Units", "Releasing sprites without sprite holder");
            // Stays true for the whole teardown, so code reached from the unit releases can see
            // that sprites are being released.
            ReleasingSprites = true;
            foreach (GameUnit gu in UnitStack.Units) {
                if (gu.Avatar != null) {
                    gu.Avatar.ReleaseMiniBanners();
                    if (gu.HasSoldierAvatars) {
                        gu.ReleaseSoldierAvatars();
                    }
                }
            }

            SoldierSpriteManager.Release(spriteHolder);
            spriteHolder = null;
            ReleasingSprites = false;
        }

        void CreateBanner() {
            // The banner is built once with the garrison, horde and naval flags of the first
            // stack; on reuse InitForNewStack sets data through SetDataForNewStack instead of
            // rebuilding it.
            bool hordeBanner = (UnitStack.Settlement != null && UnitStack.Settlement.IsHordeSettlement);
            banner = Banners.CreateStackBanner (UnitStack.Player, UnitStack.InGarrison, hordeBanner, UnitStack.IsNaval);
            PositionBanner();
        }

        void PositionBanner() {
            // initialises groundHeightAtBannerPos and bannerBaseWorldPos
            if (UnitStack.InGarrison) {
                // With no settlement avatar, position and height fields keep their previous
                // values.
                SettlementAvatar settAv = UnitStack.Settlement.Avatar;
                if (settAv != null) {
                    bannerBaseWorldPos = settAv.GarrisonBannerPos;
                    groundHeightAtBannerPos = bannerBaseWorldPos.y;
                    banner.transform.position = settAv.GarrisonBannerPos;
                }
            } else {
                Vector3 pos = UnitStack.WorldPos;
                // Limited apparent height; the banner base sits on that ground, and the banner
                // object goes 3 units above it until UpdateBannerAndIcon moves it.
                groundHeightAtBannerPos = HeightMapManager.GetApparentLimitedHeightAtPoint (pos.x, pos.z);
                bannerBaseWorldPos = new Vector3 (pos.x, groundHeightAtBannerPos, pos.z);
                float height = groundHeightAtBannerPos + 3;
                pos.y = height;
                banner.transform.position = pos;
            }
        }

        // Position, rotate, and scale the banner based on camera position and angle.
        void UpdateBannerAndIcon (float deltaRealTime) {

            Transform camTrans = Camera.main.transform;
            Transform bt = banner.transform;

            float camHeight = (camTrans.position.y - groundHeightAtBannerPos);
            // Scale follows camera height over the ground: 350 units up gives 350 / 35 = 10,
            // clamped to between 3 and 55.
            bannerScale = camHeight / 35;
            bannerScale = Cydato.Utils.Clamp (bannerScale, 3f, 55f);
            banner.transform.localScale = new Vector3 (bannerScale, bannerScale, bannerScale);

            // Rotate the banner so it faces toward the camera
            float bannerRotY = 180f + camTrans.eulerAngles.y;

            // squashing:
            Vector3 camToBanner = bt.position - camTrans.position;
            // Part of the camera-to-banner vector along the view direction; its y is negative when
            // looking down at the banner.
            Vector3 camPointDir = camTrans.forward * Vector3.Dot (camToBanner, camTrans.forward);
            float bannerRotX = camTrans.eulerAngles.x;		// Normally the same as cam
            // Caps banner pitch by depth: a downward component of -100 allows up to 100 * 0.5 - 10
            // = 40 degrees, while -30 allows only 5, so nearby banners tilt less than the camera.
            float xClamp = Mathf.Max (-camPointDir.y * 0.5f - 10, 0);
            Cydato.Utils.ClampMax (ref bannerRotX, xClamp);
            Quaternion bannerRot = Banners.OrientBanner (bannerRotX, bannerRotY);
            bt.rotation = bannerRot;


            Quaternion flatRot = Quaternion.AngleAxis(bannerRotX, new Vector3(1, 0, 0));
            Quaternion yRot = Quaternion.AngleAxis(camTrans.eulerAngles.y, new Vector3(0, 1, 0));
            // The pitched-and-yawed up axis used to offset the banner and the settlement tab, so
            // the pole stays on the same axis as the tilted banner.
            Vector3 bannerUp = yRot * flatRot * new Vector3(0, 1, 0);		// Doesn't always point up when squashed


            float iconScale = 1;		// used below
            if (ObjectHelper.IsActive(icon)) {
                Transform ct = icon.transform;

                Quaternion iconRotX = Quaternion.identity;
                // The icon takes only the camera yaw, with identity pitch, so it lies flat and
                // turns with the view.
                ct.rotation =  yRot * iconRotX;

                // Camera height 350 gives an icon scale of 350 / 14 = 25, clamped to between 1.5
                // and 120.
                iconScale = camHeight / 14f;
                iconScale = Cydato.Utils.Clamp (iconScale, 1.5f, 120f);
                ct.localScale = new Vector3 (iconScale, iconScale, iconScale);
            }

            // Need the pole-tip height, from base
            float poleHeight;
            if (UnitStack.InGarrison) {
                // no icon or strength display, and the height is measured from the top of the flag
                if (UnitStack.Settlement.Avatar == null) {
                    // Returning here skips placement and fades and leaves positionEverSet false,
                    // so UpdateView retries every frame until the settlement avatar exists.
                    return;
                }
                poleHeight = UnitStack.Settlement.Avatar.GetBannerHeightAdjustment();
            } else {
                // Pole height manually adjusted to match current banner model.
                poleHeight = 12 + bannerScale;
            }

            // For the field banner this is 12 + s - 2.9s = 12 - 1.9s; at scale 10 it is -7, moving
            // the banner 7 units down its own up axis from the base.
            float poleFromHeightMarker = poleHeight - 2.9f * bannerScale;		// distance from banner pole tip to the height marker in the middle of the pole
            Vector3 bannerPos = bannerBaseWorldPos;
            bannerPos += poleFromHeightMarker * bannerUp;

            // small vertical offset, none in garrison
            float linOffs = bannerScale / 2;
            if (UnitStack.InGarrison) {
                linOffs = 0;
            }
            bannerPos.y += linOffs;
            banner.transform.position = bannerPos;

            // Position of the settlement tab above the garrison banner
            if (UnitStack.InGarrison) {
                // Tab height is poleHeight + 3.15 times the scale along the banner's up axis, plus
                // the same vertical offset as the banner (zero in garrison).
                float height = poleHeight + 2.75f * bannerScale + 0.4f * bannerScale;
                settlementTabPosition = bannerBaseWorldPos + (height * bannerUp);
                settlementTabPosition.y += linOffs;
            }

            // --------------------------------------------------------------
            // Fade -- find approx dist from cam to centre of units
            float distFromCam = (camTrans.position - UnitStack.UnitBounds.center).magnitude;
            distFromCam -= UnitStack.UnitBounds.extents.magnitude;

            // The icon fade runs only for stacks outside a garrison; garrison banners still fade.
            UpdateBannerFade (deltaRealTime, distFromCam);
            if (useIcon) {
                UpdateIconFade (deltaRealTime, distFromCam);
            }

            positionEverSet = true;

        }

        void UpdateBannerFade (float deltaRealTime, float distFromCam) {

            // find out if the avatar should be in 'fade-in', 'fade-out' or neither state:

            // fading in process:
            if (bannerFadeDir == 0) {
                // From idle, a far-textured banner starts fading in once nearer than 665; a
                // near-looking banner starts fading back once past 735. Each start sets materials
                // to mode 1 and sets pole alpha.
                if (farTextureAmount == 1) {
                    if (distFromCam < CreateUnitsDistance * 0.95f) {
                        bannerFadeDir = -1;
                        Banners.UpdateStackBannerMaterialsForDistance (banner, 1, UnitStack.Player);
                        SetBannerPoleAlpha (0f);
                    }
                } else if (distFromCam > CreateUnitsDistance * 1.05f) {
                    bannerFadeDir = 1;
                    Banners.UpdateStackBannerMaterialsForDistance (banner, 1, UnitStack.Player);
                    SetBannerPoleAlpha (1f);
                }
            } else {
                // At 0.75 per second with direction -1, a 0.1 s frame lowers the amount by 0.075.
                // Reaching 1 sets material mode 2, reaching 0 sets mode 0, and either end returns
                // to idle.
                farTextureAmount += (deltaRealTime * fadeRate) * bannerFadeDir;
                if (farTextureAmount >= 1.0f) {
                    farTextureAmount = 1.0f;
                    bannerFadeDir = 0;
                    Banners.UpdateStackBannerMaterialsForDistance (banner, 2, UnitStack.Player);
                } else if (farTextureAmount <= 0f) {
                    farTextureAmount = 0f;
                    bannerFadeDir = 0;
                    Banners.UpdateStackBannerMaterialsForDistance (banner, 0, UnitStack.Player);
                }
                banner.GetComponent<MeshRenderer>().sharedMaterials[1].SetFloat ("_FarTextureAmount", farTextureAmount);
                // The pole alpha is the opposite of the far texture amount, so the pole appears as
                // the banner takes its near look.
                SetBannerPoleAlpha (1 - farTextureAmount);
            }
        }

        void SetBannerPoleAlpha (float alpha) {
            // the changing alpha of the banner also sets the alpha of the banner pole
            Material M = banner.GetComponent<MeshRenderer>().sharedMaterials[0];
            M.SetFloat ("_Alpha", alpha);
        }

        void UpdateIconFade (float deltaRealTime, float distFromCam) {

            // fading in process:
            if (iconFadeDir == 0) {
                // Thresholds match the banner fade; once alpha reaches 0 the icon is deactivated,
                // and it is activated again before fading back in past 735.
                if (iconAlpha == 1) {
                    if (distFromCam < CreateUnitsDistance * 0.95f) {
                        iconFadeDir = -1;
                    }
                } else if (distFromCam > CreateUnitsDistance * 1.05f) {
                    iconFadeDir = 1;
                    ObjectHelper.Activate(icon);
                }
            } else {
                iconAlpha += (deltaRealTime * fadeRate) * iconFadeDir;
                if (iconAlpha >= 1.0f) {
                    iconAlpha = 1.0f;
                    iconFadeDir = 0;
                } else if (iconAlpha <= 0f) {
                    iconAlpha = 0f;
                    iconFadeDir = 0;
                    ObjectHelper.Deactivate(icon);
                }
                iconMaterial.SetFloat ("_Alpha", iconAlpha);
            }
        }

        /// <summary>
        /// Rebinds the avatar and resets it to the far, idle state, both from the constructor and
        /// when pooled. The icon is used only outside a garrison, and clearing positionEverSet
        /// makes the next UpdateView place the banner even off-screen.
        /// </summary>
        void InitForNewStack (UnitStack us) {
            UnitStack = us;

            bool isHorde = UnitStack.Settlement != null && UnitStack.Settlement.IsHordeSettlement;

            bool isCapital = UnitStack.Player.Capital == UnitStack.Settlement;  // if stack isn't in settlement, this will be false
            Banners.SetDataForNewStack (banner, UnitStack.Player, UnitStack.InGarrison, isCapital, isHorde);

            Banners.UpdateStackBannerMaterialsForDistance (banner, 2, UnitStack.Player);
            if (UnitStack.Settlement != null) {
                SetTerrorLevel (UnitStack.Settlement.TerrorTracker.GetTerrorLevel());
            }

            SetBannerStrength();

            Banners.ConfigureStackForLeader (banner, Leader.StackLeader(UnitStack), UnitStack.InGarrison);
            Banners.ConfigureStackForBattle (banner, UnitStack.CurrentBattle != null);
            ObjectHelper.Activate(banner);
            // The material float is written before farTextureAmount is reset to 1, so it carries
            // the value this instance held before.
            banner.GetComponent<MeshRenderer>().sharedMaterials[1].SetFloat ("_FarTextureAmount", farTextureAmount);
            bannerFadeDir = 0;
            farTextureAmount = 1;
            PositionBanner();

            useIcon = !us.InGarrison;
            CheckAnyVisibleUnits();
            if (useIcon) {
                ObjectHelper.Activate(icon);
                iconFadeDir = 0;
                iconAlpha = 1;
                PositionIcon();
                iconMaterial.SetFloat ("_Alpha", iconAlpha);
                iconMaterial.SetColor ("_Color", UnitStack.Player.SymbolSet.PrimaryColor);
                SetIconTexture();
            }

            positionEverSet = false;
            if (UIManager.MapDisplayEnabled) {
                // A zero time step places the banner and icon immediately without moving any fade
                // forward.
                UpdateBannerAndIcon (0);
            }
        }

        void CreateIcon() {
            if (iconPrefab == null) {
                InitIconPrefabsAndTextures();
            }

            icon = Object.Instantiate (iconPrefab) as GameObject;
            // Reading .material gives this icon its own material instance, so alpha and colour
            // changes on one icon leave the others alone.
            iconMaterial = icon.GetComponent<MeshRenderer>().material;
            iconMaterial.SetFloat ("_Alpha", 1 /*alpha*/);
            iconMaterial.SetColor ("_Color", UnitStack.Player.SymbolSet.PrimaryColor);
            // Render queue 3020 draws the icon after the units.
            iconMaterial.renderQueue = 3020;		// above the units

            PositionIcon();
            SetIconTexture();
            // Built hidden; InitForNewStack turns it on only for stacks outside a garrison.
            icon.SetActive(false);
        }

        void PositionIcon() {
            Vector3 pos = bannerBaseWorldPos;
            // The icon floats 15 units above the banner base, not above the pole tip.
            pos.y += 15;
            icon.transform.position = pos;
        }

        void SetIconTexture() {
            // An empty stack keeps whatever texture it had before.
            if (UnitStack.NumUnits == 0) {
                return;
            }

            int unitCount = UnitStack.NumUnits;
            // Index equals the unit count, so only 1 to 8 have textures; larger counts are
            // reported and shown as 8.
            if (unitCount > 8) {
                MyDebug.Error ("Units", "Stack has too many units " + UnitStack.ToString());
                unitCount = 8;
            }
            iconMaterial.SetTexture ("_MainTex", iconTextures[unitCount]);
        }

        static void InitIconPrefabsAndTextures() {

            if (iconPrefab == null) {
                Material mat = Resources.Load ("UI/Materials/TexturePlaneMat") as Material;
                iconPrefab = IconHelper.CreateHorizontalIconPrefab ("Stack Icon Prefab", mat);
            }

            if (iconTextures == null) {
                // Nine slots so unit counts index directly; slot 0 reuses the one-unit texture.
                iconTextures = new Texture2D[9];
                iconTextures[1] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_01") as Texture2D);
                iconTextures[2] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_02") as Texture2D);
                iconTextures[3] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_03") as Texture2D);
                iconTextures[4] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_04") as Texture2D);
                iconTextures[5] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_05") as Texture2D);
                iconTextures[6] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_06") as Texture2D);
                iconTextures[7] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_07") as Texture2D);
                iconTextures[8] = (Resources.Load ("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_08") as Texture2D);
                iconTextures[0] = iconTextures[1];
            }
        }

        /// <summary>
        /// Set when at least one unit is not hidden; without that, UpdateView never creates unit
        /// avatars.
        /// </summary>
        void CheckAnyVisibleUnits() {
            bool any = false;
            foreach (GameUnit gu in UnitStack.Units) {
                any |= !gu.Hidden;
            }
            anyVisibleUnits = any;
        }

        #endregion Internals
    }
}
