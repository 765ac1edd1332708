/*
 * Spawns and tracks server-side pirate boats in one of two modes: open-ocean pirates that hunt
 * players who sail past the open-sea boundary, or a stream mode where Crimson and Azure fleets
 * fight each other beyond it. Update runs once per second, and only while an island is loaded and
 * the server is initialized. It then sends control to the open-ocean path or to UpdateStreamMode,
 * and despawns everything after a load, when pirates are disabled, or when the mode switches. Both
 * paths price everything on one log-scaled worth scale, and SelectFleetForWorth picks a fleet
 * whose worth fits a requirement. Every boat is spawned through SpawnPirateBoatAt, which records
 * it and its worth in _activePirateBoats, the shared state that worth checks, reinforcements and
 * despawns all read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Managing.Object;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Behold.Pirates
{
    /// <summary>
    /// Needs Initialize to supply its config and boundary before the first Update, since Update
    /// reads both without null checks.
    /// </summary>
    internal sealed class PirateEncounterController : MonoBehaviour
    {
        /// <summary>
        /// Update's work is throttled to this many seconds, so every cooldown below is effectively
        /// rounded up to whole checks.
        /// </summary>
        private const float CheckInterval = 1f;
        private const float ReinforcementCooldown = 30f;
        /// <summary>
        /// Read by SelectPreferredReinforcementBoatCount: a roll under 0.7 asks for one boat, under
        /// 0.95 for two, and the remaining 5% for three.
        /// </summary>
        private const float PreferredSingleBoatChance = 0.7f;
        private const float PreferredTwoBoatChance = 0.25f;
        /// <summary>
        /// GenerateRandomFleet adds a second boat with this chance and halves it for each further
        /// boat (50%, then 25%, then 12.5%), up to the slot limit.
        /// </summary>
        private const float AdditionalPirateChance = 0.5f;
        private const float AdditionalPirateChanceMultiplier = 0.5f;
        /// <summary>
        /// Open-ocean pirates appear this far from the targeted player, and the outer boats of a
        /// fleet sit 5 units farther out per step of formation offset.
        /// </summary>
        private const float HorizonSpawnDistance = 250f;
        private const float MaximumFleetBearingOffsetDegrees = 90f;
        private const float FleetArcSpacingDegrees = 12f;
        private const float FleetArcJitterDegrees = 4f;
        /// <summary>
        /// The orbit radius is a quarter of the longest attack range on the boat, so weapons with
        /// ranges 40 and 120 give an orbit radius of 30.
        /// </summary>
        private const float WeaponRangeOrbitMultiplier = 0.25f;
        /// <summary>
        /// Stream geometry: the battle starts this far beyond the island's open-sea distance. The
        /// two opening fleets sit 82 apart, 41 on each side of the center. Reinforcements arrive
        /// 115 from the center, and boats in a line are 14 apart.
        /// </summary>
        private const float StreamBattleDistanceBeyondBoundary = 350f;
        private const float StreamFleetSeparation = 82f;
        private const float StreamReinforcementSpawnDistance = 115f;
        private const float StreamBoatSpacing = 14f;
        private const float StreamReinforcementCooldown = 6f;
        /// <summary>
        /// In SelectWeightedTier, each higher motor or shooter tier weighs 0.35 times the tier
        /// before it.
        /// </summary>
        private const float UpgradeMotorWeightMultiplier = 0.35f;
        /// <summary>
        /// A fleet counts as preferred only if its worth reaches this fraction of the budget,
        /// rounded up; a budget of 180 needs at least 135.
        /// </summary>
        private const float FleetWorthLowerBound = 0.75f;
        /// <summary>
        /// Distance scaling divides by 10. A player one band out counts for a tenth of their
        /// normalized worth, and ten bands out counts for full worth.
        /// </summary>
        private const int DistanceBandWorthDivisor = 10;
        /// <summary>
        /// NormalizeWorth maps raw worth r to 100 × log2(1 + r/100). For example, 100 gives 100,
        /// 300 gives 200 and 700 gives 300, so each doubling of r + 100 adds 100.
        /// </summary>
        private const int WorthNormalizationReference = 100;
        private const int NormalizedWorthPerDoubling = 100;
        private const int FallbackMotorWorthPerTier = 100;
        /// <summary>
        /// How many random fleets SelectFleetForWorth draws before it settles on its best
        /// candidate.
        /// </summary>
        private const int MaximumFleetRerolls = 256;
        /// <summary>
        /// Looked up in this order. The same order becomes the index order that
        /// FindPreferredSingleBoatLoadout walks, so it decides which loadout wins a tie in worth.
        /// </summary>
        private static readonly string[] PirateWeaponSpawnNames = new string[]
        {
            "pistol",
            "shotgun",
            "smg",
            "assaultrifle",
            "sniperrifle"
        };

        /// <summary>
        /// Reflection handles into non-public game fields: the boat's motor list, a shop upgrade's
        /// motor index and a purchasable's custom cost.
        /// </summary>
        private static readonly FieldInfo MotorsField = AccessTools.Field(typeof(Boat), "_motors");
        private static readonly FieldInfo MotorPurchasableIndexField =
            AccessTools.Field(typeof(MotorPurchasable), "_motorIndex");
        private static readonly FieldInfo PurchasableCostField = AccessTools.Field(typeof(Purchasable), "_customCost");

        /// <summary>
        /// Cache of weapon resources filled by FindPirateWeapons and returned to callers as is.
        /// </summary>
        private readonly List<Weapon> _weapons = new List<Weapon>();
        /// <summary>
        /// Maps each spawned pirate boat to the worth it was planned with. Destroyed boats stay as
        /// keys until RemoveDestroyedPirateBoats or DespawnPirates runs.
        /// </summary>
        private readonly Dictionary<Boat, int> _activePirateBoats = new Dictionary<Boat, int>();
        /// <summary>
        /// Static, so it is shared by every instance and kept across island loads.
        /// RefreshMotorWorths only adds or raises entries, and nothing clears it.
        /// </summary>
        private static readonly Dictionary<int, int> MotorWorthByIndex = new Dictionary<int, int>();
        private OpenSeaConfig _config;
        private OpenSeaBoundary _openSeaBoundary;
        private Boat _boatPrefab;
        /// <summary>
        /// Time.time stamps for the next check and the earliest open-ocean reinforcement; a value
        /// of zero means right away.
        /// </summary>
        private float _nextCheckTime;
        private float _nextReinforcementTime;
        /// <summary>
        /// Zero means no boat count has been rolled yet. A rolled value survives failed spawn
        /// attempts and is cleared after a successful spawn or when no reinforcement is needed.
        /// </summary>
        private int _preferredReinforcementBoatCount;
        /// <summary>
        /// Limits the missing-weapon error to one log until weapons are found again.
        /// </summary>
        private bool _loggedNoWeapons;
        /// <summary>
        /// Cleared while loading, so motor prices are read again once the next island is up.
        /// </summary>
        private bool _motorWorthsLoaded;
        /// <summary>
        /// Marks that the opening stream fleets exist; until then, each stream check only tries to
        /// start the battle.
        /// </summary>
        private bool _streamBattleSpawned;
        /// <summary>
        /// Set when a load happens in stream mode, so the boats left over are despawned on the
        /// first check after loading ends.
        /// </summary>
        private bool _streamSuspendedForLoading;
        /// <summary>
        /// Remembers the mode from the previous check, so a switch in either direction despawns the
        /// other mode's boats.
        /// </summary>
        private bool _wasStreamMode;
        /// <summary>
        /// The center drifts toward the fleets' mean position. The axis runs from Crimson's side to
        /// Azure's side, with Crimson on its negative end.
        /// </summary>
        private Vector3 _streamBattleCenter;
        private Vector3 _streamBattleAxis = Vector3.forward;
        /// <summary>
        /// Per-team reinforcement cooldown stamps; zero lets a team call reinforcements at once.
        /// </summary>
        private float _nextCrimsonReinforcementTime;
        private float _nextAzureReinforcementTime;

        /// <summary>
        /// One boat to spawn: its motor tier, its shooters' weapons, and the combined normalized
        /// worth of both.
        /// </summary>
        private sealed class PirateBoatPlan
        {
            public int MotorIndex;
            public IReadOnlyList<PirateWeaponDefinition> Weapons;
            public int Worth;
        }

        /// <summary>
        /// A set of boat plans and their summed worth, capped at int.MaxValue by SaturatingAdd.
        /// </summary>
        private sealed class PirateFleetPlan
        {
            public readonly List<PirateBoatPlan> Boats = new List<PirateBoatPlan>();
            public int Worth;
        }

        /// <summary>
        /// Nothing else sets these references, so this must run before the first Update.
        /// </summary>
        public void Initialize(OpenSeaConfig config, OpenSeaBoundary openSeaBoundary)
        {
            _config = config;
            _openSeaBoundary = openSeaBoundary;
        }

        /// <summary>
        /// Each check follows a fixed order: loading suspends everything, then the server must be
        /// ready, then leftovers from a load are cleared, then the enabled switch is checked, then
        /// motor prices are read, then the mode branch runs.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextCheckTime)
                return;

            _nextCheckTime = Time.time + CheckInterval;
            // Boats are not despawned here. In stream mode the flag set below gets them despawned
            // on the first check after loading finishes.
            if (IslandManager.IsLoading || Island.CurIsland == null)
            {
                _motorWorthsLoaded = false;
                if (_config.StreamModeEnabled)
                {
                    _streamBattleSpawned = false;
                    ResetStreamReinforcementTimers();
                    _streamSuspendedForLoading = true;
                }

                return;
            }

            // Spawning and despawning go through the server, so nothing below runs before the
            // server is initialized.
            if (Server.Instance == null || !Server.Instance.IsServerInitialized)
                return;

            if (_streamSuspendedForLoading)
            {
                DespawnPirates();
                _streamBattleSpawned = false;
                ResetStreamReinforcementTimers();
                _streamSuspendedForLoading = false;
            }

            // While pirates are disabled, every tracked boat is despawned on each check, not only
            // once.
            if (!_config.PiratesEnabled.Value)
            {
                DespawnPirates();
                _streamBattleSpawned = false;
                ResetStreamReinforcementTimers();
                return;
            }

            // Prices are read once per island, after the server is up, from whatever
            // MotorPurchasable objects are loaded at that moment.
            if (!_motorWorthsLoaded)
            {
                RefreshMotorWorths();
                _motorWorthsLoaded = true;
            }

            // Entering stream mode clears any open-ocean pirates first, so the battle starts from
            // an empty dictionary.
            if (_config.StreamModeEnabled)
            {
                if (!_wasStreamMode)
                {
                    DespawnPirates();
                    _streamBattleSpawned = false;
                    ResetStreamReinforcementTimers();
                }

                _wasStreamMode = true;
                UpdateStreamMode();
                return;
            }

            // Leaving stream mode clears the battle boats the same way before open-ocean pirates
            // are considered.
            if (_wasStreamMode)
            {
                DespawnPirates();
                _streamBattleSpawned = false;
                ResetStreamReinforcementTimers();
                _wasStreamMode = false;
            }

            // This distance serves both as the trigger for pirates and as the band size that
            // ScaleWorthForDistance uses.
            float triggerDistance = _openSeaBoundary.DistanceBeyondIsland;
            var target = FindFarthestPlayerFromIsland(out float farthestDistanceFromShoreline);
            RemoveDestroyedPirateBoats();
            // With no player past the trigger, any rolled preference is dropped, and pirates that
            // already exist are left alone.
            if (target == null || farthestDistanceFromShoreline <= triggerDistance)
            {
                _preferredReinforcementBoatCount = 0;
                return;
            }

            // Example: a player worth of 60 with difficulty 1.5 gives 90, and pirates already
            // worth 40 leave a reinforcement requirement of 50. Max(1, ...) keeps the requirement
            // at 1 or more, so a player carrying nothing past the trigger still draws pirates.
            int playerWorth = GetOpenOceanPlayerWorth(triggerDistance);
            playerWorth = ApplyDifficultyMultiplier(playerWorth);
            int pirateWorth = GetActivePirateWorth();
            int worthRequirement = Mathf.Max(1, playerWorth);
            // Clamped at zero so that a lowered MaximumActiveBoats setting gives no slots instead
            // of a negative count.
            int remainingSlots = Mathf.Max(0, _config.MaximumActiveBoats.Value - _activePirateBoats.Count);
            // The 30-second cooldown starts only after a successful spawn, so a failed attempt is
            // retried on the next check.
            if (pirateWorth < worthRequirement && remainingSlots > 0 && Time.time >= _nextReinforcementTime)
            {
                if (TrySpawnPirates(target, worthRequirement - pirateWorth, playerWorth, remainingSlots))
                    _nextReinforcementTime = Time.time + ReinforcementCooldown;
            }
            else
            {
                _preferredReinforcementBoatCount = 0;
            }
        }

        /// <summary>
        /// Returns false, leaving the cooldown and any rolled preference untouched, when no boat
        /// prefab, no weapons or no fleet is found.
        /// </summary>
        private bool TrySpawnPirates(Player target, int reinforcementWorth, int playerWorth, int maximumBoatCount)
        {
            var boatPrefab = GetBoatPrefab();
            if (boatPrefab == null)
            {
                Plugin.Log.LogError("Could not find the game's registered boat network prefab for the pirate encounter.");
                return false;
            }

            var weapons = FindPirateWeapons();
            if (weapons.Count == 0)
            {
                if (!_loggedNoWeapons)
                {
                    _loggedNoWeapons = true;
                    Plugin.Log.LogError("No pirate weapon resources were available; pirate encounter could not spawn.");
                }

                return false;
            }

            _loggedNoWeapons = false;
            // A preference rolled earlier is reused, so repeated failed attempts do not reroll the
            // count.
            if (_preferredReinforcementBoatCount <= 0)
                _preferredReinforcementBoatCount = Mathf.Min(SelectPreferredReinforcementBoatCount(), maximumBoatCount);

            // The fleet comes from the side facing away from the island as seen from the target. A
            // target standing on the island's position falls back to world forward.
            var seawardDirection = target.Transform.position - Island.IslandPos;
            seawardDirection.y = 0f;
            var baseDirection = seawardDirection.sqrMagnitude > 0.01f ? seawardDirection.normalized : Vector3.forward;
            var fleet = SelectFleetForWorth(
                boatPrefab,
                weapons,
                reinforcementWorth,
                _preferredReinforcementBoatCount,
                maximumBoatCount);
            if (fleet == null)
                return false;

            int fleetSize = fleet.Boats.Count;
            // The whole fleet is turned by up to 90 degrees either way from that seaward bearing,
            // keeping arrivals within the half circle away from the island, widened slightly by
            // the formation spread.
            float fleetBearingOffset = UnityEngine.Random.Range(-MaximumFleetBearingOffsetDegrees,
                MaximumFleetBearingOffsetDegrees);
            var fleetDirection = Quaternion.AngleAxis(fleetBearingOffset, Vector3.up) * baseDirection;
            // One jitter of up to 4 degrees is shared by every boat in this fleet, so the
            // formation keeps its spacing.
            float formationAngle = UnityEngine.Random.Range(-FleetArcJitterDegrees, FleetArcJitterDegrees);
            for (int boatIndex = 0; boatIndex < fleetSize; boatIndex++)
            {
                SpawnPirateBoat(target, boatPrefab, fleet.Boats[boatIndex], fleetDirection, formationAngle,
                    boatIndex, fleetSize);
            }

            _preferredReinforcementBoatCount = 0;
            return true;
        }

        private void SpawnPirateBoat(Player target, Boat boatPrefab, PirateBoatPlan plan, Vector3 seawardDirection,
            float formationAngle, int index, int boatCount)
        {
            // Offsets are centered on zero. Three boats get -1, 0 and 1, so they sit at -12, 0 and
            // +12 degrees plus the jitter, and the outer two spawn at 255 instead of 250. Two
            // boats get ±0.5, which means ±6 degrees and 252.5.
            float formationOffset = index - (boatCount - 1) * 0.5f;
            var spawnDirection = Quaternion.AngleAxis(
                formationAngle + formationOffset * FleetArcSpacingDegrees,
                Vector3.up) * seawardDirection;
            float spawnDistance = HorizonSpawnDistance + Mathf.Abs(formationOffset) * 5f;
            var spawnPosition = target.Transform.position + spawnDirection * spawnDistance;
            // All pirate boats take the height of the game's boat spawn point rather than the
            // target's height.
            spawnPosition.y = SpawnManager.BoatSpawnPos.y;

            // Flattened so the boat faces the target horizontally. The vector is never near zero,
            // because the spawn point is at least 250 from the target horizontally.
            var approachDirection = target.Transform.position - spawnPosition;
            approachDirection.y = 0f;
            var spawnRotation = Quaternion.LookRotation(approachDirection.normalized, Vector3.up);

            SpawnPirateBoatAt(boatPrefab, plan, spawnPosition, spawnRotation, approachDirection, PirateTeam.None,
                $"Pirate Boat {index + 1}");
        }

        /// <summary>
        /// Both modes spawn through this method. The boat is registered as a pirate and given its
        /// controller before Server.Spawn, and its synced skin, unlock flags and motor index are
        /// written right after.
        /// </summary>
        private Boat SpawnPirateBoatAt(Boat boatPrefab, PirateBoatPlan plan, Vector3 spawnPosition,
            Quaternion spawnRotation, Vector3 approachDirection, PirateTeam team, string name)
        {
            var pirateBoat = Instantiate(boatPrefab, spawnPosition, spawnRotation);
            pirateBoat.name = name;
            // Instantiate already applied spawnRotation to the root; this corrects the yaw so that
            // the visual hull's forward, not the root's, points along the approach.
            AlignBoatForward(pirateBoat, approachDirection);
            // Sorted by attack range from shortest to longest, and the same sorted array goes to
            // both the registry and the controller. Every plan built in this class has at least
            // one weapon, so Max below always has a value.
            IReadOnlyList<PirateWeaponDefinition> weapons = plan.Weapons.OrderBy(weapon => weapon.AttackRange).ToArray();
            int shooterCount = weapons.Count;
            float orbitRadius = weapons.Max(weapon => weapon.AttackRange)
                                * WeaponRangeOrbitMultiplier;
            ConfigureLongRangeNetworkVisibility(pirateBoat);
            PirateBoatSupport.RegisterServerPirate(pirateBoat, weapons, team, plan.Worth);
            var controller = pirateBoat.gameObject.AddComponent<PirateBoatController>();
            controller.Initialize(pirateBoat, weapons, orbitRadius, _openSeaBoundary);
            Server.Instance.Spawn(pirateBoat.gameObject);
            // The skin value carries the shooter count and team, packed by
            // PirateBoatSupport.EncodeIdentity.
            pirateBoat._curSkin.Value = PirateBoatSupport.EncodeIdentity(shooterCount, team);
            pirateBoat._boatUnlocked.Value = true;
            pirateBoat._boatRadarUnlocked.Value = true;
            pirateBoat._motorIndex.Value = (byte)plan.MotorIndex;
            // Worth is stored here so later sums can compare it with player worth or with the
            // other team.
            _activePirateBoats[pirateBoat] = plan.Worth;
            return pirateBoat;
        }

        /// <summary>
        /// Once the opening fleets exist, each check moves the center first. It then either refills
        /// both teams at once when both are empty, or lets a team that trails in worth call
        /// reinforcements.
        /// </summary>
        private void UpdateStreamMode()
        {
            RemoveDestroyedPirateBoats();
            if (!_streamBattleSpawned)
            {
                TryStartStreamBattle();
                return;
            }

            UpdateStreamBattleCenter();

            int crimsonBoatCount = 0;
            int crimsonWorth = 0;
            GetStreamFleetState(PirateTeam.Crimson, out crimsonBoatCount, out crimsonWorth);
            int azureBoatCount = 0;
            int azureWorth = 0;
            GetStreamFleetState(PirateTeam.Azure, out azureBoatCount, out azureWorth);
            // When both teams are empty, opposing worth is zero and TryCallStreamReinforcements
            // would do nothing, so matched single boats are sent instead.
            if (crimsonBoatCount == 0 && azureBoatCount == 0)
            {
                SpawnMatchedStreamReinforcements();
                return;
            }

            // Both calls use the counts taken before either spawns, and equal worth calls nobody,
            // so at most the trailing team spawns on a check.
            TryCallStreamReinforcements(PirateTeam.Crimson, crimsonBoatCount, crimsonWorth, azureWorth);
            TryCallStreamReinforcements(PirateTeam.Azure, azureBoatCount, azureWorth, crimsonWorth);
        }

        /// <summary>
        /// Counts only boats that PirateBoatSupport treats as active stream combatants on this
        /// team. Inactive boats and boats of any other team are left out.
        /// </summary>
        private void GetStreamFleetState(PirateTeam team, out int boatCount, out int worth)
        {
            boatCount = 0;
            worth = 0;
            foreach (var entry in _activePirateBoats)
            {
                if (PirateBoatSupport.IsActiveStreamCombatant(entry.Key)
                    && PirateBoatSupport.GetTeam(entry.Key) == team)
                {
                    boatCount++;
                    worth = SaturatingAdd(worth, entry.Value);
                }
            }
        }

        private void TryCallStreamReinforcements(PirateTeam team, int ownBoatCount, int ownWorth, int opposingWorth)
        {
            // Only the team with less worth may call, and only when the other team has some worth.
            if (ownWorth >= opposingWorth || opposingWorth <= 0)
                return;

            float nextReinforcementTime = team == PirateTeam.Crimson
                ? _nextCrimsonReinforcementTime
                : _nextAzureReinforcementTime;
            if (Time.time < nextReinforcementTime)
                return;

            // The per-team cap is StreamBoatsPerTeam clamped to 1 through 4. A team already at the
            // cap waits even while it trails.
            int availableSlots = Mathf.Clamp(_config.StreamBoatsPerTeam, 1, 4) - ownBoatCount;
            if (availableSlots <= 0)
                return;

            var boatPrefab = GetBoatPrefab();
            var weapons = FindPirateWeapons();
            if (boatPrefab == null || weapons.Count == 0)
                return;

            // Example: Crimson at 150 against Azure at 300 asks for a fleet worth 150, with no
            // more boats than the free slots.
            int worthRequirement = opposingWorth - ownWorth;
            int preferredBoatCount = Mathf.Min(SelectPreferredReinforcementBoatCount(), availableSlots);
            var fleet = SelectFleetForWorth(boatPrefab, weapons, worthRequirement, preferredBoatCount, availableSlots);
            if (fleet == null)
                return;

            SpawnStreamReinforcementFleet(boatPrefab, fleet, team, ownBoatCount);
            // The 6-second cooldown is per team, so one side's call does not delay the other side.
            float nextTime = Time.time + StreamReinforcementCooldown;
            if (team == PirateTeam.Crimson)
                _nextCrimsonReinforcementTime = nextTime;
            else
                _nextAzureReinforcementTime = nextTime;
            Plugin.Log.LogInfo($"{team} fleet called {fleet.Boats.Count} reinforcement boat(s) "
                               + $"after falling behind {ownWorth} to {opposingWorth} worth.");
        }

        /// <summary>
        /// Returns quietly and is retried on each check until a prefab, weapons and boundary
        /// samples all exist.
        /// </summary>
        private void TryStartStreamBattle()
        {
            var boatPrefab = GetBoatPrefab();
            var weapons = FindPirateWeapons();
            if (boatPrefab == null || weapons.Count == 0 || _openSeaBoundary.SampleCount == 0)
                return;

            // The battle sits on the bearing from the island center toward the game's boat spawn
            // point.
            Vector3 openOceanDirection = SpawnManager.BoatSpawnPos - Island.IslandPos;
            openOceanDirection.y = 0f;
            if (openOceanDirection.sqrMagnitude <= 0.01f)
                openOceanDirection = Vector3.forward;
            openOceanDirection.Normalize();
            // Turns that bearing into a boundary sample index. Atan2 of z and x gives an angle
            // from 0 to 2π once negatives are wrapped, and this is scaled to SampleCount; with 64
            // samples, a bearing of π/2 picks sample 16.
            float angle = Mathf.Atan2(openOceanDirection.z, openOceanDirection.x);
            if (angle < 0f)
                angle += Mathf.PI * 2f;
            int boundaryIndex = Mathf.RoundToInt(angle * _openSeaBoundary.SampleCount / (Mathf.PI * 2f));
            _streamBattleCenter = _openSeaBoundary.GetBoundaryPoint(
                boundaryIndex,
                _openSeaBoundary.DistanceBeyondIsland + StreamBattleDistanceBeyondBoundary);
            _streamBattleCenter.y = SpawnManager.BoatSpawnPos.y;
            // The axis is that bearing turned randomly by up to 28 degrees either way. The
            // formation axis is horizontal and perpendicular to it.
            _streamBattleAxis = Quaternion.AngleAxis(
                    UnityEngine.Random.Range(-28f, 28f),
                    Vector3.up)
                * openOceanDirection;
            var formationAxis = Vector3.Cross(Vector3.up, _streamBattleAxis).normalized;

            int boatsPerTeam = Mathf.Clamp(_config.StreamBoatsPerTeam, 1, 4);
            // Each index spawns one boat per team from the same plan, so the opening fleets match
            // boat for boat in weapons, motor and worth. With 4 boats per team, the offsets along
            // the formation axis are -21, -7, 7 and 21.
            for (int index = 0; index < boatsPerTeam; index++)
            {
                var plan = CreateRandomStreamBoatPlan(boatPrefab, weapons);
                float formationOffset = (index - (boatsPerTeam - 1) * 0.5f) * StreamBoatSpacing;
                SpawnStreamTeamBoat(boatPrefab, plan, _streamBattleCenter, _streamBattleAxis,
                    formationAxis, formationOffset, PirateTeam.Crimson, index);
                SpawnStreamTeamBoat(boatPrefab, plan, _streamBattleCenter, _streamBattleAxis,
                    formationAxis, formationOffset, PirateTeam.Azure, index);
            }

            _streamBattleSpawned = true;
            Plugin.Log.LogInfo($"Started continuous stream combat with {boatsPerTeam} boats per fleet.");
        }

        private void SpawnStreamTeamBoat(Boat boatPrefab, PirateBoatPlan plan, Vector3 battleCenter,
            Vector3 battleAxis, Vector3 formationAxis, float formationOffset, PirateTeam team, int index)
        {
            // Crimson sits 41 from the center on the axis's negative side and Azure 41 on its
            // positive side, and both face the center.
            float teamSign = team == PirateTeam.Crimson ? -1f : 1f;
            var spawnPosition = battleCenter
                                + battleAxis * (teamSign * StreamFleetSeparation * 0.5f)
                                + formationAxis * formationOffset;
            var approachDirection = -battleAxis * teamSign;
            var spawnRotation = Quaternion.LookRotation(approachDirection, Vector3.up);
            SpawnPirateBoatAt(boatPrefab, plan, spawnPosition, spawnRotation, approachDirection, team,
                $"{team} Pirate Boat {index + 1}");
        }

        /// <summary>
        /// Stream boats carry between two and the smaller of 4 and the shooter cap, and their motor
        /// tier is weighted toward the lowest.
        /// </summary>
        private static PirateBoatPlan CreateRandomStreamBoatPlan(Boat boatPrefab,
            IReadOnlyList<Weapon> weapons)
        {
            var maximumWeaponCount = Mathf.Min(4, PirateBoatSupport.MaximumShooterCount);
            int shooterCount = UnityEngine.Random.Range(2, maximumWeaponCount + 1);
            var boatWeapons = SelectShooterWeapons(weapons, shooterCount);
            int motorIndex = SelectMotorIndex(boatPrefab);
            return new PirateBoatPlan
            {
                MotorIndex = motorIndex,
                Weapons = boatWeapons,
                Worth = GetBoatWorth(boatPrefab, motorIndex,
                    boatWeapons.Select(weapon => weapon.VisualSource))
            };
        }

        /// <summary>
        /// Places the fleet 115 from the center on the team's side of the axis, spaced 14 apart
        /// across the axis and all facing the current center. Names continue numbering after the
        /// team's existing boats.
        /// </summary>
        private void SpawnStreamReinforcementFleet(Boat boatPrefab, PirateFleetPlan fleet, PirateTeam team,
            int existingBoatCount)
        {
            var formationAxis = Vector3.Cross(Vector3.up, _streamBattleAxis).normalized;
            float teamSign = team == PirateTeam.Crimson ? -1f : 1f;
            var centerSpawn = _streamBattleCenter
                              + _streamBattleAxis * (teamSign * StreamReinforcementSpawnDistance);
            var approachDirection = (_streamBattleCenter - centerSpawn).normalized;
            for (int index = 0; index < fleet.Boats.Count; index++)
            {
                float formationOffset = index - (fleet.Boats.Count - 1) * 0.5f;
                var spawnPosition = centerSpawn + formationAxis * (formationOffset * StreamBoatSpacing);
                var spawnRotation = Quaternion.LookRotation(approachDirection, Vector3.up);
                SpawnPirateBoatAt(boatPrefab, fleet.Boats[index], spawnPosition, spawnRotation,
                    approachDirection, team, $"{team} Reinforcement {existingBoatCount + index + 1}");
            }
        }

        /// <summary>
        /// A single random plan is used for both teams, so the refilled fleets start equal in
        /// worth, and both team cooldowns restart together.
        /// </summary>
        private void SpawnMatchedStreamReinforcements()
        {
            var boatPrefab = GetBoatPrefab();
            var weapons = FindPirateWeapons();
            if (boatPrefab == null || weapons.Count == 0)
                return;

            var matchedPlan = CreateRandomStreamBoatPlan(boatPrefab, weapons);
            var matchedFleet = new PirateFleetPlan { Worth = matchedPlan.Worth };
            matchedFleet.Boats.Add(matchedPlan);
            SpawnStreamReinforcementFleet(boatPrefab, matchedFleet, PirateTeam.Crimson, existingBoatCount: 0);
            SpawnStreamReinforcementFleet(boatPrefab, matchedFleet, PirateTeam.Azure, existingBoatCount: 0);
            _nextCrimsonReinforcementTime = Time.time + StreamReinforcementCooldown;
            _nextAzureReinforcementTime = Time.time + StreamReinforcementCooldown;
            Plugin.Log.LogInfo("Both depleted fleets called matched reinforcements.");
        }

        /// <summary>
        /// Moves the center 8% of the way toward the mean position of the active combatants on each
        /// check, using the hidden physics rig when one exists. With no combatants the center stays
        /// where it is, and later reinforcements are anchored to it.
        /// </summary>
        private void UpdateStreamBattleCenter()
        {
            var centerSum = Vector3.zero;
            int boatCount = 0;
            foreach (var pirateBoat in _activePirateBoats.Keys)
            {
                if (!PirateBoatSupport.IsActiveStreamCombatant(pirateBoat))
                    continue;

                centerSum += pirateBoat.HiddenPhysicsRig
                    ? pirateBoat.HiddenPhysicsRig.position
                    : pirateBoat.transform.position;
                boatCount++;
            }

            if (boatCount <= 0)
                return;

            centerSum /= boatCount;
            centerSum.y = SpawnManager.BoatSpawnPos.y;
            _streamBattleCenter = Vector3.Lerp(_streamBattleCenter, centerSum, 0.08f);
        }

        private void ResetStreamReinforcementTimers()
        {
            _nextCrimsonReinforcementTime = 0f;
            _nextAzureReinforcementTime = 0f;
        }

        /// <summary>
        /// The budget is the requirement, raised to the cheapest possible boat's worth so that some
        /// fleet always fits. The preferred count is cut to the number of cheapest boats the budget
        /// could buy. Example: cheapest boat 50, requirement 180, four slots and a preference of 3
        /// give a budget of 180, a count cap of 3 and a floor of 135. A fleet within budget and
        /// above the floor wins if its size is closest to the preference; otherwise the closest fit
        /// below the floor is used, and failing that the minimum fleet.
        /// </summary>
        private static PirateFleetPlan SelectFleetForWorth(
            Boat boatPrefab,
            IReadOnlyList<Weapon> weapons,
            int worthRequirement,
            int preferredBoatCount,
            int maximumBoatCount)
        {
            // A null result is what makes callers skip spawning.
            if (maximumBoatCount <= 0 || weapons.Count == 0)
                return null;

            var minimumFleet = CreateMinimumFleet(boatPrefab, weapons);
            int minimumBoatWorth = minimumFleet.Worth;
            int maximumBudget = Mathf.Max(worthRequirement, minimumBoatWorth);
            // The cheapest boat is worth at least 1, because every weapon is, so this never
            // divides by zero.
            int worthLimitedBoatCount = Mathf.Max(1, maximumBudget / minimumBoatWorth);
            preferredBoatCount = Mathf.Clamp(
                preferredBoatCount,
                1,
                Mathf.Min(maximumBoatCount, worthLimitedBoatCount));
            int acceptableBudget = Mathf.CeilToInt(maximumBudget * FleetWorthLowerBound);

            // Only a one-boat preference gets the exhaustive search; larger preferences rely on
            // the random draws below.
            var preferredSingleBoat = preferredBoatCount == 1
                ? CreatePreferredSingleBoat(boatPrefab, weapons, maximumBudget)
                : null;
            if (preferredSingleBoat != null && preferredSingleBoat.Worth > maximumBudget)
                preferredSingleBoat = null;

            PirateFleetPlan preferredFleet = null;
            // The exhaustive single boat also seeds the fallback, so it is kept when no random
            // fleet ranks higher.
            var fallbackFleet = preferredSingleBoat;
            if (preferredSingleBoat != null && preferredSingleBoat.Worth >= acceptableBudget)
                preferredFleet = preferredSingleBoat;

            for (int attempt = 0; attempt < MaximumFleetRerolls; attempt++)
            {
                // Random fleets can be any size up to the slot limit, not only the preferred
                // count, and IsPreferredFleet ranks them.
                var candidate = GenerateRandomFleet(boatPrefab, weapons, maximumBoatCount);
                if (candidate.Worth <= maximumBudget)
                {
                    if (IsPreferredFleet(candidate, fallbackFleet, preferredBoatCount))
                        fallbackFleet = candidate;
                    if (candidate.Worth >= acceptableBudget
                        && IsPreferredFleet(candidate, preferredFleet, preferredBoatCount))
                    {
                        preferredFleet = candidate;
                    }
                }
            }

            return preferredFleet ?? fallbackFleet ?? minimumFleet;
        }

        /// <summary>
        /// Tries every motor index with every set of 1 to maximumWeaponCount distinct weapons, and
        /// keeps the highest-worth single boat within budget; ties keep the first one found. The
        /// weapon count is capped by the prefab's motor count as well as by the shooter cap and the
        /// number of weapons. With five weapons and a cap of 3, that is 25 weapon sets per motor.
        /// </summary>
        private static PirateFleetPlan CreatePreferredSingleBoat(Boat boatPrefab, IReadOnlyList<Weapon> weapons,
            int worthBudget)
        {
            var motors = (List<BoatMotor>)MotorsField.GetValue(boatPrefab);
            // A prefab with no readable motors is still searched, using motor index 0 only.
            int motorCount = motors == null || motors.Count == 0 ? 1 : motors.Count;
            int maximumWeaponCount = Mathf.Min(motorCount, PirateBoatSupport.MaximumShooterCount, weapons.Count);
            PirateBoatPlan preferredBoat = null;
            var selectedWeapons = new List<Weapon>(maximumWeaponCount);

            for (int motorIndex = 0; motorIndex < motorCount; motorIndex++)
            {
                for (int weaponCount = 1; weaponCount <= maximumWeaponCount; weaponCount++)
                {
                    FindPreferredSingleBoatLoadout(boatPrefab, weapons, worthBudget, motorIndex, weaponCount,
                        0, selectedWeapons, ref preferredBoat);
                }
            }

            if (preferredBoat == null)
                return null;

            return new PirateFleetPlan
            {
                Worth = preferredBoat.Worth,
                Boats = { preferredBoat }
            };
        }

        /// <summary>
        /// Walks the combinations recursively, picking weapons in increasing index order so that
        /// each set is visited once and no weapon repeats. selectedWeapons is a shared scratch
        /// list: a weapon is appended before each recursion and removed after it.
        /// maximumWeaponIndex leaves room for the picks still needed; choosing 2 of 5, for example,
        /// lets the first pick range over indices 0 to 3.
        /// </summary>
        private static void FindPreferredSingleBoatLoadout(
            Boat boatPrefab,
            IReadOnlyList<Weapon> weapons,
            int worthBudget,
            int motorIndex,
            int weaponsRemaining,
            int startWeaponIndex,
            List<Weapon> selectedWeapons,
            ref PirateBoatPlan preferredBoat)
        {
            if (weaponsRemaining == 0)
            {
                int boatWorth = GetBoatWorth(boatPrefab, motorIndex, selectedWeapons);
                // A loadout replaces the current best only if it is within budget and strictly
                // higher in worth.
                if (boatWorth > worthBudget || preferredBoat != null && boatWorth <= preferredBoat.Worth)
                    return;
                // The scratch list is copied into a new array here, because it keeps changing
                // after this call returns.
                preferredBoat = new PirateBoatPlan
                {
                    MotorIndex = motorIndex,
                    Weapons = selectedWeapons
                        .Select(PirateWeaponDefinition.FromWeapon)
                        .ToArray(),
                    Worth = boatWorth
                };
                return;
            }

            int maximumWeaponIndex = weapons.Count - weaponsRemaining;
            for (int weaponIndex = startWeaponIndex; weaponIndex <= maximumWeaponIndex; weaponIndex++)
            {
                selectedWeapons.Add(weapons[weaponIndex]);
                FindPreferredSingleBoatLoadout(boatPrefab, weapons, worthBudget, motorIndex,
                    weaponsRemaining - 1, weaponIndex + 1, selectedWeapons, ref preferredBoat);
                selectedWeapons.RemoveAt(selectedWeapons.Count - 1);
            }
        }

        /// <summary>
        /// Ranks first by how far the boat count is from the preferred count, then by strictly
        /// higher worth, so an equal candidate never replaces the current one. With a preference of
        /// 2, a 2-boat fleet worth 90 beats a 1-boat fleet worth 150.
        /// </summary>
        private static bool IsPreferredFleet(PirateFleetPlan candidate, PirateFleetPlan current,
            int preferredBoatCount)
        {
            if (current == null)
                return true;

            int candidateDifference = Mathf.Abs(candidate.Boats.Count - preferredBoatCount);
            int currentDifference = Mathf.Abs(current.Boats.Count - preferredBoatCount);
            if (candidateDifference != currentDifference)
                return candidateDifference < currentDifference;
            return candidate.Worth > current.Worth;
        }

        /// <summary>
        /// Callers clamp the result to their free slots.
        /// </summary>
        private static int SelectPreferredReinforcementBoatCount()
        {
            float roll = UnityEngine.Random.value;
            if (roll < PreferredSingleBoatChance)
                return 1;
            return roll < PreferredSingleBoatChance + PreferredTwoBoatChance ? 2 : 3;
        }

        /// <summary>
        /// Each boat's motor tier and shooter count are rolled separately, favoring low tiers, and
        /// its weapons come from a shuffled deck. Nothing here checks the budget;
        /// SelectFleetForWorth filters the result afterwards.
        /// </summary>
        private static PirateFleetPlan GenerateRandomFleet(Boat boatPrefab, IReadOnlyList<Weapon> weapons,
            int maximumBoatCount)
        {
            var fleet = new PirateFleetPlan();
            int boatCount = 1;
            float additionalPirateChance = AdditionalPirateChance;
            while (boatCount < maximumBoatCount
                   && UnityEngine.Random.value < additionalPirateChance)
            {
                boatCount++;
                additionalPirateChance *= AdditionalPirateChanceMultiplier;
            }

            for (int index = 0; index < boatCount; index++)
            {
                int motorIndex = SelectMotorIndex(boatPrefab);
                int shooterCount = SelectShooterCount(boatPrefab);
                var boatWeapons = SelectShooterWeapons(weapons, shooterCount);
                var plan = new PirateBoatPlan
                {
                    MotorIndex = motorIndex,
                    Weapons = boatWeapons,
                    Worth = GetBoatWorth(boatPrefab, motorIndex,
                        boatWeapons.Select(weapon => weapon.VisualSource))
                };
                fleet.Boats.Add(plan);
                fleet.Worth = SaturatingAdd(fleet.Worth, plan.Worth);
            }

            return fleet;
        }

        /// <summary>
        /// The cheapest possible boat: the lowest-worth weapon alone on motor index 0, which is
        /// priced at 0. Callers make sure weapons is not empty, since First would throw otherwise.
        /// </summary>
        private static PirateFleetPlan CreateMinimumFleet(Boat boatPrefab, IReadOnlyList<Weapon> weapons)
        {
            var weakestWeapon = weapons.OrderBy(GetWeaponWorth).First();
            var loadout = new[] { PirateWeaponDefinition.FromWeapon(weakestWeapon) };
            var plan = new PirateBoatPlan
            {
                MotorIndex = 0,
                Weapons = loadout,
                Worth = GetBoatWorth(boatPrefab, 0, new[] { weakestWeapon })
            };
            return new PirateFleetPlan
            {
                Worth = plan.Worth,
                Boats = { plan }
            };
        }

        /// <summary>
        /// Adds the motor's worth and each weapon's worth, all already normalized, capping at
        /// int.MaxValue.
        /// </summary>
        private static int GetBoatWorth(Boat boat, int motorIndex, IEnumerable<Weapon> weapons)
        {
            int totalWorth = GetMotorWorth(boat, motorIndex);
            foreach (var weapon in weapons)
                totalWorth = SaturatingAdd(totalWorth, GetWeaponWorth(weapon));
            return totalWorth;
        }

        /// <summary>
        /// A weapon with no positive Cost falls back to DefaultWorth. The minimum of 1 keeps every
        /// weapon, and so every boat, priced above zero.
        /// </summary>
        private static int GetWeaponWorth(Weapon weapon)
        {
            int rawWorth = weapon.Cost > 0 ? weapon.Cost : weapon.DefaultWorth;
            return Mathf.Max(1, NormalizeWorth(rawWorth));
        }

        /// <summary>
        /// Only players past the trigger distance count. Each one's inventory and held item are
        /// normalized, summed and scaled by that player's own distance. countedItems spans all
        /// players and the boat, so an item reached twice counts once. The loaded player boat is
        /// added at most once, and only when some player is past the trigger and the boat is beyond
        /// the boundary as well.
        /// </summary>
        private int GetOpenOceanPlayerWorth(float triggerDistance)
        {
            var countedItems = new HashSet<Item>();
            int totalWorth = 0;
            bool playerWasInOpenOcean = false;

            foreach (var player in PlayerManager.AlivePlayers)
            {
                if (player == null || player.Transform == null)
                    continue;

                float distanceFromShoreline = _openSeaBoundary.GetDistanceFromShoreline(player.Transform.position);
                if (distanceFromShoreline <= triggerDistance)
                    continue;

                playerWasInOpenOcean = true;
                int playerWorth = 0;
                foreach (var inventoryItem in player.Inventory._items)
                    playerWorth = AddItemWorth(inventoryItem.Value, countedItems, playerWorth);

                var heldItem = player.Holding.HeldItem;
                // The held item counts only when its synced holder is this player.
                if (heldItem != null && heldItem.SyncedHolder == player)
                    playerWorth = AddItemWorth(heldItem, countedItems, playerWorth);

                totalWorth = SaturatingAdd(
                    totalWorth,
                    ScaleWorthForDistance(playerWorth, distanceFromShoreline, triggerDistance));
            }

            if (playerWasInOpenOcean)
            {
                var loadedPlayerBoat = FindLoadedPlayerBoat();
                if (loadedPlayerBoat != null && loadedPlayerBoat.transform != null
                                            && _openSeaBoundary.IsBeyondBoundary(
                                                loadedPlayerBoat.transform.position,
                                                triggerDistance))
                {
                    // The boat's own worth starts at the price of its current motor tier, and the
                    // items on board are added to it.
                    int boatWorth = GetMotorWorth(loadedPlayerBoat, loadedPlayerBoat.MotorIndex);
                    if (loadedPlayerBoat.BoatTrigger)
                    {
                        foreach (var boatSync in loadedPlayerBoat.BoatTrigger.ItemsOnBoat)
                        {
                            if (boatSync == null)
                                continue;

                            var boatItem = ItemManager.Get(boatSync.transform);
                            // Living creatures on board are skipped; dead creatures and all other
                            // items count.
                            if (boatItem == null || boatItem.Creature && !boatItem.Creature.IsDead)
                                continue;
                            boatWorth = AddItemWorth(boatItem, countedItems, boatWorth);
                        }
                    }

                    float boatDistanceFromShoreline =
                        _openSeaBoundary.GetDistanceFromShoreline(loadedPlayerBoat.transform.position);
                    totalWorth = SaturatingAdd(
                        totalWorth,
                        ScaleWorthForDistance(boatWorth, boatDistanceFromShoreline, triggerDistance));
                }
            }

            return totalWorth;
        }

        /// <summary>
        /// Each full band of distance from the shoreline multiplies worth, and the result is
        /// divided by 10 with truncation. Example: worth 300 at 250 from shore with a band of 100
        /// is 2 bands, giving 60, while worth 5 at one band gives 0. A band size of zero or less
        /// counts as one band.
        /// </summary>
        private static int ScaleWorthForDistance(int worth, float distanceFromShoreline, float distanceBandSize)
        {
            int distanceBands = distanceBandSize > 0f
                ? Mathf.Max(
                    1,
                    Mathf.FloorToInt(distanceFromShoreline / distanceBandSize))
                : 1;
            long multipliedWorth = (long)worth * distanceBands / DistanceBandWorthDivisor;
            return multipliedWorth < int.MaxValue ? (int)multipliedWorth : int.MaxValue;
        }

        /// <summary>
        /// Multiplies in double and rounds. A negative multiplier yields 0, and results past
        /// int.MaxValue are capped there.
        /// </summary>
        private int ApplyDifficultyMultiplier(int worth)
        {
            double scaledWorth = worth * (double)_config.DifficultyMultiplier.Value;
            return scaledWorth < int.MaxValue ? Mathf.Max(0, Mathf.RoundToInt((float)scaledWorth)) : int.MaxValue;
        }

        /// <summary>
        /// Motor index 0 is free. Higher tiers use the highest shop price recorded for that index.
        /// A tier with no shop price that still exists on the boat uses the fallback below, and an
        /// index past the boat's motor list is worth 0.
        /// </summary>
        private static int GetMotorWorth(Boat boat, int motorIndex)
        {
            if (motorIndex <= 0)
                return 0;

            if (MotorWorthByIndex.TryGetValue(motorIndex, out int configuredCost))
                return NormalizeWorth(configuredCost);

            var motors = boat ? (List<BoatMotor>)MotorsField.GetValue(boat) : null;
            if (motors == null || motorIndex >= motors.Count)
                return 0;
            // Fallback for tiers the shop did not list: 100 per tier before normalizing, e.g. tier
            // 2 gives 200, normalized to 158.
            return NormalizeWorth(SaturatingMultiply(FallbackMotorWorthPerTier, motorIndex));
        }

        /// <summary>
        /// Scans each MotorPurchasable returned by Resources.FindObjectsOfTypeAll and keeps the
        /// highest custom cost per motor index above 0, counting negative costs as 0. The unboxing
        /// casts require the reflected fields to hold a byte and an int.
        /// </summary>
        private static void RefreshMotorWorths()
        {
            foreach (var upgrade in Resources.FindObjectsOfTypeAll<MotorPurchasable>())
            {
                if (!upgrade)
                    continue;
                int motorIndex = (byte)MotorPurchasableIndexField.GetValue(upgrade);
                int cost = Mathf.Max(0, (int)PurchasableCostField.GetValue(upgrade));
                if (motorIndex > 0
                    && (!MotorWorthByIndex.TryGetValue(motorIndex, out int existingCost)
                        || cost > existingCost))
                {
                    MotorWorthByIndex[motorIndex] = cost;
                }
            }
        }

        /// <summary>
        /// Returns the game's current boat unless it is missing or registered as a pirate.
        /// </summary>
        private static Boat FindLoadedPlayerBoat()
        {
            var boat = BoatManager.Boat;
            return boat && !PirateBoatSupport.IsPirateBoat(boat) ? boat : null;
        }

        /// <summary>
        /// Adds an item's normalized TotalWorth only the first time that item is seen. Null or
        /// destroyed items and repeats leave the total unchanged.
        /// </summary>
        private static int AddItemWorth(Item item, ISet<Item> countedItems, int totalWorth)
        {
            if (!item || !countedItems.Add(item))
                return totalWorth;
            return SaturatingAdd(totalWorth, NormalizeWorth(item.TotalWorth));
        }

        /// <summary>
        /// Math.Round uses banker's rounding, so the 158.5 produced by a raw worth of 200 becomes
        /// 158.
        /// </summary>
        private static int NormalizeWorth(int rawWorth)
        {
            if (rawWorth <= 0)
                return 0;

            double normalizedWorth = NormalizedWorthPerDoubling
                                     * Math.Log(1d + rawWorth / (double)WorthNormalizationReference, 2d);
            return normalizedWorth < int.MaxValue ? Math.Max(1, (int)Math.Round(normalizedWorth)) : int.MaxValue;
        }

        /// <summary>
        /// Caps only at the top; a negative sum is returned unchanged.
        /// </summary>
        private static int SaturatingAdd(int first, int second)
        {
            long total = (long)first + second;
            return total < int.MaxValue ? (int)total : int.MaxValue;
        }

        private static int SaturatingMultiply(int value, int multiplier)
        {
            long total = (long)value * multiplier;
            return total < int.MaxValue ? (int)total : int.MaxValue;
        }

        /// <summary>
        /// Draws without replacement from a copy of the weapon list and refills the copy when it
        /// runs out, so no weapon repeats until every weapon has been used once. With five weapons
        /// and seven shooters, five distinct weapons come first, then two more from a fresh deck.
        /// </summary>
        private static IReadOnlyList<PirateWeaponDefinition> SelectShooterWeapons(IReadOnlyList<Weapon> weapons,
            int shooterCount)
        {
            var deck = new List<Weapon>(weapons);
            var selectedWeapons = new List<PirateWeaponDefinition>(shooterCount);

            for (int index = 0; index < shooterCount; index++)
            {
                if (deck.Count == 0)
                    deck.AddRange(weapons);

                int drawIndex = UnityEngine.Random.Range(0, deck.Count);
                selectedWeapons.Add(PirateWeaponDefinition.FromWeapon(deck[drawIndex]));
                deck.RemoveAt(drawIndex);
            }

            return selectedWeapons;
        }

        /// <summary>
        /// Returns index 0 outright when the prefab has at most one motor; otherwise the tier is
        /// weighted toward 0.
        /// </summary>
        private static int SelectMotorIndex(Boat boat)
        {
            var motors = (List<BoatMotor>)MotorsField.GetValue(boat);
            if (motors == null || motors.Count <= 1)
                return 0;

            return SelectWeightedTier(motors.Count);
        }

        /// <summary>
        /// Treats the horizontal part of the visual hull's negative right axis as the boat's
        /// forward, and turns the root about world up by the signed angle from it to the desired
        /// direction. If either vector is almost vertical, the correction is skipped.
        /// </summary>
        private static void AlignBoatForward(Boat boat, Vector3 desiredForward)
        {
            var currentForward = Vector3.ProjectOnPlane(-boat.VisualBoat.right, Vector3.up);
            desiredForward = Vector3.ProjectOnPlane(desiredForward, Vector3.up);
            if (currentForward.sqrMagnitude <= 0.01f || desiredForward.sqrMagnitude <= 0.01f)
                return;

            float yawCorrection = Vector3.SignedAngle(currentForward, desiredForward, Vector3.up);
            boat.transform.rotation = Quaternion.AngleAxis(yawCorrection, Vector3.up) * boat.transform.rotation;
        }

        /// <summary>
        /// The tier count is the prefab's motor count capped by the shooter cap, and one is added
        /// to the rolled tier, so the result runs from 1 to that count. With three motors and a cap
        /// of at least 3, counts 1, 2 and 3 come up about 68%, 24% and 8% of the time. A prefab
        /// without motors always gives 1.
        /// </summary>
        private static int SelectShooterCount(Boat boat)
        {
            var motors = (List<BoatMotor>)MotorsField.GetValue(boat);
            int motorIndex = motors == null || motors.Count == 0
                ? 0
                : Mathf.Min(motors.Count, PirateBoatSupport.MaximumShooterCount) - 1;
            return SelectWeightedTier(motorIndex + 1) + 1;
        }

        /// <summary>
        /// Tier weights are 1, 0.35, 0.1225 and so on. The roll is spread over their total and then
        /// walked down the same weights, and the final return catches a roll that float rounding
        /// leaves just past the last weight.
        /// </summary>
        private static int SelectWeightedTier(int tierCount)
        {
            float totalWeight = 0f;
            float weight = 1f;
            for (int index = 0; index < tierCount; index++)
            {
                totalWeight += weight;
                weight *= UpgradeMotorWeightMultiplier;
            }

            float roll = UnityEngine.Random.value * totalWeight;
            weight = 1f;
            for (int index = 0; index < tierCount; index++)
            {
                if (roll < weight)
                    return index;
                roll -= weight;
                weight *= UpgradeMotorWeightMultiplier;
            }

            return tierCount - 1;
        }

        /// <summary>
        /// Adds a FishNet NetworkObserver to the boat only when it has none.
        /// </summary>
        private static void ConfigureLongRangeNetworkVisibility(Boat pirateBoat)
        {
            if (!pirateBoat.GetComponent<FishNet.Observing.NetworkObserver>())
                pirateBoat.gameObject.AddComponent<FishNet.Observing.NetworkObserver>();
        }

        /// <summary>
        /// Destroyed cached weapons are dropped first. The cache is refilled only when it is empty,
        /// with a warning for each name that did not resolve, and the cache list itself is what
        /// gets returned.
        /// </summary>
        private IReadOnlyList<Weapon> FindPirateWeapons()
        {
            _weapons.RemoveAll(weapon => weapon == null);
            if (_weapons.Count > 0)
                return _weapons;

            foreach (var spawnName in PirateWeaponSpawnNames)
            {
                if (GameInfo.GetSpawnable(spawnName) is Weapon weapon && weapon)
                    _weapons.Add(weapon);
                else
                    Plugin.Log.LogWarning($"Pirate weapon resource {spawnName} was unavailable.");
            }

            return _weapons;
        }

        /// <summary>
        /// Caches the first registered spawnable network prefab that has a Boat component. Returns
        /// null, and tries again on the next call, while the NetworkManager or its prefab list is
        /// missing or no boat prefab is found.
        /// </summary>
        private Boat GetBoatPrefab()
        {
            if (_boatPrefab)
                return _boatPrefab;

            var prefabs = InstanceFinder.NetworkManager?.SpawnablePrefabs;
            if (prefabs == null)
                return null;

            for (int index = 0; index < prefabs.GetObjectCount(); index++)
            {
                var networkObject = prefabs.GetObject(true, index);
                if (!networkObject)
                    continue;

                var boat = networkObject.GetComponent<Boat>();
                if (!boat)
                    continue;

                _boatPrefab = boat;
                break;
            }

            return _boatPrefab;
        }

        /// <summary>
        /// Starts at negative infinity so the first valid player is always taken; when two
        /// distances are equal, the earlier player is kept.
        /// </summary>
        private Player FindFarthestPlayerFromIsland(out float farthestDistanceFromShoreline)
        {
            Player farthestPlayer = null;
            farthestDistanceFromShoreline = float.NegativeInfinity;

            foreach (var player in PlayerManager.AlivePlayers)
            {
                if (player == null || player.Transform == null)
                    continue;

                float distanceFromShoreline = _openSeaBoundary.GetDistanceFromShoreline(player.Transform.position);
                if (distanceFromShoreline <= farthestDistanceFromShoreline)
                    continue;

                farthestPlayer = player;
                farthestDistanceFromShoreline = distanceFromShoreline;
            }

            return farthestPlayer;
        }

        /// <summary>
        /// Iterates over a copy of the keys, and unregisters each live boat before despawning it,
        /// only while the server is still initialized. Also clears the open-ocean cooldown and the
        /// rolled preference, but not the stream flags, which callers reset themselves.
        /// </summary>
        private void DespawnPirates()
        {
            foreach (var boat in _activePirateBoats.Keys.ToArray())
            {
                if (!boat)
                    continue;

                PirateBoatSupport.UnregisterServerPirate(boat);
                if (Server.Instance && Server.Instance.IsServerInitialized)
                    Server.Instance.Despawn(boat.gameObject);
            }

            _activePirateBoats.Clear();
            _nextReinforcementTime = 0f;
            _preferredReinforcementBoatCount = 0;
        }

        /// <summary>
        /// Destroyed Unity objects test false, so this drops boats destroyed elsewhere. The keys
        /// are copied first because the dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private void RemoveDestroyedPirateBoats()
        {
            foreach (var boat in _activePirateBoats.Keys.Where(boat => !boat).ToArray())
                _activePirateBoats.Remove(boat);
        }

        /// <summary>
        /// Skips destroyed boats still in the dictionary, so their worth no longer holds back
        /// reinforcements.
        /// </summary>
        private int GetActivePirateWorth()
        {
            int totalWorth = 0;
            foreach (var entry in _activePirateBoats)
            {
                if (entry.Key)
                    totalWorth = SaturatingAdd(totalWorth, entry.Value);
            }

            return totalWorth;
        }

        /// <summary>
        /// Removes every tracked pirate boat when this component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            DespawnPirates();
        }
    }
}
