using System.Collections.Generic;
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// A pirate's weapon, read from the game's weapon. Its projectile info is a copy with no weapon
/// owner, which is how clients and the projectile patches tell pirate fire apart.
/// </summary>
internal sealed class PirateWeaponDefinition
{
    private static readonly Dictionary<Weapon, PirateWeaponDefinition> Definitions = new();

    private PirateWeaponDefinition(Weapon weapon)
    {
        VisualSource = weapon;
        Name = weapon.name;
        Projectile = Object.Instantiate(weapon.WeaponInfo);
        Projectile.name = weapon.WeaponInfo.name + " (Pirate)";
        Projectile.Weapon = null;
    }

    public string Name { get; }
    public Weapon VisualSource { get; }
    public WeaponInfo Projectile { get; }
    public WeaponAttachments Attachments => VisualSource.Attachments;
    public float AttackRange => Projectile.Range;
    public float FireInterval => 1f / Mathf.Max(0.01f, Projectile.FireRate);
    public int MagazineSize => Mathf.Max(1, Projectile.MagazineSize);
    public float ReloadDuration => Projectile.ReloadTime;
    public float EmptyReloadDuration => Mathf.Max(Projectile.ReloadTime, Projectile.EmptyReloadTime);
    public int ProjectileCount => Mathf.Max(1, Projectile.ProjectileCount);
    public float ProjectileSpeed => Mathf.Max(1f, Projectile.ProjectileSpeed);
    public float Spread => Projectile.Spread;

    /// <summary>
    /// One definition per weapon, so fleet planning can call this freely.
    /// </summary>
    public static PirateWeaponDefinition FromWeapon(Weapon weapon)
    {
        if (!Definitions.TryGetValue(weapon, out PirateWeaponDefinition definition) || !definition.Projectile)
        {
            definition = new PirateWeaponDefinition(weapon);
            Definitions[weapon] = definition;
        }
        return definition;
    }
}
