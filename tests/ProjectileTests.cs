/*
 * Fires scripted shots through the game's ProjectileManager and checks how pirate shots differ
 * from a player's. The checks cover which shots count as NPC fire, how much damage they keep, what
 * they hit through hulls, whether they play hitmarkers, where they splash and whether the host
 * accepts them from the network. The shot id picks the kind: ids from PirateId up to CrimsonId are
 * generic pirate fire, and the CrimsonId and AzureId ranges hold the two stream teams' shots.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static Behold.Pirates.Tests.PirateScenes;

namespace Behold.Pirates.Tests;

// Pirate projectiles in the game's projectile manager, as far as the host runs them.
[Collection("game")]
public sealed class ProjectileTests(Host host) : PirateTest(host)
{
    /// <summary>
    /// Base ids of the three shot ranges. Tests add small offsets so each shot is unique and still
    /// inside its range.
    /// </summary>
    private const uint PirateId = 3000000000u, CrimsonId = 3500000000u, AzureId = 3900000000u;

    /// <summary>
    /// The live list of flying projectiles; a shot that has hit something is no longer in it.
    /// </summary>
    private static List<Projectile> Flying => ProjectileManager.Instance.Projectiles;

    [Fact]
    public void PirateFireHurtsThePlayer()
    {
        Calm(Host);

        // Waits up to 60 seconds of engine time for the pirates of Calm to bring the player's
        // health below 100.
        Assert.True(RunUntil(() => Player.LocalPlayer.Vitals.Health < 100, 60f), "pirate fire never hurt the player");
    }

    [Fact]
    public void PirateShotsAreNpcFireLosingTwoDamagePerOtherPlayerButStreamShotsAreNot()
    {
        Calm(Host, pirates: false);
        Player other = new GameObject("Other Player").AddComponent<Player>();
        // One extra registered player lowers generic pirate damage by 2, so 22 becomes 20, while
        // the gun's own ProjectileDamage stays 22.
        PlayerManager.Players.Add(other);
        WeaponInfo gun = Gun(22, pirate: true);
        Vector3 sky = new Vector3(0f, 50f, 900f);
        try
        {
            Projectile generic = Shoot(sky, Vector3.up, gun, PirateId + 1);
            Projectile stream = Shoot(sky, Vector3.up, gun, CrimsonId + 1);
            // Two directions in one call give two shots with ids from PirateId + 2 upward, and
            // both are expected to count as NPC fire.
            ProjectileManager.Instance.AddProjectiles(Player.LocalPlayer, gun, false, sky, new[] { Vector3.up, Vector3.up },
                0u, PirateId + 2, false);

            Assert.True(generic.FromNpc);
            Assert.Equal(20, generic.Damage);
            Assert.Equal(22, gun.ProjectileDamage);
            Assert.False(stream.FromNpc);
            Assert.Equal(22, stream.Damage);
            Assert.Equal(2, Flying.Count(shot => shot.Id >= PirateId + 2 && shot.Id < CrimsonId && shot.FromNpc));
        }
        finally
        {
            // The extra player is removed even when an assertion fails.
            PlayerManager.Players.Remove(other);
            UnityEngine.Object.DestroyImmediate(other.gameObject);
        }
    }

    [Fact]
    public void APlayersShotOverTheGunwaleLandsOnTheCrewBehindItButAPiratesShotStaysOnTheHull()
    {
        Calm(Host);
        Boat boat = WaitForPirate();
        PirateCrewHealth helmsman = Helmsman(boat);
        // From 5 m off the beam, through the hull's side just under the deck and on through the legs.
        void Fire(WeaponInfo gun, uint id, bool npc)
        {
            Transform hull = boat.VisualBoat;
            // The helmsman's position across the hull, so the shot line lies in his plane.
            float x = hull.InverseTransformPoint(helmsman.transform.position).x;
            Vector3 from = hull.TransformPoint(new Vector3(x, 0.2f, 5f));
            Shoot(from, hull.TransformPoint(new Vector3(x, 0.55f, 0f)) - from, gun, id, fromNpc: npc, isLocal: !npc);
            EngineLoop.Frame();
        }

        Fire(Gun(40, pirate: true), PirateId + 5, npc: true);
        // The pirate's shot stops on the hull, so health stays at 200.
        Assert.Equal(200, helmsman.BoundCreature._hp.Value);
        Fire(Gun(40), 12, npc: false);
        // The player's 40 damage at 0.25 is 10 through the gunwale, leaving 190.
        Assert.Equal(190, helmsman.BoundCreature._hp.Value);
    }

    [Fact]
    public void StreamShotsPassThroughTheirOwnTeamsHullsAndHitTheEnemys()
    {
        StartBattle(Host);
        Transform hull = WaitForPirate(boat => PirateBoatSupport.GetTeam(boat) == PirateTeam.Crimson).VisualBoat;
        WeaponInfo gun = Gun(20, pirate: true);
        // Low on the beam, under the crew, from 1.5 m off the hull's side.
        Projectile Fire(uint id)
        {
            Projectile shot = Shoot(hull.TransformPoint(new Vector3(0f, 0.05f, 2.6f)), -hull.forward, gun, id,
                speed: 100f);
            EngineLoop.Frame();
            return shot;
        }

        Projectile friendly = Fire(CrimsonId + 7);
        Assert.Contains(friendly, Flying);
        // The crimson shot is still flying and is past local z 0.4, so it crossed its own team's
        // hull instead of stopping at the side.
        Assert.True(hull.InverseTransformPoint(friendly.Position).z < 0.4f, "the friendly shot did not pass the side");
        // The azure shot on the same line is gone from the list after one frame because it hit the
        // crimson hull.
        Assert.DoesNotContain(Fire(AzureId + 7), Flying);
    }

    [Fact]
    public void AStreamShotThroughAnotherBoatsHullHitsTheEnemyCrewBehindItButSparesItsOwn()
    {
        StartBattle(Host);
        Boat crimson = WaitForPirate(boat => PirateBoatSupport.GetTeam(boat) == PirateTeam.Crimson);
        // The crimson boat comes alongside the player's boat; shots cross the player's hull first.
        crimson.HiddenPhysicsRig.position = GameWorld.PlayerBoat.VisualBoat.position + new Vector3(0f, 0f, 6f);
        crimson.HiddenPhysicsRig.linearVelocity = Vector3.zero;
        // A short run lets the physics rig carry the boat to its new place before crew positions
        // are read.
        EngineLoop.Run(0.07f);
        PirateCrewHealth crew = Crew(crimson).OrderBy(member => Mathf.Abs(member.transform.position.x)).First();
        WeaponInfo gun = Gun(20, pirate: true);
        void ShootAtLegs(uint id)
        {
            Bounds body = crew.Hitbox.bounds;
            Vector3 from = new Vector3(body.center.x, 0.1f, body.center.z - 12.5f);
            Vector3 direction = new Vector3(body.center.x, body.min.y + 0.2f, body.center.z) - from;
            // The raycast shows that the line meets the player's hull first, so the result really
            // tests a shot through another boat.
            Assert.True(Physics.Raycast(from, direction, out RaycastHit first, 20f, LayerMask.GetMask("Boat")) &&
                        first.transform.IsChildOf(GameWorld.PlayerBoat.transform), "the shot would miss the player's hull");
            Shoot(from, direction, gun, id);
            EngineLoop.Frame();
        }

        ShootAtLegs(AzureId + 21);
        // The azure shot's 20 at 0.25 is 5, leaving 195. The crimson shot on the same line then
        // leaves it at 195.
        Assert.Equal(195, crew.BoundCreature._hp.Value);
        ShootAtLegs(CrimsonId + 21);
        Assert.Equal(195, crew.BoundCreature._hp.Value);
    }

    [Fact]
    public void HitmarkersAreSilencedForPirateShotsOnly()
    {
        Calm(Host);
        PirateCrewHealth shooter = Shooter(WaitForPirate());
        AudioManager.Played.Clear();

        ShootDownAt(shooter, Gun(40, pirate: true), CrimsonId + 9);
        EngineLoop.Frame();
        // The crimson stream shot still deals 10 but plays no hitmarker; the player's shot deals
        // 10 more and plays one.
        Assert.Equal(190, shooter.BoundCreature._hp.Value);
        Assert.DoesNotContain("Hitmarker", AudioManager.Played);
        ShootDownAt(shooter, Gun(40));
        EngineLoop.Frame();
        Assert.Equal(180, shooter.BoundCreature._hp.Value);
        Assert.Contains("Hitmarker", AudioManager.Played);
    }

    [Fact]
    public void PirateShotsSplashWhereTheyCrossTheWater()
    {
        Calm(Host, pirates: false);
        // Falling at 45 degrees from 4 m up, the line meets the water at x 24, where the pirate
        // splash is expected. At speed 50 the 0.2 s run covers 10 m, more than the 5.7 m to the
        // surface.
        Vector3 from = new Vector3(20f, 4f, 520f), direction = new Vector3(1f, -1f, 0f);
        VFXManager.Played.Clear();
        AudioManager.Played.Clear();

        Shoot(from, direction, Gun(20, pirate: true), PirateId + 13, fromNpc: true, speed: 50f);
        EngineLoop.Run(0.2f);
        Shoot(from, direction, Gun(20), 13, isLocal: true, speed: 50f);
        EngineLoop.Run(0.2f);

        Vector3[] splashes = VFXManager.Played.Where(effect => effect.Name == "WaterSplash").Select(effect => effect.Position)
            .ToArray();
        Assert.Equal(2, splashes.Length);
        Assert.True((splashes[0] - new Vector3(24f, 0f, 520f)).magnitude < 0.01f, "pirate splash at " + splashes[0]);
        // The player's splash is not placed at the crossing point; it lies below the surface.
        Assert.True(splashes[1].y < 0f, "the player's splash moved to " + splashes[1]);
        Assert.Contains("ItemHitWaterMedium_V", AudioManager.Played);
    }

    [Fact]
    public void TheHostAddsNoPirateShotsItReceives()
    {
        Calm(Host, pirates: false);
        Player other = new GameObject("Other Player").AddComponent<Player>();
        uint tick = FishNet.InstanceFinder.TimeManager.Tick;
        Vector3 sky = new Vector3(0f, 50f, 900f);

        // Both shots are received from another player: the pirate-range id is dropped, while the
        // ordinary id 17 is added.
        ProjectileManager.Instance.ReceiveAddProjectiles(other, Gun(20, pirate: true), tick, PirateId + 17, sky,
            new[] { Vector3.up });
        ProjectileManager.Instance.ReceiveAddProjectiles(other, Gun(20), tick, 17, sky, new[] { Vector3.up });
        UnityEngine.Object.DestroyImmediate(other.gameObject);

        Assert.DoesNotContain(Flying, shot => shot.Id == PirateId + 17);
        Assert.Contains(Flying, shot => shot.Id == 17);
    }
}
