using System;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// J12: the local player riding a pirate boat, and punching its crew and hull.
/// </summary>
[Collection("game")]
public sealed class J12RidingTests : IDisposable
{
    private readonly Host _host;

    public J12RidingTests(Host host) => _host = host;

    public void Dispose()
    {
        Boat.WantToDrive = false;
        PirateScenes.Restore(_host);
    }

    private static Player Player => Player.LocalPlayer;

    private static Interactable Helm(Boat boat) => Field.Get<BoatInteractable>(boat, "_boatInteractable");

    private static Vector3 PendingImpulse(Boat boat) => Field.Get<Vector3>(boat.HiddenPhysicsRig, "_velocityChange");

    /// <summary>
    /// Boards the pirate boat amidships, the way the boat's trigger sees a player step on.
    /// </summary>
    private static Boat Board()
    {
        Boat boat = PirateScenes.WaitForPirate();
        Player.Transform.position = boat.VisualBoat.TransformPoint(new Vector3(0f, 0.55f, 0f));
        EngineLoop.Frame();
        return boat;
    }

    private static void LookAt(Boat boat, Vector3 localPoint) =>
        Player.CamObject.rotation = Quaternion.LookRotation(boat.VisualBoat.TransformPoint(localPoint) - Player.CamObject.position);

    [Fact]
    public void APlayerRidesAPirateBoatSendingTheirWorldPositionUntilTheyStepOff()
    {
        PirateScenes.Calm(_host);
        Boat boat = Board();
        Assert.True(Player.Movement.OnBoat);
        Assert.True(PirateBoatSupport.IsLocalRidingPirate);
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
        Assert.False(Helm(GameWorld.PlayerBoat).IsInteractable, "boarding the pirate handed the own helm back");

        Vector3 start = boat.VisualBoat.position;
        // A pending teleport goes out with the next position only.
        Field.Set(Player, "_sendTeleport", true);
        Player.SendPosRot();
        Assert.True(Server.Instance.PlayerPosRots[Player].Teleport);
        EngineLoop.Run(3f);
        Assert.True((boat.VisualBoat.position - start).magnitude > 3f, "the pirate boat did not move");
        Assert.True((boat.VisualBoat.InverseTransformPoint(Player.Transform.position) - new Vector3(0f, 0.55f, 0f)).magnitude < 0.5f,
            "the player was left behind");
        Server.PosRot sent = Server.Instance.PlayerPosRots[Player];
        Assert.False(sent.Relative);
        Assert.False(sent.Teleport);
        Assert.True((sent.Pos - Player.Transform.position).magnitude < 0.5f, $"sent {sent.Pos}, at {Player.Transform.position}");

        Player.Transform.position = boat.VisualBoat.TransformPoint(new Vector3(0f, 0f, 8f));
        EngineLoop.Frame();
        Assert.False(Player.Movement.OnBoat);
        Assert.False(PirateBoatSupport.IsLocalRidingPirate);
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
    }

    [Fact]
    public void APirateHelmOffersNoDriving()
    {
        PirateScenes.Calm(_host);
        Boat boat = PirateScenes.WaitForPirate();
        Interactable helm = Helm(boat);

        boat.SetLocalPlayerOnBoat(Player);
        Assert.False(helm.IsInteractable);

        helm.ToggleIsInteractable(true);
        helm.Interact();
        Assert.False(Boat.WantToDrive);
    }

    [Fact]
    public void APunchAtACrewMembersLegsHurtsItAndPushesThePirateBoat()
    {
        PirateScenes.Calm(_host);
        Boat boat = Board();
        PirateCrewHealth helmsman = PirateScenes.Helmsman(boat);
        Vector3 legs = boat.VisualBoat.InverseTransformPoint(helmsman.transform.position) + Vector3.up * 0.3f;
        LookAt(boat, legs);

        Player.GetComponent<PlayerPunching>().Punch();

        // 10 damage at the player prefab's multiplier of 0.25.
        Assert.Equal(198, helmsman.BoundCreature._hp.Value);
        Assert.NotEqual(Vector3.zero, PendingImpulse(boat));
        Assert.Equal(Vector3.zero, PendingImpulse(GameWorld.PlayerBoat));
    }

    [Fact]
    public void APunchAtThePirateHullPushesThePirateBoatNotTheOwn()
    {
        PirateScenes.Calm(_host);
        Boat boat = Board();
        LookAt(boat, new Vector3(0f, 0.5f, 0.8f));

        Player.GetComponent<PlayerPunching>().Punch();

        Assert.NotEqual(Vector3.zero, PendingImpulse(boat));
        Assert.Equal(Vector3.zero, PendingImpulse(GameWorld.PlayerBoat));
        Assert.All(PirateScenes.Crew(boat), crew => Assert.Equal(200, crew.BoundCreature._hp.Value));
    }
}
