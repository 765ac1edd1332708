// Stand-in for the game's player inventory slots and item holding (what the player holds and looks at).
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerInventory : MonoBehaviour
{
    public const byte SlotCount = 4;

    public Dictionary<byte, Item> _items = new Dictionary<byte, Item>();
    private Player _player;

    private void Awake() => _player = GetComponentInParent<Player>(true);

    public bool AddItem(Item item, byte slot)
    {
        if (!item || slot >= SlotCount || _items.TryGetValue(slot, out Item taken) && taken)
            return false;
        _items[slot] = item;
        item.PutInInventory(_player);
        return true;
    }

    // The held item goes back into the inventory and the slot's item comes into the hands.
    public void LocalTrySelectSlot(byte slot)
    {
        Item held = _player.Holding.HeldItem;
        if (held)
            ResolveHeldItemReplacement(held);
        if (_items.TryGetValue(slot, out Item item) && item)
            _player.Holding.HoldItem(item);
    }

    // An item pushed out of the hands is stored, or dropped when the inventory is full.
    public void ResolveHeldItemReplacement(Item item)
    {
        if (!ServerTryStoreHeldItem(item))
            item.Drop(false, default, default);
    }

    public bool ServerTryStoreHeldItem(Item item)
    {
        for (byte slot = 0; slot < SlotCount; slot++)
        {
            if (!_items.TryGetValue(slot, out Item taken) || !taken)
                return AddItem(item, slot);
        }
        return false;
    }

    internal void Forget(Item item)
    {
        foreach (KeyValuePair<byte, Item> pair in _items)
        {
            if (ReferenceEquals(pair.Value, item))
            {
                _items.Remove(pair.Key);
                return;
            }
        }
    }

    // Spawns the saved items into their slots and hands.
    public void LoadFromSave(SaveManager.PlayerSaveObject save)
    {
        if (save == null)
            return;
        foreach (SaveManager.SlotSave slot in save.Slots)
        {
            Item item = SpawnSaved(slot.Name);
            if (item && !AddItem(item, slot.Slot))
                item.Drop(false, default, default);
        }
        Item held = SpawnSaved(save.HeldItem);
        if (held)
            _player.Holding.HoldItem(held);
    }

    private Item SpawnSaved(string spawnName)
    {
        Item prefab = GameInfo.GetSpawnable(spawnName);
        if (!prefab)
            return null;
        Item item = Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity);
        Server.Instance.Spawn(item.gameObject);
        return item;
    }
}

public class PlayerHolding : MonoBehaviour
{
    private const float Reach = 3f;

    private Player _player;
    private Item _grabbableItem;
    private Interactable _interactable;

    public Item HeldItem { get; internal set; }

    private void Awake() => _player = GetComponentInParent<Player>(true);

    public void HoldItem(Item item)
    {
        if (!item || item == HeldItem)
            return;
        if (HeldItem)
            _player.Inventory.ResolveHeldItemReplacement(HeldItem);
        _player.Inventory.Forget(item);
        item.SetHolder(_player);
        HeldItem = item;
        if (_player == Player.LocalPlayer && ItemUI.Instance)
            ItemUI.Instance.ShowSpecificItemInfo(item);
    }

    private void Update()
    {
        if (_player && _player == Player.LocalPlayer)
            ScanForInteractable();
    }

    // The held item rides in front of the camera at its held pose.
    private void LateUpdate()
    {
        Transform cam = _player ? _player.CamObject : null;
        if (!HeldItem || !cam)
            return;
        HeldItem.transform.SetPositionAndRotation(cam.TransformPoint(HeldItem.HeldPos),
            cam.rotation * Quaternion.Euler(HeldItem.HeldRot));
    }

    // Looks along the camera: the hovered item stays hovered while under the crosshair; otherwise an
    // interactable in reach wins over a loose item.
    public void ScanForInteractable()
    {
        Transform cam = _player ? _player.CamObject : null;
        if (!cam)
            return;
        RaycastHit[] hits = Physics.RaycastAll(new Ray(cam.position, cam.forward), Reach, ~LayerMask.GetMask("Player"),
            QueryTriggerInteraction.Collide);
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        Item item = null;
        Interactable interactable = null;
        foreach (RaycastHit hit in hits)
        {
            Item hitItem = ItemManager.Get(hit.collider);
            if (hitItem && hitItem == _grabbableItem)
                return;
            if (!item && hitItem && !hitItem.Holder && hitItem != HeldItem)
                item = hitItem;
            Interactable found = hit.collider.GetComponentInParent<Interactable>();
            if (!interactable && found && found.IsInteractable)
                interactable = found;
        }
        if (interactable)
            item = null;
        if (_grabbableItem != item)
        {
            if (_grabbableItem)
                _grabbableItem.UnHover();
            _grabbableItem = item;
            if (item)
                item.Hover();
        }
        if (_interactable != interactable)
        {
            if (_interactable)
                _interactable.UnHover();
            _interactable = interactable;
            if (interactable)
                interactable.Hover();
        }
    }
}
