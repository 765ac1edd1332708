using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// J14: the synced velocity of an item goes to its moving bodies, never to kinematic ones.
/// </summary>
[Collection("game")]
public sealed class J14VelocityTests : IDisposable
{
    private readonly Host _host;

    public J14VelocityTests(Host host) => _host = host;

    public void Dispose() => PirateScenes.Restore(_host);

    [Fact]
    public void ACorpseDroppedOnTheMoveKeepsTheVelocityItWasCarriedWith()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        Player player = Player.LocalPlayer;
        player.Holding.HoldItem(corpse);
        for (int frame = 0; frame < 10; frame++)
        {
            player.Transform.position += new Vector3(0.2f, 0f, 0f);
            EngineLoop.Frame();
        }
        Vector3 carried = corpse.RigidbodySync.FakeVelocity;
        Assert.True(carried.x > 1f, "no carried velocity: " + carried);

        corpse.Drop(false, default, default);

        Assert.Equal(carried, corpse.Rig.linearVelocity);
        Assert.All(corpse.RigidbodySync.ExtraHinges, body => Assert.Equal(carried, body.linearVelocity));
    }

    [Fact]
    public void KinematicBodiesKeepTheirOwnVelocity()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        corpse.RigidbodySync.SetKinematic(false);
        Rigidbody[] limbs = corpse.RigidbodySync.ExtraHinges;
        Rigidbody frozen = limbs[0];
        frozen.isKinematic = true;
        corpse.Rig.isKinematic = true;
        Vector3 own = new Vector3(0f, 0f, 3f);
        frozen.linearVelocity = corpse.Rig.linearVelocity = own;
        Vector3 synced = new Vector3(2f, 0f, 0f);
        Field.Set(corpse.RigidbodySync, "_fakeVelocity", synced);

        corpse.RigidbodySync.InheritFakeVel();
        Assert.Equal(own, frozen.linearVelocity);
        Assert.Equal(own, corpse.Rig.linearVelocity);
        Assert.All(limbs.Skip(1), limb => Assert.Equal(synced, limb.linearVelocity));

        corpse.RigidbodySync.ZeroVelocity();
        Assert.Equal(own, frozen.linearVelocity);
        Assert.Equal(own, corpse.Rig.linearVelocity);
        Assert.All(limbs.Skip(1), limb => Assert.Equal(Vector3.zero, limb.linearVelocity));
    }
}
