using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain.EnvironmentSet;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Models
{
    /// <summary>
    /// A placeholder in a settlement model for one piece of its wall (a stretch of wall, a gate or
    /// a tower). What stands there depends on the settlement's wall level: the attributes
    /// Prefabs, DestroyedPrefabs, HitPoints, FireHitPoints and Burnable are lists with one entry
    /// per wall level from 1, the last entry serving the levels above; level 0 has no wall.
    /// Architecture, when given, limits the piece to that style. Each tower upgrade adds a
    /// quarter of a tower's hit points.
    /// </summary>
    public class WallProxy : ProxyDescription
    {
        public enum WallPieceType { Wall, Gate, Tower }

        /// <summary>The piece as it stands at one wall level.</summary>
        public class ReplacementInfo
        {
            public WallPieceType WallType;
            public string PrefabName;
            public string DestroyedPrefabName;
            public int HitPoints;
            public int FireHitPoints;
            public bool IsBurnable;
            public string DestructionEffectName;
            public string DestructionSoundName;

            /// <summary>A piece that takes damage can be brought down.</summary>
            public bool IsDestroyable
            {
                get { return HitPoints > 0 && HitPoints != int.MaxValue; }
            }

            public GameObject Prefab
            {
                get { return PrefabName == null ? null : Resources.Load(PrefabName, typeof(GameObject)) as GameObject; }
            }

            public GameObject DestroyedPrefab
            {
                get { return DestroyedPrefabName == null ? null : Resources.Load(DestroyedPrefabName, typeof(GameObject)) as GameObject; }
            }
        }

        public WallPieceType PieceType;
        public string Architecture;
        public string DestructionEffect;
        public string DestructionSound;
        List<string> prefabs = new List<string>();
        List<string> destroyedPrefabs = new List<string>();
        List<string> hitPoints = new List<string>();
        List<string> fireHitPoints = new List<string>();
        List<string> burnable = new List<string>();

        protected override bool ReadAttribute(XMLAttribute a)
        {
            switch (a.name)
            {
                case "PieceType": PieceType = (WallPieceType)Enum.Parse(typeof(WallPieceType), a.value); return true;
                case "Architecture": Architecture = a.value; return true;
                case "DestructionEffect": DestructionEffect = a.value; return true;
                case "DestructionSound": DestructionSound = a.value; return true;
                case "Prefabs": prefabs = SplitList(a.value); return true;
                case "DestroyedPrefabs": destroyedPrefabs = SplitList(a.value); return true;
                case "HitPoints": hitPoints = SplitList(a.value); return true;
                case "FireHitPoints": fireHitPoints = SplitList(a.value); return true;
                case "Burnable": burnable = SplitList(a.value); return true;
            }
            return false;
        }

        static string At(List<string> list, int i)
        {
            return i < list.Count ? list[i] : list.Count > 0 ? list[list.Count - 1] : null;
        }

        /// <summary>The piece at this wall level, or null where the level has none or the style does not match.</summary>
        public ReplacementInfo GetLevelReplacement(int wallLevel, int wallTechLevel, int towerUpgradeLevel, ArchitecturalStyle architecture)
        {
            if (wallLevel < 1 || prefabs.Count == 0)
                return null;
            if (Architecture != null && (architecture == null || architecture.ID != Architecture))
                return null;
            int i = Math.Min(wallLevel, prefabs.Count) - 1;
            ReplacementInfo info = new ReplacementInfo();
            info.WallType = PieceType;
            info.PrefabName = prefabs[i];
            info.DestroyedPrefabName = At(destroyedPrefabs, i);
            string hp = At(hitPoints, i);
            info.HitPoints = hp == null ? int.MaxValue : int.Parse(hp);
            if (PieceType == WallPieceType.Tower && info.HitPoints != int.MaxValue)
                info.HitPoints += info.HitPoints * towerUpgradeLevel / 4;
            string fire = At(fireHitPoints, i);
            info.FireHitPoints = fire == null ? 0 : int.Parse(fire);
            string burn = At(burnable, i);
            info.IsBurnable = burn != null && bool.Parse(burn);
            info.DestructionEffectName = DestructionEffect;
            info.DestructionSoundName = DestructionSound;
            return info;
        }
    }
}
