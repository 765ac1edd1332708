/*
 * Checks what the plug-in's start leaves behind and how its settings file is read. The first test
 * inspects the live config file and compares every Prefix, Postfix and Finalizer declared on the
 * assembly's HarmonyPatch types with the patches Harmony reports as applied under the plug-in's
 * id. It also looks for the gunshot audio on the encounter object. The second test builds a fresh
 * OpenSeaConfig over a file written in its own folder.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class StartTests
{
    private readonly Host _host;

    public StartTests(Host host) => _host = host;

    [Fact]
    public void LoaderStartsThePluginWithItsSettingsPatchesAndParts()
    {
        string file = Path.Combine(Paths.ConfigPath, "behold.pirates.cfg");
        string text = File.ReadAllText(file);
        Assert.Contains("[Pirates]", text);
        Assert.Contains("MaximumActiveBoats = 3", text);
        Assert.Contains("[Stream]", text);

        // Every patch method of the plug-in is applied to its game method.
        MethodInfo[] applied = Harmony.GetAllPatchedMethods()
            .Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.PluginGuid)
            .Select(patch => patch.PatchMethod).ToArray();
        MethodInfo[] written = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any())
            .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            .Where(method => method.Name is "Prefix" or "Postfix" or "Finalizer").ToArray();
        // Without this floor, an empty reflection result would make the Assert.All below pass
        // vacuously.
        Assert.True(written.Length > 50);
        Assert.All(written, method => Assert.Contains(method, applied));

        GameObject root = PirateScenes.Encounter.gameObject;
        Assert.NotNull(root.GetComponent<PirateGunshotAudio>());
    }

    [Fact]
    public void SettingsChangedInTheFileAreWhatTheNextStartReads()
    {
        // A separate folder keeps the live plug-in config untouched.
        string folder = Path.Combine(Host.Folder, "next-start");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "behold.pirates.cfg");
        File.WriteAllText(file, "[Pirates]\nEnabled = false\n\n[Stream]\nEnabled = true\nBoatsPerTeam = 4\n");

        // Passing true saves the file on creation, so binding writes any missing keys back with
        // their defaults, which the final assertion relies on.
        OpenSeaConfig config = new OpenSeaConfig(new ConfigFile(file, true));

        Assert.False(config.PiratesEnabled.Value);
        Assert.True(config.StreamModeEnabled);
        Assert.Equal(4, config.StreamBoatsPerTeam);
        // The file omits this key, so the default of 3 is read.
        Assert.Equal(3, config.MaximumActiveBoats.Value);
        Assert.Contains("DistanceBeyondIsland = 150", File.ReadAllText(file));
    }
}
