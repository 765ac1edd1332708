using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class FireControlTests
{
    private readonly Host _host;

    public FireControlTests(Host host) => _host = host;

    [Fact]
    public void ShotsLeadAMovingTargetBeyondTheAimError()
    {
        PirateScenes.Chase(_host);
        Player player = Player.LocalPlayer;
        player.Vitals.Health = 1000000;
        Assert.True(PirateScenes.RunUntil(() => ProjectileManager.Instance.Projectiles.Any(shot => shot.Id >= 3000000000u), 60f));

        // The player runs sideways at 40 m/s: even the fastest shot leads it by over seven degrees, more than the
        // four degrees of aim error and the spread of its weapon.
        Vector3 motion = Vector3.Cross(Vector3.up,
            (player.Transform.position - PirateScenes.ActiveBoats.Keys.First().transform.position).normalized) * 40f;
        SteadyVelocity steady = new GameObject("Steady").AddComponent<SteadyVelocity>();
        steady.Motion = motion;
        EngineLoop.Frame();
        int led = 0;
        int shots = 0;
        PirateScenes.RunUntil(() =>
        {
            Vector3 target = player.Transform.position + Vector3.up * 0.8f;
            foreach (Projectile shot in ProjectileManager.Instance.Projectiles.Where(shot => shot.Id >= 3000000000u && shot.Age == 0f))
            {
                shots++;
                if (Vector3.Dot(shot.Velocity.normalized - (target - shot.Position).normalized, motion) > 0f)
                    led++;
            }
            return shots >= 6;
        }, 15f);
        Assert.True(shots >= 6);
        Assert.Equal(shots, led);
        Object.DestroyImmediate(steady.gameObject);
        PirateScenes.Calm(_host);
    }
}

/// <summary>
/// Reports the player as moving, after the game's own measure of it each physics step.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class SteadyVelocity : MonoBehaviour
{
    public Vector3 Motion;

    private void FixedUpdate() => Player.LocalPlayer.Other.Velocity = Motion;
}
