// Stand-in for the game's guns: the weapon item, its shot data and its attachments.
using UnityEngine;

public class Weapon : Item
{
    internal int _cost;
    internal WeaponInfo _weaponInfo;
    internal WeaponAttachments _attachments;

    // The first-person model under the in-hand holder: hands mesh, hand models and grip poses.
    public Renderer HandsMesh;
    public Transform HandModelRight;
    public Transform HandModelLeft;
    public HandTransforms HandTransformsRight;
    public HandTransforms HandTransformsLeft;
    // How far ahead of the camera the gun sits in third person.
    public float ThirdPersonOffset = 0.35f;

    public int Cost => _cost;
    public WeaponInfo WeaponInfo => _weaponInfo;
    public WeaponAttachments Attachments => _attachments;
}

// The parts fitted to a gun: where shots leave it and how it sounds.
public class WeaponAttachments : MonoBehaviour
{
    public Transform FirePoint;
    public string FireSound;
    public int FireSoundCount = 1;
    public float FireSoundVolume = 1f;
}

// A gun's shot data, shared by every copy of the gun.
public class WeaponInfo : ScriptableObject
{
    public Weapon Weapon;
    public ProjectileType ProjectileType;
    public int ProjectileDamage;
    // Downward acceleration of the projectile (positive).
    public float ProjectileGravity = 9.81f;
    public float ProjectileSpeed;
    public int ProjectileCount = 1;
    // Spread in degrees.
    public float Spread;
    public float Range;
    // Shots per second.
    public float FireRate;
    public int MagazineSize;
    public float ReloadTime;
    public float EmptyReloadTime;
}
