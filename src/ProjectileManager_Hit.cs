/*
 * Counts open Hit calls per thread for pirate projectiles, and the PlayGlobalClip patch reads that
 * count.
 */
using HarmonyLib;
using System;

namespace Behold.Pirates
{
    /// <summary>
    /// Thread-local scope held around ProjectileManager.Hit so PlayGlobalClip can suppress
    /// the vanilla hitmarker sound for Pirates-weapon hits only.
    /// </summary>
    static class PirateProjectileHitmarkerScope
    {
        /// <summary>
        /// ThreadStatic gives each thread its own depth, and a count rather than a flag lets nested
        /// Hit calls unwind in order.
        /// </summary>
        [ThreadStatic]
        static int _depth;

        public static bool IsActive => _depth > 0;

        public static bool Begin(Projectile projectile)
        {
            if (!PirateProjectileSupport.IsPirateProjectile(projectile.Id)) return false;

            _depth++;
            return true;
        }

        public static void End(bool began)
        {
            // Only a Begin that returned true decrements, and the depth never goes below zero.
            if (began && _depth > 0) _depth--;
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), "Hit")]
    [HarmonyPriority(802)]
    static class PirateProjectileHitAudioScopePatch
    {
        static void Prefix(Projectile projectile, out bool __state)
        {
            __state = PirateProjectileHitmarkerScope.Begin(projectile);
        }

        /// <summary>
        /// The finalizer runs even when Hit throws, so the scope is always closed; returning the
        /// exception rethrows it unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, bool __state)
        {
            PirateProjectileHitmarkerScope.End(__state);
            return __exception;
        }
    }
}
