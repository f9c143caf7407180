using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles
{
    /// <summary>
    /// Chooses the ammunition a missile element uses against a target, and keeps the missiles in
    /// flight: a pool that battles allocate from, advanced every logic and every graphics frame.
    /// </summary>
    public static class ProjectileManager
    {
        /// <summary>A missile still flying after this long is taken to have left the field.</summary>
        const float MaxFlightTime = 30f;

        static readonly List<Projectile> active = new List<Projectile>();
        static readonly Stack<Projectile> pool = new Stack<Projectile>();

        /// <summary>
        /// A missile from the pool, set up for the grid it flies over. It gets a visible avatar
        /// only when the firing soldier is shown.
        /// </summary>
        public static Projectile Allocate(Projectile.PositionAvatar callback, ProjectileType pt, SoldierGridManager grid, ElementController firingElement)
        {
            Projectile p = pool.Count > 0 ? pool.Pop() : new Projectile();
            p.Initialize(callback, pt, grid, firingElement);
            p.LogicalTime = p.GraphicalTime = 0f;
            p.Avatar = null;
            if (firingElement != null && firingElement.Avatar != null)
                p.CreateAvatar();
            active.Add(p);
            return p;
        }

        public static void Free(Projectile p)
        {
            if (p == null || !active.Remove(p))
                return;
            if (p.Avatar != null)
            {
                p.Avatar.SetActive(false);
                p.Avatar = null;
            }
            pool.Push(p);
        }

        public static void FreeAllInBattle(SoldierGridManager grid)
        {
            foreach (Projectile p in active.FindAll(x => x.SoldierGrid == grid))
                Free(p);
        }

        public static void ClearForNewGame()
        {
            foreach (Projectile p in active.ToArray())
                Free(p);
            pool.Clear();
        }

        /// <summary>Moves each missile on; those that hit something or flew too long are freed.</summary>
        public static void LogicalUpdate(float time)
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                Projectile p = active[i];
                if (p.LogicalUpdate(time) || p.LogicalTime > MaxFlightTime)
                    Free(p);
            }
        }

        public static void GraphicalUpdate(float time)
        {
            for (int i = 0; i < active.Count; i++)
                active[i].GraphicalUpdate(time);
        }

        /// <summary>The ammunition of the choices that the player has the technology for.</summary>
        static IEnumerable<ProjectileType> Available(Player player, UnitType.ProjectileInfo pi)
        {
            if (pi == null || pi.AmmoChoices == null)
                yield break;
            foreach (ProjectileType pt in pi.AmmoChoices)
            {
                if (pt.RequiredTechName == null || player == null
                    || player.TechManager.HasTechnology(Technology.GetItem(pt.RequiredTechName)))
                    yield return pt;
            }
        }

        /// <summary>Of the ammunition with a positive score, the one with the highest; null when none.</summary>
        static ProjectileType Best(Player player, UnitType.ProjectileInfo pi, System.Func<ProjectileType, int> score)
        {
            ProjectileType best = null;
            foreach (ProjectileType pt in Available(player, pi))
            {
                if (score(pt) > 0 && (best == null || score(pt) > score(best)))
                    best = pt;
            }
            return best;
        }

        /// <summary>
        /// Against a ship, the best ammunition against naval targets; against soldiers the
        /// available choice that does most harm to men (armour piercing against armoured men);
        /// with no target, the first available.
        /// </summary>
        public static ProjectileType ChooseAmmo(Player player, UnitType.ProjectileInfo pi, GameUnit target)
        {
            if (target != null && target.UnitType.IsNaval)
            {
                ProjectileType naval = ChooseBestAmmoAgainstNaval(player, pi);
                if (naval != null)
                    return naval;
            }
            ProjectileType best = null;
            foreach (ProjectileType pt in Available(player, pi))
            {
                if (best == null || ScoreAgainstMen(pt, target) > ScoreAgainstMen(best, target))
                    best = pt;
            }
            return best;
        }

        static int ScoreAgainstMen(ProjectileType pt, GameUnit target)
        {
            int score = pt.HitDamage + pt.ExplosionDamage;
            if (pt.PoorVsArmor && target != null && target.UnitType.Elements.Count > 0 && target.UnitType.Elements[0].ArmorClass.Defense > 0)
                score /= 2;
            return score;
        }

        /// <summary>
        /// Against a building or wall of the given hit points: fire where it burns and fire
        /// ammunition is to hand, else the best that can damage it; null when nothing can.
        /// </summary>
        public static ProjectileType ChooseAmmo(Player player, UnitType.ProjectileInfo pi, int targetHitPoints, bool burnable)
        {
            if (burnable)
            {
                ProjectileType fire = ChooseBestAmmoForFireDamage(player, pi);
                if (fire != null)
                    return fire;
            }
            return Best(player, pi, pt => pt.MaxHPCanDamage >= targetHitPoints ? pt.BuildingDamage : 0);
        }

        public static ProjectileType ChooseBestAmmoAgainstBuildings(Player player, UnitType.ProjectileInfo pi)
        {
            return Best(player, pi, pt => pt.BuildingDamage);
        }

        public static ProjectileType ChooseBestAmmoForFireDamage(Player player, UnitType.ProjectileInfo pi)
        {
            return Best(player, pi, pt => pt.FireDamage);
        }

        /// <summary>Ships are holed like buildings and burn: null when no ammunition can do either.</summary>
        public static ProjectileType ChooseBestAmmoAgainstNaval(Player player, UnitType.ProjectileInfo pi)
        {
            return Best(player, pi, pt => pt.BuildingDamage + pt.FireDamage);
        }
    }
}
