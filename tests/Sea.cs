using System;
using System.Collections.Generic;
using System.Linq;
using Behold.Pirates;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// Puts the shared world into a known state and reads the encounter's fleets.
/// </summary>
internal static class Sea
{
    public static PirateEncounterController Encounter =>
        UnityEngine.Object.FindObjectsByType<PirateEncounterController>(FindObjectsInactive.Include).Single();

    public static Dictionary<Boat, int> ActiveBoats =>
        Field.Get<Dictionary<Boat, int>>(Encounter, "_activePirateBoats").Where(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// No pirates, chase mode, the local player alive with empty hands on their boat at sea.
    /// </summary>
    public static void Calm(Host host)
    {
        host.Setting<bool>("Stream", "Enabled").Value = false;
        host.Setting<bool>("Pirates", "Enabled").Value = false;
        EngineLoop.Run(1.2f);
        Player player = Player.LocalPlayer;
        foreach (Item item in player.Inventory._items.Values.ToArray())
            if (item) Server.Instance.Despawn(item.gameObject);
        player.Inventory._items.Clear();
        player.Vitals.Health = 100;
        MoveTo(Host.SeaPosition);
        host.Setting<bool>("Pirates", "Enabled").Value = true;
        Field.Set(Encounter, "_nextReinforcementTime", 0f);
    }

    public static void MoveTo(Vector3 position)
    {
        Player.LocalPlayer.Transform.position = position;
        GameWorld.PlayerBoat.HiddenPhysicsRig.position = new Vector3(position.x, 0f, position.z);
    }

    /// <summary>
    /// Gives the local player something of worth to carry.
    /// </summary>
    public static void Carry(string spawnName, byte slot = 0)
    {
        Item item = UnityEngine.Object.Instantiate(GameInfo.GetSpawnable(spawnName));
        Server.Instance.Spawn(item.gameObject);
        Player.LocalPlayer.Inventory.AddItem(item, slot);
    }

    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; EngineLoop.Frame())
            if (condition()) return true;
        return condition();
    }

    public static Boat WaitForPirate(Host host)
    {
        Calm(host);
        Carry("gold bar");
        Assert.True(RunUntil(() => ActiveBoats.Count > 0, 3f), "no pirate boat came");
        return ActiveBoats.Keys.First();
    }

    public static PirateCrewHealth[] Crew(Boat boat) => boat.GetComponentsInChildren<PirateCrewHealth>();

    public static float Flat(Vector3 from, Vector3 to) => new Vector2(to.x - from.x, to.z - from.z).magnitude;
}
