using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// J11: pirate projectiles in the game's projectile manager, as far as the host runs them.
/// </summary>
[Collection("game")]
public sealed class J11ProjectileTests : IDisposable
{
    private const uint PirateId = 3000000000u;
    private const uint CrimsonId = 3500000000u;
    private const uint AzureId = 3900000000u;

    private readonly Host _host;

    public J11ProjectileTests(Host host) => _host = host;

    public void Dispose() => PirateScenes.Restore(_host);

    private static bool Flying(Projectile projectile) => ProjectileManager.Instance.Projectiles.Contains(projectile);

    [Fact]
    public void PirateFireIsNpcFireThatHurtsThePlayer()
    {
        PirateScenes.Calm(_host);
        var pirateShots = new HashSet<Projectile>();

        Assert.True(PirateScenes.RunUntil(() =>
        {
            pirateShots.UnionWith(ProjectileManager.Instance.Projectiles.Where(shot => shot.Id >= PirateId));
            return Player.LocalPlayer.Vitals.Health < 100;
        }, 60f), "pirate fire never hurt the player");

        Assert.NotEmpty(pirateShots);
        Assert.All(pirateShots, shot => Assert.True(shot.FromNpc));
    }

    [Fact]
    public void PirateShotsAreNpcFireLosingTwoDamagePerOtherPlayerButStreamAndPlayerShotsAreLeftAlone()
    {
        PirateScenes.Calm(_host, pirates: false);
        Player other = new GameObject("Other Player").AddComponent<Player>();
        PlayerManager.Players.Add(other);
        WeaponInfo pirateGun = PirateScenes.Gun(22, pirate: true);
        Vector3 up = Vector3.up, sky = new Vector3(0f, 50f, 900f);
        try
        {
            Projectile generic = PirateScenes.Shoot(sky, up, pirateGun, PirateId + 1);
            Projectile stream = PirateScenes.Shoot(sky, up, pirateGun, CrimsonId + 1);
            Projectile own = PirateScenes.Shoot(sky, up, PirateScenes.Gun(22), 11, isLocal: true);
            ProjectileManager.Instance.AddProjectiles(Player.LocalPlayer, pirateGun, false, sky, new[] { up, up }, 0u,
                PirateId + 2, false);
            Projectile[] volley = ProjectileManager.Instance.Projectiles.Where(shot => shot.Id >= PirateId + 2 &&
                shot.Id < CrimsonId).ToArray();

            Assert.True(generic.FromNpc);
            Assert.Equal(20, generic.Damage);
            Assert.Equal(22, pirateGun.ProjectileDamage);
            Assert.False(stream.FromNpc);
            Assert.Equal(22, stream.Damage);
            Assert.False(own.FromNpc);
            Assert.Equal(22, own.Damage);
            Assert.Equal(2, volley.Length);
            Assert.All(volley, shot => Assert.True(shot.FromNpc));
        }
        finally
        {
            PlayerManager.Players.Remove(other);
            UnityEngine.Object.DestroyImmediate(other.gameObject);
        }
    }

    [Fact]
    public void APlayersShotOverTheGunwaleLandsOnTheCrewBehindItButAPiratesShotStaysOnTheHull()
    {
        PirateScenes.Calm(_host);
        Boat boat = PirateScenes.WaitForPirate();
        PirateCrewHealth helmsman = PirateScenes.Helmsman(boat);
        Creature creature = helmsman.BoundCreature;
        // From 4 m off the beam, rising through the hull's side just under the deck and on through the legs.
        Transform hull = boat.VisualBoat;
        Vector3 feet = hull.InverseTransformPoint(helmsman.transform.position);
        Vector3 from = hull.TransformPoint(new Vector3(feet.x, 0.2f, 5f));
        Vector3 direction = hull.TransformPoint(new Vector3(feet.x, 0.55f, 0f)) - from;

        PirateScenes.Shoot(from, direction, PirateScenes.Gun(40, pirate: true), PirateId + 5, fromNpc: true);
        EngineLoop.Frame();
        Assert.Equal(200, creature._hp.Value);

        PirateScenes.Shoot(from, direction, PirateScenes.Gun(40), 12, isLocal: true);
        EngineLoop.Frame();
        Assert.Equal(190, creature._hp.Value);
    }

