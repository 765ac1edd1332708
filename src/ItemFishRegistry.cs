/*
 * Registers custom item and creature prefabs under normalized keys so that the game's spawn
 * lookup, creature list, bait catch tables and FishNet prefab collections can all find them. A
 * registration first runs every check that can throw, then tags the prefab with a key component
 * and stores it. It is then applied at once to the game catalog, if ready, and to every live
 * NetworkManager. ApplyGameCatalog and ApplyNetworkManager replay all stored registrations onto
 * targets that appear later, logging failures instead of throwing. Game internals are reached
 * through private fields fetched by reflection on first use.
 */
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Behold.Pirates
{
    /// <summary>
    /// Carries the normalized registry key on a registered prefab, so TryGetKey can map any Item
    /// back to its registration.
    /// </summary>
    internal sealed class RegisteredItemIdentity : MonoBehaviour
    {
        /// <summary>
        /// Serialized so that copies made from the prefab carry the same key.
        /// </summary>
        [SerializeField]
        private string _key = string.Empty;

        public string Key => _key;

        public void Initialize(string key)
        {
            _key = key;
        }
    }

    public static class ItemFishRegistry
    {
        /// <summary>
        /// Each handle is resolved once when the class is first used; RequireField throws if a
        /// field name is absent, so the whole registry fails to initialize instead of failing later
        /// mid-registration.
        /// </summary>
        private static readonly FieldInfo GameInfoInstanceField = RequireField(typeof(GameInfo), "_instance");
        private static readonly FieldInfo NameToSpawnableField = RequireField(typeof(GameInfo), "_nameToSpawnable");
        private static readonly FieldInfo AllCreaturesField = RequireField(typeof(GameInfo), "_allCreatures");
        private static readonly FieldInfo FishableItemField = RequireField(typeof(Fishable), "_itemToSpawn");
        private static readonly FieldInfo BaitItemWeightsField = RequireField(typeof(BaitInfo), "_itemWeights");
        private static readonly FieldInfo WeightFishableField = RequireField(typeof(ItemInfoWeight), "fishable");
        private static readonly FieldInfo WeightValueField = RequireField(typeof(ItemInfoWeight), "_weight");
        /// <summary>
        /// Keys are NormalizeKey output compared ordinally, so "Gold Fish" and "goldfish" are the
        /// same entry and the second registration is rejected.
        /// </summary>
        private static readonly Dictionary<string, RegisteredItem> ItemsByKey =
            new Dictionary<string, RegisteredItem>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each claimed FishNet collection ID to the key that owns it; an ID is taken by at
        /// most one registration.
        /// </summary>
        private static readonly Dictionary<ushort, string> CollectionOwners = new Dictionary<ushort, string>();
        /// <summary>
        /// Set once the GameInfo instance is known to exist and never cleared; until then key
        /// checks use Resources and catalog writes wait for ApplyGameCatalog.
        /// </summary>
        private static bool _gameCatalogReady;

        /// <summary>
        /// A networkCollectionId of 0 means the ID is derived from the key.
        /// </summary>
        public static void RegisterItem(
            string key,
            Item prefab,
            string displayName = null,
            ushort networkCollectionId = 0)
        {
            RegisterItemCore(key, prefab, displayName, networkCollectionId, null, 0f, null);
        }

        public static Fishable RegisterFish(
            string key,
            Creature prefab,
            float catchWeight,
            IEnumerable<string> baitNames = null,
            string displayName = null,
            ushort networkCollectionId = 0)
        {
            // NaN needs its own test because NaN <= 0 is false and would otherwise pass.
            if (catchWeight <= 0f || float.IsNaN(catchWeight) || float.IsInfinity(catchWeight))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(catchWeight),
                    catchWeight,
                    "Catch weight must be a finite value greater than zero.");
            }

            // Checked here because the prefab is written into the fishable before RegisterItemCore
            // gets to validate it.
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }

            // The fishable is a runtime ScriptableObject; HideAndDontSave keeps it hidden and out
            // of scene saving and unloading.
            Fishable fishable = ScriptableObject.CreateInstance<Fishable>();
            fishable.name = key + " Fishable";
            fishable.hideFlags = HideFlags.HideAndDontSave;
            FishableItemField.SetValue(fishable, prefab);
            int registeredCount = ItemsByKey.Count;
            try
            {
                RegisterItemCore(key, prefab, displayName, networkCollectionId, fishable, catchWeight, baitNames);
            }
            catch
            {
                // On a failed registration the created fishable is destroyed, so nothing is left
                // holding a reference to the prefab. A registration stored before an apply step
                // failed keeps its fishable, since its bait weights still point at it.
                if (ItemsByKey.Count == registeredCount)
                    UnityEngine.Object.Destroy(fishable);
                throw;
            }
            return fishable;
        }

        /// <summary>
        /// NormalizeKey throws on a null or blank key, so such keys raise ArgumentException rather
        /// than returning false.
        /// </summary>
        public static bool TryGetItem(string key, out Item prefab)
        {
            string normalizedKey = NormalizeKey(key);
            if (ItemsByKey.TryGetValue(normalizedKey, out RegisteredItem registration))
            {
                prefab = registration.Prefab;
                // Unity's bool conversion makes a destroyed prefab report false while the out
                // value still holds the reference.
                return prefab;
            }

            prefab = null;
            return false;
        }

        /// <summary>
        /// Hashes the normalized key with 32-bit FNV-1a, one UTF-16 char per step, then XORs the
        /// high half into the low half and keeps 16 bits. For key "a" the hash is 0xE40C292C, and
        /// 0x292C ^ 0xE40C gives 0xCD20, which is 52512. Distinct keys can collide;
        /// RegisterItemCore then rejects the second one and asks for an explicit ID.
        /// </summary>
        public static ushort GetDerivedNetworkCollectionId(string key)
        {
            string normalizedKey = NormalizeKey(key);
            const uint offsetBasis = 2166136261;
            const uint prime = 16777619;
            uint hash = offsetBasis;
            foreach (char character in normalizedKey)
            {
                hash ^= character;
                hash *= prime;
            }

            unchecked
            {
                ushort candidate = (ushort)(hash ^ (hash >> 16));
                // 0 is reserved to mean "derive the ID", so a hash that folds to 0 is moved to 1.
                return candidate == 0 ? (ushort)1 : candidate;
            }
        }

        /// <summary>
        /// The flag is set before replaying so that registrations made afterwards apply
        /// immediately. Failures are logged per entry so one bad registration does not block the
        /// rest. Running it again is harmless: lookup entries are overwritten with the same prefab,
        /// and AppliedBaits stops duplicate bait weights.
        /// </summary>
        internal static void ApplyGameCatalog()
        {
            _gameCatalogReady = true;
            foreach (RegisteredItem registration in ItemsByKey.Values)
            {
                TryApplyToGameCatalog(registration, logFailure: true);
            }
        }

        /// <summary>
        /// Prefabs the manager already holds anywhere are skipped by TryApplyToNetworkManager, so
        /// replaying onto the same manager adds nothing twice.
        /// </summary>
        internal static void ApplyNetworkManager(NetworkManager manager)
        {
            if (manager == null)
            {
                return;
            }

            foreach (RegisteredItem registration in ItemsByKey.Values)
            {
                TryApplyToNetworkManager(registration, manager, logFailure: true);
            }
        }

        /// <summary>
        /// Succeeds only when the item carries a registered key and a non-blank display name; blank
        /// names were stored as null at registration.
        /// </summary>
        internal static bool TryGetDisplayName(Item item, out string displayName)
        {
            if (TryGetKey(item, out string key) &&
                ItemsByKey.TryGetValue(key, out RegisteredItem registration) &&
                !string.IsNullOrWhiteSpace(registration.DisplayName))
            {
                displayName = registration.DisplayName;
                return true;
            }

            displayName = string.Empty;
            return false;
        }

        internal static bool TryGetKey(Item item, out string key)
        {
            // Unity's bool conversion treats a destroyed item or component as missing, giving
            // false with an empty key.
            RegisteredItemIdentity identity = item ? item.GetComponent<RegisteredItemIdentity>() : null;
            if (identity && !string.IsNullOrWhiteSpace(identity.Key))
            {
                key = identity.Key;
                return true;
            }

            key = string.Empty;
            return false;
        }

        /// <summary>
        /// Every check that can throw, including bait name normalization, runs before the prefab,
        /// its component or the dictionaries change, so a rejected call leaves no state. The apply
        /// steps run after storing with logFailure false, so their exceptions reach the caller with
        /// the registration already kept.
        /// </summary>
        private static void RegisterItemCore(
            string key,
            Item prefab,
            string displayName,
            ushort networkCollectionId,
            Fishable fishable,
            float catchWeight,
            IEnumerable<string> baitNames)
        {
            string normalizedKey = NormalizeKey(key);
            ValidatePrefab(prefab);
            if (ItemsByKey.ContainsKey(normalizedKey))
            {
                throw new InvalidOperationException(
                    "A custom item with key '" + normalizedKey + "' is already registered.");
            }

            // With the default 0, key "a" resolves to 52512, as traced in
            // GetDerivedNetworkCollectionId.
            ushort resolvedNetworkCollectionId = networkCollectionId == 0
                ? GetDerivedNetworkCollectionId(normalizedKey)
                : networkCollectionId;
            if (CollectionOwners.TryGetValue(resolvedNetworkCollectionId, out string owner))
            {
                throw new InvalidOperationException(
                    $"FishNet collection ID {resolvedNetworkCollectionId} for '{normalizedKey}' is already used by '{owner}'. " +
                    "Pass an explicit unused networkCollectionId.");
            }

            HashSet<string> normalizedBaitNames = NormalizeBaitNames(baitNames);
            RegisteredItem registration = new RegisteredItem(
                normalizedKey,
                prefab,
                string.IsNullOrWhiteSpace(displayName) ? null : displayName,
                resolvedNetworkCollectionId,
                fishable,
                catchWeight,
                normalizedBaitNames);

            // Picks up a GameInfo that already exists, so a registration after game startup is
            // checked against the live lookup rather than Resources.
            DetectExistingGameCatalog();
            // Only one of the two key checks acts: the Resources scan before the catalog is ready,
            // the live lookup after.
            ValidateVanillaResourceAvailability(registration);
            ValidateGameCatalogAvailability(registration);
            ValidateNetworkAvailability(registration);

            prefab.SetID(0);

            // An existing component is reused rather than adding a second one, and its key is
            // overwritten.
            RegisteredItemIdentity identity = prefab.GetComponent<RegisteredItemIdentity>();
            if (!identity)
            {
                identity = prefab.gameObject.AddComponent<RegisteredItemIdentity>();
            }
            identity.Initialize(normalizedKey);

            ItemsByKey.Add(normalizedKey, registration);
            CollectionOwners.Add(resolvedNetworkCollectionId, normalizedKey);

            // If the catalog is not ready yet, ApplyGameCatalog adds this registration later.
            if (_gameCatalogReady)
            {
                TryApplyToGameCatalog(registration, logFailure: false);
            }

            // NetworkManagers created after this point get the prefab through ApplyNetworkManager.
            NetworkManager[] instances = NetworkManager.Instances;
            foreach (NetworkManager manager in instances)
            {
                TryApplyToNetworkManager(registration, manager, logFailure: false);
            }
        }

        private static void ValidatePrefab(Item prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }

            // The prefab must carry a NetworkObject because that component is what the FishNet
            // collections hold.
            if (!prefab.GetComponent<NetworkObject>())
            {
                throw new ArgumentException(
                    "Custom item prefab '" + prefab.name + "' does not contain a NetworkObject component.",
                    nameof(prefab));
            }
        }

        /// <summary>
        /// A key already mapped to this same prefab passes, which keeps repeated catalog
        /// application from failing.
        /// </summary>
        private static void ValidateGameCatalogAvailability(RegisteredItem registration)
        {
            if (!_gameCatalogReady)
            {
                return;
            }

            // NameToSpawnableField is read as a static field; GetFieldValue throws if it is still
            // null.
            Dictionary<string, Item> lookup = GetFieldValue<Dictionary<string, Item>>(NameToSpawnableField);
            if (lookup.TryGetValue(registration.Key, out Item existing) && existing != registration.Prefab)
            {
                throw new InvalidOperationException(
                    "Spawn key '" + registration.Key + "' is already used by game prefab '" + existing.name + "'.");
            }
        }

        /// <summary>
        /// Before GameInfo exists its lookup cannot be read, so the key is compared with the
        /// normalized names of the Item assets under Resources "Items".
        /// </summary>
        private static void ValidateVanillaResourceAvailability(RegisteredItem registration)
        {
            if (_gameCatalogReady)
            {
                return;
            }

            Item[] items = Resources.LoadAll<Item>("Items");
            foreach (Item candidate in items)
            {
                if (candidate && candidate != registration.Prefab &&
                    NormalizeKey(candidate.name) == registration.Key)
                {
                    throw new InvalidOperationException(
                        "Spawn key '" + registration.Key + "' is already used by game prefab '" + candidate.name + "'.");
                }
            }
        }

        /// <summary>
        /// Uses createIfMissing false so that validating never creates a collection. A manager
        /// already holding the prefab is fine; otherwise any collection with this ID must be empty
        /// or hold only this prefab.
        /// </summary>
        private static void ValidateNetworkAvailability(RegisteredItem registration)
        {
            NetworkObject networkPrefab = registration.Prefab.GetComponent<NetworkObject>();
            NetworkManager[] instances = NetworkManager.Instances;
            foreach (NetworkManager manager in instances)
            {
                if (ContainsPrefab(manager, networkPrefab))
                {
                    continue;
                }

                PrefabObjects existing = manager.GetPrefabObjects<SinglePrefabObjects>(
                    registration.NetworkCollectionId,
                    createIfMissing: false);
                if (existing != null && !CollectionContainsOnly(existing, registration.Prefab))
                {
                    throw new InvalidOperationException(
                        $"FishNet collection ID {registration.NetworkCollectionId} is already occupied on " +
                        "NetworkManager '" + manager.name + "'. Pass an explicit unused networkCollectionId.");
                }
            }
        }

        /// <summary>
        /// logFailure chooses the mode: during registration exceptions are rethrown to the caller,
        /// during replay they are logged and false is returned.
        /// </summary>
        private static bool TryApplyToGameCatalog(RegisteredItem registration, bool logFailure)
        {
            try
            {
                ValidateGameCatalogAvailability(registration);
                Dictionary<string, Item> lookup = GetFieldValue<Dictionary<string, Item>>(NameToSpawnableField);
                // Plain assignment is safe after the check, because the entry is either absent or
                // already this prefab.
                lookup[registration.Key] = registration.Prefab;
                if (registration.Fishable)
                {
                    ApplyFishRegistration(registration);
                }
                return true;
            }
            catch (Exception exception)
            {
                if (!logFailure)
                {
                    throw;
                }
                LogError(
                    string.Format("Could not add custom item '{0}' to the game catalog: {1}", registration.Key, exception));
                return false;
            }
        }

        private static void ApplyFishRegistration(RegisteredItem registration)
        {
            // Only RegisterFish sets a Fishable, and it takes a Creature, so this cast holds for
            // every registration that reaches here.
            Creature creature = (Creature)registration.Prefab;
            if (!creature.ExcludeFromJournal)
            {
                List<Creature> allCreatures = GetFieldValue<List<Creature>>(AllCreaturesField);
                if (!allCreatures.Contains(creature))
                {
                    allCreatures.Add(creature);
                    // Re-sorted after each insert: non-bosses before bosses, then by ascending
                    // DefaultWorth. List.Sort is unstable, so creatures of equal worth may swap
                    // places.
                    allCreatures.Sort(CompareCreatures);
                }
            }

            foreach (BaitInfo bait in GameInfo.AllBaits)
            {
                if (!bait)
                {
                    continue;
                }

                // A null BaitNames means every bait gets the fish; otherwise only baits whose
                // normalized asset name is listed.
                if (registration.BaitNames != null &&
                    !registration.BaitNames.Contains(NormalizeKey(bait.name)))
                {
                    continue;
                }

                // Keeps a replayed ApplyGameCatalog from adding a second weight entry for the same
                // bait.
                if (registration.AppliedBaits.Contains(bait))
                {
                    continue;
                }

                List<ItemInfoWeight> itemWeights = (List<ItemInfoWeight>)BaitItemWeightsField.GetValue(bait);
                if (itemWeights == null)
                {
                    itemWeights = new List<ItemInfoWeight>();
                    BaitItemWeightsField.SetValue(bait, itemWeights);
                }

                ItemInfoWeight weight = new ItemInfoWeight();
                WeightFishableField.SetValue(weight, registration.Fishable);
                WeightValueField.SetValue(weight, registration.CatchWeight);
                itemWeights.Add(weight);
                registration.AppliedBaits.Add(bait);
            }

            // AppliedBaits accumulates across calls, so this warns only if a bait filter was given
            // and no bait has ever matched. With no filter, finding no baits gives no warning.
            if (registration.BaitNames != null && registration.AppliedBaits.Count == 0)
            {
                LogWarning(
                    "Custom fish '" + registration.Key + "' did not match any BaitInfo asset names and cannot be caught.");
            }
        }

        /// <summary>
        /// Collections are created on demand for the registration's ID; the prefab is added only
        /// when the collection is empty, and one already holding exactly this prefab is left as is.
        /// </summary>
        private static bool TryApplyToNetworkManager(RegisteredItem registration, NetworkManager manager, bool logFailure)
        {
            try
            {
                NetworkObject networkPrefab = registration.Prefab.GetComponent<NetworkObject>();
                if (ContainsPrefab(manager, networkPrefab))
                {
                    return true;
                }

                PrefabObjects collection = manager.GetPrefabObjects<SinglePrefabObjects>(
                    registration.NetworkCollectionId,
                    createIfMissing: true);
                if (!CollectionContainsOnly(collection, registration.Prefab))
                {
                    throw new InvalidOperationException(
                        $"FishNet collection ID {registration.NetworkCollectionId} is already occupied.");
                }

                if (collection.GetObjectCount() == 0)
                {
                    collection.AddObject(networkPrefab, true, true);
                }
                return true;
            }
            catch (Exception exception)
            {
                if (!logFailure)
                {
                    throw;
                }
                LogError(
                    string.Format("Could not add custom item '{0}' to NetworkManager '{1}': {2}", registration.Key, manager.name, exception));
                return false;
            }
        }

        /// <summary>
        /// Checks the manager's SpawnablePrefabs and every runtime collection, so a prefab added
        /// under any ID counts as present.
        /// </summary>
        private static bool ContainsPrefab(NetworkManager manager, NetworkObject prefab)
        {
            if (CollectionContains(manager.SpawnablePrefabs, prefab))
            {
                return true;
            }

            foreach (PrefabObjects runtimeCollection in manager.RuntimeSpawnablePrefabs.Values)
            {
                if (CollectionContains(runtimeCollection, prefab))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool CollectionContains(PrefabObjects collection, NetworkObject prefab)
        {
            if (collection == null)
            {
                return false;
            }

            for (int index = 0; index < collection.GetObjectCount(); index++)
            {
                // Compares the server-side entries by reference.
                if (collection.GetObject(asServer: true, index) == prefab)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool CollectionContainsOnly(PrefabObjects collection, Item prefab)
        {
            int count = collection.GetObjectCount();
            NetworkObject networkPrefab = prefab.GetComponent<NetworkObject>();
            // An empty collection counts as free; a collection of one counts only if that entry is
            // this prefab's NetworkObject.
            return count == 0 ||
                   (count == 1 && collection.GetObject(asServer: true, 0) == networkPrefab);
        }

        /// <summary>
        /// Example: a non-boss worth 50 against a boss worth 10 gives 0 against 1, so -1 and the
        /// non-boss comes first whatever its worth.
        /// </summary>
        private static int CompareCreatures(Creature left, Creature right)
        {
            int leftBoss = left.BossType == CreatureBossType.None ? 0 : 1;
            int rightBoss = right.BossType == CreatureBossType.None ? 0 : 1;
            int result = leftBoss.CompareTo(rightBoss);
            return result == 0 ? left.DefaultWorth.CompareTo(right.DefaultWorth) : result;
        }

        /// <summary>
        /// Each name is normalized like a key, so a null or blank name throws. An empty sequence
        /// becomes null, which means all baits rather than none.
        /// </summary>
        private static HashSet<string> NormalizeBaitNames(IEnumerable<string> baitNames)
        {
            if (baitNames == null)
            {
                return null;
            }

            HashSet<string> normalized = new HashSet<string>(StringComparer.Ordinal);
            foreach (string baitName in baitNames)
            {
                normalized.Add(NormalizeKey(baitName));
            }
            return normalized.Count == 0 ? null : normalized;
        }

        private static string NormalizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("Registry key cannot be empty.", nameof(key));
            }
            // Only spaces are removed before lowercasing: " Gold Fish" becomes "goldfish", while
            // tabs stay in the key.
            return key.Replace(" ", string.Empty).ToLowerInvariant();
        }

        private static FieldInfo RequireField(Type type, string name)
        {
            return AccessTools.Field(type, name) ??
                   throw new MissingFieldException(type.FullName, name);
        }

        /// <summary>
        /// Reads the static GameInfo instance; Unity's bool conversion ignores a destroyed one.
        /// </summary>
        private static void DetectExistingGameCatalog()
        {
            if (_gameCatalogReady)
            {
                return;
            }

            if (GameInfoInstanceField.GetValue(null) is GameInfo gameInfo && gameInfo)
            {
                _gameCatalogReady = true;
            }
        }

        /// <summary>
        /// A null field value becomes an InvalidOperationException naming the field rather than a
        /// null reference later.
        /// </summary>
        private static T GetFieldValue<T>(FieldInfo field) where T : class
        {
            return (T)(field.GetValue(null) ??
                       throw new InvalidOperationException("Game field '" + field.Name + "' was null."));
        }

        private static void LogError(string message)
        {
            // Messages are dropped when Plugin.Log has not been set.
            if (Plugin.Log != null)
            {
                Plugin.Log.LogError(message);
            }
        }

        private static void LogWarning(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// Fixed at construction except AppliedBaits, which grows each time a bait receives this
        /// fish's weight entry.
        /// </summary>
        private sealed class RegisteredItem
        {
            public RegisteredItem(
                string key,
                Item prefab,
                string displayName,
                ushort networkCollectionId,
                Fishable fishable,
                float catchWeight,
                HashSet<string> baitNames)
            {
                Key = key;
                Prefab = prefab;
                DisplayName = displayName;
                NetworkCollectionId = networkCollectionId;
                Fishable = fishable;
                CatchWeight = catchWeight;
                BaitNames = baitNames;
            }

            public string Key { get; }
            public Item Prefab { get; }
            public string DisplayName { get; }
            public ushort NetworkCollectionId { get; }
            public Fishable Fishable { get; }
            public float CatchWeight { get; }
            public HashSet<string> BaitNames { get; }
            public HashSet<BaitInfo> AppliedBaits { get; } = new HashSet<BaitInfo>();
        }
    }
}
