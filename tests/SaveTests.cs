/*
 * Saves and reloads a server that holds pirate corpses and custom items, and checks what comes
 * back. Each corpse, keyed by its appearance seed, returns with its place, outfit, skin and
 * ragdoll pose, and the held corpse returns in hand. Vanilla items stay in the game's save,
 * registered items go to a side file, and deleting the server removes that file. MakeCorpses
 * builds the world each test starts from, and each test ends with Calm.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class SaveTests
{
    private readonly Host _host;

    public SaveTests(Host host) => _host = host;

    /// <summary>
    /// Only active, spawned creatures that count as pirate corpses.
    /// </summary>
    private static Creature[] Corpses() => UnityEngine.Object.FindObjectsByType<Creature>(FindObjectsInactive.Exclude)
        .Where(creature => creature.IsSpawned && PirateCollectibleSupport.IsPirateCorpse(creature)).ToArray();

    /// <summary>
    /// ToDictionary throws on a repeated seed, so the corpses must have distinct seeds.
    /// </summary>
    private static Dictionary<int, PirateCollectibleVisual> Looks() => Corpses()
        .Select(corpse => corpse.GetComponent<PirateCollectibleVisual>()).ToDictionary(visual => visual.AppearanceSeed);

    /// <summary>
    /// Shoots a pirate's whole crew dead and keeps the corpses where they fell.
    /// </summary>
    private Creature[] MakeCorpses()
    {
        // Corpses left by earlier tests are despawned first, so only this crew's corpses are
        // counted.
        foreach (Creature old in Corpses())
            Server.Instance.Despawn(old.gameObject);
        Boat boat = PirateScenes.Chase(_host);
        EngineLoop.Run(0.5f);
        foreach (PirateCrewHealth member in PirateScenes.Crew(boat))
            member.BoundCreature.ServerChangeHp(-10000);
        _host.Setting<bool>("Pirates", "Enabled").Value = false;
        // With pirates switched off the boat leaves during this run, while the corpses stay.
        EngineLoop.Run(1.5f);
        return Corpses();
    }

    [Fact]
    public void CorpsesInTheWorldAndInHandComeBackWithTheirLookSeedAndPoseWhenTheServerLoadsAgain()
    {
        Creature[] corpses = MakeCorpses();
        Assert.True(corpses.Length >= 2);
        Player.LocalPlayer.Holding.HoldItem(corpses[0]);
        int heldSeed = corpses[0].GetComponent<PirateCollectibleVisual>().AppearanceSeed;
        int posedSeed = corpses[1].GetComponent<PirateCollectibleVisual>().AppearanceSeed;
        Dictionary<int, PirateCollectibleVisual> before = Looks();
        // The first corpse is left out of the positions because it is held and moves with the
        // player.
        Dictionary<int, Vector3> positions = corpses.Skip(1)
            .ToDictionary(corpse => corpse.GetComponent<PirateCollectibleVisual>().AppearanceSeed, corpse => corpse.transform.position);
        Dictionary<int, PirateAppearanceSaveData> appearances = corpses
            .ToDictionary(corpse => corpse.GetComponent<PirateCollectibleVisual>().AppearanceSeed, PirateCollectibleSupport.CaptureAppearance);
        PirateCollectibleSupport.CaptureRagdollPose(corpses[1], out Vector3[] pose, out _);

        SaveManager.Instance.CreateServer("j10-corpses");
        SaveManager.Instance.SaveServer();
        // The pirate template is a cloned catalog fish: the vanilla save would keep corpses as dead fish.
        Assert.DoesNotContain("\"fish\"", File.ReadAllText(SaveManager.CurrentServerPath));

        // The next run: nothing of the old world is left until the server loads.
        foreach (Creature corpse in corpses)
            Server.Instance.Despawn(corpse.gameObject);
        EngineLoop.Frame();
        Assert.Empty(Corpses());
        SaveManager.Instance.SelectServer("j10-corpses");
        SaveManager.Instance.LoadServer();
        // Loading may spawn over several frames, so this waits up to 1 s for the same count.
        Assert.True(PirateScenes.RunUntil(() => Corpses().Length == corpses.Length, 1f));

        Dictionary<int, PirateCollectibleVisual> after = Looks();
        Assert.Equal(before.Keys.OrderBy(seed => seed), after.Keys.OrderBy(seed => seed));
        Item held = Player.LocalPlayer.Holding.HeldItem;
        Assert.True(PirateCollectibleSupport.IsPirateCorpse(held));
        Assert.Equal(heldSeed, held.GetComponent<PirateCollectibleVisual>().AppearanceSeed);
        foreach ((int seed, Vector3 position) in positions)
        {
            Creature restored = (Creature)after[seed].GetComponent<Item>();
            Assert.True(restored.GetComponent<PirateCollectibleVisual>().IsDetachedCorpse);
            // Each restored corpse lies within 1 m of where it fell and keeps its outfit and skin
            // colour.
            Assert.True(Vector3.Distance(position, restored.transform.position) < 1f);
            PirateAppearanceSaveData look = PirateCollectibleSupport.CaptureAppearance(restored);
            Assert.Equal(appearances[seed].OutfitIndex, look.OutfitIndex);
            Assert.Equal(appearances[seed].SkinColor, look.SkinColor);
        }
        Creature posed = (Creature)after[posedSeed].GetComponent<Item>();
        PirateCollectibleSupport.CaptureRagdollPose(posed, out Vector3[] restoredPose, out _);
        Assert.Equal(pose.Length, restoredPose.Length);
        // Bone by bone, the restored pose is within 0.3 m of the saved one.
        Assert.All(pose.Zip(restoredPose), pair => Assert.True(Vector3.Distance(pair.First, pair.Second) < 0.3f));
        Player.LocalPlayer.Holding.HoldItem(null);
        PirateScenes.Calm(_host);
    }

    [Fact]
    public void VanillaItemsStayInTheVanillaSaveAndADeletedServerLeavesNoCustomItems()
    {
        // Of two corpses, one is despawned in the frame of the save: Destroy waits for the frame's end, yet it is not written.
        // The chase leaves a gold bar, a vanilla item, in the player's first slot.
        Creature[] corpses = MakeCorpses();
        Assert.Equal(2, corpses.Length);
        Server.Instance.Despawn(corpses[0].gameObject);
        Item prefab = Prefabs.Make<Item>("Save Lantern");
        ItemFishRegistry.RegisterItem("save.lantern", prefab);
        Item lantern = UnityEngine.Object.Instantiate(prefab);
        Server.Instance.Spawn(lantern.gameObject);
        PlayerInventory inventory = Player.LocalPlayer.Inventory;
        // The lantern lands in slot 1, after the gold bar in slot 0.
        inventory.AddItem(lantern, 1);

        SaveManager.Instance.CreateServer("j10-rules");
        SaveManager.Instance.SaveServer();
        // Registered items go to a side file next to the save, with the extension .pirates.json.
        string custom = Path.ChangeExtension(SaveManager.CurrentServerPath, ".pirates.json");
        Assert.Contains("goldbar", File.ReadAllText(SaveManager.CurrentServerPath));
        Assert.Contains("save.lantern", File.ReadAllText(custom));
        Assert.DoesNotContain("goldbar", File.ReadAllText(custom));
        Assert.Single(Regex.Matches(File.ReadAllText(custom), PirateCollectibleSupport.PirateItemKey));
        Assert.Same(lantern, inventory._items[1]);

        Server.Instance.Despawn(lantern.gameObject);
        inventory._items.Remove(1);
        // The lantern is despawned and cleared from slot 1 first, so after the deletion only a
        // leftover side file could bring it back.
        SaveManager.Instance.DeleteServer();
        Assert.False(File.Exists(custom));
        SaveManager.Instance.CreateServer("j10-rules");
        SaveManager.Instance.LoadServer();
        EngineLoop.Run(0.2f);
        // Recreating and loading the same name finds no lantern in slot 1, which shows the deleted
        // server left no custom items behind.
        Assert.False(inventory._items.ContainsKey(1));
        PirateScenes.Calm(_host);
    }
}
