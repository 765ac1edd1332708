using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Behold.Pirates
{
    /// <summary>
    /// Saves the plug-in's custom items (those with a registry key) beside the current server's
    /// save, keeps them out of the vanilla save and brings them back after the vanilla load.
    /// </summary>
    internal static class CustomItemSaveSupport
    {
        [Serializable]
        public sealed class SavedItem
        {
            public string Key;
            public Vector3 Position;
            public Quaternion Rotation;
            public int Variant;
            public PirateAppearanceSaveData Appearance;
            public Vector3[] PosePositions;
            public Quaternion[] PoseRotations;
        }

        [Serializable]
        public sealed class SavedPlayer
        {
            public ulong PlayerId;
            public SavedItem Held;
            public List<int> Slots = new List<int>();
            public List<SavedItem> SlotItems = new List<SavedItem>();
        }

        [Serializable]
        public sealed class SavedServer
        {
            public List<SavedItem> WorldItems = new List<SavedItem>();
            public List<SavedPlayer> Players = new List<SavedPlayer>();
        }

        /// <summary>
        /// The selected server's custom data; players captured during a save are kept here until
        /// the server save writes them.
        /// </summary>
        private static SavedServer _server = new SavedServer();

        public static bool TryGetSaveKey(Item item, out string key)
        {
            return ItemFishRegistry.TryGetKey(item, out key);
        }

        public static void SaveCurrentServer()
        {
            string path = GetSavePath();
            if (path == null)
                return;

            HashSet<Item> items = new HashSet<Item>(ItemManager.Items.Values);
            PirateCollectibleSupport.AddTrackedItems(items);
            _server.WorldItems.Clear();
            foreach (Item item in items)
            {
                // Held and stored items are saved with their player, and living crew proxies
                // come back with their boat, not from the save.
                if (!item.IsSpawned || !TryGetSaveKey(item, out string key) || item.HasPlayerHolder || item.IsInInventory ||
                    PirateCollectibleSupport.IsPirateProxy(item) && !PirateCollectibleSupport.IsPirateCorpse(item))
                {
                    continue;
                }
                _server.WorldItems.Add(Capture(item, key));
            }

            try
            {
                File.WriteAllText(path, JsonUtility.ToJson(_server, true));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Could not save custom items to " + path + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Custom held and slot items are kept aside for the custom save and taken out of what the
        /// vanilla player save writes; the player's own inventory is left as it is.
        /// </summary>
        public static void CapturePlayer(Player player, Item heldItem, Dictionary<byte, Item> slotToItem,
            ref Item held, ref Dictionary<byte, Item> slots)
        {
            if (!player)
                return;

            SavedPlayer saved = new SavedPlayer { PlayerId = player.PlayerId };
            if (TryGetSaveKey(heldItem, out string heldKey))
            {
                saved.Held = Capture(heldItem, heldKey);
                held = null;
            }
            if (slotToItem != null)
            {
                foreach (KeyValuePair<byte, Item> slot in slotToItem)
                {
                    if (!TryGetSaveKey(slot.Value, out string key))
                        continue;
                    if (ReferenceEquals(slots, slotToItem))
                        slots = new Dictionary<byte, Item>(slotToItem);
                    slots.Remove(slot.Key);
                    saved.Slots.Add(slot.Key);
                    saved.SlotItems.Add(Capture(slot.Value, key));
                }
            }
            _server.Players.RemoveAll(entry => entry.PlayerId == saved.PlayerId);
            _server.Players.Add(saved);
        }

        public static void SelectServer()
        {
            string path = GetSavePath();
            _server = new SavedServer();
            if (path == null || !File.Exists(path))
                return;
            try
            {
                _server = JsonUtility.FromJson<SavedServer>(File.ReadAllText(path)) ?? new SavedServer();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Could not read custom items from " + path + ": " + exception.Message);
            }
        }

        /// <summary>
        /// A new server starts without custom items, even where an old file had its name.
        /// </summary>
        public static void CreateServer()
        {
            DeleteCurrentServer();
        }

        public static void DeleteCurrentServer()
        {
            _server = new SavedServer();
            string path = GetSavePath();
            if (path != null && File.Exists(path))
                File.Delete(path);
        }

        public static void RestorePlayer(PlayerInventory inventory)
        {
            Player player = inventory ? inventory.GetComponentInParent<Player>() : null;
            if (!player || !Server.Instance || !Server.Instance.IsServerInitialized)
                return;

            SavedPlayer saved = _server.Players.Find(entry => entry.PlayerId == player.PlayerId);
            if (saved == null)
                return;
            // Given back once; the next player save captures them again.
            _server.Players.Remove(saved);
            for (int index = 0; index < saved.SlotItems.Count && index < saved.Slots.Count; index++)
            {
                Item item = Spawn(saved.SlotItems[index]);
                if (item)
                    inventory.AddItem(item, (byte)saved.Slots[index]);
            }
            Item heldItem = Spawn(saved.Held);
            if (heldItem)
                player.Holding.HoldItem(heldItem);
        }

        public static IEnumerator AppendWorldRestore(IEnumerator routine, SaveManager.ServerSaveObject saveToLoad)
        {
            while (routine.MoveNext())
                yield return routine.Current;

            foreach (SavedItem saved in _server.WorldItems)
                Spawn(saved);
        }

        private static SavedItem Capture(Item item, string key)
        {
            PirateCollectibleSupport.CaptureRagdollPose(item, out Vector3[] positions, out Quaternion[] rotations);
            return new SavedItem
            {
                Key = key,
                Position = item.transform.position,
                Rotation = item.transform.rotation,
                Variant = PirateCollectibleSupport.GetSaveVariant(item),
                Appearance = PirateCollectibleSupport.CaptureAppearance(item),
                PosePositions = positions,
                PoseRotations = rotations
            };
        }

        private static Item Spawn(SavedItem saved)
        {
            if (saved == null || string.IsNullOrEmpty(saved.Key))
                return null;
            if (!ItemFishRegistry.TryGetItem(saved.Key, out Item prefab))
            {
                Plugin.Log.LogWarning("Saved custom item '" + saved.Key + "' is no longer registered.");
                return null;
            }

            Item item = UnityEngine.Object.Instantiate(prefab, saved.Position, saved.Rotation);
            bool corpse = saved.Key == PirateCollectibleSupport.PirateItemKey && item is Creature;
            if (corpse)
            {
                // A dead proxy starts as a restored corpse; its figure is built from the saved look
                // and pose before it spawns.
                ((Creature)item)._hp.Value = 0;
                PirateCollectibleSupport.PrepareRestoredCorpse(item, saved.Variant, saved.PosePositions,
                    saved.PoseRotations, saved.Appearance);
            }
            Server.Instance.Spawn(item.gameObject);
            // Starting on the client seeds the corpse with its object id; the saved seed is put back.
            if (corpse)
                PirateCollectibleSupport.PrepareRestoredCorpse(item, saved.Variant);
            return item;
        }

        private static string GetSavePath()
        {
            string serverPath = SaveManager.CurrentServerPath;
            return string.IsNullOrEmpty(serverPath) ? null : Path.ChangeExtension(serverPath, ".pirates.json");
        }
    }
}
