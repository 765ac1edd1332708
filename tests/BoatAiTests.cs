/*
 * Follows one chasing pirate through a whole fight on game time: closing in and firing, reloading,
 * losing its helmsman, retreating and sinking. A second test covers a boat where only the helmsman
 * is left. Private controller and shooter state is read by field name through Field. Each test
 * ends with Calm so the shared host is settled for the next one.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class BoatAiTests
{
    private readonly Host _host;

    public BoatAiTests(Host host) => _host = host;

    [Fact]
    public void APirateClosesInFiresWithinRangeEmptiesAndReloadsHandsTheHelmOnRetreatsAndSinks()
    {
        Boat boat = PirateScenes.Chase(_host);
        PirateBoatController controller = boat.GetComponent<PirateBoatController>();
        Player player = Player.LocalPlayer;
        // Enough health that the player outlives the whole fight.
        player.Vitals.Health = 1000000;
        // The longest AttackRange among the boat's shooters; the first shot must come within it
        // plus 5 m of the player.
        float range = Field.Get<IList>(controller, "_shooters").Cast<object>()
            .Max(shooter => Field.Get<PirateWeaponDefinition>(shooter, "Weapon").AttackRange);

        Assert.True(PirateScenes.RunUntil(() => ProjectileManager.Instance.Projectiles.Any(shot => shot.Id >= 3000000000u), 60f));
        Projectile first = ProjectileManager.Instance.Projectiles.First(shot => shot.Id >= 3000000000u);
        Assert.True(first.FromNpc);
        Assert.True(Vector3.Distance(first.Position, player.Transform.position) <= range + 5f);
        Assert.True(boat._driverYInput.Value > 0.5f);
        Assert.True(PirateScenes.Flat(boat.HiddenPhysicsRig.position, player.Transform.position) < 60f);

        // Every magazine empties into a reload, and the reload refills it.
        object shooter = Field.Get<IList>(controller, "_shooters")[0];
        int magazine = Field.Get<PirateWeaponDefinition>(shooter, "Weapon").MagazineSize;
        Assert.True(PirateScenes.RunUntil(() => Field.Get<bool>(shooter, "IsReloading"), 40f));
        // Passes only once reloading has ended and the shooter has already spent rounds from the
        // fresh magazine.
        Assert.True(PirateScenes.RunUntil(() => !Field.Get<bool>(shooter, "IsReloading") && Field.Get<int>(shooter, "Ammo") < magazine, 10f));

        // The helmsman dies: the helm locks, and a second later a living shooter steers.
        PirateCrewHealth[] crew = PirateScenes.Crew(boat);
        crew.Single(member => member.CrewIndex == 0).BoundCreature.ServerChangeHp(-10000);
        // The lock is immediate, and for now no shooter has taken the helm.
        Assert.False(boat.BoatUnlocked);
        Assert.DoesNotContain(crew, member => member.IsShooter && controller.IsShooterAtHelm(member));
        EngineLoop.Run(1.2f);
        PirateCrewHealth helm = Assert.Single(crew, member => member.IsShooter && controller.IsShooterAtHelm(member));
        EngineLoop.Frame();
        // The shooter now steering has a weapon visual that can't fire, and the boat drives
        // forward again.
        Assert.False(helm.GetComponentInChildren<PirateWeaponVisual>(true).CanFire);
        Assert.True(boat._driverYInput.Value > 0.5f);

        // With no player left at sea the pirate retreats, and once its crew is gone it sinks away.
        PirateScenes.MoveTo(new Vector3(0f, 1f, 150f));
        EngineLoop.Run(1f);
        Assert.True(controller.IsRetreating);
        foreach (PirateCrewHealth member in crew.Where(member => member && member.Alive))
            member.BoundCreature.ServerChangeHp(-10000);
        // Killing the last crew locks the radar at once; sinking follows within half a second, and
        // the boat is gone within 46 s.
        Assert.False(boat.BoatRadarUnlocked);
        EngineLoop.Run(0.5f);
        Assert.True(controller.IsSinking);
        Assert.True(PirateScenes.RunUntil(() => !boat, 46f));
        PirateScenes.Calm(_host);
    }

    [Fact]
    public void ALoneHelmsmanWithThePlayerInsideTheOrbitHoldsAndFires()
    {
        Boat boat = PirateScenes.Chase(_host);
        PirateBoatController controller = boat.GetComponent<PirateBoatController>();
        Player.LocalPlayer.Vitals.Health = 1000000;
        // The player comes alongside, well inside the attack orbit.
        Vector3 alongside = boat.HiddenPhysicsRig.position + boat.VisualBoat.right * Field.Get<float>(controller, "_orbitRadius") * 0.5f;
        PirateScenes.MoveTo(new Vector3(alongside.x, 1f, alongside.z));

        // Only shooters die, so the helmsman alone is left.
        foreach (PirateCrewHealth shooter in PirateScenes.Crew(boat).Where(member => member.IsShooter))
            shooter.BoundCreature.ServerChangeHp(-10000);
        EngineLoop.Frame();
        // The baseline is taken after one frame, so a shot from before the killings is not counted
        // as the lone helmsman's.
        int shots = ProjectileManager.Instance.ShotsAdded;

        Assert.True(PirateScenes.RunUntil(() => ProjectileManager.Instance.ShotsAdded > shots, 10f), "the lone helmsman never fired");
        Assert.False(controller.IsRetreating);
        // Inside the orbit the helmsman holds: no retreat and zero forward input.
        Assert.Equal(0f, (float)boat._driverYInput.Value);
        PirateScenes.Calm(_host);
    }
}
