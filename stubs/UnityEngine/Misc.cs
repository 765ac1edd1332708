// Stand-in for Unity's audio objects (values only, nothing is heard), scene types, Debug, Application and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored in this stub, unlike Unity, where it makes the clip
        /// stream its data; here the clip holds no samples, only the counts that length is worked
        /// out from.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        [NonSerialized]
        private bool _playing;
        [NonSerialized]
        private double _startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public float reverbZoneMix { get; set; } = 1f;

        // Playing from Play until Stop, until the source is disabled, or until a one-shot clip has run its length.
        public bool isPlaying
        {
            get
            {
                if (_playing && !loop && clip && clip.length > 0f && Time.s_time - _startedAt >= clip.length)
                    _playing = false;
                return _playing && isActiveAndEnabled;
            }
        }

        public void Play()
        {
            // Unity logs a warning when a disabled source is asked to play, but this stub returns
            // without any message.
            if (!isActiveAndEnabled)
                return;
            _playing = true;
            _startedAt = Time.s_time;
        }

        public void Stop() => _playing = false;

        internal override void OnLiveChanged(bool live)
        {
            if (!live)
                _playing = false;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// In this stub, messages go to standard output or standard error with a text prefix, not
        /// to Unity's log with a log type and a stack trace.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        private static string s_persistentDataPath;

        // Settable by hosts and tests; by default a folder under the system temp directory.
        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    s_persistentDataPath = Path.Combine(Path.GetTempPath(), "standin-persistent-data");
                    Directory.CreateDirectory(s_persistentDataPath);
                }
                return s_persistentDataPath;
            }
            set => s_persistentDataPath = value;
        }
    }

    // Serializes what Unity's serializer would: public and [SerializeField] instance fields, not properties.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_compact = CreateOptions(false);
        private static readonly JsonSerializerOptions s_pretty = CreateOptions(true);

        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_pretty : s_compact);

        public static T FromJson<T>(string json) =>
            string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, s_compact);

        private static JsonSerializerOptions CreateOptions(bool pretty)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(UseSerializedFields);
            return new JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                WriteIndented = pretty,
                IndentSize = 4,
                NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
            };
        }

        private static void UseSerializedFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            info.Properties.Clear();
            if (info.CreateObject == null && !info.Type.IsValueType && !info.Type.IsAbstract)
                info.CreateObject = () => Activator.CreateInstance(info.Type, true);
            var chain = new List<Type>();
            for (Type t = info.Type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // This stub takes a field whatever its type, so dictionaries and classes
                    // without [Serializable] are written too, whereas Unity's serializer skips
                    // both.
                    bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField), false);
                    if (!serialized || field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) ||
                        typeof(Object).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    JsonPropertyInfo property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    property.Get = field.GetValue;
                    property.Set = field.SetValue;
                    info.Properties.Add(property);
                }
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// In this stub the active scene is always one named Main with nothing else set, while
        /// Unity returns whichever scene is actually active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Main" };
    }
}
