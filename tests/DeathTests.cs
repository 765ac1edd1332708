/*
 * Kills pirate crew with scripted shots and checks what is left: a ragdoll corpse that carries the
 * figure's outfit mesh and colour, and a helm or radar switched off according to who died. It also
 * checks how damage to crew is scaled, when corpses are cleaned up and how corpse materials are
 * handled. Each test starts from Calm or from a corpse or battle helper in PirateScenes. Most
 * tests advance a frame after a hit so the death is processed before the asserts.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Behold.Pirates.Tests.PirateScenes;

namespace Behold.Pirates.Tests;

// Crew shot dead become ragdoll corpses in their look; the boat loses helm or radar;
// corpses time out under water or after a battle's lifetime; cooking tints them.
[Collection("game")]
public sealed class DeathTests(Host host) : PirateTest(host)
{
    /// <summary>
    /// Searches all children, inactive ones included. Single throws unless exactly one renderer is
    /// named Outfit, which fails the test.
    /// </summary>
    private static SkinnedMeshRenderer Outfit(Component owner) =>
        owner.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(renderer => renderer.name == "Outfit");

    [Fact]
    public void AHelmsmanShotDeadBecomesARagdollCorpseInHisLookAndTheBoatLosesItsHelm()
    {
        Calm(Host);
        Boat boat = WaitForPirate();
        PirateCrewHealth helmsman = Helmsman(boat);
        Creature creature = helmsman.BoundCreature;
        // Mesh and colour are read before the shot because the shot destroys the figure;
        // afterwards only the corpse is left to compare.
        Mesh outfit = Outfit(helmsman).sharedMesh;
        Vector4 color = Outfit(helmsman).sharedMaterial.GetVector(ShaderManager.PlayerPrimaryColorID);

        ShootDownAt(helmsman, Gun(1000));
        EngineLoop.Frame();

        Assert.True(creature.IsDead);
        Assert.True(creature.GetComponent<PirateCollectibleVisual>().IsDetachedCorpse);
        Assert.Equal(7, creature.RigidbodySync.ExtraHinges.Length);
        Assert.All(creature.RigidbodySync.ExtraHinges, body => Assert.True(body.transform.IsChildOf(creature.transform)));
        // A destroyed Unity object compares as false, so this checks that the crew figure is gone.
        Assert.False(helmsman, "the crew figure is still there");
        Assert.Same(outfit, Outfit(creature).sharedMesh);
        Assert.Equal(color, Outfit(creature).sharedMaterial.GetVector(ShaderManager.PlayerPrimaryColorID));
        Assert.False(boat.BoatUnlocked);
        Assert.True(boat.BoatRadarUnlocked);
    }

    [Fact]
    public void PlayerDamageOnCrewIsScaledLikeOnPlayersButIsAtLeastOnePoint()
    {
        Calm(Host);
        PirateCrewHealth shooter = Shooter(WaitForPirate());

        // 85 damage at the player prefab's multiplier of 0.25, then 1 damage.
        ShootDownAt(shooter, Gun(85));
        EngineLoop.Frame();
        // From 200 health, 85 times 0.25 is 21.25, counted as 21, leaving 179. The next 1 point
        // times 0.25 is 0.25, raised to the minimum of 1, leaving 178.
        Assert.Equal(179, shooter.BoundCreature._hp.Value);
        ShootDownAt(shooter, Gun(1));
        EngineLoop.Frame();
        Assert.Equal(178, shooter.BoundCreature._hp.Value);
        Assert.False(shooter.BoundCreature.GetComponent<PirateCollectibleVisual>().IsDetachedCorpse);
    }

    [Fact]
    public void TheLastShootersDeathTakesTheRadarAndLeavesTheHelm()
    {
        Calm(Host);
        Boat boat = WaitForPirate();

        Kill(Shooter(boat));

        // A shooter's death clears the radar while the helm stays usable, the reverse of the
        // helmsman's case.
        Assert.False(boat.BoatRadarUnlocked);
        Assert.True(boat.BoatUnlocked);
    }

    [Fact]
    public void ACorpseUnderWaterDespawnsAfterAMinute()
    {
        Creature corpse = Corpse(Host);
        // Dropped one metre under the surface and made non-kinematic, so it moves as a free body.
        corpse.RigidbodySync.TeleportToPosRot(new Vector3(0f, -1f, 530f), Quaternion.identity);
        corpse.RigidbodySync.SetKinematic(false);

        // Checks at 55 and at 61 seconds bracket the one-minute limit.
        EngineLoop.Run(55f);
        Assert.True(corpse && corpse.IsSpawned, "gone before a minute under water");
        EngineLoop.Run(6f);
        Assert.False(corpse, "still there after a minute under water");
    }

    [Fact]
    public void ABattleCorpseDespawnsAfterItsLifetimeEvenInHand()
    {
        StartBattle(Host);
        Creature corpse = Kill(Helmsman(WaitForPirate(PirateBoatSupport.IsStreamCombatant)));
        // In hand it is never under water; the battle may end meanwhile.
        Player.LocalPlayer.Holding.HoldItem(corpse);
        Host.Setting<bool>("Pirates", "Enabled").Value = false;

        EngineLoop.Run(55f);
        Assert.True(corpse && corpse.IsSpawned, "gone before its lifetime");
        EngineLoop.Run(6f);
        Assert.False(corpse, "still there after its lifetime");
    }

    [Fact]
    public void CookingTintsTheCorpseFromCookedToBurnt()
    {
        Creature corpse = Corpse(Host);
        Renderer[] parts = corpse.GetComponentsInChildren<SkinnedMeshRenderer>().Where(part => part.enabled).ToArray();
        Assert.NotEmpty(parts);
        // Only x and y of the skin vector are compared, with z expected to be 0; the cast drops w.
        // A squared distance under 1e-8 means the values are within 1e-4.
        void AssertSkin(float x, float y) => Assert.All(parts, part => Assert.True(
            ((Vector3)part.sharedMaterial.GetVector(ShaderManager.PlayerSkinID) - new Vector3(x, y, 0f)).sqrMagnitude < 1e-8f,
            part.name + " skin " + part.sharedMaterial.GetVector(ShaderManager.PlayerSkinID)));

        corpse._cookness.Value = 1f;
        AssertSkin(0.14f, 0.42f);
        corpse._cookness.Value = 2f;
        AssertSkin(0.1f, 0.88f);
    }

    [Fact]
    public void APaletteOnlyPartOfACorpseKeepsNoPaletteCopy()
    {
        Calm(Host);
        PirateCrewHealth helmsman = Helmsman(WaitForPirate());
        Material paletteOnly = new Material(Shader.Find("Standard"));
        paletteOnly.SetTexture("_Colors", new Texture2D(4, 4));
        GameObject part = new GameObject("Palette Only");
        part.transform.SetParent(helmsman.BoundCreature.transform, false);
        part.AddComponent<MeshRenderer>().sharedMaterial = paletteOnly;
        // Counted after the palette texture exists, so an unchanged count after the death means no
        // copy of it was made for the corpse.
        int textures = Resources.FindObjectsOfTypeAll<Texture2D>().Length;

        Kill(helmsman);
        EngineLoop.Frame();

        Assert.Equal(textures, Resources.FindObjectsOfTypeAll<Texture2D>().Length);
    }
}
