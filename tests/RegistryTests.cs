/*
 * Registers another plug-in's prefabs through ItemFishRegistry and checks where they appear. They
 * must show up in the spawnable catalog under a key with spaces and case folded, in item lookup
 * and in a network prefab slot derived from the key. They must also show up in the item panel's
 * display name, in the chosen bait's weights and in the journal order. A catalog and network
 * manager that come up later must receive the same entries with no duplicates. Clashing or invalid
 * registrations must throw and leave no trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class RegistryTests
{
    public RegistryTests(Host host)
    {
    }

    [Fact]
    public void AnotherPluginsItemAndFishJoinTheCatalogBaitsJournalAndNetworkWheneverTheyComeUp()
    {
        Item lantern = Prefabs.Make<Item>("Registry Lantern");
        Creature fish = Prefabs.Make<Creature>("Registry Eel", worth: 35);
        ItemFishRegistry.RegisterItem("Registry Lantern", lantern, "Brass Lantern");
        // Weight 3 and the Shrimp bait only, so the fish must join Shrimp's weights and stay out
        // of Worm's.
        Fishable fishable = ItemFishRegistry.RegisterFish("registry.eel", fish, 3f, new[] { "Shrimp" });

        Assert.Same(lantern, GameInfo.GetSpawnable("registrylantern"));
        Assert.True(ItemFishRegistry.TryGetItem("registry lantern", out Item found));
        Assert.Same(lantern, found);
        // The collection id is derived from the key, so the late network manager below is checked
        // at the same slot.
        ushort collection = ItemFishRegistry.GetDerivedNetworkCollectionId("registrylantern");
        Assert.Same(lantern.GetComponent<NetworkObject>(),
            InstanceFinder.NetworkManager.RuntimeSpawnablePrefabs[collection].GetObject(true, 0));
        ItemUI.Instance.ShowSpecificItemInfo(lantern);
        Assert.Equal("Brass Lantern", ItemUI.Instance.ShownName);

        BaitInfo shrimp = GameInfo.AllBaits.Single(bait => bait.name == "Shrimp");
        BaitInfo worm = GameInfo.AllBaits.Single(bait => bait.name == "Worm");
        Assert.Contains(Field.Get<List<ItemInfoWeight>>(shrimp, "_itemWeights"), weight => weight.fishable == fishable);
        Assert.DoesNotContain(Field.Get<List<ItemInfoWeight>>(worm, "_itemWeights"), weight => weight.fishable == fishable);
        // The journal keeps ordinary creatures before bosses, each by worth: the 35 eel after the 30 fish.
        List<Creature> journal = Field.Get<List<Creature>>(typeof(GameInfo), "_allCreatures");
        Assert.Equal(new[] { "Early Fish", "Fish", "Registry Eel", "Sea Serpent" }, journal.Select(creature => creature.name));

        // A catalog and a network manager that come up later get them too, the fish counted once.
        GameObject original = FindGameInfo();
        // Cloning the GameInfo object and destroying the original brings up a fresh catalog after
        // the registrations.
        GameObject managers = UnityEngine.Object.Instantiate(original);
        UnityEngine.Object.DestroyImmediate(original);
        // Spawned as the scene's own managers are, so later tests find a server-side projectile manager.
        InstanceFinder.NetworkManager.ServerManager.Spawn(managers);
        NetworkManager late = new GameObject("Late NetworkManager").AddComponent<NetworkManager>();
        try
        {
            Assert.Same(lantern, GameInfo.GetSpawnable("registrylantern"));
            // The fish appears once in the new catalog's journal and once in Shrimp's weights, not
            // twice.
            Assert.Single(Field.Get<List<Creature>>(typeof(GameInfo), "_allCreatures"), creature => creature == fish);
            Assert.Single(Field.Get<List<ItemInfoWeight>>(shrimp, "_itemWeights"), weight => weight.fishable == fishable);
            Assert.Same(lantern.GetComponent<NetworkObject>(), late.RuntimeSpawnablePrefabs[collection].GetObject(true, 0));
        }
        finally
        {
            // The late manager is removed in any case; the cloned managers stay.
            UnityEngine.Object.DestroyImmediate(late.gameObject);
        }
    }

    [Fact]
    public void ClashingKeysCollectionsAndGameNamesAreRefusedWithoutAChange()
    {
        ItemFishRegistry.RegisterItem("clash.anchor", Prefabs.Make<Item>("Anchor A"));
        ushort taken = ItemFishRegistry.GetDerivedNetworkCollectionId("clash.anchor");

        Item second = Prefabs.Make<Item>("Anchor B");
        // Spaces and case are folded, so this key clashes with clash.anchor.
        Assert.Throws<InvalidOperationException>(() => ItemFishRegistry.RegisterItem("Clash. Anchor", second));
        // The collection id already taken by clash.anchor is refused for another key.
        Assert.Throws<InvalidOperationException>(() => ItemFishRegistry.RegisterItem("clash.rope", second, null, taken));
        // A key that matches a game item's name is refused.
        Assert.Throws<InvalidOperationException>(() => ItemFishRegistry.RegisterItem("Gold Bar", second));
        // A prefab without a NetworkObject is an argument error, not a clash.
        Assert.Throws<ArgumentException>(() => ItemFishRegistry.RegisterItem("clash.plain", Prefabs.Make<Item>("Plain", networked: false)));
        Assert.Throws<ArgumentOutOfRangeException>(() => ItemFishRegistry.RegisterFish("clash.fish", Prefabs.Make<Creature>("Nan Fish"), float.NaN));
        // None of the refused calls left a registration or an identity component on the prefab.
        Assert.False(ItemFishRegistry.TryGetItem("clash.rope", out _));
        Assert.Null(second.GetComponent<RegisteredItemIdentity>());

        // The refused prefab can still register under a free key and id.
        ItemFishRegistry.RegisterItem("clash.rope", second);
        Assert.True(ItemFishRegistry.TryGetItem("clash.rope", out _));
    }

    private static GameObject FindGameInfo() =>
        UnityEngine.Object.FindObjectsByType<GameInfo>(FindObjectsInactive.Include).Single().gameObject;
}
