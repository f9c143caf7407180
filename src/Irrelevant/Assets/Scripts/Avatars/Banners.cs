using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// Makes the flags carried over stacks and units and keeps what each one shows: whose it is,
    /// garrison, horde, capital, naval, leader, battle, strength, terror and level of detail.
    /// Unit and mini banners come from and go back to a pool.
    /// </summary>
    public static class Banners
    {
        public class State
        {
            public Player Player;
            public bool InGarrison, IsHorde, IsNaval, IsCapital, HasLeader, InBattle;
            public float Strength = 1f;
            public int TerrorLevel;
            public int DetailLevel;
        }

        public static readonly Dictionary<GameObject, State> States = new Dictionary<GameObject, State>();
        static readonly Stack<GameObject> pool = new Stack<GameObject>();

        public static void ClearForNewGame()
        {
            foreach (GameObject go in pool)
                Object.Destroy(go);
            pool.Clear();
            States.Clear();
        }

        static State Get(GameObject banner)
        {
            State s;
            if (!States.TryGetValue(banner, out s))
                States[banner] = s = new State();
            return s;
        }

        public static GameObject CreateStackBanner(Player player, bool inGarrison, bool isHorde, bool isNaval)
        {
            GameObject go = new GameObject("Stack Banner");
            // Slot 0 is the pole and slot 1 the flag, as StackAvatar reads them; the glow shows selection.
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Shader)null) { name = "Banner Pole" }, new Material((Shader)null) { name = "Banner Flag" } };
            GameObject glow = new GameObject("OE_Banner_Glow");
            glow.transform.parent = go.transform;
            glow.SetActive(false);
            // The pole takes clicks and hovers on the map (StackAvatar.GetStackWithCollider).
            BoxCollider pole = go.AddComponent<BoxCollider>();
            pole.size = new Vector3(3f, 20f, 3f);
            pole.center = new Vector3(0f, 10f, 0f);
            SetDataForNewStack(go, player, inGarrison, false, isHorde);
            Get(go).IsNaval = isNaval;
            return go;
        }

        public static void SetDataForNewStack(GameObject banner, Player player, bool inGarrison, bool isCapital, bool isHorde)
        {
            State s = Get(banner);
            s.Player = player;
            s.InGarrison = inGarrison;
            s.IsCapital = isCapital;
            s.IsHorde = isHorde;
        }

        /// <summary>A stack's banner shows its leader, except in a garrison where the settlement shows it.</summary>
        public static void ConfigureStackForLeader(GameObject banner, Leader leader, bool inGarrison)
        {
            Get(banner).HasLeader = leader != null && !inGarrison;
        }

        public static void ConfigureStackForBattle(GameObject banner, bool inBattle)
        {
            Get(banner).InBattle = inBattle;
        }

        public static void SetBannerStrength(GameObject banner, float fill)
        {
            Get(banner).Strength = Mathf.Clamp01(fill);
        }

        public static void ConfigureBannerForTerrorLevel(GameObject banner, int level)
        {
            Get(banner).TerrorLevel = level;
        }

        /// <summary>Detail 0 is the nearest; the player's colours stay whatever the detail.</summary>
        public static void UpdateStackBannerMaterialsForDistance(GameObject banner, int detailLevel, Player player)
        {
            State s = Get(banner);
            s.DetailLevel = detailLevel;
            s.Player = player;
        }

        /// <summary>Tilted back by rotX and turned by rotY, as a flag facing the camera.</summary>
        public static Quaternion OrientBanner(float rotX, float rotY)
        {
            return Quaternion.Euler(rotX, rotY, 0f);
        }

        /// <summary>A unit or mini banner from the pool, shown and flying the player's colours.</summary>
        public static GameObject AllocateUnitOrMiniBanner(string name, Player player)
        {
            GameObject go = pool.Count > 0 ? pool.Pop() : new GameObject();
            go.name = name;
            go.SetActive(true);
            Get(go).Player = player;
            return go;
        }

        public static void ReleaseUnitOrMiniBanner(GameObject banner)
        {
            if (banner == null)
                return;
            banner.SetActive(false);
            States.Remove(banner);
            pool.Push(banner);
        }
    }
}
