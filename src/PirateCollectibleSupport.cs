/*
 * Turns Behold's pirates into collectible Creature items. A disabled template is cloned from the
 * first non-boss creature prefab, and each living pirate gets a networked, invisible, kinematic
 * Creature proxy that follows it. The host records each spawned proxy in PendingHostBindings for
 * FindMatchingPirate, while clients queue proxies and pair them by health and distance in
 * TryBindPendingCreature. ClaimedPirates keeps a pirate from being paired twice until
 * ReleasePirate frees it. When a proxy's health reaches zero, AdoptVisual turns the pirate's own
 * figure into a ragdoll corpse, and saved corpses are rebuilt through PrepareRestoredCorpse and
 * FinalizeRestoredCorpse from the CaptureAppearance and CaptureRagdollPose data.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using FishNet.Object;
using HarmonyLib;
using FishNet.Observing;
using UnityEngine;

namespace Behold.Pirates
{
    /// <summary>Makes a pirate behave as a normal dropped corpse while its dedicated ragdoll owns physics.</summary>
    internal static class PirateCollectibleSupport
    {
        /// <summary>
        /// Written into the _worth field of the template and of every corpse set up by
        /// ClassifyAsCorpse.
        /// </summary>
        public const int PirateWorth = 50;
        /// <summary>
        /// Largest distance, in world units, at which a pirate and a proxy can be paired. The
        /// searches compare squared distances, so the real limit is 1.25 squared, which is 1.5625.
        /// </summary>
        private const float MatchDistance = 1.25f;
        private const float PirateHeadHeight = 1.45f;
        /// <summary>
        /// Reflection handles for private Creature and Item fields. AccessTools.Field resolves them
        /// once, when the class is first used, and every SetValue and GetValue below goes through
        /// them.
        /// </summary>
        private static readonly FieldInfo ExcludeFromJournalField = AccessTools.Field(typeof(Creature), "_excludeFromJournal");
        private static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(Creature), "_maxHp");
        private static readonly FieldInfo HeadPositionField = AccessTools.Field(typeof(Creature), "_headPos");
        private static readonly FieldInfo SkipRandomizedWeightField = AccessTools.Field(typeof(Creature), "_skipRandomizedWeight");
        private static readonly FieldInfo ItemRenderersField = AccessTools.Field(typeof(Item), "_renderers");
        private static readonly FieldInfo CreatureReferenceField = AccessTools.Field(typeof(Item), "_creature");
        private static readonly FieldInfo DeadPlayerReferenceField = AccessTools.Field(typeof(Item), "_deadPlayer");
        private static readonly FieldInfo WorthField = AccessTools.Field(typeof(Item), "_worth");
        private static readonly FieldInfo IgnoredByMoneyNpcField = AccessTools.Field(typeof(Item), "_ignoredByMoneyNPC");
        private static readonly FieldInfo IgnoredByCloseDotsField = AccessTools.Field(typeof(Item), "_ignoredByCloseDots");
        private static readonly FieldInfo PickupColliderField = AccessTools.Field(typeof(Item), "_pickUpCollider");
        private static readonly FieldInfo WorldCollidersField = AccessTools.Field(typeof(Item), "_worldColliders");
        /// <summary>
        /// Pirates already paired with a proxy. Both matchers skip these, so a pirate gets at most
        /// one creature until ReleasePirate removes it.
        /// </summary>
        private static readonly HashSet<PirateCrewHealth> ClaimedPirates = new HashSet<PirateCrewHealth>();
        /// <summary>
        /// Host-side map from a just-spawned proxy to the pirate it was made for.
        /// FindMatchingPirate consumes its entries.
        /// </summary>
        private static readonly Dictionary<Creature, PirateCrewHealth> PendingHostBindings = new Dictionary<Creature, PirateCrewHealth>();
        /// <summary>
        /// Client-side proxies waiting for a pirate. Destroyed entries are pruned on each
        /// TryBindPendingCreature call.
        /// </summary>
        private static readonly HashSet<Creature> PendingClientBindings = new HashSet<Creature>();
        /// <summary>
        /// Every creature that has been given a PirateCollectibleVisual. AddTrackedItems hands
        /// these to callers.
        /// </summary>
        private static readonly HashSet<Creature> TrackedPirateCreatures = new HashSet<Creature>();
        /// <summary>
        /// The registered template. Once it is set, RegisterPirateItem returns early, so
        /// registration happens only once.
        /// </summary>
        private static Creature PiratePrefab;

        internal const string PirateItemKey = "behold.pirates.pirate";

        public static void RegisterPirateItem()
        {
            if (PiratePrefab) return;

            // The first non-boss creature in GameInfo order is cloned. If none exists, the call
            // throws before anything is created.
            Creature basePrefab = FindVanillaCollectiblePrefab()
                ?? throw new InvalidOperationException("Could not find a non-boss creature prefab to use as the pirate item template.");
            Creature pirate = UnityEngine.Object.Instantiate(basePrefab);
            try {
                // The clone is deactivated before it is configured. DontDestroyOnLoad keeps it
                // across scene loads.
                pirate.gameObject.SetActive(false);
                pirate.name = "Pirate";
                UnityEngine.Object.DontDestroyOnLoad(pirate.gameObject);
                ExcludeFromJournalField.SetValue(pirate, true);
                SkipRandomizedWeightField.SetValue(pirate, true);
                // These values match ClassifyAsCorpse except _ignoredByCloseDots, which is true on
                // the template and becomes false on classified corpses.
                CreatureReferenceField.SetValue(pirate, pirate);
                DeadPlayerReferenceField.SetValue(pirate, null);
                WorthField.SetValue(pirate, PirateWorth);
                IgnoredByMoneyNpcField.SetValue(pirate, false);
                IgnoredByCloseDotsField.SetValue(pirate, true);
                // Spawning a raw Creature outside its vanilla controller initializes fishing bait with a zero
                // entity id.  Keep Behold's pirate creatures as inert network proxies until it adopts one as a
                // collectible corpse; the item still uses the vanilla Creature corpse identity.
                if (!pirate.GetComponent<PirateCreatureProxy>())
                    pirate.gameObject.AddComponent<PirateCreatureProxy>();
                if (!pirate.GetComponent<NetworkObserver>())
                    pirate.gameObject.AddComponent<NetworkObserver>();
                ItemManager.Remove(pirate, (Collider)PickupColliderField.GetValue(pirate), (Collider[])WorldCollidersField.GetValue(pirate));
                ItemFishRegistry.RegisterItem(PirateItemKey, pirate, "Pirate");
                PiratePrefab = pirate;
            } catch {
                UnityEngine.Object.Destroy(pirate.gameObject);
                throw;
            }
        }

        /// <summary>
        /// Host path for one living pirate. It clones the template at the pirate's position, sets
        /// the identity, visual, proxy marker and observer, fills health to the pirate's MaxHealth,
        /// and attaches the clone to the pirate before spawning it on the network. If
        /// RegisterPirateItem has not succeeded, it logs an error and returns.
        /// </summary>
        public static void SpawnLivingCreature(PirateCrewHealth pirate)
        {
            Creature prefab = PiratePrefab;
            if (!prefab) {
                Plugin.Log.LogError("The registered pirate item prefab is unavailable; the pirate cannot become collectible.");
                return;
            }
            Creature creature = UnityEngine.Object.Instantiate(prefab, pirate.transform.position, GetCreatureRotation(pirate));
            ConfigureCreatureIdentity(creature, pirate);
            ConfigureAttachedCreature(creature, pirate.AppearanceSeed);
            // Full health matters here: on clients, TryBindPendingCreature only pairs a proxy
            // whose health equals the pirate's MaxHealth.
            creature._hp.Value = pirate.MaxHealth;
            pirate.AttachCreature(creature);
            // Vanilla Item.SpawnInternal restores Holder but intentionally does not set HeldEntityId for creature
            // proxies.  On a client that leaves an otherwise networked collider with entityId 0, which fish bait
            // rejects with "Unable to find Creature by id: 0".
            PendingHostBindings[creature] = pirate;
            Server.Instance.Spawn(creature.gameObject);
        }

        public static PirateCrewHealth FindMatchingPirate(Creature creature)
        {
            if (PendingHostBindings.TryGetValue(creature, out PirateCrewHealth pending)) {
                // The pending entry is removed even when its pirate is destroyed or already
                // claimed. In that case the distance search below runs instead.
                PendingHostBindings.Remove(creature);
                if (pending && ClaimedPirates.Add(pending)) return pending;
            }

            // Finds the nearest unclaimed pirate within MatchDistance, inactive ones included.
            // Example: pirates 0.5 and 1.0 units away give 0.25 and 1.0 squared, both under
            // 1.5625, and the first one wins; a pirate 2 units away gives 4 and is skipped. On an
            // exact tie the later candidate wins, because only larger distances are rejected.
            PirateCrewHealth best = null;
            float bestDistanceSquared = MatchDistance * MatchDistance;
            foreach (PirateCrewHealth candidate in UnityEngine.Object.FindObjectsByType<PirateCrewHealth>(FindObjectsInactive.Include)) {
                if (!candidate || ClaimedPirates.Contains(candidate)) continue;
                float distanceSquared = (candidate.transform.position - creature.transform.position).sqrMagnitude;
                if (distanceSquared > bestDistanceSquared) continue;
                best = candidate;
                bestDistanceSquared = distanceSquared;
            }
            // The winner is claimed here, so a second creature at the same spot gets a different
            // pirate or null.
            if (best) ClaimedPirates.Add(best);
            return best;
        }

        public static void QueuePendingClientBinding(Creature creature)
        {
            if (creature) PendingClientBindings.Add(creature);
        }

        /// <summary>
        /// Client pairing for one pirate. It drops destroyed queued creatures, then picks the
        /// nearest queued proxy within MatchDistance that is alive, has exactly the pirate's
        /// MaxHealth, and is not yet linked. It returns false with no state change if the pirate is
        /// missing, already claimed, or has no candidate. On success it claims the pirate, then
        /// prepares and binds the creature.
        /// </summary>
        public static bool TryBindPendingCreature(PirateCrewHealth pirate)
        {
            PendingClientBindings.RemoveWhere(creature => !creature);
            if (!pirate || ClaimedPirates.Contains(pirate)) return false;

            Creature best = null;
            float bestDistanceSquared = MatchDistance * MatchDistance;
            foreach (Creature creature in PendingClientBindings) {
                // A proxy that already carries a PirateCreatureLink has been bound, so it is
                // skipped even if it is still queued.
                if (!creature || creature._hp.Value <= 0 || creature._hp.Value != pirate.MaxHealth || creature.GetComponent<PirateCreatureLink>()) continue;
                float distanceSquared = (pirate.transform.position - creature.transform.position).sqrMagnitude;
                if (distanceSquared > bestDistanceSquared) continue;
                best = creature;
                bestDistanceSquared = distanceSquared;
            }
            if (!best) return false;
            PendingClientBindings.Remove(best);
            ClaimedPirates.Add(pirate);
            Prepare(best, pirate);
            BindLivingCreature(best, pirate);
            return true;
        }

        /// <summary>
        /// Makes the networked proxy eligible for normal distance observation, without creating a bait-capable
        /// collider.  Vanilla initializes the bait entity id for its regularly observed sleeping creatures too.
        /// </summary>
        public static void Prepare(Creature creature, PirateCrewHealth pirate)
        {
            ConfigureCreatureIdentity(creature, pirate);
            EnsureCollectibleVisual(creature, pirate.AppearanceSeed);
        }

        /// <summary>
        /// Links a living proxy to its pirate. The proxy's own renderers and colliders are turned
        /// off, and the pirate's Hitbox is registered with ItemManager as both the pickup and the
        /// world collider, so the item is reached through the pirate's body.
        /// </summary>
        public static void BindLivingCreature(Creature creature, PirateCrewHealth pirate)
        {
            PendingClientBindings.Remove(creature);
            pirate.AttachCreature(creature);
            HideProxyVisuals(creature);
            SetProxyCollidersEnabled(creature, false);
            // The hitbox loses its tag and moves to the NPC layer. NameToLayer returns -1 when
            // that layer does not exist, and the layer is then left unchanged.
            pirate.Hitbox.tag = "Untagged";
            int npcLayer = LayerMask.NameToLayer("NPC");
            if (npcLayer >= 0) pirate.Hitbox.gameObject.layer = npcLayer;
            ItemManager.Add(creature, pirate.Hitbox, new[] { pirate.Hitbox });
            // While the pirate is alive, the proxy is kinematic, marked as on a boat and disabled
            // as a component. PirateCreatureLink then moves it with the pirate every frame.
            creature.RigidbodySync.SetBoat(true);
            creature.RigidbodySync.SetKinematic(true);
            creature.enabled = false;
            creature.gameObject.AddComponent<PirateCreatureLink>().Initialize(creature, pirate);
        }

        /// <summary>
        /// Turns a dead proxy into a corpse. The pirate's death handling and conversion run first.
        /// Then the proxy is classified as a corpse and the pirate's animators and pose drivers are
        /// stopped. Finally all proxy colliders are switched off and only the pickup collider is
        /// turned back on.
        /// </summary>
        public static void AdoptVisual(Creature creature, PirateCrewHealth pirate)
        {
            pirate.HandleCreatureDeath();
            pirate.ConvertToCollectible();

            ClassifyAsCorpse(creature);
            DisableCorpseBehaviours(pirate);
            SetProxyCollidersEnabled(creature, false);
            SetPickupColliderEnabled(creature, true);
            creature.enabled = true;
            creature.RigidbodySync.SetBoat(false);
            creature.RigidbodySync.SetKinematic(true);
            // The proxy jumps to the pirate's unrotated pose, dropping the -90 degree X offset it
            // used while following the living pirate.
            creature.RigidbodySync.TeleportToPosRot(
                pirate.transform.position,
                pirate.transform.rotation
            );

            // The ragdoll bodies of the pirate's figure are passed to the water timeout, together
            // with whether the pirate's boat is a stream combatant. FinalizeRestoredCorpse then
            // switches physics on.
            Rigidbody[] ragdoll = PirateRagdoll.Enable(pirate, creature);
            EnsureCollectibleVisual(creature).BeginWaterTimeout(ragdoll, PirateBoatSupport.IsStreamCombatant(pirate.Boat));
            FinalizeRestoredCorpse(creature);
        }

        /// <summary>
        /// Every pirate has the same role name, and the argument is not read.
        /// </summary>
        public static string GetRoleName(PirateCrewHealth pirate) => "Pirate";

        public static bool IsPirateProxy(Item item) => item && item.GetComponent<PirateCreatureProxy>();

        /// <summary>
        /// An item counts as a corpse only if it is a proxy-marked Creature whose IsDead is true. A
        /// proxy that is not a Creature returns false.
        /// </summary>
        public static bool IsPirateCorpse(Item item) =>
            IsPirateProxy(item) && item is Creature creature && creature.IsDead;

        /// <summary>
        /// Saves the visual's appearance seed, or 0 when the item is missing or has no visual.
        /// </summary>
        public static int GetSaveVariant(Item item) =>
            item && item.GetComponent<PirateCollectibleVisual>() is { } visual ? visual.AppearanceSeed : 0;

        /// <summary>
        /// Returns null unless the item is a detached corpse with at least one matching skin
        /// renderer. Renderers are found by child object name, inactive ones included. Skin color
        /// is read from the head first, then the left hand, then the outfit, hat or accessory.
        /// </summary>
        public static PirateAppearanceSaveData CaptureAppearance(Item item)
        {
            if (!item || item.GetComponent<PirateCollectibleVisual>() is not { IsDetachedCorpse: true })
                return null;

            SkinnedMeshRenderer[] renderers = item.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer outfit = FindRenderer(renderers, "Outfit");
            SkinnedMeshRenderer hat = FindRenderer(renderers, "Hat");
            SkinnedMeshRenderer accessory = FindRenderer(renderers, "Accessory");
            SkinnedMeshRenderer skinBearer = FindRenderer(renderers, "CharacterHead")
                ?? FindRenderer(renderers, "LeftHand") ?? outfit ?? hat ?? accessory;
            if (!skinBearer)
                return null;

            return new PirateAppearanceSaveData {
                Exists = true,
                OutfitIndex = FindMeshIndex(outfit ? outfit.sharedMesh : null, SkinManager.SeenOutfits, SkinManager.GetOutfit),
                HatIndex = FindMeshIndex(hat ? hat.sharedMesh : null, SkinManager.SeenHats, SkinManager.GetHat),
                AccessoryIndex = FindMeshIndex(accessory ? accessory.sharedMesh : null, SkinManager.SeenAccesories, SkinManager.GetAccessory),
                SkinColor = ReadPlayerColor(skinBearer, ShaderManager.PlayerSkinID),
                OutfitColor = ReadPlayerColor(outfit, ShaderManager.PlayerPrimaryColorID),
                OutfitColor2 = ReadPlayerColor(outfit, ShaderManager.PlayerSecondColorID),
                OutfitColor3 = ReadPlayerColor(outfit, ShaderManager.PlayerThirdColorID),
                HatColor = ReadPlayerColor(hat, ShaderManager.PlayerPrimaryColorID),
                HatColor2 = ReadPlayerColor(hat, ShaderManager.PlayerSecondColorID),
                HatColor3 = ReadPlayerColor(hat, ShaderManager.PlayerThirdColorID),
                AccessoryColor = ReadPlayerColor(accessory, ShaderManager.PlayerPrimaryColorID),
                AccessoryColor2 = ReadPlayerColor(accessory, ShaderManager.PlayerSecondColorID),
                AccessoryColor3 = ReadPlayerColor(accessory, ShaderManager.PlayerThirdColorID)
            };
        }

        /// <summary>
        /// Records each ExtraHinges body relative to the item's Rig: the position in the root's
        /// local space, and the rotation as inverse(root) times the body rotation. Both arrays come
        /// back empty unless the item is a detached corpse with a root and a non-empty hinge list.
        /// </summary>
        public static void CaptureRagdollPose(
            Item item,
            out Vector3[] relativePositions,
            out Quaternion[] relativeRotations)
        {
            PirateCollectibleVisual visual = item ? item.GetComponent<PirateCollectibleVisual>() : null;
            Rigidbody root = item ? item.Rig : null;
            Rigidbody[] bodies = item && item.RigidbodySync ? item.RigidbodySync.ExtraHinges : null;
            if (!visual || !visual.IsDetachedCorpse || !root || bodies == null || bodies.Length == 0) {
                relativePositions = Array.Empty<Vector3>();
                relativeRotations = Array.Empty<Quaternion>();
                return;
            }

            relativePositions = new Vector3[bodies.Length];
            relativeRotations = new Quaternion[bodies.Length];
            Quaternion inverseRoot = Quaternion.Inverse(root.rotation);
            for (int index = 0; index < bodies.Length; index++) {
                Rigidbody body = bodies[index];
                // A destroyed body keeps its slot, filled with zero and identity, so indexes still
                // line up with ExtraHinges when the pose is restored.
                if (!body) {
                    relativePositions[index] = Vector3.zero;
                    relativeRotations[index] = Quaternion.identity;
                    continue;
                }
                relativePositions[index] = root.transform.InverseTransformPoint(body.position);
                relativeRotations[index] = inverseRoot * body.rotation;
            }
        }

        /// <summary>
        /// Adds each still-existing tracked creature to the given set. Destroyed ones are pruned
        /// first, and the set itself ignores duplicates.
        /// </summary>
        internal static void AddTrackedItems(HashSet<Item> items)
        {
            TrackedPirateCreatures.RemoveWhere(creature => !creature);
            foreach (Creature creature in TrackedPirateCreatures)
                items.Add(creature);
        }

        /// <summary>Attaches a dedicated pirate visual while its Creature is still asleep.</summary>
        public static void PrepareRestoredCorpse(
            Item item,
            int appearanceSeed,
            Vector3[] ragdollPositions = null,
            Quaternion[] ragdollRotations = null,
            PirateAppearanceSaveData appearance = null)
        {
            // Items that are not creatures are ignored. If the visual is already a detached
            // corpse, the rest of the method is skipped, so repeated calls do not build a second
            // figure.
            if (item is not Creature creature) return;

            PirateCollectibleVisual visual = EnsureCollectibleVisual(creature, appearanceSeed);
            if (visual.IsDetachedCorpse) return;
            creature.name = "Pirate Creature";
            ExcludeFromJournalField.SetValue(creature, true);
            HeadPositionField.SetValue(creature, PirateHeadHeight);
            // Same corpse setup as AdoptVisual, except the proxy's own renderers are hidden,
            // because a standalone figure is built in their place.
            ClassifyAsCorpse(creature);
            HideProxyVisuals(creature);
            SetProxyCollidersEnabled(creature, false);
            SetPickupColliderEnabled(creature, true);
            creature.enabled = true;
            creature.RigidbodySync.SetBoat(false);
            creature.RigidbodySync.SetKinematic(true);
            // The rigidbody sync is teleported to the creature's own current pose before the
            // figure and ragdoll are built around it.
            creature.RigidbodySync.TeleportToPosRot(
                creature.transform.position,
                creature.transform.rotation
            );

            GameObject visualRoot = PirateBoatSupport.CreateStandalonePirateFigure(
                creature.transform, appearanceSeed, appearance);
            DisableCorpseBehaviours(visualRoot);

            // The order matters: the ragdoll is enabled on the new figure, then the saved pose is
            // applied, then the water timeout starts, and the spawn motion reset comes last. Null
            // pose arrays are passed straight to RestorePose.
            Rigidbody[] ragdoll = PirateRagdoll.Enable(visualRoot, creature);
            PirateRagdoll.RestorePose(creature, ragdoll, ragdollPositions, ragdollRotations);
            visual.BeginWaterTimeout(ragdoll);
            PirateRagdoll.ResetSpawnMotion(creature, ragdoll);
        }

        private static SkinnedMeshRenderer FindRenderer(IEnumerable<SkinnedMeshRenderer> renderers, string name)
        {
            foreach (SkinnedMeshRenderer renderer in renderers)
                if (renderer && renderer.gameObject.name == name) return renderer;
            return null;
        }

        /// <summary>
        /// Scans at most 256 entries, because the index is passed as a byte; an availability array
        /// of 300 still stops at index 255. The available flags are used only for their length.
        /// Returns -1 for a null array or when nothing matches.
        /// </summary>
        private static int FindMeshIndex(Mesh mesh, bool[] available, Func<byte, Mesh> meshGetter)
        {
            if (available == null) return -1;
            int count = Mathf.Min(available.Length, byte.MaxValue + 1);
            for (int index = 0; index < count; index++)
                if (meshGetter((byte)index) == mesh) return index;
            return -1;
        }

        private static Vector3 ReadPlayerColor(Renderer renderer, int property)
        {
            if (!renderer) return Vector3.zero;
            // The shared material is read, since renderer.material would make a per-renderer copy.
            Material material = renderer.sharedMaterial;
            // The Vector4 property is cut to x, y and z. Zero is returned when there is no
            // renderer, no material, or no such property.
            return material && material.HasProperty(property)
                ? (Vector3)material.GetVector(property)
                : Vector3.zero;
        }

        /// <summary>Activates gravity, sleep, and underwater behavior after a restored corpse is loaded.</summary>
        public static void FinalizeRestoredCorpse(Item item)
        {
            // Runs only for a creature that has a PirateCollectibleVisual whose
            // TryActivateCorpsePhysics returns true; otherwise nothing changes.
            if (item is not Creature creature
                || creature.GetComponent<PirateCollectibleVisual>() is not { } visual
                || !visual.TryActivateCorpsePhysics()) return;
            PirateRagdoll.ResetSpawnMotion(creature, creature.RigidbodySync.ExtraHinges);

            // A corpse that is held or in an inventory stays kinematic and gets no local
            // simulation.
            if (creature.Holder || creature.IsInInventory) {
                creature.RigidbodySync.SetKinematic(true);
                return;
            }

            // Only the server-initialized instance starts local simulation; every other instance
            // just becomes non-kinematic.
            if (creature.IsServerInitialized)
                creature.RigidbodySync.StartSimulateLocal(default, default);
            creature.RigidbodySync.SetKinematic(false);
        }

        /// <summary>
        /// Frees the pirate for future pairing and removes at most one PendingHostBindings entry:
        /// the first whose creature is destroyed or whose pirate is the given one. The removal
        /// happens after the loop, so the dictionary is not changed while it is being enumerated.
        /// </summary>
        public static void ReleasePirate(PirateCrewHealth pirate)
        {
            if (pirate) ClaimedPirates.Remove(pirate);
            Creature pendingCreature = null;
            bool found = false;
            foreach (KeyValuePair<Creature, PirateCrewHealth> pending in PendingHostBindings) {
                if (pending.Key && pending.Value != pirate) continue;
                pendingCreature = pending.Key;
                found = true;
                break;
            }
            if (found) PendingHostBindings.Remove(pendingCreature);
        }

        /// <summary>
        /// Gives a fresh proxy its visual and, when absent, the PirateCreatureProxy marker and a
        /// NetworkObserver.
        /// </summary>
        private static void ConfigureAttachedCreature(Creature creature, int appearanceSeed)
        {
            EnsureCollectibleVisual(creature, appearanceSeed);
            if (!creature.GetComponent<PirateCreatureProxy>())
                creature.gameObject.AddComponent<PirateCreatureProxy>();
            if (!creature.GetComponent<NetworkObserver>())
                creature.gameObject.AddComponent<NetworkObserver>();
        }

        /// <summary>
        /// Reuses or adds the visual, records the creature for AddTrackedItems, and re-initializes
        /// the visual with the seed, which defaults to 0.
        /// </summary>
        private static PirateCollectibleVisual EnsureCollectibleVisual(Creature creature, int appearanceSeed = 0)
        {
            PirateCollectibleVisual visual = creature.GetComponent<PirateCollectibleVisual>()
                ?? creature.gameObject.AddComponent<PirateCollectibleVisual>();
            TrackedPirateCreatures.Add(creature);
            visual.Initialize(creature, appearanceSeed);
            return visual;
        }

        /// <summary>
        /// Copies the pirate's MaxHealth into _maxHp and sets the proxy's name, journal exclusion
        /// and head height. Host and client setup both use this.
        /// </summary>
        private static void ConfigureCreatureIdentity(Creature creature, PirateCrewHealth pirate)
        {
            creature.name = "Pirate Creature";
            ExcludeFromJournalField.SetValue(creature, true);
            MaxHealthField.SetValue(creature, pirate.MaxHealth);
            HeadPositionField.SetValue(creature, PirateHeadHeight);
        }

        private static void ClassifyAsCorpse(Creature creature)
        {
            CreatureReferenceField.SetValue(creature, creature);
            DeadPlayerReferenceField.SetValue(creature, null);
            WorthField.SetValue(creature, PirateWorth);
            IgnoredByMoneyNpcField.SetValue(creature, false);
            IgnoredByCloseDotsField.SetValue(creature, false);
        }

        /// <summary>
        /// The Creature prefab's final rendered mesh uses this local correction so it stands upright.
        /// Give the invisible sleeping proxy the same local orientation.
        /// </summary>
        private static Quaternion GetCreatureRotation(PirateCrewHealth pirate)
        {
            // Example: a pirate with identity rotation gives a proxy pitched -90 degrees about X.
            // PirateCreatureLink.FollowPirate applies the same offset every frame, so the two must
            // change together.
            return pirate.transform.rotation * Quaternion.Euler(-90f, 0f, 0f);
        }

        private static void HideProxyVisuals(Creature creature)
        {
            // The renderer list is read through reflection. Only the proxy's own renderers are
            // disabled; the pirate's figure is left alone.
            foreach (Renderer renderer in (List<Renderer>)ItemRenderersField.GetValue(creature)) {
                if (renderer) renderer.enabled = false;
            }
        }

        private static void SetProxyCollidersEnabled(Creature creature, bool enabled)
        {
            // Switches world and pickup colliders together. Callers that want only the pickup
            // collider turn it back on afterwards with SetPickupColliderEnabled.
            foreach (Collider collider in (Collider[])WorldCollidersField.GetValue(creature)) {
                if (collider) collider.enabled = enabled;
            }
            Collider pickupCollider = (Collider)PickupColliderField.GetValue(creature);
            if (pickupCollider) pickupCollider.enabled = enabled;
        }

        private static void SetPickupColliderEnabled(Creature creature, bool enabled)
        {
            Collider pickupCollider = (Collider)PickupColliderField.GetValue(creature);
            if (pickupCollider) pickupCollider.enabled = enabled;
        }

        private static Creature FindVanillaCollectiblePrefab()
        {
            // Returns the first non-boss creature in index order, or null if there is none.
            for (int index = 0; index < GameInfo.AllCreatureCount; index++) {
                Creature candidate = GameInfo.GetCreature(index);
                if (candidate && candidate.BossType == CreatureBossType.None) return candidate;
            }
            return null;
        }

        private static void DisableCorpseBehaviours(PirateCrewHealth pirate)
        {
            DisableCorpseBehaviours(pirate.gameObject);
        }

        /// <summary>
        /// The searches include inactive children, so disabled parts of the figure also stop
        /// animating, and every weapon is prepared for the corpse.
        /// </summary>
        private static void DisableCorpseBehaviours(GameObject pirateVisual)
        {
            foreach (PirateCrewAnimator animator in pirateVisual.GetComponentsInChildren<PirateCrewAnimator>(true))
                animator.enabled = false;
            foreach (PirateCrewPoseDriver driver in pirateVisual.GetComponentsInChildren<PirateCrewPoseDriver>(true))
                driver.enabled = false;
            foreach (PirateWeaponVisual weaponVisual in pirateVisual.GetComponentsInChildren<PirateWeaponVisual>(true))
                weaponVisual.PrepareForCorpse();
        }
    }
}
