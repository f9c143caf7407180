using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// What shows a unit of a stack on the map: its main banner (clicked to pick the unit), the
    /// mini banners along its front rank, and whether it is selected or flashing for its morale
    /// (0 steady, 1 wavering or fighting to the death, 2 broken).
    /// </summary>
    public class UnitAvatar
    {
        /// <summary>Height of the main banner above the unit.</summary>
        const float BannerHeight = 6f;
        const float MiniBannerHeight = 3f;

        public readonly GameUnit Unit;
        public readonly StackAvatar StackAvatar;
        public GameObject mainBanner;
        readonly List<GameObject> miniBanners = new List<GameObject>();
        public int FlashingType { get; private set; }
        public bool Selected { get; private set; }
        public bool FlagsShown { get; private set; }

        UnitAvatar(GameUnit unit, StackAvatar stackAvatar)
        {
            Unit = unit;
            StackAvatar = stackAvatar;
            FlagsShown = true;
            mainBanner = Banners.AllocateUnitOrMiniBanner("Unit Banner", unit.OwningPlayer);
            if (mainBanner.GetComponent<BoxCollider>() == null)
                mainBanner.AddComponent<BoxCollider>();
            UpdateBannerPositions();
        }

        public static UnitAvatar Allocate(GameUnit unit, StackAvatar stackAvatar)
        {
            return new UnitAvatar(unit, stackAvatar);
        }

        public static void Release(UnitAvatar av)
        {
            av.ReleaseMiniBanners();
            Banners.ReleaseUnitOrMiniBanner(av.mainBanner);
            av.mainBanner = null;
        }

        public void SetFlashingFlags(int type)
        {
            FlashingType = type;
        }

        public void Select(bool select)
        {
            Selected = select;
        }

        public void ShowFlags(bool show)
        {
            FlagsShown = show;
            if (mainBanner != null)
                mainBanner.SetActive(show);
            foreach (GameObject b in miniBanners)
                b.SetActive(show);
        }

        public void CreateMiniBanners(int count)
        {
            ReleaseMiniBanners();
            for (int i = 0; i < count; i++)
                miniBanners.Add(Banners.AllocateUnitOrMiniBanner("Mini Banner", Unit.OwningPlayer));
            UpdateBannerPositions();
        }

        public void ReleaseMiniBanners()
        {
            foreach (GameObject b in miniBanners)
                Banners.ReleaseUnitOrMiniBanner(b);
            miniBanners.Clear();
        }

        /// <summary>The main banner stands over the unit; the mini banners are spread evenly across its front rank.</summary>
        public void UpdateBannerPositions()
        {
            Vector3 pos = Unit.GetApparentWorldPos();
            if (mainBanner != null)
                mainBanner.transform.position = pos + Vector3.up * BannerHeight;
            Vector2 right = GameUtils.FacingToRightVec2(Unit.Facing);
            for (int i = 0; i < miniBanners.Count; i++)
            {
                float across = (i + 0.5f) / miniBanners.Count - 0.5f;
                Vector2 offset = right * across * Unit.FormationWidth;
                miniBanners[i].transform.position = pos + new Vector3(offset.x, MiniBannerHeight, offset.y);
            }
        }

        /// <summary>The banners turn to face the camera.</summary>
        public void UpdateView(Transform camTrans, float deltaRealTime)
        {
            Quaternion rot = Banners.OrientBanner(0f, 180f + camTrans.eulerAngles.y);
            if (mainBanner != null)
                mainBanner.transform.rotation = rot;
            foreach (GameObject b in miniBanners)
                b.transform.rotation = rot;
        }
    }
}
