/*
 * Assigns projectile IDs from three ranges at the top of uint: generic pirate IDs from
 * 3,000,000,000, Crimson from 3,500,000,000 and Azure from 3,900,000,000 to uint.MaxValue. IDs are
 * classified back into a team by the same bounds. Each counter is static and wraps to the start of
 * its range when the next block would not fit.
 */
using System;
using FishNet;

namespace Behold.Pirates;

internal static class PirateProjectileSupport
{
    private const uint FirstPirateProjectileId = 3000000000u;
    private const uint FirstCrimsonProjectileId = 3500000000u;
    private const uint FirstAzureProjectileId = 3900000000u;

    private static uint _nextProjectileId = FirstPirateProjectileId;
    private static uint _nextCrimsonProjectileId = FirstCrimsonProjectileId;
    private static uint _nextAzureProjectileId = FirstAzureProjectileId;

    /// <summary>
    /// Reserves count consecutive IDs and returns the first; a count of zero or less reserves one.
    /// If the Crimson counter is 3,899,999,998 and count is 5, the check 3,899,999,998 &gt;=
    /// 3,899,999,995 wraps it back to 3,500,000,000.
    /// </summary>
    public static uint AllocateIds(int count, PirateTeam team = PirateTeam.None)
    {
        uint allocationCount = (uint)Math.Max(1, count);
        if (team == PirateTeam.Crimson)
        {
            if (_nextCrimsonProjectileId >= FirstAzureProjectileId - allocationCount)
                _nextCrimsonProjectileId = FirstCrimsonProjectileId;
            uint first = _nextCrimsonProjectileId;
            _nextCrimsonProjectileId += allocationCount;
            return first;
        }

        if (team == PirateTeam.Azure)
        {
            if (_nextAzureProjectileId > uint.MaxValue - allocationCount)
                _nextAzureProjectileId = FirstAzureProjectileId;
            uint first = _nextAzureProjectileId;
            _nextAzureProjectileId += allocationCount;
            return first;
        }

        // Rotate before reaching the first team reserve.
        if (_nextProjectileId >= FirstCrimsonProjectileId - allocationCount)
            _nextProjectileId = FirstPirateProjectileId;

        uint generic = _nextProjectileId;
        _nextProjectileId += allocationCount;
        return generic;
    }

    /// <summary>
    /// An ID counts as a pirate projectile only when it is remote, lies in the pirate ranges and
    /// comes with weapon info that has no weapon.
    /// </summary>
    public static bool IsPirateProjectile(WeaponInfo weaponInfo, bool isLocal, uint id)
    {
        return !isLocal
            && IsPirateProjectile(id)
            && weaponInfo != null
            && weaponInfo.Weapon == null;
    }

    public static bool IsPirateProjectile(uint id) => id >= FirstPirateProjectileId;

    /// <summary>
    /// Stream projectiles are pirate projectiles in either team range.
    /// </summary>
    public static bool IsStreamProjectile(WeaponInfo weaponInfo, bool isLocal, uint id) =>
        IsPirateProjectile(weaponInfo, isLocal, id) && id >= FirstCrimsonProjectileId;

    public static PirateTeam GetStreamProjectileTeam(WeaponInfo weaponInfo, bool isLocal, uint id)
    {
        if (!IsStreamProjectile(weaponInfo, isLocal, id))
            return PirateTeam.None;
        return GetStreamProjectileTeam(id);
    }

    /// <summary>
    /// Classifies by range only: 3,600,000,000 is Crimson, anything from 3,900,000,000 up is Azure,
    /// and anything lower is None.
    /// </summary>
    public static PirateTeam GetStreamProjectileTeam(uint id)
    {
        if (id < FirstAzureProjectileId)
            return id >= FirstCrimsonProjectileId ? PirateTeam.Crimson : PirateTeam.None;
        return PirateTeam.Azure;
    }
}