    [Fact]
    public void StreamShotsPassThroughTheirOwnTeamsHullsAndHitTheEnemys()
    {
        PirateScenes.Calm(_host, pirates: false);
        _host.Setting<bool>("Stream", "Enabled").Value = true;
        _host.Setting<bool>("Pirates", "Enabled").Value = true;
        Boat crimson = PirateScenes.WaitForPirate(boat => PirateBoatSupport.GetTeam(boat) == PirateTeam.Crimson);
        WeaponInfo gun = PirateScenes.Gun(20, pirate: true);
        // Low on the beam, under the crew, from 1.5 m off the hull's side.
        Transform hull = crimson.VisualBoat;
        Vector3 from = hull.TransformPoint(new Vector3(0f, 0.05f, 2.6f));
        Vector3 direction = -hull.forward;

        Projectile friendly = PirateScenes.Shoot(from, direction, gun, CrimsonId + 7, speed: 100f);
        EngineLoop.Frame();
        Assert.True(Flying(friendly), "a friendly shot stopped at its own team's hull");
        Assert.True(hull.InverseTransformPoint(friendly.Position).z < 0.4f, "the friendly shot did not pass the side");

        from = hull.TransformPoint(new Vector3(0f, 0.05f, 2.6f));
        Projectile hostile = PirateScenes.Shoot(from, -hull.forward, gun, AzureId + 7, speed: 100f);
        EngineLoop.Frame();
        Assert.False(Flying(hostile), "an enemy shot passed the hull");
    }

    [Fact]
    public void HitmarkersAreSilencedForPirateShotsOnly()
    {
        PirateScenes.Calm(_host);
        PirateCrewHealth shooter = PirateScenes.Shooter(PirateScenes.WaitForPirate());
        Creature creature = shooter.BoundCreature;

        AudioManager.Played.Clear();
        PirateScenes.ShootDownAt(shooter, PirateScenes.Gun(40, pirate: true), CrimsonId + 9);
        EngineLoop.Frame();
        Assert.Equal(190, creature._hp.Value);
        Assert.DoesNotContain("Hitmarker", AudioManager.Played);

        PirateScenes.ShootDownAt(shooter, PirateScenes.Gun(40));
        EngineLoop.Frame();
        Assert.Equal(180, creature._hp.Value);
        Assert.Contains("Hitmarker", AudioManager.Played);
    }

    [Fact]
    public void PirateShotsSplashWhereTheyCrossTheWater()
    {
        PirateScenes.Calm(_host, pirates: false);
        Vector3 from = new Vector3(20f, 4f, 520f), direction = new Vector3(1f, -1f, 0f);
        VFXManager.Played.Clear();
        AudioManager.Played.Clear();

        PirateScenes.Shoot(from, direction, PirateScenes.Gun(20, pirate: true), PirateId + 13, fromNpc: true, speed: 50f);
        EngineLoop.Run(0.2f);
        PirateScenes.Shoot(from, direction, PirateScenes.Gun(20), 13, isLocal: true, speed: 50f);
        EngineLoop.Run(0.2f);

        Vector3[] splashes = VFXManager.Played.Where(effect => effect.Name == "WaterSplash")
            .Select(effect => effect.Position).ToArray();
        Assert.Equal(2, splashes.Length);
        Assert.True((splashes[0] - new Vector3(24f, 0f, 520f)).magnitude < 0.01f, "pirate splash at " + splashes[0]);
        Assert.True(splashes[1].y < 0f, "the player's own splash moved to " + splashes[1]);
        Assert.Contains("ItemHitWaterMedium_V", AudioManager.Played);
    }

    [Fact]
    public void TheHostAddsNoPirateShotsItReceives()
    {
        PirateScenes.Calm(_host, pirates: false);
        Player other = new GameObject("Other Player").AddComponent<Player>();
        Vector3 sky = new Vector3(0f, 50f, 900f);
        try
        {
            ProjectileManager.Instance.ReceiveAddProjectiles(other, PirateScenes.Gun(20, pirate: true),
                FishNet.InstanceFinder.TimeManager.Tick, PirateId + 17, sky, new[] { Vector3.up });
            ProjectileManager.Instance.ReceiveAddProjectiles(other, PirateScenes.Gun(20),
                FishNet.InstanceFinder.TimeManager.Tick, 17, sky, new[] { Vector3.up });

            Assert.DoesNotContain(ProjectileManager.Instance.Projectiles, shot => shot.Id == PirateId + 17);
            Assert.Contains(ProjectileManager.Instance.Projectiles, shot => shot.Id == 17);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(other.gameObject);
        }
    }
}
