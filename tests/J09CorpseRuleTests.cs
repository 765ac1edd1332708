using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

/// <summary>
/// J9: the game's rules bent for pirate corpses and living crew proxies.
/// </summary>
[Collection("game")]
public sealed class J09CorpseRuleTests : IDisposable
{
    private readonly Host _host;

    public J09CorpseRuleTests(Host host) => _host = host;

    public void Dispose() => PirateScenes.Restore(_host);

    private static Player Player => Player.LocalPlayer;

    [Fact]
    public void ACarriedCorpseShowsNoItemInfoAndIsDroppedNotStoredWhenASlotIsPicked()
    {
        Creature corpse = PirateScenes.Corpse(_host);

        Player.Holding.HoldItem(corpse);
        Assert.Same(corpse, Player.Holding.HeldItem);
        Assert.False(ItemUI.Instance.IsShown);

        Player.Inventory.LocalTrySelectSlot(0);

        Assert.False(corpse.HasPlayerHolder);
        Assert.False(corpse.IsInInventory);
        Assert.DoesNotContain(corpse, Player.Inventory._items.Values);
    }

    [Fact]
    public void NoInventoryEntryStoresACorpse()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        PlayerInventory inventory = Player.Inventory;

        Assert.False(inventory.AddItem(corpse, 0));
        Assert.False(inventory.ServerTryStoreHeldItem(corpse));
        corpse.PutInInventory(Player);
        Assert.False(corpse.IsInInventory);
        Assert.True(corpse.gameObject.activeSelf);

        Player.Holding.HoldItem(corpse);
        inventory.ResolveHeldItemReplacement(corpse);
        Assert.False(corpse.HasPlayerHolder);
        Assert.False(corpse.IsInInventory);
        Assert.DoesNotContain(inventory._items.Values, item => item);
    }

    [Fact]
    public void CorpsesNeverCollideWithPlayersButLivingCrewKeepTheirSetting()
    {
        PirateScenes.Calm(_host);
        Boat boat = PirateScenes.WaitForPirate();
        Creature living = PirateScenes.Shooter(boat).BoundCreature;
        Creature corpse = PirateScenes.Kill(PirateScenes.Helmsman(boat));

        corpse.UpdateLayer();
        living.UpdateLayer();

        Assert.True(Field.Get<bool>(corpse, "_disablePlayerColOnGround"));
        Assert.All(Field.Get<Collider[]>(corpse, "_worldColliders"),
            collider => Assert.Equal(LayerMask.NameToLayer("ItemPart"), collider.gameObject.layer));
        Assert.False(Field.Get<bool>(living, "_disablePlayerColOnGround"));
    }

    [Fact]
    public void AHoveredCorpseGivesWayToTheSelectedBoatsSteeringButNotToOtherInteractables()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        Assert.Same(GameWorld.PlayerBoat, BoatManager.Boat);
        Interactable steering = Field.Get<BoatInteractable>(GameWorld.PlayerBoat, "_boatInteractable");
        Assert.True(steering.IsInteractable);
        // The player looks along +X at their boat's helm from 2.5 m, the corpse standing between.
        Vector3 helm = steering.transform.position;
        Transform camera = Player.CamObject;
        camera.SetPositionAndRotation(helm - new Vector3(2.5f, 0f, 0f), Quaternion.LookRotation(Vector3.right));
        PirateScenes.Place(corpse, helm - new Vector3(1.2f, 0.95f, 0f), Quaternion.identity);

        // The corpse alone in view is hovered; then the helm comes into view behind it.
        Vector3 away = steering.transform.position;
        steering.transform.position += Vector3.up * 10f;
        Player.Holding.ScanForInteractable();
        Assert.True(corpse.IsHovered);
        steering.transform.position = away;
        Player.Holding.ScanForInteractable();
        Assert.False(corpse.IsHovered);
        Assert.True(steering.IsHovered);

        // Any other interactable behind it doesn't take the corpse's place.
        steering.transform.position += Vector3.up * 10f;
        Player.Holding.ScanForInteractable();
        GameObject lever = new GameObject("Lever");
        lever.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.5f);
        Interactable other = lever.AddComponent<Interactable>();
        lever.transform.position = away;
        Player.Holding.ScanForInteractable();
        steering.transform.position = away;
        UnityEngine.Object.DestroyImmediate(lever);

        Assert.True(corpse.IsHovered);
        Assert.False(other.IsHovered);
    }

    [Fact]
    public void CorpsesFloatAsPlainItemsAndKeepTheirCreature()
    {
        Creature corpse = PirateScenes.Corpse(_host);
        PirateScenes.Place(corpse, new Vector3(0f, -3f, 530f), Quaternion.identity);
        corpse.RigidbodySync.SetKinematic(false);

        EngineLoop.Frame();

        Assert.All(corpse.RigidbodySync.ExtraHinges, body => Assert.True(body.linearVelocity.y > 0f, body.name + " sinks"));
        Assert.Same(corpse, corpse.Creature);
    }

    [Fact]
    public void LivingCrewProxiesAreNoAliveCreaturesSurviveIslandUnloadAndAnswerForTheirFigures()
    {
        PirateScenes.Calm(_host);
        PirateCrewHealth[] crew = PirateScenes.Crew(PirateScenes.WaitForPirate());
        Assert.All(crew, member => Assert.DoesNotContain(member.BoundCreature, CreatureManager.AliveCreatures));

        ItemManager.OnIslandUnloaded();
        EngineLoop.Frame();
        Assert.All(crew, member =>
        {
            Assert.True(member.BoundCreature && member.BoundCreature.IsSpawned);
            Assert.Same(member.BoundCreature, ItemManager.Get(member.Hitbox));
        });

        // Parts of a figure that no item owns stand for its creature.
        PirateCrewHealth pirate = crew[0];
        Collider part = pirate.transform.GetChild(0).gameObject.AddComponent<BoxCollider>();
        part.isTrigger = true;
        Assert.Same(pirate.BoundCreature, ItemManager.Get(part));
        Assert.Same(pirate.BoundCreature, ItemManager.Get(pirate.transform));
        UnityEngine.Object.DestroyImmediate(part);
    }
}
