/*
 * Adjusts pirate projectiles as ProjectileManager spawns them. For a single shot, the prefix sets
 * fromNpc for non-stream shots and clears it for stream shots. For non-stream shots it also lowers
 * the weapon's damage for the spawn, and the postfix puts the saved value back. For multiple
 * projectiles only canHitOwner is set.
 */
using HarmonyLib;

namespace Behold.Pirates
{
    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.AddProjectile))]
    static class PirateSingleProjectileDamagePatch
    {
        static void Prefix(WeaponInfo weaponInfo, bool isLocal, uint id, ref bool fromNpc, out int __state)
        {
            // int.MinValue marks that nothing was changed, so the postfix leaves the damage alone.
            __state = int.MinValue;
            if (!PirateProjectileSupport.IsPirateProjectile(weaponInfo, isLocal, id)) return;

            var stream = PirateProjectileSupport.IsStreamProjectile(weaponInfo, isLocal, id);
            fromNpc = !stream;
            __state = weaponInfo.ProjectileDamage;
            if (!stream)
            {
                var otherClients = System.Math.Max(0, PlayerManager.Players.Count - 1);
                // Two points per other player: four players give 3 others and a 6-point reduction,
                // never a negative count.
                var damageReduction = otherClients * 2;
                weaponInfo.ProjectileDamage -= damageReduction;
            }
        }

        static void Postfix(WeaponInfo weaponInfo, int __state)
        {
            if (__state != int.MinValue) weaponInfo.ProjectileDamage = __state;
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.AddProjectiles))]
    static class PirateMultipleProjectileNpcPatch
    {
        static void Prefix(WeaponInfo weaponInfo, bool isLocal, uint id, ref bool canHitOwner)
        {
            if (PirateProjectileSupport.IsPirateProjectile(weaponInfo, isLocal, id))
            {
                canHitOwner = !PirateProjectileSupport.IsStreamProjectile(weaponInfo, isLocal, id);
            }
        }
    }
}
