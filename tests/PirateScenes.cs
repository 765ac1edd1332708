using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// Scenes for the death, corpse, projectile, riding and audio tests: a known world, a pirate boat
/// from the encounter, its crew, and shots fired the way the game fires them.
/// </summary>
internal static class PirateScenes
{
    public static PirateEncounterController Encounter =>
        UnityEngine.Object.FindObjectsByType<PirateEncounterController>(FindObjectsInactive.Include).Single();

    /// <summary>
    /// No pirates and no corpses, chase mode, the local player alive with empty hands on their boat.
    /// Pirates stay disabled until <paramref name="pirates"/> asks for them.
    /// </summary>
    public static void Calm(Host host, bool pirates = true, int seed = 7)
    {
        UnityEngine.Random.InitState(seed);
        host.Setting<bool>("Stream", "Enabled").Value = false;
        host.Setting<bool>("Pirates", "Enabled").Value = false;
        EngineLoop.Run(1.1f);
        ProjectileManager.Instance.Projectiles.Clear();
        foreach (Creature creature in UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Include))
            if (creature.IsSpawned && PirateCollectibleSupport.IsPirateProxy(creature))
                Server.Instance.Despawn(creature.gameObject);
        Player player = Player.LocalPlayer;
        if (player.Holding.HeldItem)
            player.Holding.HeldItem.Drop(false, default, default);
        foreach (Item item in player.Inventory._items.Values.ToArray())
            if (item) Server.Instance.Despawn(item.gameObject);
        player.Inventory._items.Clear();
        player.Vitals.Health = 100;
        player.CamObject.localPosition = new Vector3(0f, 1.6f, 0f);
        player.CamObject.localRotation = Quaternion.identity;
        player.Transform.SetPositionAndRotation(Host.SeaPosition, Quaternion.identity);
        EngineLoop.Frame();
        if (pirates)
            host.Setting<bool>("Pirates", "Enabled").Value = true;
    }

    /// <summary>
    /// Leaves the world as every test expects it: player alive, chase mode, pirates enabled.
    /// </summary>
    public static void Restore(Host host)
    {
        Calm(host, pirates: false);
        host.Setting<bool>("Pirates", "Enabled").Value = true;
    }

    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; EngineLoop.Frame())
            if (condition()) return true;
        return condition();
    }

    /// <summary>
    /// Waits for the encounter's first boat and for its crew to be bound to their creatures.
    /// </summary>
    public static Boat WaitForPirate(Func<Boat, bool> which = null)
    {
        Boat boat = null;
        Assert.True(RunUntil(() =>
        {
            boat = UnityEngine.Object.FindObjectsByType<PirateBoatController>(FindObjectsInactive.Exclude)
                .Select(controller => controller.GetComponent<Boat>())
                .FirstOrDefault(candidate => candidate && (which == null || which(candidate)));
            return boat && Crew(boat).Length > 0 && Crew(boat).All(crew => crew.BoundCreature);
        }, 5f), "no pirate boat with a bound crew came");
        return boat;
    }

    public static PirateCrewHealth[] Crew(Boat boat) => boat.GetComponentsInChildren<PirateCrewHealth>();

    public static PirateCrewHealth Helmsman(Boat boat) => Crew(boat).First(crew => !crew.IsShooter);

    public static PirateCrewHealth Shooter(Boat boat) => Crew(boat).First(crew => crew.IsShooter);

    /// <summary>
    /// A gun's shot data, copied with another damage and no drop, as a heavier gun of the game.
    /// </summary>
    public static WeaponInfo Gun(int damage, bool pirate = false)
    {
        WeaponInfo info = UnityEngine.Object.Instantiate(((Weapon)GameInfo.GetSpawnable("sniperrifle")).WeaponInfo);
        info.ProjectileDamage = damage;
        info.ProjectileGravity = 0f;
        if (pirate)
            info.Weapon = null;
        return info;
    }

    /// <summary>
    /// The local player's shot, as the game adds it: straight down at 300 m/s from above the crew
    /// member's head, through the hitbox into the deck under its feet.
    /// </summary>
    public static Projectile ShootDownAt(PirateCrewHealth crew, WeaponInfo gun, uint id = 1, bool fromNpc = false)
    {
        Vector3 from = crew.Hitbox.bounds.center + Vector3.up * 1.5f;
        return Shoot(from, Vector3.down, gun, id, fromNpc, isLocal: id < 3000000000u);
    }

    public static Projectile Shoot(Vector3 from, Vector3 direction, WeaponInfo gun, uint id, bool fromNpc = false,
        bool isLocal = false, float speed = 300f)
    {
        ProjectileManager.Instance.AddProjectile(Player.LocalPlayer, gun, false, from, direction.normalized * speed, 0u,
            id, fromNpc, isLocal);
        return ProjectileManager.Instance.Projectiles.Last(projectile => projectile.Id == id);
    }

    /// <summary>
    /// Kills a crew member with one shot of the local player's and returns its creature.
    /// </summary>
    public static Creature Kill(PirateCrewHealth crew)
    {
        Creature creature = crew.BoundCreature;
        ShootDownAt(crew, Gun(1000));
        EngineLoop.Frame();
        Assert.True(creature.IsDead, "the shot did not kill " + crew.name);
        return creature;
    }

    /// <summary>
    /// A pirate corpse, lying still (kinematic) wherever the test puts it, the pirates gone.
    /// </summary>
    public static Creature Corpse(Host host)
    {
        Calm(host);
        Creature corpse = Kill(Helmsman(WaitForPirate()));
        host.Setting<bool>("Pirates", "Enabled").Value = false;
        EngineLoop.Run(1.1f);
        corpse.RigidbodySync.SetKinematic(true);
        return corpse;
    }

    public static void Place(Item item, Vector3 position, Quaternion rotation)
    {
        item.RigidbodySync.TeleportToPosRot(position, rotation);
        foreach (Rigidbody body in item.RigidbodySync.ExtraHinges)
            body.linearVelocity = body.angularVelocity = Vector3.zero;
    }
}
