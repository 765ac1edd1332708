/*
 * Checks pirate audio by driving the engine loop and reading two things: AudioManager's log of
 * played sound names and the private voice pool of PirateGunshotAudio. The motor tests start calm,
 * enable pirates and wait for one to arrive. The pool tests call PirateGunshotAudio.Play directly
 * at points measured ahead of the main camera. A test that swaps private fields restores them in
 * finally, because every class in the game collection shares one host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static Behold.Pirates.Tests.PirateScenes;

namespace Behold.Pirates.Tests;

// A pirate boat's motor sounds, and pirate gunfire through a pool of voices.
[Collection("game")]
public sealed class AudioTests(Host host) : PirateTest(host)
{
    private static PirateGunshotAudio Gunshots => Encounter.GetComponent<PirateGunshotAudio>();

    private static AudioSource[] Voices => Field.Get<AudioSource[]>(Gunshots, "_sources");

    private static AudioSource[] Loops(Boat boat)
    {
        BoatMotor motor = Field.Get<BoatMotor>(boat, "_curMotor");
        return motor.MotorSounds.Concat(motor.MotorIdleSounds).ToArray();
    }

    private Boat ComingPirate()
    {
        Calm(Host, pirates: false);
        // Cleared before pirates are enabled, so every MotorStart in the log belongs to this
        // pirate; the restart test counts exactly two.
        AudioManager.Played.Clear();
        Host.Setting<bool>("Pirates", "Enabled").Value = true;
        Boat boat = WaitForPirate();
        EngineLoop.Run(0.6f);
        return boat;
    }

    private static void Unlock(Boat boat, bool helm, bool radar)
    {
        boat._boatUnlocked.Value = helm;
        boat._boatRadarUnlocked.Value = radar;
    }

    [Fact]
    public void APirateBoatSoundsItsMotorAndGunsAndStopsItsMotorWhenHelmAndRadarAreLost()
    {
        Boat boat = ComingPirate();
        Assert.Contains("MotorStart", AudioManager.Played);
        Assert.All(Loops(boat), loop => Assert.True(loop.isPlaying && loop.maxDistance >= 80f));

        Assert.True(RunUntil(() => Voices.Any(voice => voice.isPlaying), 60f), "no pirate gunshot was heard");
        Assert.StartsWith("PistolShot", Voices.First(voice => voice.isPlaying).clip.name);

        Unlock(boat, false, false);
        // One frame is enough for losing both helm and radar to log MotorStop and silence every
        // loop.
        EngineLoop.Frame();
        Assert.Contains("MotorStop", AudioManager.Played);
        Assert.All(Loops(boat), loop => Assert.False(loop.isPlaying));
    }

    [Fact]
    public void TheStopSoundPlaysOnceAndUnlockingAgainRestartsTheMotor()
    {
        Boat boat = ComingPirate();

        Unlock(boat, false, false);
        EngineLoop.Run(1f);
        // A full second spent locked still logs MotorStop once, not once per frame.
        Assert.Single(AudioManager.Played, "MotorStop");
        // Only the radar comes back, yet that is enough to start the motor again and log a second
        // MotorStart.
        Unlock(boat, false, true);
        EngineLoop.Run(0.6f);

        Assert.Equal(2, AudioManager.Played.Count(name => name == "MotorStart"));
        Assert.All(Loops(boat), loop => Assert.True(loop.isPlaying));
    }

    [Fact]
    public void AFullPoolGivesANearShotTheFarthestVoiceAndDropsAFarOne()
    {
        Calm(Host, pirates: false);
        Vector3 At(float metres) => Camera.main.transform.position + Vector3.forward * metres;
        bool Heard(float metres) => Voices.Any(voice => voice.isPlaying && voice.transform.position == At(metres));
        for (int index = 0; index < 12; index++)
            PirateGunshotAudio.Play("RifleShot", 3, At(30f + index), 1f, 0f);
        Assert.Equal(12, Voices.Count(voice => voice.isPlaying));

        // With every voice busy, a shot at 100 m, farther than all of them, is dropped.
        PirateGunshotAudio.Play("RifleShot", 3, At(100f), 1f, 0f);
        Assert.False(Heard(100f));
        // A shot at 10 m takes over the voice of the farthest shot, the one at 41 m.
        PirateGunshotAudio.Play("RifleShot", 3, At(10f), 1f, 0f);
        Assert.True(Heard(10f));
        Assert.False(Heard(41f));

        // A shot within its clip's delay is not heard.
        PirateGunshotAudio.Play("SniperShot", 2, At(5f), 1f, 1f);
        EngineLoop.Run(0.2f);
        PirateGunshotAudio.Play("SniperShot", 2, At(6f), 1f, 1f);
        // At 6 m this shot is nearer than every playing voice, so only the delay keeps it from
        // taking one.
        Assert.False(Heard(6f));
    }

    [Fact]
    public void WithoutTheGamesWorldAudioTemplateGunshotsFallBackToTheGamesAudio()
    {
        Calm(Host, pirates: false);
        AudioSource[] pool = Voices;
        var worldSources = Field.Get<List<AudioSource>>(typeof(AudioManager), "_worldSources");
        AudioSource gone = new GameObject("Destroyed Template").AddComponent<AudioSource>();
        UnityEngine.Object.DestroyImmediate(gone.gameObject);
        // The only world template is a destroyed source and the pool is empty, so Play has no
        // voice to build or reuse.
        Field.Set(typeof(AudioManager), "_worldSources", new List<AudioSource> { gone });
        Field.Set(Gunshots, "_sources", Array.Empty<AudioSource>());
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
            Field.Set(Gunshots, "_sources", pool);
        }
    }
}
