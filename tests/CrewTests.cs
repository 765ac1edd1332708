/*
 * Checks the crew of a chased pirate boat after half a second of play. The boat carries one
 * helmsman and a number of shooters set by the boat's skin bits. Each member is a cloned player
 * model with a trigger hitbox on the NPC layer and a weapon visual, and its full health is
 * mirrored in a bound creature. The test ends by returning the world to calm, so later tests in
 * the shared game collection start alike.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class CrewTests
{
    private readonly Host _host;

    public CrewTests(Host host) => _host = host;

    [Fact]
    public void APirateBoatCarriesAHelmsmanAndArmedShootersWithHitboxesHealthAndBoundCreatures()
    {
        Boat boat = PirateScenes.Chase(_host);
        EngineLoop.Run(0.5f);
        PirateCrewHealth[] crew = PirateScenes.Crew(boat);
        // The shooter count is the low three bits of CurSkin plus one. Bits 0b010 give 3 shooters
        // and, with the helmsman, 4 crew, so a boat holds 1 to 8 shooters.
        int shooters = (boat.CurSkin & 0b111) + 1;

        Assert.Equal(shooters + 1, crew.Length);
        // Crew indices must run from 0 to the shooter count with no gap or repeat, in whatever
        // order Crew returns the members.
        Assert.Equal(Enumerable.Range(0, shooters + 1), crew.Select(member => member.CrewIndex).OrderBy(index => index));
        Assert.All(crew, member =>
        {
            // Cloned from the player model, with the game's hand bones found for the poses.
            Assert.EndsWith("(Player Model)", member.name);
            PirateCrewAnimator animator = member.GetComponent<PirateCrewAnimator>();
            Assert.Equal("Hand_R", animator.RightHand.name);
            Assert.True(member.Hitbox.isTrigger);
            Assert.Equal(LayerMask.NameToLayer("NPC"), member.Hitbox.gameObject.layer);
            Assert.True(member.Alive);
            Creature creature = member.BoundCreature;
            Assert.Equal(member.MaxHealth, creature._hp.Value);
            Assert.True(creature.GetComponent<PirateCreatureLink>().IsAttached);
            Assert.Same(creature, ItemManager.Get(member.Hitbox));
            Assert.NotNull(member.GetComponentInChildren<PirateWeaponVisual>(true));
        });

        // The helmsman holds the helm with his hands on its grips; the shooters hold their weapons out.
        PirateCrewHealth helmsman = crew.Single(member => !member.IsShooter);
        Assert.True(helmsman.IsAtHelm);
        Assert.Contains(helmsman.GetComponents<PirateCrewPoseDriver>(), pose => pose.enabled && pose.HasPose);
        Assert.All(crew.Where(member => member.IsShooter), member =>
        {
            Assert.False(member.IsAtHelm);
            Assert.True(member.GetComponentInChildren<PirateWeaponVisual>().CanFire);
        });
        Assert.False(helmsman.GetComponentInChildren<PirateWeaponVisual>(true).CanFire);
        PirateScenes.Calm(_host);
    }
}
