/*
 * Puts the local player on a pirate boat and checks riding and hitting. The position the player
 * sends stays in world space, and the pirate helm cannot be driven. Punches and shots push only
 * the boat they strike and hurt its crew. The player's own boat stays the selected one in every
 * case, even when the ridden pirate boat is despawned. Helpers read private boat fields to see the
 * helm and any pending push.
 */
using UnityEngine;
using Xunit;
using static Behold.Pirates.Tests.PirateScenes;

namespace Behold.Pirates.Tests;

// The local player riding a pirate boat, and punching its crew and hull.
[Collection("game")]
public sealed class RidingTests(Host host) : PirateTest(host)
{
    private static Player Player => Player.LocalPlayer;

    private static Interactable Helm(Boat boat) => Field.Get<BoatInteractable>(boat, "_boatInteractable");

    /// <summary>
    /// The velocity change waiting on the physics rig; zero means nothing pushed that boat.
    /// </summary>
    private static Vector3 Impulse(Boat boat) => Field.Get<Vector3>(boat.HiddenPhysicsRig, "_velocityChange");

    // The player steps onto a pirate boat amidships, and its trigger sees them.
    private static Boat Board()
    {
        Boat boat = WaitForPirate();
        Player.Transform.position = boat.VisualBoat.TransformPoint(new Vector3(0f, 0.55f, 0f));
        EngineLoop.Frame();
        return boat;
    }

    private static void PunchAt(Boat boat, Vector3 localPoint)
    {
        Player.CamObject.rotation = Quaternion.LookRotation(boat.VisualBoat.TransformPoint(localPoint) - Player.CamObject.position);
        Player.GetComponent<PlayerPunching>().Punch();
    }

    [Fact]
    public void APlayerRidesAPirateBoatSendingTheirWorldPositionUntilTheyStepOff()
    {
        Calm(Host);
        Boat boat = Board();
        Assert.True(Player.Movement.OnBoat && PirateBoatSupport.IsLocalRidingPirate);
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
        Assert.False(Helm(GameWorld.PlayerBoat).IsInteractable, "boarding the pirate handed the own helm back");

        // A pending teleport goes out with the next position only.
        Field.Set(Player, "_sendTeleport", true);
        Player.SendPosRot();
        // The teleport flag set by hand goes out once; the send three seconds later carries none.
        Assert.True(Server.Instance.PlayerPosRots[Player].Teleport);
        Vector3 start = boat.VisualBoat.position;
        EngineLoop.Run(3f);
        // The boat must move more than 3 m while the player stays within 0.5 m of the boarding
        // spot, which shows the player rode along.
        Assert.True((boat.VisualBoat.position - start).magnitude > 3f, "the pirate boat did not move");
        Assert.True((boat.VisualBoat.InverseTransformPoint(Player.Transform.position) - new Vector3(0f, 0.55f, 0f)).magnitude < 0.5f,
            "the player was left behind");
        Server.PosRot sent = Server.Instance.PlayerPosRots[Player];
        // The sent position is absolute rather than relative to the boat, and it matches the
        // player's world position to within 0.5 m.
        Assert.False(sent.Relative || sent.Teleport);
        Assert.True((sent.Pos - Player.Transform.position).magnitude < 0.5f, $"sent {sent.Pos}, at {Player.Transform.position}");

        // Eight metres along the boat's length from its middle is off the deck, which ends the
        // ride.
        Player.Transform.position = boat.VisualBoat.TransformPoint(new Vector3(0f, 0f, 8f));
        EngineLoop.Frame();
        Assert.False(Player.Movement.OnBoat || PirateBoatSupport.IsLocalRidingPirate);
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
    }

    [Fact]
    public void APirateHelmOffersNoDriving()
    {
        Calm(Host);
        Boat boat = WaitForPirate();

        boat.SetLocalPlayerOnBoat(Player);
        Assert.False(Helm(boat).IsInteractable);
        // Even when forced interactable, the helm's Interact leaves Boat.WantToDrive false.
        Helm(boat).ToggleIsInteractable(true);
        Helm(boat).Interact();
        Assert.False(Boat.WantToDrive);
    }

    [Fact]
    public void APunchAtACrewMembersLegsHurtsItAndPushesThePirateBoat()
    {
        Calm(Host);
        Boat boat = Board();
        PirateCrewHealth helmsman = Helmsman(boat);

        // Aims 0.3 m above the helmsman's feet, at his legs.
        PunchAt(boat, boat.VisualBoat.InverseTransformPoint(helmsman.transform.position) + Vector3.up * 0.3f);

        // 10 damage at the player prefab's multiplier of 0.25.
        Assert.Equal(198, helmsman.BoundCreature._hp.Value);
        Assert.NotEqual(Vector3.zero, Impulse(boat));
        Assert.Equal(Vector3.zero, Impulse(GameWorld.PlayerBoat));
    }

    [Fact]
    public void APunchAtThePirateHullPushesThePirateBoatNotTheOwn()
    {
        Calm(Host);
        Boat boat = Board();

        // A point on the pirate hull ahead of the middle; no crew member loses health.
        PunchAt(boat, new Vector3(0f, 0.5f, 0.8f));

        Assert.NotEqual(Vector3.zero, Impulse(boat));
        Assert.Equal(Vector3.zero, Impulse(GameWorld.PlayerBoat));
        Assert.All(Crew(boat), crew => Assert.Equal(200, crew.BoundCreature._hp.Value));
    }

    [Fact]
    public void AHitOnAPirateBoatWithNoBoatSelectedLeavesTheOwnBoatSelected()
    {
        Calm(Host);
        Boat boat = Board();

        // Riding with no boat selected: the movement step, then a punch at the pirate hull.
        BoatManager.SetBoat(null, null);
        EngineLoop.Frame();
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
        BoatManager.SetBoat(null, null);
        PunchAt(boat, new Vector3(0f, 0.5f, 0.8f));
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);

        // From the player's own boat, a shot into the pirate boat's side.
        Player.Transform.position = GameWorld.PlayerBoat.VisualBoat.TransformPoint(new Vector3(0f, 0.55f, 0f));
        EngineLoop.Frame();
        // The selection is cleared again, and a player shot into the pirate boat's side must leave
        // the player's own boat selected.
        BoatManager.SetBoat(null, null);
        Vector3 from = boat.VisualBoat.TransformPoint(new Vector3(0f, 0.2f, 5f));
        Shoot(from, boat.VisualBoat.TransformPoint(new Vector3(0f, 0.2f, 0f)) - from, Gun(10), 14, isLocal: true);
        EngineLoop.Frame();
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
    }

    [Fact]
    public void APirateBoatDespawnedWhileRiddenAndSelectedHandsTheSelectionBack()
    {
        Calm(Host);
        Boat boat = Board();
        // The pirate boat is made the selected boat before pirates are switched off.
        PirateBoatSupport.SelectPirateBoatForLocalPlayer(boat);

        Host.Setting<bool>("Pirates", "Enabled").Value = false;
        // 1.1 s is enough for pirates being switched off to despawn the boat.
        EngineLoop.Run(1.1f);

        Assert.False(boat, "the pirate boat is still there");
        Assert.False(Player.Movement.OnBoat || PirateBoatSupport.IsLocalRidingPirate);
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
    }
}
