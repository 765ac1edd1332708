/*
 * Checks the pirate template that the plug-in puts into the item and fish registry. It is a
 * non-boss creature under the key behold.pirates.pirate, can be spawned, is kept out of the
 * journal and is worth PirateWorth. It stays inactive and is absent from the live items. A second
 * registration keeps it, together with its network prefab slot.
 */
using FishNet;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class PirateItemTests
{
    private readonly Host _host;

    public PirateItemTests(Host host)
    {
        _host = host;
    }

    [Fact]
    public void ThePirateTemplateIsRegisteredFromACatalogCreatureOnceTheCatalogIsReady()
    {
        Assert.True(ItemFishRegistry.TryGetItem("behold.pirates.pirate", out Item item));
        Creature pirate = Assert.IsType<Creature>(item);
        Assert.Equal(CreatureBossType.None, pirate.BossType);
        // A fish another plug-in registered before the catalog sorts first, yet the template is the game's own creature.
        Assert.Same(_host.EarlyFish, GameInfo.GetCreature(0));
        Assert.NotNull(Field.Get<Collider>(pirate, "_pickUpCollider"));
        Assert.Same(pirate, GameInfo.GetSpawnable("behold.pirates.pirate"));
        Assert.True(pirate.ExcludeFromJournal);
        Assert.Equal(PirateCollectibleSupport.PirateWorth, pirate.DefaultWorth);
        Assert.NotNull(pirate.GetComponent<PirateCreatureProxy>());
        // Inactive and absent from ItemManager.Items: the template is a prefab, not an item in
        // play.
        Assert.False(pirate.gameObject.activeSelf);
        Assert.DoesNotContain(pirate, ItemManager.Items.Values);

        // Registering again keeps the first template.
        PirateCollectibleSupport.RegisterPirateItem();
        Assert.True(ItemFishRegistry.TryGetItem("behold.pirates.pirate", out Item again));
        Assert.Same(pirate, again);
        ushort collection = ItemFishRegistry.GetDerivedNetworkCollectionId("behold.pirates.pirate");
        Assert.Same(pirate.NetworkObject, InstanceFinder.NetworkManager.RuntimeSpawnablePrefabs[collection].GetObject(true, 0));
    }
}
