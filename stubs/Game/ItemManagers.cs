// Stand-in for the game's item roster and floating, living creatures, and the catalog of items, creatures and baits.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemManager : MonoBehaviour
{
    // Drag of the water on floating bodies, per second.
    private const float WaterDrag = 1.5f;

    // Every live item, under its own transform and its colliders' transforms.
    public static Dictionary<Transform, Item> Items = new Dictionary<Transform, Item>();
    private static readonly HashSet<Item> Floated = new HashSet<Item>();

    private void Awake() => Items.Clear();

    private void FixedUpdate() => FloatItems();

    public static void Add(Item item, Collider pickUpCollider, Collider[] worldColliders)
    {
        if (!item)
            return;
        Items[item.transform] = item;
        if (pickUpCollider)
            Items[pickUpCollider.transform] = item;
        foreach (Collider collider in worldColliders ?? Array.Empty<Collider>())
        {
            if (collider)
                Items[collider.transform] = item;
        }
    }

    public static void Remove(Item item, Collider pickUpCollider, Collider[] worldColliders)
    {
        RemoveKey(item ? item.transform : null, item);
        RemoveKey(pickUpCollider ? pickUpCollider.transform : null, item);
        foreach (Collider collider in worldColliders ?? Array.Empty<Collider>())
            RemoveKey(collider ? collider.transform : null, item);
    }

    private static void RemoveKey(Transform key, Item item)
    {
        if (key is not null && Items.TryGetValue(key, out Item found) && ReferenceEquals(found, item))
            Items.Remove(key);
    }

    // Drops every entry of a destroyed item.
    internal static void Forget(Item item)
    {
        var keys = new List<Transform>();
        foreach (KeyValuePair<Transform, Item> pair in Items)
        {
            if (ReferenceEquals(pair.Value, item))
                keys.Add(pair.Key);
        }
        foreach (Transform key in keys)
            Items.Remove(key);
    }

    public static Item Get(Collider col) =>
        col && Items.TryGetValue(col.transform, out Item item) && item ? item : null;

    public static Item Get(Transform tran) =>
        tran && Items.TryGetValue(tran, out Item item) && item ? item : null;

    // The island's world items go with it; held and stored items stay.
    public static void OnIslandUnloaded()
    {
        var unloaded = new HashSet<Item>();
        foreach (Item item in Items.Values)
        {
            if (item && !item.HasPlayerHolder && !item.IsInInventory)
                unloaded.Add(item);
        }
        foreach (Item item in unloaded)
        {
            Forget(item);
            if (item.IsServerInitialized && Server.Instance)
                Server.Instance.Despawn(item.gameObject);
            else
                Destroy(item.gameObject);
        }
    }

    // Loose items in the water float at their float points; creatures swim by themselves and are left out.
    public static void FloatItems()
    {
        Floated.Clear();
        foreach (Item item in Items.Values)
        {
            if (!item || !Floated.Add(item) || item.Creature || item.HasPlayerHolder || item.IsInInventory)
                continue;
            Rigidbody rig = item.Rig;
            if (!rig || rig.isKinematic || !item.gameObject.activeInHierarchy)
                continue;
            if (item._floatInfos == null || item._floatInfos.Length == 0)
            {
                Float(rig, rig.worldCenterOfMass, item._buoyancy);
                continue;
            }
            foreach (FloatInfo info in item._floatInfos)
            {
                Rigidbody body = info != null && info.Rig && info.Rig.transform.IsChildOf(item.transform) ? info.Rig : rig;
                Float(body, info != null && info._customPoint ? info._customPoint.position : body.worldCenterOfMass, item._buoyancy);
            }
        }
    }

    // Lift grows with depth up to one metre; the buoyancy is an upward acceleration.
    private static void Float(Rigidbody body, Vector3 point, float buoyancy)
    {
        float depth = WaterManager.GetWaterHeight(point) - point.y;
        if (depth <= 0f || body.isKinematic)
            return;
        body.AddForceAtPosition(Vector3.up * (buoyancy * Mathf.Clamp01(depth) * body.mass), point, ForceMode.Force);
        body.AddForce(-body.linearVelocity * (WaterDrag * body.mass), ForceMode.Force);
    }
}

