/*
 * Plays pirate gunshots through a pool of 12 fully 3D voices owned by the one registered instance,
 * reached through the static Play. A call passes a per-clip cooldown and builds the pool on first
 * use, copying mixer and reverb settings from the game's first world audio source. It then picks a
 * voice and scales volume by the game's volume. When no template source exists, shots go to the
 * game's medium-distance audio instead. The instance registers itself in Awake and clears the
 * registration in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates;

// Pooled 3D sources give pirate fire a combat-scale falloff while still using
// an actual gun clip, and allow several simultaneous pirate gunshots.
internal sealed class PirateGunshotAudio : MonoBehaviour
{
    private const int MaximumVoices = 12;
    /// <summary>
    /// Unity treats 0 as the highest priority and 256 as the lowest, so 160 ranks below the default
    /// of 128.
    /// </summary>
    private const int GunshotPriority = 160;
    /// <summary>
    /// Full volume within 25 m, falling off until 150 m.
    /// </summary>
    private const float MinimumDistance = 25f;
    private const float MaximumDistance = 150f;
    /// <summary>
    /// A busy voice must have played at least 0.25 s before it may be taken for a new shot.
    /// </summary>
    private const float MinimumReplacementAge = 0.25f;
    private const float DefaultGameVolume = 0.5f;

    private static readonly FieldInfo WorldSourcesField = AccessTools.Field(typeof(AudioManager), "_worldSources");
    private static readonly FieldInfo AudioManagerInstanceField = AccessTools.Field(typeof(AudioManager), "_instance");
    /// <summary>
    /// The volume field is read from the manager instance; the world-source list and the instance
    /// field are read as statics.
    /// </summary>
    private static readonly FieldInfo GameVolumeField = AccessTools.Field(typeof(AudioManager), "_volume");

    private static PirateGunshotAudio _instance;

    /// <summary>
    /// Maps a clip name to the earliest Time.time at which it may play again; a clip with no entry
    /// is never blocked.
    /// </summary>
    private readonly Dictionary<string, float> _nextAllowedTime = new();
    private AudioSource[] _sources = Array.Empty<AudioSource>();
    private float[] _startedAt = Array.Empty<float>();
    private bool _reportedUnavailable;

    private void Awake()
    {
        _instance = this;
    }

    public static void Play(string clipName, int clipCount, Vector3 position,
        float volume, float minimumDelay)
    {
        if (_instance == null || !Player.LocalPlayerEnabled || string.IsNullOrEmpty(clipName))
            return;
        _instance.PlayInternal(clipName, clipCount, position, volume, minimumDelay);
    }

    private void PlayInternal(string clipName, int clipCount, Vector3 position,
        float volume, float minimumDelay)
    {
        // Per-clip rate limiter.
        if (_nextAllowedTime.TryGetValue(clipName, out float nextAllowed) && Time.time < nextAllowed)
            return;

        // On the fallback path no cooldown is recorded here; minimumDelay is passed on to the
        // game's call instead.
        if (!TryEnsureSources())
        {
            // Fall back to the game's medium-distance audio.
            AudioManager.PlayRandomClipAt(clipName, 1, clipCount, position,
                global: false, AudioDistance.Medium, volume, minimumDelay);
            return;
        }

        var clip = AudioManager.GetRandomClip(clipName, 1, clipCount);
        if (clip == null)
            return;

        int index = SelectSource(position);
        if (index < 0)
            return;

        var source = _sources[index];
        // Stopping first makes a reused voice cut off its previous shot.
        source.Stop();
        source.transform.position = position;
        source.clip = clip;
        source.volume = volume * GetGameVolume();
        source.Play();
        _startedAt[index] = Time.time;

        // The cooldown starts only when a shot actually plays, so dropped shots do not delay the
        // next one.
        if (minimumDelay > 0f)
            _nextAllowedTime[clipName] = Time.time + minimumDelay;
    }

    private bool TryEnsureSources()
    {
        // Once built the pool has exactly 12 voices. A missing template makes every call retry,
        // but the warning is logged only once.
        if (_sources.Length == MaximumVoices)
            return true;

        var worldSources = WorldSourcesField.GetValue(null) as List<AudioSource>;
        var template = worldSources != null && worldSources.Count > 0 ? worldSources[0] : null;
        if (template == null)
        {
            if (!_reportedUnavailable)
            {
                Plugin.Log.LogWarning("Pirate gunshot audio pool could not find the game's world-audio template; falling back to medium-distance game audio.");
                _reportedUnavailable = true;
            }
            return false;
        }

        // Distances, priority and a disabled Doppler effect are fixed; mixer routing and effect
        // bypasses come from the template so the pool is mixed like the game's own world sounds.
        _sources = new AudioSource[MaximumVoices];
        _startedAt = new float[MaximumVoices];
        for (int i = 0; i < _sources.Length; i++)
        {
            var voice = new GameObject($"Pirate Gunshot Voice {i + 1}");
            voice.transform.SetParent(transform, false);
            var source = voice.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.rolloffMode = template.rolloffMode;
            source.minDistance = MinimumDistance;
            source.maxDistance = MaximumDistance;
            source.priority = GunshotPriority;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = template.outputAudioMixerGroup;
            source.bypassEffects = template.bypassEffects;
            source.bypassListenerEffects = template.bypassListenerEffects;
            source.bypassReverbZones = template.bypassReverbZones;
            source.reverbZoneMix = template.reverbZoneMix;
            _sources[i] = source;
            // Negative infinity marks a voice as never used, making it the oldest.
            _startedAt[i] = float.NegativeInfinity;
        }
        return true;
    }

    /// <summary>
    /// Returns the first idle voice. When all are busy, it takes the voice farthest from the
    /// listener if the new shot is clearly closer; otherwise it takes the oldest voice if that has
    /// played long enough, and otherwise returns -1 to drop the shot.
    /// </summary>
    private int SelectSource(Vector3 newPosition)
    {
        for (int i = 0; i < _sources.Length; i++)
            if (!_sources[i].isPlaying)
                return i;

        var listener = GetListenerPosition();
        int farthest = 0, oldest = 0;
        float farthestDistance = -1f, oldestTime = float.PositiveInfinity;
        for (int i = 0; i < _sources.Length; i++)
        {
            float distance = (_sources[i].transform.position - listener).sqrMagnitude;
            if (distance > farthestDistance)
            {
                farthestDistance = distance;
                farthest = i;
            }
            if (_startedAt[i] < oldestTime)
            {
                oldestTime = _startedAt[i];
                oldest = i;
            }
        }

        float newDistance = (newPosition - listener).sqrMagnitude;
        // 0.64 on squared distances is 0.8 on distances: with the farthest voice at 100 m, a shot
        // at 79 m takes it (6241 < 6400), and one at 81 m does not.
        if (newDistance < farthestDistance * 0.64f)
            return farthest;

        // Under a volley, replace the oldest voice only once it has played
        // long enough; otherwise the new shot is dropped.
        return Time.time - oldestTime >= MinimumReplacementAge ? oldest : -1;
    }

    /// <summary>
    /// Uses the main camera, then the local player's transform, then the world origin.
    /// </summary>
    private static Vector3 GetListenerPosition()
    {
        var camera = Camera.main;
        if (camera)
            return camera.transform.position;
        return Player.LocalPlayer != null && Player.LocalPlayer.Transform
            ? Player.LocalPlayer.Transform.position
            : Vector3.zero;
    }

    private static float GetGameVolume()
    {
        var manager = AudioManagerInstanceField.GetValue(null) as AudioManager;
        return manager ? (float)GameVolumeField.GetValue(manager) : DefaultGameVolume;
    }

    private void OnDestroy()
    {
        // Clears only its own registration, so a newer instance stays registered.
        if (_instance == this)
            _instance = null;
    }
}
