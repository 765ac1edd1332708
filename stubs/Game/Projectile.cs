// Stand-in for the game's projectiles: each fixed step they fly under gravity, and a cast along the step hits or splashes.
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using UnityEngine;

// The shape of a shot (how wide its cast is).
public class ProjectileType : ScriptableObject
{
    public float WidthRadius;
}

public class Projectile
{
    public uint Id;
    public Player Owner;
    public WeaponInfo WeaponInfo;
    public bool FromNpc;
    public bool IsLocal;
    public int Damage;
    public Vector3 Position;
    public Vector3 PreviousPosition;
    public Vector3 Velocity;
    public float Age;
}

public class ProjectileManager : NetworkBehaviour
{
    private const float Lifetime = 3f;
    // Impulse per point of damage on a boat and on an item.
    private const float BoatHitForce = 2f;
    private const float ItemHitForce = 0.05f;

    public static ProjectileManager Instance { get; private set; }

    public readonly List<Projectile> Projectiles = new List<Projectile>();
    // A running account: projectiles added, hits applied, water crossings.
    public int ShotsAdded;
    public int Hits;
    public int WaterHits;

    private void Awake() => Instance = this;

    private static int HitMask => LayerMask.GetMask("Level", "Boat", "ItemPart", "Item", "Player");

    public void AddProjectile(Player owner, WeaponInfo weaponInfo, bool noReload, Vector3 pos, Vector3 velocity,
        uint timeOffset, uint id, bool fromNpc, bool isLocal = false) =>
        Create(owner, weaponInfo, pos, velocity, timeOffset, id, fromNpc, isLocal);

    // A volley takes consecutive ids; projectiles that can hit their owner are NPC fire.
    public void AddProjectiles(Player owner, WeaponInfo weaponInfo, bool noReload, Vector3 pos, Vector3[] velocities,
        uint timeOffset, uint id, bool canHitOwner, bool isLocal = false)
    {
        for (int index = 0; index < velocities.Length; index++)
            Create(owner, weaponInfo, pos, velocities[index], timeOffset, id + (uint)index, canHitOwner, isLocal);
    }

    // The observers call: on the host its client half runs here at once.
    public void ObserverAddProjectile(Player owner, WeaponInfo weaponInfo, uint tick, uint id, Vector3 pos, Vector3 velocity) =>
        ReceiveAddProjectiles(owner, weaponInfo, tick, id, pos, new[] { velocity });

    public void ObserverAddProjectiles(Player owner, WeaponInfo weaponInfo, uint tick, uint id, Vector3 pos, Vector3[] velocities) =>
        ReceiveAddProjectiles(owner, weaponInfo, tick, id, pos, velocities);

    // The shooter already added its own shots; others add them, caught up by the ticks since they were fired.
    public void ReceiveAddProjectiles(Player owner, WeaponInfo weaponInfo, uint tick, uint id, Vector3 pos, Vector3[] velocities)
    {
        if (owner && owner == Player.LocalPlayer || velocities == null || velocities.Length == 0)
            return;
        uint now = InstanceFinder.TimeManager ? InstanceFinder.TimeManager.Tick : tick;
        uint timeOffset = (now > tick ? now - tick : 0u) * GameInfo.TickMulti;
        if (velocities.Length == 1)
            AddProjectile(owner, weaponInfo, false, pos, velocities[0], timeOffset, id, false);
        else
            AddProjectiles(owner, weaponInfo, false, pos, velocities, timeOffset, id, false);
    }

    private void Create(Player owner, WeaponInfo weaponInfo, Vector3 pos, Vector3 velocity, uint timeOffset, uint id,
        bool fromNpc, bool isLocal)
    {
        var projectile = new Projectile
        {
            Id = id,
            Owner = owner,
            WeaponInfo = weaponInfo,
            FromNpc = fromNpc,
            IsLocal = isLocal,
            Damage = weaponInfo.ProjectileDamage,
            Position = pos,
            PreviousPosition = pos,
            Velocity = velocity
        };
        Projectiles.Add(projectile);
        ShotsAdded++;
        // Catching up: the time offset (ms) is flown at once.
        if (timeOffset > 0)
            Step(projectile, timeOffset / 1000f);
    }

    private void FixedUpdate()
    {
        foreach (Projectile projectile in Projectiles.ToArray())
        {
            if (Projectiles.Contains(projectile))
                Step(projectile, Time.fixedDeltaTime);
        }
    }

    // Casts from the position along this step's flight; on a hit the projectile stays at the cast start.
    private void Step(Projectile projectile, float dt)
    {
        projectile.Age += dt;
        Vector3 from = projectile.Position;
        projectile.Velocity += Vector3.down * (projectile.WeaponInfo.ProjectileGravity * dt);
        Vector3 to = from + projectile.Velocity * dt;
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        projectile.PreviousPosition = from;
        if (distance > 0f && TryCast(projectile, new Ray(from, delta / distance), distance, out RaycastHit hit))
        {
            Hit(projectile, projectile.WeaponInfo.ProjectileType, hit);
            return;
        }
        projectile.Position = to;
        if (to.y < WaterManager.GetWaterHeight(to))
        {
            WaterHits++;
            HitWater(projectile);
            Projectiles.Remove(projectile);
        }
        else if (projectile.Age >= Lifetime)
        {
            Projectiles.Remove(projectile);
        }
    }

    // The nearest solid hit; a projectile that cannot hit its owner passes through the owner's body.
    private static bool TryCast(Projectile projectile, Ray ray, float distance, out RaycastHit nearest)
    {
        nearest = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(ray, distance, HitMask, QueryTriggerInteraction.Ignore))
        {
            if (found && hit.distance >= nearest.distance)
                continue;
            if (!projectile.FromNpc && projectile.Owner && PlayerManager.GetPlayerFromBodyPart(hit.transform) == projectile.Owner)
                continue;
            nearest = hit;
            found = true;
        }
        return found;
    }

    // Ends the projectile: a boat hull is pushed, an item takes the hit, and the local shooter hears a hitmarker.
    public void Hit(Projectile projectile, ProjectileType type, RaycastHit hit)
    {
        Projectiles.Remove(projectile);
        Hits++;
        Vector3 heading = projectile.Velocity.normalized;
        if (hit.transform.GetComponentInParent<Boat>(true) && BoatManager.Boat && BoatManager.Boat.HiddenPhysicsRig)
        {
            BoatManager.Boat.HiddenPhysicsRig.AddForceAtPosition(heading * (projectile.Damage * BoatHitForce), hit.point,
                ForceMode.Impulse);
        }
        Item item = ItemManager.Get(hit.collider);
        if (item)
        {
            item.LocalHit(projectile.Damage, hit.point, heading * (projectile.Damage * ItemHitForce));
            if (!projectile.FromNpc && projectile.Owner && projectile.Owner == Player.LocalPlayer)
                AudioManager.PlayGlobalClip("Hitmarker", false, 1f, 0f, false);
        }
        VFXManager.Play("BulletImpact", hit.point, hit.normal);
    }

    public void HitWater(Projectile projectile) => VFXManager.Play("WaterSplash", projectile.Position, Vector3.zero);
}
