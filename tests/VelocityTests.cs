/*
 * Exercises how RigidbodySync hands its tracked velocity to a corpse's rigidbodies. It does this
 * once after a real carry and drop, and once with the velocity set directly and some bodies made
 * kinematic, which also covers ZeroVelocity.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Behold.Pirates.Tests.PirateScenes;

namespace Behold.Pirates.Tests;

// An item's synced velocity goes to its moving bodies, never to kinematic ones.
[Collection("game")]
public sealed class VelocityTests(Host host) : PirateTest(host)
{
    [Fact]
    public void ACorpseDroppedOnTheMoveKeepsTheVelocityItWasCarriedWith()
    {
        Creature corpse = Corpse(Host);
        Player.LocalPlayer.Holding.HoldItem(corpse);
        // Ten frames of 0.2 units each move the holder 2 units along x, and the assertion below
        // expects the carried x velocity to exceed 1.
        for (int frame = 0; frame < 10; frame++)
        {
            Player.LocalPlayer.Transform.position += new Vector3(0.2f, 0f, 0f);
            EngineLoop.Frame();
        }
        Vector3 carried = corpse.RigidbodySync.FakeVelocity;
        Assert.True(carried.x > 1f, "no carried velocity: " + carried);

        corpse.Drop(false, default, default);

        Assert.All(corpse.RigidbodySync.ExtraHinges.Append(corpse.Rig), body => Assert.Equal(carried, body.linearVelocity));
    }

    [Fact]
    public void KinematicBodiesKeepTheirOwnVelocity()
    {
        Creature corpse = Corpse(Host);
        RigidbodySync sync = corpse.RigidbodySync;
        // Starts every body non-kinematic, so only the two chosen below are frozen.
        sync.SetKinematic(false);
        Rigidbody[] frozen = { corpse.Rig, sync.ExtraHinges[0] }, moving = sync.ExtraHinges.Skip(1).ToArray();
        Vector3 own = new Vector3(0f, 0f, 3f), synced = new Vector3(2f, 0f, 0f);
        foreach (Rigidbody body in frozen)
        {
            body.isKinematic = true;
            body.linearVelocity = own;
        }
        // Setting the private field gives a known synced value that doesn't depend on any motion.
        Field.Set(sync, "_fakeVelocity", synced);

        sync.InheritFakeVel();
        Assert.All(frozen, body => Assert.Equal(own, body.linearVelocity));
        Assert.All(moving, body => Assert.Equal(synced, body.linearVelocity));
        sync.ZeroVelocity();
        // ZeroVelocity, like InheritFakeVel, leaves kinematic bodies at their own velocity.
        Assert.All(frozen, body => Assert.Equal(own, body.linearVelocity));
        Assert.All(moving, body => Assert.Equal(Vector3.zero, body.linearVelocity));
    }
}
