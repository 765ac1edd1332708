// Stand-in for the game's server saves: world items and players' items as JSON under Saves/<server id>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SaveManager : MonoBehaviour
{
    [Serializable]
    public class ServerSaveObject
    {
        public List<WorldItemSave> WorldItems = new List<WorldItemSave>();
        public List<PlayerSaveObject> Players = new List<PlayerSaveObject>();
    }

    // A world item by spawn name and pose; creatures are saved only dead.
    [Serializable]
    public class WorldItemSave
    {
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    [Serializable]
    public class PlayerSaveObject
    {
        public ulong PlayerId;
        public string HeldItem;
        public List<SlotSave> Slots = new List<SlotSave>();
    }

    [Serializable]
    public class SlotSave
    {
        public byte Slot;
        public string Name;
    }

    public static SaveManager Instance { get; private set; }
    // The selected server's save file, null when none is selected.
    public static string CurrentServerPath { get; private set; }

    private ServerSaveObject _save;

    private void Awake()
    {
        Instance = this;
        CurrentServerPath = null;
    }

    private static string GetServerPath(string serverId) =>
        Path.Combine(Application.persistentDataPath, "Saves", serverId + ".json");

    public void SelectServer(string serverId)
    {
        CurrentServerPath = GetServerPath(serverId);
        _save = null;
    }

    public void CreateServer(string serverId)
    {
        CurrentServerPath = GetServerPath(serverId);
        _save = new ServerSaveObject();
        Write();
    }

    public void DeleteServer()
    {
        if (CurrentServerPath != null && File.Exists(CurrentServerPath))
            File.Delete(CurrentServerPath);
        CurrentServerPath = null;
        _save = null;
    }

    // Saves the world items and every present player (absent players keep their saved items).
    public void SaveServer()
    {
        if (CurrentServerPath == null)
            return;
        _save ??= Read() ?? new ServerSaveObject();
        _save.WorldItems.Clear();
        var saved = new HashSet<Item>();
        foreach (Item item in ItemManager.Items.Values)
        {
            if (item && saved.Add(item) && CanSaveWorldItem(item))
            {
                _save.WorldItems.Add(new WorldItemSave
                {
                    Name = item.SpawnName,
                    Position = item.transform.position,
                    Rotation = item.transform.rotation
                });
            }
        }
        foreach (Player player in PlayerManager.Players)
        {
            if (player)
                SavePlayer(player, player.Holding.HeldItem, player.Inventory._items);
        }
        Write();
    }

    public void SavePlayer(Player player, Item heldItem, Dictionary<byte, Item> slotToItem)
    {
        _save ??= Read() ?? new ServerSaveObject();
        var entry = new PlayerSaveObject { PlayerId = player.PlayerId, HeldItem = heldItem ? heldItem.SpawnName : null };
        foreach (KeyValuePair<byte, Item> pair in slotToItem ?? new Dictionary<byte, Item>())
        {
            if (pair.Value && !string.IsNullOrEmpty(pair.Value.SpawnName))
                entry.Slots.Add(new SlotSave { Slot = pair.Key, Name = pair.Value.SpawnName });
        }
        _save.Players.RemoveAll(other => other.PlayerId == entry.PlayerId);
        _save.Players.Add(entry);
    }

    // Loose, spawned catalog items; living creatures are not kept.
    public bool CanSaveWorldItem(Item item) =>
        item && item.IsSpawned && !item.Holder && !item.IsInInventory && !string.IsNullOrEmpty(item.SpawnName) &&
        !(item is Creature creature && !creature.IsDead);

    public void LoadServer()
    {
        ServerSaveObject save = Read();
        if (save == null)
            return;
        _save = save;
        StartCoroutine(LoadWorldItemsRoutine(save));
        foreach (Player player in PlayerManager.Players)
        {
            if (player)
                player.Inventory.LoadFromSave(save.Players.Find(entry => entry.PlayerId == player.PlayerId));
        }
    }

    // Spawns one saved world item per frame.
    public IEnumerator LoadWorldItemsRoutine(ServerSaveObject saveToLoad)
    {
        foreach (WorldItemSave saved in new List<WorldItemSave>(saveToLoad.WorldItems))
        {
            yield return null;
            Item prefab = GameInfo.GetSpawnable(saved.Name);
            if (!prefab)
                continue;
            Item item = Instantiate(prefab, saved.Position, saved.Rotation);
            if (item is Creature creature)
                creature._hp.Value = 0;
            Server.Instance.Spawn(item.gameObject);
        }
    }

    private ServerSaveObject Read() =>
        CurrentServerPath != null && File.Exists(CurrentServerPath)
            ? JsonUtility.FromJson<ServerSaveObject>(File.ReadAllText(CurrentServerPath))
            : null;

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CurrentServerPath));
        File.WriteAllText(CurrentServerPath, JsonUtility.ToJson(_save ?? new ServerSaveObject(), true));
    }
}
