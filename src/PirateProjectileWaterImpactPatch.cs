/*
 * Replaces the water-hit effect for pirate projectiles so that the splash and sound appear where
 * the shot's path meets the water surface. Prefix passes non-pirate projectiles on to the original
 * method. For pirate projectiles it finds a crossing point, plays the effects there and skips the
 * original. FindWaterCrossing first tests the segment travelled in the last tick, then probes
 * outward at doubling distances, and BisectSurface narrows any pair of samples on opposite sides
 * to a point snapped onto the water height.
 */
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates
{
    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.HitWater))]
    static class PirateProjectileWaterImpactPatch
    {
        const int SurfaceSearchIterations = 10;
        const float MinimumSearchDistance = 1f;
        const float MaximumSearchDistance = 500f;

        static bool Prefix(Projectile projectile)
        {
            if (!PirateProjectileSupport.IsPirateProjectile(projectile.Id)) return true;

            var splashPosition = FindWaterCrossing(projectile);
            VFXManager.Play("WaterSplash", splashPosition, Vector3.zero);
            AudioManager.PlayRandomClipAt("ItemHitWaterMedium_V", 1, 3, splashPosition, true, AudioDistance.Medium, 2f, 0.1f);
            return false;
        }

        static Vector3 FindWaterCrossing(Projectile projectile)
        {
            var start = projectile.PreviousPosition;
            var end = projectile.Position;
            var startHeight = HeightAboveWater(start);
            var endHeight = HeightAboveWater(end);
            // The surface lies between the previous and current positions, so that segment already
            // brackets it.
            if (HasCrossedSurface(startHeight, endHeight)) return BisectSurface(start, end, startHeight);

            // Walk from the current position towards the surface until the
            // signed height changes, then bisect between those two samples.
            var downrange = projectile.Velocity.normalized;
            // A zero velocity, or one with almost no vertical part, would barely change height
            // along the walk, so the current position is dropped straight onto the water height.
            if (downrange.sqrMagnitude <= 0.001f || Mathf.Abs(downrange.y) <= 0.001f)
            {
                end.y = WaterManager.GetWaterHeight(end);
                return end;
            }

            // A position on or above the water probes along the velocity; one below it probes back
            // against the velocity.
            var direction = endHeight >= 0f ? downrange : -downrange;
            var searchStart = end;
            var searchStartHeight = endHeight;
            // The first probe reaches at least one unit, or one physics tick's travel if that is
            // longer.
            var step = Mathf.Max(MinimumSearchDistance, projectile.Velocity.magnitude * Time.fixedDeltaTime);

            // Every probe is measured from searchStart, not from the previous probe; a step of 1
            // gives probes at 1, 2, 4, 8, 16, 32, 64, 128 and 256, and 512 ends the loop.
            for (var distance = step; distance <= MaximumSearchDistance; distance *= 2f)
            {
                var searchEnd = searchStart + direction * distance;
                var searchEndHeight = HeightAboveWater(searchEnd);

                if (!HasCrossedSurface(searchStartHeight, searchEndHeight)) continue;

                return BisectSurface(searchStart, searchEnd, searchStartHeight);
            }

            // No probe within 500 units found the surface, so the current position is snapped onto
            // it.
            end.y = WaterManager.GetWaterHeight(end);
            return end;
        }

        static Vector3 BisectSurface(Vector3 start, Vector3 end, float startHeight)
        {
            var startWasAboveSurface = startHeight >= 0f;
            var mid = start;
            for (var i = 0; i < SurfaceSearchIterations; i++)
            {
                mid = Vector3.Lerp(start, end, 0.5f);
                var midIsAboveSurface = HeightAboveWater(mid) >= 0f;
                // Each pass keeps the half whose ends lie on opposite sides of the surface, so
                // after 10 passes the bracket is 1/1024 of its starting length.
                if (midIsAboveSurface == startWasAboveSurface) start = mid;
                else end = mid;
            }

            mid = Vector3.Lerp(start, end, 0.5f);
            mid.y = WaterManager.GetWaterHeight(mid);
            return mid;
        }

        static float HeightAboveWater(Vector3 position)
        {
            return position.y - WaterManager.GetWaterHeight(position);
        }

        static bool HasCrossedSurface(float firstHeight, float secondHeight)
        {
            // A height of exactly zero counts as both sides, so a sample that lies on the surface
            // is treated as a crossing.
            return (firstHeight >= 0f && secondHeight <= 0f) || (firstHeight <= 0f && secondHeight >= 0f);
        }
    }
}