public class CreatureManager : MonoBehaviour
{
    public static readonly List<Creature> AliveCreatures = new List<Creature>();

    private void Awake() => AliveCreatures.Clear();

    public static void AddAliveCreature(Creature creature)
    {
        if (creature && !AliveCreatures.Contains(creature))
            AliveCreatures.Add(creature);
    }

    internal static void RemoveAliveCreature(Creature creature) => AliveCreatures.Remove(creature);

    // Living creatures swim: in the water they hold their depth against gravity.
    private void FixedUpdate()
    {
        AliveCreatures.RemoveAll(creature => !creature);
        foreach (Creature creature in AliveCreatures)
        {
            Rigidbody rig = creature.Rig;
            if (!rig || rig.isKinematic || creature.HasPlayerHolder || !WaterManager.IsUnderWater(rig.worldCenterOfMass))
                continue;
            rig.AddForce(Vector3.up * 9.81f - rig.linearVelocity * 2f, ForceMode.Acceleration);
        }
    }
}

public class GameInfo : MonoBehaviour
{
    public const int TickMulti = 2;
    public const float PlayerKillForce = 12f;

    private static GameInfo _instance;
    private static Dictionary<string, Item> _nameToSpawnable = new Dictionary<string, Item>();
    private static List<Creature> _allCreatures = new List<Creature>();

    internal Player _playerPrefab;
    internal DeadPlayer _deadPlayerPrefab;
    internal BaitInfo[] _baits = Array.Empty<BaitInfo>();

    public static BaitInfo[] AllBaits { get; private set; } = Array.Empty<BaitInfo>();
    public static Player PlayerPrefab => _instance ? _instance._playerPrefab : null;
    public static DeadPlayer DeadPlayerPrefab => _instance ? _instance._deadPlayerPrefab : null;
    public static int LevelLayer => LayerMask.GetMask("Level");
    public static int NpcLayer => LayerMask.GetMask("NPC");
    public static int ItemPartLayer => LayerMask.GetMask("ItemPart");
    public static int AllCreatureCount => _allCreatures.Count;

    // Builds the catalog from the item resources: spawn names are the lowercased names without spaces.
    private void Awake()
    {
        _instance = this;
        _nameToSpawnable = new Dictionary<string, Item>();
        _allCreatures = new List<Creature>();
        Item[] items = Resources.LoadAll<Item>("Items");
        for (int index = 0; index < items.Length; index++)
        {
            Item item = items[index];
            string key = ToSpawnName(item.name);
            item._spawnName = key;
            item.SetID(index + 1);
            _nameToSpawnable[key] = item;
            if (item is Creature creature && !creature.ExcludeFromJournal)
                _allCreatures.Add(creature);
        }
        // The journal lists ordinary creatures before bosses, each by worth.
        _allCreatures.Sort((left, right) =>
        {
            int boss = (left.BossType != CreatureBossType.None).CompareTo(right.BossType != CreatureBossType.None);
            return boss != 0 ? boss : left.DefaultWorth.CompareTo(right.DefaultWorth);
        });
        AllBaits = _baits;
    }

    private static string ToSpawnName(string name) => name.Replace(" ", string.Empty).ToLowerInvariant();

    public static Item GetSpawnable(string name) =>
        !string.IsNullOrEmpty(name) && _nameToSpawnable.TryGetValue(ToSpawnName(name), out Item item) ? item : null;

    public static Creature GetCreature(int index) => _allCreatures[index];
}

// A bait and the weighted catches it draws.
public class BaitInfo : ScriptableObject
{
    internal List<ItemInfoWeight> _itemWeights = new List<ItemInfoWeight>();
}

[Serializable]
public class ItemInfoWeight
{
    public Fishable fishable;
    internal float _weight;
}

// Something that can be caught: the item it spawns.
public class Fishable : ScriptableObject
{
    internal Item _itemToSpawn;
}
