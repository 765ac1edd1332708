using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class ZzExplore
{
    private readonly Host _host;
    private readonly ITestOutputHelper _out;
    public ZzExplore(Host host, ITestOutputHelper o) { _host = host; _out = o; }

    [Fact]
    public void Explore()
    {
        PirateScenes.Calm(_host, pirates: false);
        _host.Setting<bool>("Stream", "Enabled").Value = true;
        _host.Setting<bool>("Pirates", "Enabled").Value = true;
        Boat crimson = PirateScenes.WaitForPirate(b => PirateBoatSupport.GetTeam(b) == PirateTeam.Crimson);
        crimson.HiddenPhysicsRig.position = new Vector3(0f, 0.3f, 456f);
        crimson.HiddenPhysicsRig.linearVelocity = Vector3.zero;
        EngineLoop.Frame(); EngineLoop.Frame();
        var crew = PirateScenes.Crew(crimson).OrderBy(c => Mathf.Abs(c.Hitbox.bounds.center.x)).First();
        var b = crew.Hitbox.bounds;
        _out.WriteLine($"crimson at {crimson.VisualBoat.position} crew {crew.name} {b.center} min {b.min}");
        Vector3 from = new Vector3(b.center.x, 0.3f, 445f);
        Vector3 to = new Vector3(b.center.x, b.min.y + 0.2f, b.center.z);
        int hp = crew.BoundCreature._hp.Value;
        var p = PirateScenes.Shoot(from, to - from, PirateScenes.Gun(20, pirate: true), 3500000000u + 77, speed: 300f);
        EngineLoop.Frame();
        _out.WriteLine($"hp {hp} -> {crew.BoundCreature._hp.Value}; flying {ProjectileManager.Instance.Projectiles.Contains(p)} pos {p.Position}");
        PirateScenes.Restore(_host);
    }
}
