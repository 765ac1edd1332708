// The host's part of the example: builds the stand-in game world, loads the plug-in through the
// BepInEx stand-in's loader, runs the game loop and tells what happened.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Behold.Pirates;
using FishNet.Object;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The first argument is the game time in seconds when it parses as a number; otherwise 120
        // is used. So "60 --save run1" runs 60 s, while "--save run1" on its own fails to parse
        // "--save" and runs 120 s.
        float seconds = args.Length > 0 && float.TryParse(args[0], out float given) ? given : 120f;
        string save = Option(args, "--save");
        string load = Option(args, "--load");

        // Both assemblies are scanned so that the pirate Plugin and LanternPlugin start together.
        // This happens before GameWorld.Build, which is the order LanternPlugin.Awake needs to
        // register before the catalog exists.
        Chainloader.LoadPlugins(typeof(Plugin).Assembly, typeof(Program).Assembly);

        // The local player sits on their boat 450 m out, well past the island's open-sea boundary.
        GameWorld.Build(new Vector3(0f, 1f, 450f));
        // Called after GameWorld.Build, so this registration takes the other path: the catalog
        // already exists.
        LanternPlugin.RegisterLateItem();
        // A named save is loaded after the world and the plug-ins are in place. The corpse count
        // taken next therefore reflects the loaded state.
        if (load != null)
        {
            SaveManager.Instance.SelectServer(load);
            SaveManager.Instance.LoadServer();
        }

        int corpsesBefore = Corpses();
        EngineLoop.Run(seconds);

        // Inactive objects are included so that every pirate crew member is counted in the
        // alive/dead split, not just the active ones.
        Creature[] crew = UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Include)
            .Where(creature => creature.name == "Pirate Creature").ToArray();
        Console.WriteLine();
        Console.WriteLine($"After {seconds:0} s of game time:");
        // Only active boats whose names contain "Pirate" or "Reinforcement" count as pirate boats.
        Console.WriteLine($"  pirate boats at sea:   {UnityEngine.Object.FindObjectsByType<Boat>(FindObjectsInactive.Exclude).Count(boat => boat.name.Contains("Pirate") || boat.name.Contains("Reinforcement"))}");
        Console.WriteLine($"  shots fired:           {ProjectileManager.Instance.ShotsAdded} ({ProjectileManager.Instance.Hits} hits, {ProjectileManager.Instance.WaterHits} in the water)");
        Console.WriteLine($"  crew alive / dead:     {crew.Count(creature => !creature.IsDead)} / {crew.Count(creature => creature.IsDead)}");
        Console.WriteLine($"  corpses in the world:  {Corpses()} ({corpsesBefore} right after loading)");
        Console.WriteLine($"  local player health:   {Player.LocalPlayer.Vitals.Health}");
        if (save != null)
        {
            // A new server entry is created under the given name before saving, and the save holds
            // the state at the end of the run.
            SaveManager.Instance.CreateServer(save);
            SaveManager.Instance.SaveServer();
            Console.WriteLine($"  saved as server '{save}' in {SaveManager.CurrentServerPath}");
        }
        return 0;
    }

    /// <summary>
    /// Counts only active, spawned, dead pirate creatures, so corpses that have been despawned drop
    /// out of the count.
    /// </summary>
    private static int Corpses() => UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude)
        .Count(creature => creature.name == "Pirate Creature" && creature.IsDead && creature.IsSpawned);

    private static string Option(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        // Only the first occurrence of the flag is used. A flag given as the last argument has no
        // value and yields null, as an absent flag does.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}

/// <summary>
/// Another plug-in using the registry: an item registered before the game's catalog exists, one
/// after, and a clash that is refused.
/// </summary>
[BepInPlugin("example.lantern", "Lantern", "1.0.0")]
public sealed class LanternPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        ItemFishRegistry.RegisterItem("example.lantern", MakePrefab<Item>("Lantern"), "Brass Lantern");
        ItemFishRegistry.RegisterFish("example.glowfish", MakePrefab<Creature>("Glowfish"), 5f, null, "Glowfish");
        try
        {
            // This id differs from "example.lantern" only in letter case. The catch expects the
            // registry to refuse it with InvalidOperationException; any other exception escapes
            // Awake.
            ItemFishRegistry.RegisterItem("Example.Lantern", MakePrefab<Item>("Lantern 2"));
        }
        catch (InvalidOperationException clash)
        {
            Logger.LogInfo("Refused as expected: " + clash.Message);
        }
    }

    public static void RegisterLateItem()
    {
        ItemFishRegistry.RegisterItem("example.compass", MakePrefab<Item>("Compass"), "Old Compass");
        ItemFishRegistry.TryGetItem("example.compass", out Item compass);
        ItemUI.Instance.ShowSpecificItemInfo(compass);
        // The comparison is by reference, so it shows whether the catalog holds the very prefab
        // the registry returned.
        Console.WriteLine($"[Lantern] registered after the catalog: '{ItemUI.Instance.ShownName}', catalog has it: {GameInfo.GetSpawnable("example.compass") == compass}");
    }

    /// <summary>
    /// The prefab is kept inactive and persistent, with its network, physics and collider parts
    /// added first and T added last. Because MakePrefab&lt;Creature&gt; is also used, Creature must
    /// derive from Item.
    /// </summary>
    private static T MakePrefab<T>(string name) where T : Item
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<RigidbodySync>();
        prefab.AddComponent<BoxCollider>();
        return prefab.AddComponent<T>();
    }
}
