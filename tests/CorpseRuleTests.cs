/*
 * Checks the exceptions the pirate code makes to the game's rules for pirate corpses and crew
 * proxies. Corpses can be held but not stored, don't collide with players, yield the hover only to
 * the player's own boat's helm, and float while keeping their creature. Living proxies stay out of
 * the alive list and map their colliders to their creature.
 */
using UnityEngine;
using Xunit;
using static Behold.Pirates.Tests.PirateScenes;

namespace Behold.Pirates.Tests;

// The game's rules bent for pirate corpses and living crew proxies.
[Collection("game")]
public sealed class CorpseRuleTests(Host host) : PirateTest(host)
{
    private static Player Player => Player.LocalPlayer;

    [Fact]
    public void ACarriedCorpseShowsNoItemInfoAndIsDroppedNotStoredWhenASlotIsPicked()
    {
        Creature corpse = Corpse(Host);

        Player.Holding.HoldItem(corpse);
        Assert.Same(corpse, Player.Holding.HeldItem);
        Assert.False(ItemUI.Instance.IsShown);
        // Picking slot 0 while holding the corpse drops it rather than putting it in the
        // inventory.
        Player.Inventory.LocalTrySelectSlot(0);

        Assert.False(corpse.HasPlayerHolder || corpse.IsInInventory);
        Assert.DoesNotContain(corpse, Player.Inventory._items.Values);
    }

    [Fact]
    public void NoInventoryEntryStoresACorpse()
    {
        Creature corpse = Corpse(Host);
        PlayerInventory inventory = Player.Inventory;

        // Every way into the inventory is refused: adding, storing the held item, and
        // PutInInventory, which also leaves the corpse active.
        Assert.False(inventory.AddItem(corpse, 0));
        Assert.False(inventory.ServerTryStoreHeldItem(corpse));
        corpse.PutInInventory(Player);
        Assert.False(corpse.IsInInventory);
        Assert.True(corpse.gameObject.activeSelf);
        Player.Holding.HoldItem(corpse);
        // Replacing the held corpse drops it, and afterwards no inventory entry holds a live
        // object.
        inventory.ResolveHeldItemReplacement(corpse);

        Assert.False(corpse.HasPlayerHolder || corpse.IsInInventory);
        Assert.DoesNotContain(inventory._items.Values, item => item);
    }

    [Fact]
    public void CorpsesNeverCollideWithPlayers()
    {
        Creature corpse = Corpse(Host);

        corpse.UpdateLayer();

        // After UpdateLayer the corpse keeps player collision off on the ground, and all its world
        // colliders sit on the ItemPart layer.
        Assert.True(Field.Get<bool>(corpse, "_disablePlayerColOnGround"));
        Assert.All(Field.Get<Collider[]>(corpse, "_worldColliders"),
            collider => Assert.Equal(LayerMask.NameToLayer("ItemPart"), collider.gameObject.layer));
    }

    [Fact]
    public void AHoveredCorpseGivesWayToTheSelectedBoatsSteeringButNotToOtherInteractables()
    {
        Creature corpse = Corpse(Host);
        Interactable steering = Field.Get<BoatInteractable>(GameWorld.PlayerBoat, "_boatInteractable");
        Assert.True(steering.IsInteractable && BoatManager.Boat == GameWorld.PlayerBoat);
        // The player looks along +X at a spot 2.5 m off, the corpse standing between; the spot is
        // taken by the own helm, then by nothing, then by another interactable.
        Vector3 spot = steering.transform.position, aside = spot + Vector3.up * 10f;
        Player.CamObject.SetPositionAndRotation(spot - new Vector3(2.5f, 0f, 0f), Quaternion.LookRotation(Vector3.right));
        // The corpse stands 1.2 m short of the spot and 0.95 m lower, nearer the camera than
        // anything placed at the spot.
        corpse.RigidbodySync.TeleportToPosRot(spot - new Vector3(1.2f, 0.95f, 0f), Quaternion.identity);
        GameObject lever = new GameObject("Lever");
        lever.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.5f);
        Interactable other = lever.AddComponent<Interactable>();
        void Scan(Interactable behind)
        {
            steering.transform.position = behind == steering ? spot : aside;
            lever.transform.position = behind == other ? spot : aside;
            Player.Holding.ScanForInteractable();
        }

        Scan(null);
        Assert.True(corpse.IsHovered);
        Scan(steering);
        // With the player's own helm behind the corpse, the helm wins the hover; with the lever
        // behind it, the corpse keeps the hover.
        Assert.False(corpse.IsHovered);
        Assert.True(steering.IsHovered);
        Scan(null);
        Scan(other);
        Assert.True(corpse.IsHovered);
        Assert.False(other.IsHovered);

        // Puts the helm back and removes the lever, since the host is shared with later tests.
        steering.transform.position = spot;
        UnityEngine.Object.DestroyImmediate(lever);
    }

    [Fact]
    public void CorpsesFloatAsPlainItemsAndKeepTheirCreature()
    {
        Creature corpse = Corpse(Host);
        corpse.RigidbodySync.TeleportToPosRot(new Vector3(0f, -3f, 530f), Quaternion.identity);
        // Placed non-kinematic at y -3, every extra hinge body is moving up after one frame.
        corpse.RigidbodySync.SetKinematic(false);

        EngineLoop.Frame();

        Assert.All(corpse.RigidbodySync.ExtraHinges, body => Assert.True(body.linearVelocity.y > 0f, body.name + " sinks"));
        Assert.Same(corpse, corpse.Creature);
    }

    [Fact]
    public void LivingCrewProxiesAreNoAliveCreaturesSurviveIslandUnloadAndAnswerForTheirFigures()
    {
        Calm(Host);
        PirateCrewHealth[] crew = Crew(WaitForPirate());
        Assert.All(crew, member => Assert.DoesNotContain(member.BoundCreature, CreatureManager.AliveCreatures));

        // After an island unload, each crew creature is still spawned and still answers for its
        // hitbox.
        ItemManager.OnIslandUnloaded();
        EngineLoop.Frame();
        Assert.All(crew, member =>
        {
            Assert.True(member.BoundCreature && member.BoundCreature.IsSpawned);
            Assert.Same(member.BoundCreature, ItemManager.Get(member.Hitbox));
        });

        // Parts of a figure that no item owns stand for its creature.
        Collider part = crew[0].transform.GetChild(0).gameObject.AddComponent<BoxCollider>();
        // A trigger collider added to the figure's first child, owned by no item, resolves to the
        // crew member's creature, and so does the figure's transform.
        part.isTrigger = true;
        Assert.Same(crew[0].BoundCreature, ItemManager.Get(part));
        Assert.Same(crew[0].BoundCreature, ItemManager.Get(crew[0].transform));
        UnityEngine.Object.DestroyImmediate(part);
    }
}
