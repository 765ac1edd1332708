using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// J8: a crew member shot dead becomes a ragdoll corpse in the pirate's look; the boat loses its helm
/// or radar; corpses time out under water or after a battle's lifetime; cooking tints them.
/// </summary>
[Collection("game")]
public sealed class J08DeathTests : IDisposable
{
    private readonly Host _host;

    public J08DeathTests(Host host) => _host = host;

    public void Dispose() => PirateScenes.Restore(_host);

    private static SkinnedMeshRenderer Part(Component owner, string name) =>
        owner.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(renderer => renderer.name == name);

    private static void AssertSkin(Vector4 expected, Renderer part)
    {
        Vector4 skin = part.sharedMaterial.GetVector(ShaderManager.PlayerSkinID);
        Assert.True(((Vector3)(skin - expected)).sqrMagnitude < 1e-8f, $"{part.name} skin {skin}, expected {expected}");
    }

    [Fact]
    public void AHelmsmanShotDeadBecomesARagdollCorpseInHisLookAndTheBoatLosesItsHelm()
    {
        PirateScenes.Calm(_host);
        Boat boat = PirateScenes.WaitForPirate();
        PirateCrewHealth helmsman = PirateScenes.Helmsman(boat);
        Creature creature = helmsman.BoundCreature;
        Mesh outfit = Part(helmsman, "Outfit").sharedMesh;
        Vector4 outfitColor = Part(helmsman, "Outfit").sharedMaterial.GetVector(ShaderManager.PlayerPrimaryColorID);

        PirateScenes.ShootDownAt(helmsman, PirateScenes.Gun(1000));
        EngineLoop.Frame();

        Assert.True(creature.IsDead);
        Assert.True(creature.GetComponent<PirateCollectibleVisual>().IsDetachedCorpse);
        Rigidbody[] ragdoll = creature.RigidbodySync.ExtraHinges;
        Assert.Equal(7, ragdoll.Length);
        Assert.All(ragdoll, body => Assert.True(body.transform.IsChildOf(creature.transform)));
        Assert.False(helmsman, "the crew figure is still there");
        Assert.Same(outfit, Part(creature, "Outfit").sharedMesh);
        Assert.Equal(outfitColor, Part(creature, "Outfit").sharedMaterial.GetVector(ShaderManager.PlayerPrimaryColorID));
        Assert.False(boat.BoatUnlocked);
        Assert.True(boat.BoatRadarUnlocked);
    }

    [Fact]
    public void PlayerDamageOnCrewIsScaledLikeDamageOnPlayersButAlwaysAtLeastOnePoint()
    {
        PirateScenes.Calm(_host);
        PirateCrewHealth shooter = PirateScenes.Shooter(PirateScenes.WaitForPirate());
        Creature creature = shooter.BoundCreature;

        // 85 damage at the player prefab's multiplier of 0.25.
        PirateScenes.ShootDownAt(shooter, PirateScenes.Gun(85));
        EngineLoop.Frame();
        Assert.Equal(200 - 21, creature._hp.Value);

        PirateScenes.ShootDownAt(shooter, PirateScenes.Gun(1));
        EngineLoop.Frame();
        Assert.Equal(200 - 22, creature._hp.Value);
        Assert.True(shooter.Alive);
        Assert.False(creature.GetComponent<PirateCollectibleVisual>().IsDetachedCorpse);
    }

    [Fact]
    public void TheLastShootersDeathTakesTheRadarAndLeavesTheHelm()
    {
        PirateScenes.Calm(_host);
        Boat boat = PirateScenes.WaitForPirate();

        PirateScenes.Kill(PirateScenes.Shooter(boat));

        Assert.False(boat.BoatRadarUnlocked);
        Assert.True(boat.BoatUnlocked);
    }

    [Fact]
    public void ACorpseUnderWaterDespawnsAfterAMinute()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        PirateScenes.Place(corpse, new Vector3(0f, -1f, 530f), Quaternion.identity);
        corpse.RigidbodySync.SetKinematic(false);

        EngineLoop.Run(55f);
        Assert.True(corpse && corpse.IsSpawned, "despawned before a minute under water");
        EngineLoop.Run(6f);
        Assert.False(corpse, "still there after a minute under water");
    }

    [Fact]
    public void ABattleCorpseDespawnsAfterItsLifetimeEvenInHand()
    {
        PirateScenes.Calm(_host, pirates: false);
        _host.Setting<bool>("Stream", "Enabled").Value = true;
        _host.Setting<bool>("Pirates", "Enabled").Value = true;
        Boat boat = PirateScenes.WaitForPirate(PirateBoatSupport.IsStreamCombatant);
        Creature corpse = PirateScenes.Kill(PirateScenes.Helmsman(boat));
        // Held, it is never under water; the battle may end meanwhile.
        Player.LocalPlayer.Holding.HoldItem(corpse);
        _host.Setting<bool>("Pirates", "Enabled").Value = false;

        EngineLoop.Run(55f);
        Assert.True(corpse && corpse.IsSpawned, "despawned before its lifetime");
        EngineLoop.Run(6f);
        Assert.False(corpse, "still there after its lifetime");
    }

    [Fact]
    public void CookingTintsTheCorpseFromCookedToBurnt()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        Renderer[] parts = corpse.GetComponentsInChildren<SkinnedMeshRenderer>().Where(part => part.enabled).ToArray();
        Assert.NotEmpty(parts);

        corpse._cookness.Value = 1f;
        Assert.All(parts, part => AssertSkin(new Vector4(0.14f, 0.42f, 0f, 0f), part));

        corpse._cookness.Value = 2f;
        Assert.All(parts, part => AssertSkin(new Vector4(0.1f, 0.88f, 0f, 0f), part));
    }
}
