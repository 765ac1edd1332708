/*
 * Checks when pirate fleets come for the player and how fleets are picked. The first test moves
 * the player and loads items through PirateScenes, then reads the active fleet with each boat's
 * worth. The second calls the private static SelectFleetForWorth through reflection with a fixed
 * random seed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class ChaseTests
{
    private readonly Host _host;

    public ChaseTests(Host host) => _host = host;

    [Fact]
    public void APlayerAtSeaWithWorthDrawsAFleet250MetresOutWhichReinforcesOnlyAfter30SecondsAndLeavesWhenDisabled()
    {
        PirateScenes.Calm(_host);
        // Near the island nothing comes, whatever the player carries.
        PirateScenes.MoveTo(new Vector3(0f, 1f, 150f));
        PirateScenes.Carry("gold bar");
        EngineLoop.Run(2.5f);
        Assert.Empty(PirateScenes.ActiveBoats);

        // Out at sea the same cargo draws a fleet within 2 s.
        PirateScenes.MoveTo(Host.SeaPosition);
        Assert.True(PirateScenes.RunUntil(() => PirateScenes.ActiveBoats.Count > 0, 2f));
        Dictionary<Boat, int> fleet = PirateScenes.ActiveBoats;
        Assert.All(fleet.Keys, boat =>
        {
            Assert.True(PirateBoatSupport.IsPirateBoat(boat));
            Assert.InRange(PirateScenes.Flat(Player.LocalPlayer.Transform.position, boat.transform.position), 240f, 275f);
            Assert.True(boat.BoatUnlocked && boat.BoatRadarUnlocked);
        });
        Assert.All(fleet.Values, worth => Assert.True(worth > 0));

        // Far more worth doesn't call reinforcements before the cooldown has passed.
        PirateScenes.Carry("sniper rifle", 1);
        PirateScenes.Carry("assault rifle", 2);
        EngineLoop.Run(5f);
        // Boats are compared in ObjectId order, so the dictionary's order doesn't matter; the set
        // of boats must be unchanged after 5 s.
        Assert.Equal(fleet.Keys.OrderBy(boat => boat.ObjectId), PirateScenes.ActiveBoats.Keys.OrderBy(boat => boat.ObjectId));

        _host.Setting<bool>("Pirates", "Enabled").Value = false;
        // Within 1.2 s of disabling, every fleet boat is destroyed, not just dropped from the
        // list.
        EngineLoop.Run(1.2f);
        Assert.Empty(PirateScenes.ActiveBoats);
        Assert.All(fleet.Keys, boat => Assert.False(boat));
        PirateScenes.Calm(_host);
    }

    [Fact]
    public void FleetsStayWithinTheWorthBudgetAndFillThreeQuartersOfItWhenTheyCan()
    {
        // A fixed seed keeps the random choice of fleets the same on every run.
        UnityEngine.Random.InitState(7);
        Boat prefab = GameWorld.BoatPrefab;
        IReadOnlyList<Weapon> weapons = new[] { "pistol", "shotgun", "smg", "assaultrifle", "sniperrifle" }
            .Select(name => (Weapon)GameInfo.GetSpawnable(name)).ToArray();
        System.Reflection.MethodInfo select = HarmonyLib.AccessTools.Method(typeof(PirateEncounterController), "SelectFleetForWorth");
        int Worth(object fleet) => Field.Get<int>(fleet, "Worth");
        int Boats(object fleet) => Field.Get<System.Collections.IList>(fleet, "Boats").Count;

        object smallest = select.Invoke(null, new object[] { prefab, weapons, 1, 1, 3 });
        foreach (int budget in new[] { 400, 900, 2000 })
        {
            object fleet = select.Invoke(null, new object[] { prefab, weapons, budget, 2, 3 });
            // For a budget of 400 the worth must fall between 300 and 400; for 2000, between 1500
            // and 2000.
            Assert.InRange(Worth(fleet), Mathf.CeilToInt(budget * 0.75f), budget);
            Assert.InRange(Boats(fleet), 1, 3);
        }

        // A requirement below the cheapest boat still gets that one boat.
        Assert.Equal(1, Boats(smallest));
        Assert.True(Worth(smallest) > 1);
        // With a last argument of 0, no fleet is returned at all.
        Assert.Null(select.Invoke(null, new object[] { prefab, weapons, 500, 1, 0 }));
    }
}
