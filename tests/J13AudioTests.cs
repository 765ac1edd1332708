using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// J13: a pirate boat's motor sounds, and pirate gunfire through a pool of voices.
/// </summary>
[Collection("game")]
public sealed class J13AudioTests : IDisposable
{
    private readonly Host _host;

    public J13AudioTests(Host host) => _host = host;

    public void Dispose() => PirateScenes.Restore(_host);

    private static PirateGunshotAudio Gunshots => PirateScenes.Encounter.GetComponent<PirateGunshotAudio>();

    private static AudioSource[] Voices => Field.Get<AudioSource[]>(Gunshots, "_sources");

    private static AudioSource[] Loops(BoatMotor motor) => motor.MotorSounds.Concat(motor.MotorIdleSounds).ToArray();

    private static Boat ComingPirate(Host host)
    {
        PirateScenes.Calm(host, pirates: false);
        AudioManager.Played.Clear();
        host.Setting<bool>("Pirates", "Enabled").Value = true;
        return PirateScenes.WaitForPirate();
    }

    private static void Disable(Boat boat)
    {
        boat._boatUnlocked.Value = false;
        boat._boatRadarUnlocked.Value = false;
    }

    [Fact]
    public void APirateBoatsMotorStartsLoopsAndStopsWithItsCrewWhileItsGunsSoundThroughThePool()
    {
        Boat boat = ComingPirate(_host);
        Assert.Contains("MotorStart", AudioManager.Played);
        BoatMotor motor = Field.Get<BoatMotor>(boat, "_curMotor");
        EngineLoop.Run(0.6f);
        Assert.All(Loops(motor), loop => Assert.True(loop.isPlaying && loop.maxDistance >= 80f));

        Assert.True(PirateScenes.RunUntil(() => Voices.Any(voice => voice.isPlaying), 60f), "no pirate gunshot was heard");
        Assert.StartsWith("PistolShot", Voices.First(voice => voice.isPlaying).clip.name);

        Disable(boat);
        EngineLoop.Frame();
        Assert.Contains("MotorStop", AudioManager.Played);
        Assert.All(Loops(motor), loop => Assert.False(loop.isPlaying));
    }

    [Fact]
    public void TheStopSoundPlaysOnceAndUnlockingAgainRestartsTheMotor()
    {
        Boat boat = ComingPirate(_host);
        BoatMotor motor = Field.Get<BoatMotor>(boat, "_curMotor");
        EngineLoop.Run(0.6f);

        Disable(boat);
        EngineLoop.Run(1f);
        Assert.Single(AudioManager.Played, "MotorStop");

        boat._boatRadarUnlocked.Value = true;
        EngineLoop.Run(0.6f);
        Assert.Equal(2, AudioManager.Played.Count(name => name == "MotorStart"));
        Assert.All(Loops(motor), loop => Assert.True(loop.isPlaying));
    }

    [Fact]
    public void AFullPoolGivesANearShotTheFarthestVoiceAndDropsAFarOne()
    {
        PirateScenes.Calm(_host, pirates: false);
        Vector3 listener = Camera.main.transform.position;
        Vector3 At(float metres) => listener + Vector3.forward * metres;
        for (int index = 0; index < 12; index++)
            PirateGunshotAudio.Play("RifleShot", 3, At(30f + index), 1f, 0f);
        Assert.Equal(12, Voices.Count(voice => voice.isPlaying));

        PirateGunshotAudio.Play("RifleShot", 3, At(100f), 1f, 0f);
        Assert.DoesNotContain(Voices, voice => voice.transform.position == At(100f));

        PirateGunshotAudio.Play("RifleShot", 3, At(10f), 1f, 0f);
        Assert.Contains(Voices, voice => voice.isPlaying && voice.transform.position == At(10f));
        Assert.DoesNotContain(Voices, voice => voice.transform.position == At(41f));

        // A shot within its clip's delay is not heard again.
        PirateGunshotAudio.Play("SniperShot", 2, At(5f), 1f, 1f);
        EngineLoop.Run(0.2f);
        PirateGunshotAudio.Play("SniperShot", 2, At(6f), 1f, 1f);
        Assert.DoesNotContain(Voices, voice => voice.transform.position == At(6f));
    }

    [Fact]
    public void WithoutTheGamesWorldAudioTemplateGunshotsFallBackToTheGamesAudio()
    {
        PirateScenes.Calm(_host, pirates: false);
        PirateGunshotAudio gunshots = Gunshots;
        AudioSource[] pool = Voices;
        float[] started = Field.Get<float[]>(gunshots, "_startedAt");
        var worldSources = Field.Get<List<AudioSource>>(typeof(AudioManager), "_worldSources");
        AudioSource gone = new GameObject("Destroyed Template").AddComponent<AudioSource>();
        UnityEngine.Object.DestroyImmediate(gone.gameObject);
        Field.Set(typeof(AudioManager), "_worldSources", new List<AudioSource> { gone });
        Field.Set(gunshots, "_sources", Array.Empty<AudioSource>());
        AudioManager.Played.Clear();
        try
        {
            PirateGunshotAudio.Play("PistolShot", 3, Host.SeaPosition + Vector3.forward * 20f, 1f, 0f);

            Assert.Equal(new[] { "PistolShot" }, AudioManager.Played);
            Assert.Empty(Voices);
        }
        finally
        {
            Field.Set(typeof(AudioManager), "_worldSources", worldSources);
            Field.Set(gunshots, "_sources", pool);
            Field.Set(gunshots, "_startedAt", started);
        }
    }
}
