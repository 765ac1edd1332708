// Stand-in for the game's sound and effect players and the held-item info panel; plays are recorded, nothing is heard or drawn.
using System.Collections.Generic;
using UnityEngine;

public enum AudioDistance
{
    Normal,
    Medium,
    Far
}

public class AudioManager : MonoBehaviour
{
    private const int MaximumWorldSources = 32;

    private static AudioManager _instance;
    // The first entry is the template the world sources copy their settings from.
    private static List<AudioSource> _worldSources = new List<AudioSource>();
    private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
    private static readonly Dictionary<string, float> NextAllowedTime = new Dictionary<string, float>();
    // Names of the clips played, in order.
    public static readonly List<string> Played = new List<string>();

    private float _volume = 0.5f;
    private int _nextReused;

    private void Awake()
    {
        _instance = this;
        AudioSource template = new GameObject("World Audio Template").AddComponent<AudioSource>();
        template.transform.SetParent(transform, false);
        template.playOnAwake = false;
        template.spatialBlend = 1f;
        template.rolloffMode = AudioRolloffMode.Linear;
        template.minDistance = 5f;
        _worldSources = new List<AudioSource> { template };
        NextAllowedTime.Clear();
        Played.Clear();
    }

    // Files a blank clip under its name (the content builders name numbered variants "<name><n>").
    public static void AddClip(string name) => Clips[name] = AudioClip.Create(name, 4410, 1, 44100, false);

    public static AudioClip GetRandomClip(string name, int min, int max) =>
        Clips.TryGetValue(name + Random.Range(min, max + 1), out AudioClip clip) ? clip : null;

    public static void PlayClipAt(string name, Vector3 pos, bool global, AudioDistance distance, float volume, float minDelay) =>
        Play(name, Clips.TryGetValue(name, out AudioClip clip) ? clip : null, pos, true, distance, volume, minDelay);

    public static void PlayRandomClipAt(string name, int min, int max, Vector3 pos, bool global, AudioDistance distance,
        float volume, float minDelay) =>
        Play(name, GetRandomClip(name, min, max), pos, true, distance, volume, minDelay);

    // A clip heard everywhere at the same loudness (interface sounds).
    public static void PlayGlobalClip(string name, bool randomPitch, float volume, float minDelay, bool ignorePause) =>
        Play(name, Clips.TryGetValue(name, out AudioClip clip) ? clip : null, Vector3.zero, false, AudioDistance.Normal,
            volume, minDelay);

    private static void Play(string name, AudioClip clip, Vector3 pos, bool spatial, AudioDistance distance, float volume,
        float minDelay)
    {
        if (!_instance || !clip)
            return;
        if (NextAllowedTime.TryGetValue(name, out float next) && Time.time < next)
            return;
        NextAllowedTime[name] = Time.time + minDelay;
        AudioSource source = _instance.GetSource();
        source.transform.position = pos;
        source.spatialBlend = spatial ? 1f : 0f;
        source.maxDistance = distance == AudioDistance.Far ? 300f : distance == AudioDistance.Medium ? 120f : 50f;
        source.clip = clip;
        source.volume = volume * _instance._volume;
        source.Play();
        Played.Add(name);
    }

    // A source that is not playing, a new one copied from the template, or the oldest when the pool is full.
    private AudioSource GetSource()
    {
        for (int index = 1; index < _worldSources.Count; index++)
        {
            if (_worldSources[index] && !_worldSources[index].isPlaying)
                return _worldSources[index];
        }
        if (_worldSources.Count > MaximumWorldSources)
        {
            _nextReused = _nextReused % MaximumWorldSources + 1;
            _worldSources[_nextReused].Stop();
            return _worldSources[_nextReused];
        }
        AudioSource template = _worldSources[0];
        AudioSource source = new GameObject("World Audio " + _worldSources.Count).AddComponent<AudioSource>();
        source.transform.SetParent(transform, false);
        source.playOnAwake = false;
        source.rolloffMode = template.rolloffMode;
        source.minDistance = template.minDistance;
        source.outputAudioMixerGroup = template.outputAudioMixerGroup;
        _worldSources.Add(source);
        return source;
    }
}

public class VFXManager : MonoBehaviour
{
    // Effects played, in order.
    public static readonly List<(string Name, Vector3 Position)> Played = new List<(string Name, Vector3 Position)>();

    private void Awake() => Played.Clear();

    public static void Play(string name, Vector3 pos, Vector3 normal) => Played.Add((name, pos));
}

// The panel naming the item in the local player's hands.
public class ItemUI : MonoBehaviour
{
    public static ItemUI Instance { get; private set; }
    public string ShownName { get; private set; }
    public bool IsShown { get; private set; }

    private void Awake() => Instance = this;

    public void ShowSpecificItemInfo(Item item)
    {
        ShownName = item.GetDisplayName();
        IsShown = true;
    }

    public void HideSpecificItemInfo()
    {
        ShownName = null;
        IsShown = false;
    }
}
