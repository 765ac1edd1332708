/*
 * Skips AudioManager.PlayGlobalClip for the "Hitmarker" clip while a pirate projectile hit scope
 * is open, and lets every other clip play.
 */
using HarmonyLib;

namespace Behold.Pirates
{
    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.PlayGlobalClip), new[] {
        typeof(string), typeof(bool), typeof(float), typeof(float), typeof(bool)
    })]
    static class PirateProjectileHitGlobalClipPatch
    {
        static bool Prefix(string __0)
        {
            return !PirateProjectileHitmarkerScope.IsActive || __0 != "Hitmarker";
        }
    }
}
