using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

// A known world, a pirate boat from the encounter with its crew, and shots as the game adds them.
internal static class PirateScenes
{
    public static PirateEncounterController Encounter =>
        UnityEngine.Object.FindObjectsByType<PirateEncounterController>(FindObjectsInactive.Include).Single();

    // Chase mode, no pirates, corpses, shots or cargo; the local player alive, empty-handed, on their boat.
    public static void Calm(Host host, bool pirates = true)
    {
        UnityEngine.Random.InitState(7);
        host.Setting<bool>("Stream", "Enabled").Value = false;
        host.Setting<bool>("Pirates", "Enabled").Value = false;
        EngineLoop.Run(1.1f);
        ProjectileManager.Instance.Projectiles.Clear();
        foreach (Creature creature in UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Include))
            if (creature.IsSpawned && PirateCollectibleSupport.IsPirateProxy(creature))
                Server.Instance.Despawn(creature.gameObject);
        Player player = Player.LocalPlayer;
        foreach (Item item in player.Inventory._items.Values.Append(player.Holding.HeldItem).ToArray())
            if (item) Server.Instance.Despawn(item.gameObject);
        foreach (RigidbodySync cargo in GameWorld.PlayerBoat.BoatTrigger.ItemsOnBoat.ToArray())
            if (cargo && cargo.IsSpawned) Server.Instance.Despawn(cargo.gameObject);
        player.Inventory._items.Clear();
        player.Vitals.Health = 100;
        player.CamObject.localPosition = new Vector3(0f, 1.6f, 0f);
        player.CamObject.localRotation = Quaternion.identity;
        player.Transform.SetPositionAndRotation(Host.SeaPosition, Quaternion.identity);
        Boat.WantToDrive = false;
        EngineLoop.Frame();
        host.Setting<bool>("Pirates", "Enabled").Value = pirates;
    }

    public static Dictionary<Boat, int> ActiveBoats =>
        Field.Get<Dictionary<Boat, int>>(Encounter, "_activePirateBoats").Where(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    // The player and their boat, moved together.
    public static void MoveTo(Vector3 position)
    {
        Player.LocalPlayer.Transform.position = position;
        GameWorld.PlayerBoat.HiddenPhysicsRig.position = new Vector3(position.x, 0f, position.z);
    }

    // Something of worth for the local player to carry.
    public static void Carry(string spawnName, byte slot = 0)
    {
        Item item = UnityEngine.Object.Instantiate(GameInfo.GetSpawnable(spawnName));
        Server.Instance.Spawn(item.gameObject);
        Player.LocalPlayer.Inventory.AddItem(item, slot);
    }

    // A chase: the player at sea with gold draws a pirate.
    public static Boat Chase(Host host)
    {
        Calm(host);
        Carry("gold bar");
        return WaitForPirate();
    }

    public static float Flat(Vector3 from, Vector3 to) => new Vector2(to.x - from.x, to.z - from.z).magnitude;

    public static void StartBattle(Host host)
    {
        Calm(host, pirates: false);
        host.Setting<bool>("Stream", "Enabled").Value = true;
        host.Setting<bool>("Pirates", "Enabled").Value = true;
    }

    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; EngineLoop.Frame())
            if (condition()) return true;
        return condition();
    }

    // The first pirate boat (that which accepts) once its crew are bound to their creatures.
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

    // The sniper rifle's shot data with another damage and no drop; a pirate's has no weapon.
    public static WeaponInfo Gun(int damage, bool pirate = false)
    {
        WeaponInfo info = UnityEngine.Object.Instantiate(((Weapon)GameInfo.GetSpawnable("sniperrifle")).WeaponInfo);
        info.ProjectileDamage = damage;
        info.ProjectileGravity = 0f;
        if (pirate)
            info.Weapon = null;
        return info;
    }

    public static Projectile Shoot(Vector3 from, Vector3 direction, WeaponInfo gun, uint id, bool fromNpc = false,
        bool isLocal = false, float speed = 300f)
    {
        ProjectileManager.Instance.AddProjectile(Player.LocalPlayer, gun, false, from, direction.normalized * speed, 0u,
            id, fromNpc, isLocal);
        return ProjectileManager.Instance.Projectiles.Last(projectile => projectile.Id == id);
    }

    // A shot straight down through the crew member into the deck; below pirate ids it is the local player's.
    public static Projectile ShootDownAt(PirateCrewHealth crew, WeaponInfo gun, uint id = 1) =>
        Shoot(crew.Hitbox.bounds.center + Vector3.up * 1.5f, Vector3.down, gun, id, isLocal: id < 3000000000u);

    public static Creature Kill(PirateCrewHealth crew)
    {
        Creature creature = crew.BoundCreature;
        ShootDownAt(crew, Gun(1000));
        EngineLoop.Frame();
        Assert.True(creature.IsDead, "the shot did not kill " + crew.name);
        return creature;
    }

    // A helmsman's corpse, held still (kinematic), the pirates gone.
    public static Creature Corpse(Host host)
    {
        Calm(host);
        Creature corpse = Kill(Helmsman(WaitForPirate()));
        host.Setting<bool>("Pirates", "Enabled").Value = false;
        EngineLoop.Run(1.1f);
        corpse.RigidbodySync.SetKinematic(true);
        return corpse;
    }
}

// The tests of these jobs set up their own scene and leave the calm world behind.
public abstract class PirateTest(Host host) : IDisposable
{
    protected Host Host => host;

    public void Dispose() => PirateScenes.Calm(host);
}
