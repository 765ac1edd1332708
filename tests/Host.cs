using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Behold.Pirates;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Behold.Pirates.Tests;

/// <summary>
/// The host's part, once per test run: the loader starts the plug-in, then the stand-in world is
/// built with the local player on a boat out at sea. Harmony patches and the plug-in's registries are
/// process-wide, so every test shares this one world.
/// </summary>
public sealed class Host
{
    public static readonly Vector3 SeaPosition = new Vector3(0f, 1f, 450f);
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "behold-pirates-tests-" + Environment.ProcessId);

    public Host()
    {
        UnityEngine.Random.InitState(1);
        Paths.ConfigPath = Path.Combine(Folder, "config");
        Application.persistentDataPath = Path.Combine(Folder, "data");
        Plugin = (Plugin)Chainloader.LoadPlugins(typeof(Plugin).Assembly).Single();
        // Another plug-in's fish, registered before the game's catalog exists.
        EarlyFish = Prefabs.Make<Creature>("Early Fish", worth: 0);
        ItemFishRegistry.RegisterFish("tests.early-fish", EarlyFish, 1f);
        GameWorld.Build(SeaPosition);
    }

    public Plugin Plugin { get; }

    public Creature EarlyFish { get; }

    /// <summary>
    /// The plug-in's own entry: binding a bound key returns it.
    /// </summary>
    public BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key) =>
        Plugin.Config.Bind(section, key, default(T), string.Empty);
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Host>
{
}

/// <summary>
/// Reads and writes the plug-in's private state the way its patches read the game's, by name.
/// </summary>
internal static class Field
{
    public static T Get<T>(object target, string name) =>
        (T)HarmonyLib.AccessTools.Field(target is Type type ? type : target.GetType(), name).GetValue(target is Type ? null : target);

    public static void Set(object target, string name, object value) =>
        HarmonyLib.AccessTools.Field(target is Type type ? type : target.GetType(), name).SetValue(target is Type ? null : target, value);
}
