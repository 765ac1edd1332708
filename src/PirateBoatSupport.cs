/*
 * Tracks which boats are pirates, keeps per-boat combat data for them, and builds the crew figures
 * that ride them. On the host, RegisterServerPirate stores each pirate's weapons, shooter count,
 * team and worth in static tables keyed by the Boat. ApplyServerPirateDefaults packs the shooter
 * count and team into the boat's networked skin byte, so a client with no table entries can decode
 * both from CurSkin. Team-aware queries use those values to pick targets: the closest enemy, or
 * the enemy with the most nearby weighted activity, counting recent shots recorded by
 * RecordStreamShot. On clients, ConfigureClientPirate builds crew figures, held weapons and
 * hitboxes once per boat, and UnregisterServerPirate hands the local player's BoatManager
 * selection back to a surviving boat before clearing every table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace Behold.Pirates;

internal static class PirateBoatSupport
{
    /// <summary>
    /// Each FieldInfo is resolved once when the class is first used and then reused by every
    /// GetValue and SetValue call below.
    /// </summary>
    private static readonly FieldInfo DynamicObjectCollidersField = AccessTools.Field(typeof(Boat), "_dynamicObjectCols");
    private static readonly FieldInfo BoatInteractableField = AccessTools.Field(typeof(Boat), "_boatInteractable");
    private static readonly FieldInfo BoatSkinRendererField = AccessTools.Field(typeof(Boat), "_skinRenderer");
    private static readonly FieldInfo PlayerBodyRendererField =
        AccessTools.Field(typeof(PlayerSkin), "_bodyRenderer");
    private static readonly FieldInfo PlayerOutfitRendererField =
        AccessTools.Field(typeof(PlayerSkin), "_outfitRenderer");
    private static readonly FieldInfo PlayerHatRendererField =
        AccessTools.Field(typeof(PlayerSkin), "_hatRenderer");
    private static readonly FieldInfo PlayerAccessoryRendererField =
        AccessTools.Field(typeof(PlayerSkin), "_accessoryRenderer");
    private static readonly FieldInfo PlayerLeftHandRendererField =
        AccessTools.Field(typeof(PlayerSkin), "_leftHand");
    private static readonly FieldInfo PlayerRightHandRendererField =
        AccessTools.Field(typeof(PlayerSkin), "_rightHand");
    private static readonly FieldInfo ItemInHandHolderField = AccessTools.Field(typeof(Item), "_inHandHolder");
    private static readonly FieldInfo PlayerRightArmIkField =
        AccessTools.Field(typeof(PlayerArms), "_ikRight");
    private static readonly FieldInfo PlayerLeftArmIkField =
        AccessTools.Field(typeof(PlayerArms), "_ikLeft");
    private static readonly FieldInfo IkPoleField = AccessTools.Field(typeof(IK), "_pole");
    /// <summary>
    /// IsPirateBoat counts a boat in any of these three sets: host registrations, boats a client
    /// was told are pirates, and boats whose crew visuals have been built.
    /// </summary>
    private static readonly HashSet<Boat> ServerPirates = new();
    private static readonly HashSet<Boat> IdentifiedClientPirates = new();
    private static readonly HashSet<Boat> VisualizedPirates = new();
    /// <summary>
    /// Host-only data. Where a boat has no entry, shooter count and team are decoded from CurSkin
    /// and worth defaults to 1.
    /// </summary>
    private static readonly Dictionary<Boat, IReadOnlyList<PirateWeaponDefinition>> PirateWeapons = new();
    private static readonly Dictionary<Boat, int> PirateShooterCounts = new();
    private static readonly Dictionary<Boat, PirateTeam> PirateTeams = new();
    private static readonly Dictionary<Boat, int> PirateWorths = new();
    /// <summary>
    /// Holds only the latest shot per combatant; each new shot replaces the previous one.
    /// </summary>
    private static readonly Dictionary<Boat, StreamShot> RecentStreamShots = new();
    /// <summary>
    /// Filled only by ConfigureClientPirate and emptied by UnregisterServerPirate.
    /// TryGetPirateBoat(BoatTrigger) uses it to map a trigger back to its pirate.
    /// </summary>
    private static readonly Dictionary<BoatTrigger, Boat> PirateTriggers = new();
    /// <summary>
    /// Immutable record of one shot, with the Time.time at which it was fired; age checks subtract
    /// FiredAt from the current time.
    /// </summary>
    private readonly struct StreamShot
    {
        public StreamShot(Vector3 origin, Vector3 target, float firedAt)
        {
            Origin = origin;
            Target = target;
            FiredAt = firedAt;
        }

        public Vector3 Origin { get; }
        public Vector3 Target { get; }
        public float FiredAt { get; }
    }
    /// <summary>
    /// The last boat passed to RestoreMainBoat. BoatManager is pointed back at it after a pirate
    /// has been selected temporarily.
    /// </summary>
    private static Boat? MainBoat;
    /// <summary>
    /// Set by BeginLocalPirateRide and cleared by EndLocalPirateRide or UnregisterServerPirate.
    /// </summary>
    private static Boat? LocalRiddenPirate;
    /// <summary>
    /// Nesting counter kept per thread. Each BeginPirateMotorChange that returned true must be
    /// matched by one EndPirateMotorChange.
    /// </summary>
    [ThreadStatic]
    private static int PirateMotorChangeDepth;

    /// <summary>
    /// Calling this again for the same boat overwrites its entries. Shooter count is clamped to
    /// 1..5, so an empty weapon list still gives 1 shooter and eight weapons give 5. Worth is
    /// raised to at least 1, so 0 or a negative value becomes 1.
    /// </summary>
    public static void RegisterServerPirate(
        Boat boat,
        IReadOnlyList<PirateWeaponDefinition> shooterWeapons,
        PirateTeam team = PirateTeam.None,
        int worth = 1)
    {
        ServerPirates.Add(boat);
        PirateWeapons[boat] = shooterWeapons;
        PirateShooterCounts[boat] = Mathf.Clamp(shooterWeapons.Count, 1, MaximumShooterCount);
        PirateTeams[boat] = team;
        PirateWorths[boat] = Mathf.Max(1, worth);
    }

    public static void IdentifyClientPirate(Boat boat)
    {
        // The Unity null check skips destroyed boats as well as null references.
        if (boat) IdentifiedClientPirates.Add(boat);
    }

    /// <summary>
    /// The order of steps matters. The ride is ended and the selection moved away from this boat
    /// before any table is cleared, so BoatManager is never left pointing at a pirate that is going
    /// away.
    /// </summary>
    public static void UnregisterServerPirate(Boat boat)
    {
        if (!boat) return;
        if (boat.BoatTrigger) PirateTriggers.Remove(boat.BoatTrigger);
        if (LocalRiddenPirate == boat)
        {
            // Do not restore BoatManager to the pirate itself. In some disconnect
            // stages that leaves the local player selecting a boat Unity has destroyed.
            var previousBoat = BoatManager.Boat == boat ? null : BoatManager.Boat;
            // BoatManager is pointed at the pirate so that taking the player off the boat acts on
            // the boat they are actually standing on.
            SelectPirateBoatForLocalPlayer(boat);
            if (Player.LocalPlayer && Player.LocalPlayer.Movement.OnBoat)
            {
                Player.LocalPlayer.Movement.SetBoat(false);
                boat.SetLocalPlayerOnBoat(null);
            }
            LocalRiddenPirate = null;
            // When previousBoat is null, RestoreBoatSelection falls back to the tracked MainBoat.
            RestoreBoatSelection(previousBoat);
        }
        else if (BoatManager.Boat == boat) RestoreTrackedMainBoat();
        ServerPirates.Remove(boat);
        IdentifiedClientPirates.Remove(boat);
        VisualizedPirates.Remove(boat);
        PirateWeapons.Remove(boat);
        PirateShooterCounts.Remove(boat);
        PirateTeams.Remove(boat);
        PirateWorths.Remove(boat);
        RecentStreamShots.Remove(boat);
    }

    public static bool IsServerPirate(Boat boat) => boat && ServerPirates.Contains(boat);
    /// <summary>
    /// True for host-registered, client-identified or visualized pirates alike; false for a
    /// destroyed or null boat.
    /// </summary>
    public static bool IsPirateBoat(Boat boat) =>
        boat && (ServerPirates.Contains(boat) || IdentifiedClientPirates.Contains(boat) ||
                 VisualizedPirates.Contains(boat));

    /// <summary>
    /// Only ordinary boats get the return force. Pirates never do, and the tracked main boat
    /// doesn't either; while no main boat is tracked, every non-pirate boat qualifies.
    /// </summary>
    public static bool ShouldApplyAutomaticReturnForce(Boat boat) =>
        boat && !IsPirateBoat(boat) && (!MainBoat || boat != MainBoat);

    /// <summary>
    /// Returns false for non-pirates without touching the counter. Callers should call
    /// EndPirateMotorChange only after a true result, or the depth drifts.
    /// </summary>
    public static bool BeginPirateMotorChange(Boat boat)
    {
        if (!IsPirateBoat(boat)) return false;
        ++PirateMotorChangeDepth;
        return true;
    }

    public static void EndPirateMotorChange() => --PirateMotorChangeDepth;
    public static bool IsApplyingPirateMotor => PirateMotorChangeDepth > 0;

    /// <summary>
    /// Finds the shooter's station, raises it 1.15 units as a shoulder, and steps 0.75 units from
    /// there toward the target. For example, a shoulder at (0,2,0) with a target at (10,2,0) gives
    /// (0.75,2,0).
    /// </summary>
    public static Vector3 GetShooterMuzzleFallback(Boat boat, int shooterIndex, Vector3 targetPosition)
    {
        var visual = boat.VisualBoat;
        // Without a DriverPos, the visual boat's own origin is used as the driver station.
        var driverStation = boat.DriverPos ? boat.DriverPos : visual;
        var driverLocalPosition = visual.InverseTransformPoint(driverStation.position);
        var shooterLocal = GetShooterLocalPosition(boat, driverLocalPosition, shooterIndex, GetShooterCount(boat));
        var shoulder = visual.TransformPoint(shooterLocal + Vector3.up * 1.15f);
        var originalDirection = (targetPosition - shoulder).normalized;
        return shoulder + originalDirection * 0.75f;
    }

    /// <summary>
    /// Does nothing for boats that were never registered. For registered boats, the encoded
    /// identity goes into the networked skin value, and that value is the only way clients learn
    /// the team and shooter count.
    /// </summary>
    public static void ApplyServerPirateDefaults(Boat boat)
    {
        if (PirateShooterCounts.TryGetValue(boat, out var shooterCount))
        {
            var team = GetTeam(boat);
            ApplyPirateBoatSkin(boat, team);
            boat._curSkin.Value = EncodeIdentity(shooterCount, team);
        }
    }

    /// <summary>
    /// Every pirate gets its team hull applied here and returns false. Any other boat returns true
    /// when the encoded skin is 0, when BoatManager has no selected boat, or when this boat is the
    /// selected one.
    /// </summary>
    public static bool ShouldApplyBoatSkin(Boat boat, byte encodedSkin)
    {
        if (IsPirateBoat(boat))
        {
            ApplyPirateBoatSkin(boat, DecodeTeam(encodedSkin));
            return false;
        }

        return encodedSkin == 0 || !BoatManager.Boat || BoatManager.Boat == boat;
    }

    /// <summary>
    /// Used when there is no host entry: the low three bits plus one. For example, CurSkin
    /// 0b01000010 gives 2 + 1 = 3 shooters.
    /// </summary>
    private static int GetShooterCount(Boat boat) =>
        PirateShooterCounts.TryGetValue(boat, out var shooterCount)
            ? shooterCount
            : (boat.CurSkin & ShooterCountMask) + 1;

    private const string ClientFallbackWeaponSpawnName = "pistol";
    /// <summary>
    /// Identity byte layout: bits 0-2 hold the shooter count minus one, and bits 6-7 hold the team
    /// (01 for Crimson, 10 for Azure). Bits 3-5 are not written by EncodeIdentity.
    /// </summary>
    private const byte ShooterCountMask = 0b00000111;
    private const byte TeamMask = 0b11000000;
    private const byte CrimsonTeamCode = 0b01000000;
    private const byte AzureTeamCode = 0b10000000;
    private const int MaximumShooterCountValue = 5;
    private const float ShooterStationHeight = 0.28f;
    private const float ShooterSideOffset = 0.58f;
    /// <summary>
    /// Horizontal world-space radius within which other combatants add to a target's action score.
    /// </summary>
    private const float StreamActionRadius = 55f;
    /// <summary>
    /// A shot counts as recent activity for this many seconds, and while it does, the boat's
    /// contribution is multiplied by RecentStreamActionMultiplier.
    /// </summary>
    private const float RecentStreamActionLifetime = 5f;
    private const float RecentStreamActionMultiplier = 1.75f;

    /// <summary>
    /// An odd count puts shooter 0 alone at the stern; the rest pair off left then right, one row
    /// every 0.75 units further aft. With 5 shooters: 0→(-1.65,.28,0), 1→(-2.30,.28,-.58),
    /// 2→(-2.30,.28,.58), 3→(-3.05,.28,-.58), 4→(-3.05,.28,.58). With 4 shooters: 0→(-1.95,…,-.58),
    /// 1→(-1.95,…,.58), 2→(-2.70,…,-.58), 3→(-2.70,…,.58). Out-of-range indices are clamped first.
    /// </summary>
    public static Vector3 GetShooterOffset(int shooterIndex, int shooterCount)
    {
        var boundedCount = Mathf.Clamp(shooterCount, 1, MaximumShooterCountValue);
        var boundedIndex = Mathf.Clamp(shooterIndex, 0, boundedCount - 1);
        var hasSternStation = boundedCount % 2 != 0;
        if (hasSternStation && boundedIndex == 0)
            return new Vector3(-1.65f, ShooterStationHeight, 0f);

        // With a stern station present, index 0 is already used, so wall positions start from
        // index 1.
        var wallIndex = hasSternStation ? boundedIndex - 1 : boundedIndex;
        var row = wallIndex / 2;
        var sideOffset = wallIndex % 2 == 0 ? -ShooterSideOffset : ShooterSideOffset;
        return new Vector3((hasSternStation ? -2.30f : -1.95f) - row * 0.75f,
            ShooterStationHeight, sideOffset);
    }

    /// <summary>
    /// X and Y follow the driver's station. Z is measured from the hull renderer's center instead,
    /// so the left and right shooters sit evenly about the hull even when the driver station is
    /// off-center.
    /// </summary>
    private static Vector3 GetShooterLocalPosition(Boat boat, Vector3 driverLocalPosition,
        int shooterIndex, int shooterCount)
    {
        var offset = GetShooterOffset(shooterIndex, shooterCount);

        // The side offset is measured from the center of the hull body bounds.
        var hullBody = (Renderer)BoatSkinRendererField.GetValue(boat);
        var hullCenterZ = hullBody
            ? boat.VisualBoat.InverseTransformPoint(hullBody.bounds.center).z
            : 0f;
        return new Vector3(
            driverLocalPosition.x + offset.x,
            driverLocalPosition.y + offset.y,
            hullCenterZ + offset.z);
    }

    public static int MaximumShooterCount => MaximumShooterCountValue;

    /// <summary>
    /// The main boat, the identification, the team skin and the trigger mapping are reapplied on
    /// every call. Building crew, audio and the water-mask component happens only the first time
    /// for each boat.
    /// </summary>
    public static void ConfigureClientPirate(Boat pirateBoat, Boat mainBoat)
    {
        RestoreMainBoat(mainBoat);
        IdentifyClientPirate(pirateBoat);
        ApplyPirateBoatSkin(pirateBoat, GetTeam(pirateBoat));
        if (pirateBoat.BoatTrigger) PirateTriggers[pirateBoat.BoatTrigger] = pirateBoat;

        // HashSet.Add returns false for a boat that is already visualized, which keeps repeat
        // calls from duplicating figures and components.
        if (!VisualizedPirates.Add(pirateBoat)) return;

        DisableDrivingInteraction(pirateBoat);
        CreatePirateVisuals(pirateBoat);
        pirateBoat.gameObject.AddComponent<PirateBoatAudio>();
        pirateBoat.gameObject.AddComponent<PirateBoatWaterMask>().Initialize(pirateBoat);
    }

    /// <summary>
    /// Logs a warning and leaves the hull unchanged when the preset, its skin list or the hull
    /// renderer is missing.
    /// </summary>
    private static void ApplyPirateBoatSkin(Boat boat, PirateTeam team)
    {
        var preset = boat.SkinPreset;
        var renderer = (Renderer)BoatSkinRendererField.GetValue(boat);
        if (!preset || preset.Skins.Count is 0 || !renderer)
        {
            Plugin.Log.LogWarning("Could not apply a skin to a pirate boat.");
            return;
        }

        // The first listed skin is the Crimson hull; Azure uses the second one when present.
        var index = team == PirateTeam.Azure && preset.Skins.Count > 1 ? 1 : 0;
        ShaderManager.ApplyItemSkin(preset.Skins[index], renderer, true);
    }

    /// <summary>
    /// Host table entries win. Otherwise the team is decoded from the networked skin byte, and a
    /// destroyed boat is None.
    /// </summary>
    public static PirateTeam GetTeam(Boat boat)
    {
        if (!boat) return PirateTeam.None;

        if (PirateTeams.TryGetValue(boat, out var team)) return team;
        return DecodeTeam(boat.CurSkin);
    }

    public static bool IsStreamCombatant(Boat boat) => GetTeam(boat) != PirateTeam.None;

    /// <summary>
    /// Boats without a host entry, destroyed boats included, count as worth 1.
    /// </summary>
    public static int GetWorth(Boat boat) =>
        boat && PirateWorths.TryGetValue(boat, out var worth) ? worth : 1;

    public static void RecordStreamShot(Boat boat, Vector3 origin, Vector3 target)
    {
        // Shots from boats without a team are ignored, so only combatants ever appear in
        // RecentStreamShots.
        if (boat && IsStreamCombatant(boat))
            RecentStreamShots[boat] = new StreamShot(origin, target, Time.time);
    }

    /// <summary>
    /// Both outputs are default whenever this returns false. A shot counts only if the boat is
    /// still an active combatant and its age falls within 0..maximumAge; a negative age is
    /// rejected.
    /// </summary>
    public static bool TryGetRecentStreamShot(Boat boat, float maximumAge,
        out Vector3 origin, out Vector3 target)
    {
        origin = default;
        target = default;
        if (!IsActiveStreamCombatant(boat) || !RecentStreamShots.TryGetValue(boat, out var shot))
            return false;
        var age = Time.time - shot.FiredAt;
        if (age < 0f || age > maximumAge) return false;
        origin = shot.Origin;
        target = shot.Target;
        return true;
    }

    /// <summary>
    /// A combatant that has no PirateBoatController counts as active. With a controller, it must be
    /// neither sinking nor retreating.
    /// </summary>
    public static bool IsActiveStreamCombatant(Boat boat)
    {
        if (!boat || !IsStreamCombatant(boat)) return false;
        var controller = boat.GetComponent<PirateBoatController>();
        return !controller || (!controller.IsSinking && !controller.IsRetreating);
    }

    /// <summary>
    /// Looser than IsActiveStreamCombatant: a retreating boat can still be targeted, but a sinking
    /// one cannot.
    /// </summary>
    public static bool IsTargetableStreamCombatant(Boat boat)
    {
        if (!boat || !IsStreamCombatant(boat)) return false;
        var controller = boat.GetComponent<PirateBoatController>();
        return !controller || !controller.IsSinking;
    }

    /// <summary>
    /// Distinct removes boats that are in both the host set and the visualized set. ToArray returns
    /// a snapshot rather than a live view.
    /// </summary>
    public static IReadOnlyList<Boat> GetStreamCombatants()
    {
        return ServerPirates.Concat(VisualizedPirates)
            .Where(boat => boat && IsStreamCombatant(boat)).Distinct().ToArray();
    }

    /// <summary>
    /// Uses squared horizontal distance, ignoring height. Teammates, the source itself and
    /// untargetable boats are skipped. On an exact tie the enemy found first is kept, and a source
    /// with no team gets null.
    /// </summary>
    public static Boat? FindClosestEnemyBoat(Boat source)
    {
        var sourceTeam = GetTeam(source);
        if (sourceTeam == PirateTeam.None) return null;

        var sourcePosition = GetBoatPosition(source);
        Boat? closestEnemy = null;
        var closestDistance = float.PositiveInfinity;
        foreach (var candidate in ServerPirates.Concat(VisualizedPirates).Distinct())
        {
            if (!candidate || candidate == source || GetTeam(candidate) == sourceTeam ||
                !IsTargetableStreamCombatant(candidate)) continue;

            var position = GetBoatPosition(candidate);
            var horizontalOffset = position - sourcePosition;
            horizontalOffset.y = 0f;
            var horizontalDistance = horizontalOffset.sqrMagnitude;
            if (horizontalDistance >= closestDistance) continue;
            closestEnemy = candidate;
            closestDistance = horizontalDistance;
        }
        return closestEnemy;
    }

    /// <summary>
    /// Each enemy scores its worth plus a weighted sum over every targetable boat within 55 units
    /// of it, excluding the source. Example: an enemy of worth 2 standing alone that has not fired
    /// recently scores 2 + 2×1×0.5 = 3, because its own entry counts as a teammate at distance 0.
    /// The highest score wins.
    /// </summary>
    public static Boat? FindEnemyBoatAtMostAction(Boat source)
    {
        var sourceTeam = GetTeam(source);
        if (sourceTeam == PirateTeam.None) return null;
        // The list holds both teams; team filtering happens later, so teammates of the source
        // still count toward the scores.
        var combatants = ServerPirates.Concat(VisualizedPirates)
            .Where(IsTargetableStreamCombatant).Distinct().ToArray();
        var sourcePosition = GetBoatPosition(source);

        Boat? bestTarget = null;
        var bestAction = float.NegativeInfinity;
        var bestDistance = float.PositiveInfinity;
        foreach (var enemy in combatants)
        {
            if (!enemy || enemy == source || GetTeam(enemy) == sourceTeam) continue;

            var enemyPosition = GetBoatPosition(enemy);
            // The target's own worth always counts; nearby boats add weight,
            // less for the target's teammates and more for recently firing boats.
            float actionAroundTarget = GetWorth(enemy);
            foreach (var boat in combatants)
            {
                // The enemy itself is not skipped. It contributes at distance 0 with the teammate
                // factor 0.5, times 1.75 if it has fired recently.
                if (!boat || boat == source) continue;
                var offset = GetBoatPosition(boat) - enemyPosition;
                offset.y = 0f;
                var distance = offset.magnitude;
                if (distance > StreamActionRadius) continue;
                // Weight falls linearly from 1 at the enemy's position to 0 at the radius. A boat
                // 11 units away weighs 1 - 11/55 = 0.8.
                var weight = 1f - distance / StreamActionRadius;
                // Boats on the enemy's own team add half their weighted worth; boats on any other
                // team add 1.25 times it.
                var relationshipMultiplier = GetTeam(boat) == GetTeam(enemy) ? 0.5f : 1.25f;
                var recentActionMultiplier = HasRecentStreamAction(boat)
                    ? RecentStreamActionMultiplier : 1f;
                actionAroundTarget += GetWorth(boat) * weight * relationshipMultiplier * recentActionMultiplier;
            }

            var towardEnemy = enemyPosition - sourcePosition;
            towardEnemy.y = 0f;
            var sourceDistance = towardEnemy.sqrMagnitude;
            // Scores that are approximately equal are broken by the nearer horizontal distance
            // from the source.
            if (actionAroundTarget > bestAction ||
                (Mathf.Approximately(actionAroundTarget, bestAction) && sourceDistance < bestDistance))
            {
                bestTarget = enemy;
                bestAction = actionAroundTarget;
                bestDistance = sourceDistance;
            }
        }

        return bestTarget;
    }

    /// <summary>
    /// Only the timestamp is checked, with a 5-second window; whether the boat is still active does
    /// not matter.
    /// </summary>
    private static bool HasRecentStreamAction(Boat boat)
    {
        if (!RecentStreamShots.TryGetValue(boat, out var shot)) return false;
        var age = Time.time - shot.FiredAt;
        return age >= 0f && age <= RecentStreamActionLifetime;
    }

    /// <summary>
    /// Prefers the hidden physics rig's position when the boat has one, and otherwise uses the
    /// boat's transform.
    /// </summary>
    private static Vector3 GetBoatPosition(Boat boat) => boat.HiddenPhysicsRig
        ? boat.HiddenPhysicsRig.position : boat.transform.position;

    /// <summary>
    /// Considers only active, living crew under the boat, compared by squared distance, and returns
    /// null when none qualify.
    /// </summary>
    public static PirateCrewHealth? FindClosestLivingCrew(Boat boat, Vector3 position)
    {
        PirateCrewHealth? closest = null;
        var closestSqrDistance = float.PositiveInfinity;
        foreach (var crew in boat.GetComponentsInChildren<PirateCrewHealth>())
        {
            if (!crew || !crew.Alive) continue;
            var sqrDistance = (crew.transform.position - position).sqrMagnitude;
            if (sqrDistance >= closestSqrDistance) continue;
            closest = crew;
            closestSqrDistance = sqrDistance;
        }
        return closest;
    }

    /// <summary>
    /// Counts are stored minus one and clamped to 0..7, so 0 shooters encode as 0 and 9 as 7. For
    /// example, 3 shooters on Azure give 0b10000000 | 0b010 = 0b10000010.
    /// </summary>
    public static byte EncodeIdentity(int shooterCount, PirateTeam team)
    {
        var countCode = (byte)Mathf.Clamp(shooterCount - 1, 0, ShooterCountMask);
        var teamCode = team switch
        {
            PirateTeam.Azure => AzureTeamCode,
            PirateTeam.Crimson => CrimsonTeamCode,
            _ => (byte)0,
        };
        return (byte)(teamCode | countCode);
    }

    /// <summary>
    /// Only the two top bits are read. The pattern 0b11000000 and the pattern 0 both decode as
    /// None.
    /// </summary>
    private static PirateTeam DecodeTeam(byte encodedIdentity) =>
        (encodedIdentity & TeamMask) switch
        {
            CrimsonTeamCode => PirateTeam.Crimson,
            AzureTeamCode => PirateTeam.Azure,
            _ => PirateTeam.None,
        };

    /// <summary>
    /// Besides making the boat the selection, this remembers it as MainBoat for later restores.
    /// </summary>
    public static void RestoreMainBoat(Boat mainBoat)
    {
        if (!mainBoat) return;

        MainBoat = mainBoat;
        BoatManager.SetBoat((Collider[])DynamicObjectCollidersField.GetValue(mainBoat), mainBoat);
    }

    /// <summary>
    /// Returns false when the mapped boat has been destroyed, even though the out value is still
    /// assigned.
    /// </summary>
    public static bool TryGetPirateBoat(BoatTrigger trigger, out Boat boat) =>
        PirateTriggers.TryGetValue(trigger, out boat) && boat;

    /// <summary>
    /// Unlike RestoreMainBoat, this changes only BoatManager's selection and does not update
    /// MainBoat.
    /// </summary>
    public static void SelectPirateBoatForLocalPlayer(Boat boat)
    {
        if (!boat) return;
        BoatManager.SetBoat((Collider[])DynamicObjectCollidersField.GetValue(boat), boat);
    }

    /// <summary>
    /// Uses the private interactable so the pirate's driver interaction is switched off; nothing
    /// happens if there is none.
    /// </summary>
    public static void DisableDrivingInteraction(Boat boat)
    {
        var interactable = (BoatInteractable)BoatInteractableField.GetValue(boat);
        if (interactable) interactable.ToggleIsInteractable(false);
    }

    /// <summary>
    /// Takes the nearest Boat among the target's parents. On a false result the out value may still
    /// be a non-pirate boat, or null.
    /// </summary>
    public static bool TryGetPirateBoat(Transform target, out Boat boat)
    {
        boat = target ? target.GetComponentInParent<Boat>() : null;
        return IsPirateBoat(boat);
    }

    /// <summary>
    /// A point matches when it lies within 0.05 units of an active collider on a pirate. The first
    /// match in set iteration order wins.
    /// </summary>
    public static bool TryGetPirateBoatAtPoint(Vector3 point, out Boat boat)
    {
        foreach (var candidate in ServerPirates.Concat(VisualizedPirates))
        {
            if (!candidate) continue;
            foreach (var collider in candidate.GetComponentsInChildren<Collider>())
            {
                if (!collider) continue;
                if ((collider.ClosestPoint(point) - point).sqrMagnitude <= 0.05f * 0.05f)
                {
                    boat = candidate;
                    return true;
                }
            }
        }
        boat = null;
        return false;
    }

    /// <summary>
    /// Uses a sphere cast when radius is above 0 and a ray otherwise, including trigger colliders
    /// because crew hitboxes are triggers. A null boat accepts crew from any boat. Returns the
    /// nearest living crew hit, or false if maxDistance is 0 or below.
    /// </summary>
    public static bool TryGetLivingPirateHit(Boat boat, Ray ray, float maxDistance,
        float radius, out RaycastHit pirateHit)
    {
        pirateHit = default;
        if (maxDistance <= 0f) return false;

        var mask = GameInfo.NpcLayer | GameInfo.ItemPartLayer;
        var hits = radius > 0f
            ? Physics.SphereCastAll(ray, radius, maxDistance, mask, QueryTriggerInteraction.Collide)
            : Physics.RaycastAll(ray, maxDistance, mask, QueryTriggerInteraction.Collide);
        var closest = float.PositiveInfinity;
        foreach (var hit in hits)
        {
            var crew = hit.collider ? hit.collider.GetComponentInParent<PirateCrewHealth>() : null;
            if (!crew || !crew.Alive) continue;
            if (boat && crew.Boat != boat) continue;
            if (hit.distance >= closest) continue;

            closest = hit.distance;
            pirateHit = hit;
        }
        // A default RaycastHit has no collider, so the implicit bool is false when nothing
        // qualified.
        return pirateHit.collider;
    }

    public static void BeginLocalPirateRide(Boat boat) => LocalRiddenPirate = boat;

    public static void EndLocalPirateRide(Boat boat)
    {
        if (LocalRiddenPirate == boat) LocalRiddenPirate = null;
    }

    /// <summary>
    /// When this returns true, the caller holds the prior selection in previousBoat and should hand
    /// it back through RestoreBoatSelection.
    /// </summary>
    public static bool SelectLocalRiddenPirate(out Boat? previousBoat)
    {
        previousBoat = null;
        if (!LocalRiddenPirate) return false;

        previousBoat = BoatManager.Boat;
        SelectPirateBoatForLocalPlayer(LocalRiddenPirate);
        return true;
    }

    public static bool IsLocalRidingPirate => LocalRiddenPirate;

    /// <summary>
    /// With no previous boat, falls back to the tracked main boat, and does nothing if neither
    /// exists.
    /// </summary>
    public static void RestoreBoatSelection(Boat? previousBoat)
    {
        if (previousBoat)
        {
            BoatManager.SetBoat((Collider[])DynamicObjectCollidersField.GetValue(previousBoat), previousBoat);
            return;
        }

        RestoreTrackedMainBoat();
    }

    public static void RestoreTrackedMainBoat()
    {
        if (MainBoat) RestoreMainBoat(MainBoat);
    }

    /// <summary>
    /// Includes inactive children. Returns how many renderers were hidden.
    /// </summary>
    public static int DisableWaterMask(Boat boat)
    {
        var hidden = 0;
        foreach (var renderer in boat.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer || !UsesDepthMaskShader(renderer)) continue;

            renderer.enabled = false;
            ++hidden;
        }

        return hidden;
    }

    /// <summary>
    /// A renderer qualifies if any one of its shared materials uses the depth-mask shader.
    /// </summary>
    private static bool UsesDepthMaskShader(Renderer renderer)
    {
        foreach (var material in renderer.sharedMaterials)
        {
            if (material && material.shader && material.shader.name == "Custom/DepthMaskShader")
                return true;
        }

        return false;
    }

    /// <summary>
    /// The helm figure takes crew index 0 at the driver station, lowered 0.08 units. Shooters take
    /// indices 1..shooterCount at their stations, and the helm is also handed the first weapon when
    /// one exists.
    /// </summary>
    private static void CreatePirateVisuals(Boat boat)
    {
        // The crew are visual stand-ins only. The first figure sits just below the
        // driver station; the shooters are placed at their stations around the hull.
        var driverStation = boat.DriverPos ? boat.DriverPos : boat.VisualBoat;
        var networkId = boat.ObjectId;
        var pirateLocalPosition = boat.VisualBoat.InverseTransformPoint(driverStation.position) +
                                  Vector3.down * 0.08f;
        // Converts the driver station's world rotation into the visual boat's local space, so the
        // figure keeps that orientation while parented.
        var pirateLocalRotation = Quaternion.Inverse(boat.VisualBoat.rotation) * driverStation.rotation;
        var shooterCount = GetShooterCount(boat);
        var shooterWeapons = GetVisualWeapons(boat, shooterCount);
        var helm = CreatePirateFigure("Pirate 1", boat, boat.VisualBoat,
            pirateLocalPosition, pirateLocalRotation, networkId, isShooter: false);
        var helmCrew = helm.GetComponent<PirateCrewAnimator>();
        var helmPose = CreateHelmPose(boat, helm.transform, helmCrew);
        var helmHeldWeapon = shooterWeapons is not null && shooterWeapons.Count > 0
            ? CreateHeldWeaponVisual(boat, helm.transform, helmCrew, shooterWeapons[0])
            : null;
        var helmHealth = helm.GetComponent<PirateCrewHealth>();
        helmHealth.SetCrewIndex(0);
        // The helm passes its driver-station position for both position arguments, with identity
        // as the second rotation. Each shooter passes the helm's position and rotation followed by
        // its own station.
        helm.AddComponent<PirateCrewRole>().Initialize(boat, helmHealth,
            pirateLocalPosition, pirateLocalRotation, pirateLocalPosition, Quaternion.identity,
            helmCrew, helmPose, helmHeldWeapon);
        // Shooter shooterIndex becomes crew index shooterIndex + 1 and is named
        // "Pirate {shooterIndex + 2}", so names and indices follow on after the helm figure.
        bool CreateShooter(int shooterIndex)
        {
            var localPosition = GetShooterLocalPosition(boat, pirateLocalPosition, shooterIndex, shooterCount);
            var pirate = CreatePirateFigure(
                $"Pirate {shooterIndex + 2}",
                boat,
                boat.VisualBoat,
                localPosition,
                Quaternion.identity,
                networkId + (shooterIndex + 1) * 7919,
                isShooter: true);
            var animator = pirate.GetComponent<PirateCrewAnimator>();
            var pose = CreateHelmPose(boat, pirate.transform, animator);
            var heldWeapon = shooterWeapons is not null && shooterIndex < shooterWeapons.Count
                ? CreateHeldWeaponVisual(boat, pirate.transform, animator, shooterWeapons[shooterIndex])
                : null;
            var health = pirate.GetComponent<PirateCrewHealth>();
            health.SetCrewIndex(shooterIndex + 1);
            pirate.AddComponent<PirateCrewRole>().Initialize(boat, health,
                pirateLocalPosition, pirateLocalRotation, localPosition, Quaternion.identity,
                animator, pose, heldWeapon);
            return true;
        }

        for (var shooterIndex = 0; shooterIndex < shooterCount; ++shooterIndex)
            CreateShooter(shooterIndex);
    }

    /// <summary>
    /// The host uses its registered weapons. A client repeats one pistol-based definition for every
    /// shooter, and if that spawnable is missing it returns null, leaving figures without held
    /// weapons.
    /// </summary>
    private static IReadOnlyList<PirateWeaponDefinition>? GetVisualWeapons(Boat boat, int shooterCount)
    {
        if (PirateWeapons.TryGetValue(boat, out var serverWeapons)) return serverWeapons;
        var weaponSource = GameInfo.GetSpawnable(ClientFallbackWeaponSpawnName) as Weapon;
        if (!weaponSource)
        {
            Plugin.Log.LogWarning("The remote pirate weapon fallback was unavailable; using procedural arm poses.");
            return null;
        }

        var fallback = PirateWeaponDefinition.FromWeapon(weaponSource);
        var weapons = new List<PirateWeaponDefinition>(shooterCount);
        for (var index = 0; index < shooterCount; ++index) weapons.Add(fallback);
        return weapons;
    }

    /// <summary>
    /// Drives the figure's hands toward the boat's helm hand transforms. The component is removed
    /// again when it finds no usable pose.
    /// </summary>
    private static PirateCrewPoseDriver? CreateHelmPose(Boat boat, Transform pirate, PirateCrewAnimator animator)
    {
        if (!animator) return null;
        var pose = pirate.gameObject.AddComponent<PirateCrewPoseDriver>();
        // The boat is both the source and the rest frame of its helm hand transforms.
        pose.Initialize(boat.transform, boat.transform,
            animator.RightHand, animator.LeftHand,
            boat.HandTransformsRight, boat.HandTransformsLeft,
            false);
        if (pose.HasPose) return pose;

        // A figure without usable hand bones gets no helm pose.
        UnityEngine.Object.Destroy(pose);
        return null;
    }

    /// <summary>
    /// Tries a cloned player model first and falls back to a capsule body with a sphere head.
    /// Either way the figure gets a hitbox and crew health.
    /// </summary>
    private static GameObject CreatePirateFigure(
        string name,
        Boat boat,
        Transform parent,
        Vector3 localPosition,
        Quaternion localRotation,
        int appearanceSeed,
        bool isShooter)
    {
        var model = TryClonePlayerModel(name, parent, localPosition,
            localRotation, appearanceSeed, isShooter, null);
        if (model)
        {
            AddCrewHitbox(model, boat, isShooter, appearanceSeed);
            return model;
        }

        var black = new Color(0.12f, 0.12f, 0.16f);
        var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.name = name;
        // The primitive's own collider is removed so the only collider on the figure is the
        // trigger hitbox added later.
        RemoveCollider(body);
        body.transform.SetParent(parent, false);
        body.transform.localPosition = localPosition;
        body.transform.localRotation = localRotation;
        body.transform.localScale = new Vector3(.55f, .75f, .55f);
        // The first renderer under the visual boat provides the material that the primitives copy.
        var materialSource = boat.VisualBoat.GetComponentInChildren<Renderer>();
        SetColor(body, black, materialSource);

        var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        head.name = name + " Head";
        RemoveCollider(head);
        head.transform.SetParent(body.transform, false);
        head.transform.localPosition = new Vector3(0, .95f, 0);
        head.transform.localScale = Vector3.one * .65f;
        SetColor(head, new Color(.72f, .48f, .32f), materialSource);
        body.AddComponent<PirateCrewAnimator>().Initialize(isShooter, null, null);
        AddCrewHitbox(body, boat, isShooter, appearanceSeed);
        return body;
    }

    /// <summary>
    /// Builds a figure by duplicating the player prefab's skeleton, rebinding copies of its skinned
    /// renderers to the duplicate, dressing it, and locating hand bones for the crew animator.
    /// Returns null, after logging, if the prefab or its skeleton is missing.
    /// </summary>
    private static GameObject? TryClonePlayerModel(string name, Transform parent,
        Vector3 localPosition, Quaternion localRotation, int appearanceSeed, bool isShooter,
        PirateAppearanceSaveData? appearance = null)
    {
        var player = GameInfo.PlayerPrefab;
        if (!player || !player.Skin)
        {
            Plugin.Log.LogWarning("The player prefab was unavailable; using fallback pirate figures.");
            return null;
        }

        var sourceBodyRenderer = (SkinnedMeshRenderer)PlayerBodyRendererField.GetValue(player.Skin);
        if (!sourceBodyRenderer || !sourceBodyRenderer.rootBone)
        {
            Plugin.Log.LogWarning("The player prefab has no usable third-person skeleton; using fallback pirate figures.");
            return null;
        }

        var root = new GameObject(name + " (Player Model)");
        root.name = name + " (Player Model)";
        root.transform.SetParent(parent, false);
        root.transform.localPosition = localPosition;
        root.transform.localRotation = localRotation;
        root.transform.localScale = Vector3.one;

        var sourceSkeleton = sourceBodyRenderer.rootBone;
        var clonedSkeleton = UnityEngine.Object.Instantiate(sourceSkeleton.gameObject).transform;
        clonedSkeleton.name = sourceSkeleton.name;
        clonedSkeleton.SetParent(root.transform, false);
        // Places the cloned skeleton relative to the new root exactly as the source skeleton sits
        // relative to the player.
        CopyRelativeTransform(player.transform, sourceSkeleton, clonedSkeleton);

        // Strip player behaviours from the cloned skeleton; IK solvers stay but are disabled.
        foreach (var behaviour in clonedSkeleton.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // IK solvers are kept but disabled so RemapIkPole can still find and rewire them.
            // Every other behaviour is destroyed.
            if (behaviour is IK inverseKinematics) inverseKinematics.enabled = false;
            else UnityEngine.Object.Destroy(behaviour);
        }

        var skin = player.Skin;
        var body = CloneRenderer(skin, PlayerBodyRendererField, player.transform, sourceSkeleton, clonedSkeleton, root.transform);
        var leftHandRenderer = CloneRenderer(skin, PlayerLeftHandRendererField, player.transform, sourceSkeleton, clonedSkeleton, root.transform);
        var rightHandRenderer = CloneRenderer(skin, PlayerRightHandRendererField, player.transform, sourceSkeleton, clonedSkeleton, root.transform);
        var outfit = CloneRenderer(skin, PlayerOutfitRendererField, player.transform, sourceSkeleton, clonedSkeleton, root.transform);
        var hat = CloneRenderer(skin, PlayerHatRendererField, player.transform, sourceSkeleton, clonedSkeleton, root.transform);
        var accessory = CloneRenderer(skin, PlayerAccessoryRendererField, player.transform, sourceSkeleton, clonedSkeleton, root.transform);
        // The seeded generator makes the look depend only on the seed. The draw order is skin,
        // then outfit, hat and accessory, each taking a mesh and three colors, so reordering these
        // calls changes every figure.
        var random = new System.Random(appearanceSeed);
        // Tint the body and both hands with this pirate's skin color.
        var skinColor = appearance != null && appearance.Exists ? appearance.SkinColor : RandomSkinUv(random);
        if (body) ShaderManager.SetPlayerColors(body, skinColor, default, default, default);
        if (leftHandRenderer) ShaderManager.SetPlayerColors(leftHandRenderer, skinColor, default, default, default);
        if (rightHandRenderer) ShaderManager.SetPlayerColors(rightHandRenderer, skinColor, default, default, default);
        if (appearance != null && appearance.Exists)
        {
            ApplyStoredClothing(outfit, appearance.OutfitIndex, SkinManager.GetOutfit, skinColor,
                appearance.OutfitColor, appearance.OutfitColor2, appearance.OutfitColor3);
            ApplyStoredClothing(hat, appearance.HatIndex, SkinManager.GetHat, skinColor,
                appearance.HatColor, appearance.HatColor2, appearance.HatColor3);
            ApplyStoredClothing(accessory, appearance.AccessoryIndex, SkinManager.GetAccessory, skinColor,
                appearance.AccessoryColor, appearance.AccessoryColor2, appearance.AccessoryColor3);
        }
        else
        {
            RandomizeClothing(outfit, SkinManager.SeenOutfits, SkinManager.GetOutfit, random, skinColor);
            RandomizeClothing(hat, SkinManager.SeenHats, SkinManager.GetHat, random, skinColor);
            RandomizeClothing(accessory, SkinManager.SeenAccesories, SkinManager.GetAccessory, random, skinColor);
        }

        // Hands are searched in order: the player's IK solver bones, bone names, the player's hand
        // bones, and finally the outermost bone named like a hand or wrist.
        var rightIk = player.Arms ? (IK)PlayerRightArmIkField.GetValue(player.Arms) : null;
        var leftIk = player.Arms ? (IK)PlayerLeftArmIkField.GetValue(player.Arms) : null;
        var rightHand = FindClonedBone(rightIk ? rightIk.transform : null, sourceSkeleton, clonedSkeleton);
        var leftHand = FindClonedBone(leftIk ? leftIk.transform : null, sourceSkeleton, clonedSkeleton);

        // Fall back to bone names, then the player's hand bones, then the outermost hand bones.
        rightHand ??= FindDescendantByName(clonedSkeleton, "Hand_R");
        leftHand ??= FindDescendantByName(clonedSkeleton, "Hand_L");

        rightHand ??= FindClonedBone(player.Hands ? player.Hands.HandBoneRight : null, sourceSkeleton, clonedSkeleton);
        leftHand ??= FindClonedBone(player.Hands ? player.Hands.HandBoneLeft : null, sourceSkeleton, clonedSkeleton);
        rightHand ??= FindHandBone(sourceBodyRenderer, player.transform, sourceSkeleton, clonedSkeleton, right: true);
        leftHand ??= FindHandBone(sourceBodyRenderer, player.transform, sourceSkeleton, clonedSkeleton, right: false);

        // Must run after the hand bones are found, since the cloned IK solver is looked up on the
        // cloned hand.
        RemapIkPole(player.transform, sourceSkeleton, clonedSkeleton, root.transform, rightIk, rightHand);
        RemapIkPole(player.transform, sourceSkeleton, clonedSkeleton, root.transform, leftIk, leftHand);

        var animator = root.AddComponent<PirateCrewAnimator>();
        animator.Initialize(isShooter, rightHand, leftHand);

        return root;
    }

    /// <summary>
    /// Builds one figure rotated (90,0,90) at the parent's origin, using stored appearance when it
    /// exists. The capsule fallback gets no animator, hitbox or health.
    /// </summary>
    internal static GameObject CreateStandalonePirateFigure(
        Transform parent,
        int appearanceSeed,
        PirateAppearanceSaveData? appearance = null)
    {
        var model = TryClonePlayerModel(
            "Saved Pirate",
            parent,
            Vector3.zero,
            Quaternion.Euler(90f, 0f, 90f),
            appearanceSeed,
            isShooter: false,
            appearance);
        if (model) return model;

        var fallback = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        fallback.name = "Saved Pirate";
        RemoveCollider(fallback);
        fallback.transform.SetParent(parent, false);
        fallback.transform.localPosition = Vector3.zero;
        fallback.transform.localRotation = Quaternion.Euler(90f, 0f, 90f);
        fallback.transform.localScale = new Vector3(.55f, .75f, .55f);
        return fallback;
    }

    /// <summary>
    /// Points the cloned solver at a pole inside the clone. If the source pole has no counterpart
    /// in the cloned skeleton, a new pole object is created under the clone root at the matching
    /// relative pose.
    /// </summary>
    private static void RemapIkPole(Transform playerRoot, Transform sourceSkeleton,
        Transform clonedSkeleton, Transform cloneRoot, IK? sourceSolver, Transform? clonedHand)
    {
        if (!sourceSolver || !clonedHand) return;
        var clonedSolver = clonedHand.GetComponent<IK>();
        var sourcePole = (Transform)IkPoleField.GetValue(sourceSolver);
        if (!clonedSolver || !sourcePole) return;

        var clonedPole = FindClonedBone(sourcePole, sourceSkeleton, clonedSkeleton);
        if (!clonedPole || clonedPole == sourcePole)
        {
            // Give the clone its own pole so the player's helper is never shared.
            var pole = new GameObject(sourcePole.name);
            pole.transform.SetParent(cloneRoot, false);
            CopyRelativeTransform(playerRoot, sourcePole, pole.transform);
            clonedPole = pole.transform;
        }
        IkPoleField.SetValue(clonedSolver, clonedPole);
    }

    /// <summary>
    /// Returns null when the field is empty or has no mesh. The copy keeps the source object's
    /// name, and HideClonedRenderer relies on that name to find the hand renderers under the figure
    /// root.
    /// </summary>
    private static SkinnedMeshRenderer? CloneRenderer(PlayerSkin skin, FieldInfo field,
        Transform playerRoot, Transform sourceSkeleton, Transform clonedSkeleton, Transform cloneRoot)
    {
        var source = (SkinnedMeshRenderer)field.GetValue(skin);
        if (!source || !source.sharedMesh) return null;

        var visualGameObject = new GameObject(source.gameObject.name);
        visualGameObject.transform.SetParent(cloneRoot, false);
        CopyRelativeTransform(playerRoot, source.transform, visualGameObject.transform);
        var clone = visualGameObject.AddComponent<SkinnedMeshRenderer>();
        clone.sharedMesh = source.sharedMesh;
        clone.sharedMaterials = source.sharedMaterials;
        clone.localBounds = source.localBounds;
        clone.updateWhenOffscreen = source.updateWhenOffscreen;
        clone.rootBone = FindClonedBone(source.rootBone, sourceSkeleton, clonedSkeleton);
        // Bones with no counterpart in the clone map to null entries.
        clone.bones = source.bones.Select(bone => FindClonedBone(bone, sourceSkeleton, clonedSkeleton)).ToArray();
        return clone;
    }

    /// <summary>
    /// Bones inside the skeleton are matched by relative path. Anything else is matched by the
    /// first descendant with the same name, or null.
    /// </summary>
    private static Transform? FindClonedBone(Transform? source, Transform sourceSkeleton, Transform clonedSkeleton)
    {
        if (!source) return null;

        // Transforms outside the skeleton are matched by name in the clone.
        if (source != sourceSkeleton && !source.IsChildOf(sourceSkeleton))
            return FindDescendantByName(clonedSkeleton, source.name);

        if (source == sourceSkeleton) return clonedSkeleton;
        return clonedSkeleton.Find(GetRelativePath(sourceSkeleton, source));
    }

    /// <summary>
    /// Depth-first search in child order that returns the first transform with an exact name match.
    /// </summary>
    private static Transform? FindDescendantByName(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            var match = FindDescendantByName(child, name);
            if (match) return match;
        }
        return null;
    }

    /// <summary>
    /// Among bones whose lowercase name contains "hand" or "wrist", picks the one furthest right
    /// (largest x in player-root space) or furthest left (smallest x).
    /// </summary>
    private static Transform? FindHandBone(SkinnedMeshRenderer renderer, Transform playerRoot,
        Transform sourceSkeleton, Transform clonedSkeleton, bool right)
    {
        Transform? best = null;
        var bestSignedLateralPosition = right ? float.NegativeInfinity : float.PositiveInfinity;
        foreach (var bone in renderer.bones)
        {
            if (!bone) continue;
            var name = bone.name.ToLowerInvariant();
            if (!name.Contains("hand") && !name.Contains("wrist")) continue;

            var lateral = playerRoot.InverseTransformPoint(bone.position).x;
            if (right && lateral > bestSignedLateralPosition ||
                !right && lateral < bestSignedLateralPosition)
            {
                best = bone;
                bestSignedLateralPosition = lateral;
            }
        }

        return FindClonedBone(best, sourceSkeleton, clonedSkeleton);
    }

    /// <summary>
    /// Walks up from child to root, so child must be root or below it. For example, root Hips and
    /// child Hips/Spine/Arm give "Spine/Arm", and root itself gives an empty string.
    /// </summary>
    private static string GetRelativePath(Transform root, Transform child)
    {
        var parts = new List<string>();
        for (var current = child; current != root; current = current.parent)
            parts.Add(current.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Writes the source's pose relative to root as the destination's local pose. The world (lossy)
    /// scale becomes the local scale.
    /// </summary>
    private static void CopyRelativeTransform(Transform root, Transform source, Transform destination)
    {
        destination.localPosition = root.InverseTransformPoint(source.position);
        destination.localRotation = Quaternion.Inverse(root.rotation) * source.rotation;
        destination.localScale = source.lossyScale;
    }

    /// <summary>
    /// Copies the weapon's animated visual under the shooter, strips it down to renderers, picks a
    /// muzzle and sets up a hand pose. When no animated visual exists, an empty root with a default
    /// muzzle is used.
    /// </summary>
    private static PirateWeaponVisual CreateHeldWeaponVisual(Boat boat, Transform shooter,
        PirateCrewAnimator? crew, PirateWeaponDefinition weapon)
    {
        var visualWeapon = FindAnimatedWeaponVisual(weapon.VisualSource);
        var visualRoot = new GameObject("Pirate " + weapon.Name);
        visualRoot.transform.SetParent(shooter, false);
        SetThirdPersonWeaponPose(visualRoot.transform, weapon.VisualSource);
        var visualWeaponRoot = visualRoot;
        if (visualWeapon)
        {
            visualWeaponRoot = UnityEngine.Object.Instantiate(visualWeapon, visualRoot.transform, false);
            visualWeaponRoot.name = weapon.Name + " (Held)";
            // Positions the copy inside visualRoot as the visual sat inside the weapon.
            CopyRelativeTransform(weapon.VisualSource.transform, visualWeapon.transform, visualWeaponRoot.transform);
            visualWeaponRoot.SetActive(true);
            // Strip colliders and behaviours from the copy so only its visuals remain.
            foreach (var visualCollider in visualWeaponRoot.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(visualCollider);
            foreach (var behaviour in visualWeaponRoot.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.Destroy(behaviour);
            // Force every renderer on and keep skinned meshes updating off-screen.
            foreach (var visualRenderer in visualWeaponRoot.GetComponentsInChildren<Renderer>(true))
            {
                visualRenderer.enabled = true;
                if (visualRenderer is SkinnedMeshRenderer visualSkinnedRenderer)
                    visualSkinnedRenderer.updateWhenOffscreen = true;
            }
            EnableAnimatedWeaponHands(visualWeapon.transform, visualWeaponRoot.transform,
                weapon.VisualSource.HandsMesh);
        }

        var visual = visualRoot.AddComponent<PirateWeaponVisual>();
        // The default muzzle is 0.7 units ahead of the pivot. It is replaced and destroyed when
        // the weapon's FirePoint has a counterpart in the copy.
        var emptyMuzzle = new GameObject("Pirate Muzzle");
        emptyMuzzle.transform.SetParent(visualRoot.transform, false);
        emptyMuzzle.transform.localPosition = Vector3.forward * .7f;
        emptyMuzzle.transform.localRotation = Quaternion.identity;
        var muzzle = emptyMuzzle.transform;
        Transform? visualMuzzle = null;
        if (visualWeapon && weapon.Attachments.FirePoint)
        {
            visualMuzzle = FindClonedTarget(visualWeapon.transform, visualWeaponRoot.transform,
                weapon.Attachments.FirePoint);
            if (visualMuzzle)
            {
                muzzle = visualMuzzle;
                UnityEngine.Object.Destroy(emptyMuzzle);
            }
        }

        PirateCrewPoseDriver? crewPose = null;
        Renderer[] hiddenPlayerHands = Array.Empty<Renderer>();
        // If the copied weapon has its own hand models, the figure's cloned hands are hidden and
        // driven to those models. Otherwise the hands follow the weapon's hand transforms. A
        // driver with no pose is discarded.
        if (visualWeapon && crew)
        {
            crewPose = shooter.gameObject.AddComponent<PirateCrewPoseDriver>();
            var visualHandRight = FindClonedTarget(visualWeapon.transform, visualWeaponRoot.transform,
                weapon.VisualSource.HandModelRight);
            var visualHandLeft = FindClonedTarget(visualWeapon.transform, visualWeaponRoot.transform,
                weapon.VisualSource.HandModelLeft);
            if (visualHandRight || visualHandLeft)
            {
                hiddenPlayerHands = HideClonedPlayerHandRenderers(shooter);
                crewPose.InitializeAnimatedWeaponTargets(crew.RightHand, crew.LeftHand,
                    visualHandRight, visualHandLeft);
            }
            else
            {
                crewPose.Initialize(visualWeapon.transform, visualWeaponRoot.transform,
                    crew.RightHand, crew.LeftHand,
                    weapon.VisualSource.HandTransformsRight, weapon.VisualSource.HandTransformsLeft,
                    true);
            }
            if (!crewPose.HasPose)
            {
                UnityEngine.Object.Destroy(crewPose);
                crewPose = null;
            }
        }
        visual.Initialize(boat, visualWeaponRoot, muzzle, crewPose, hiddenPlayerHands);
        return visual;
    }

    /// <summary>
    /// Prefers the object holding an Animation component, including inactive ones.
    /// </summary>
    private static GameObject? FindAnimatedWeaponVisual(Weapon weapon)
    {
        var animation = weapon.GetComponentInChildren<Animation>(true);
        if (animation) return animation.gameObject;

        // Otherwise fall back to the item's in-hand holder.
        return (GameObject?)ItemInHandHolderField.GetValue(weapon);
    }

    /// <summary>
    /// Places the pivot where the player's camera proxy would hold the weapon, ThirdPersonOffset
    /// ahead of the camera, expressed in player-root space. Without a proxy it uses chest height
    /// 0.82 with a forward offset of at least 0.15.
    /// </summary>
    private static void SetThirdPersonWeaponPose(Transform pivot, Weapon weapon)
    {
        var player = GameInfo.PlayerPrefab;
        var camera = player && player.Other ? player.Other.CamProxy : null;
        // Without a player camera proxy, use a fixed chest-height pose.
        if (!player || !camera)
        {
            pivot.localPosition = new Vector3(0f, .82f, Mathf.Max(.15f, weapon.ThirdPersonOffset));
            pivot.localRotation = Quaternion.identity;
            return;
        }

        var holdPosition = camera.position + camera.forward * weapon.ThirdPersonOffset;
        pivot.localPosition = player.transform.InverseTransformPoint(holdPosition);
        pivot.localRotation = Quaternion.Inverse(player.transform.rotation) * camera.rotation;
    }

    /// <summary>
    /// Returns only the renderers it actually found and disabled, for PirateWeaponVisual to keep.
    /// </summary>
    private static Renderer[] HideClonedPlayerHandRenderers(Transform shooter)
    {
        var player = GameInfo.PlayerPrefab;
        if (!player || !player.Skin) return Array.Empty<Renderer>();

        var hidden = new List<Renderer>(2);
        var right = HideClonedRenderer(shooter,
            (Renderer)PlayerRightHandRendererField.GetValue(player.Skin));
        var left = HideClonedRenderer(shooter,
            (Renderer)PlayerLeftHandRendererField.GetValue(player.Skin));
        if (right) hidden.Add(right);
        if (left) hidden.Add(left);
        return hidden.ToArray();
    }

    /// <summary>
    /// Searches only the direct children of cloneRoot, matching the names that CloneRenderer gave
    /// the copies.
    /// </summary>
    private static Renderer? HideClonedRenderer(Transform cloneRoot, Renderer? sourceRenderer)
    {
        if (!sourceRenderer) return null;
        var clone = cloneRoot.Find(sourceRenderer.gameObject.name);
        var renderer = clone ? clone.GetComponent<Renderer>() : null;
        if (renderer) renderer.enabled = false;
        return renderer;
    }

    /// <summary>
    /// Maps a transform under the source root to the same relative path under the clone. Returns
    /// null if it lies outside the source root.
    /// </summary>
    private static Transform? FindClonedTarget(Transform sourceRoot, Transform clonedRoot, Transform sourceTarget)
    {
        if (!sourceTarget) return null;
        if (sourceTarget == sourceRoot) return clonedRoot;
        return sourceTarget.IsChildOf(sourceRoot)
            ? clonedRoot.Find(GetRelativePath(sourceRoot, sourceTarget)) : null;
    }

    /// <summary>
    /// Re-enables the copied hands mesh, which may have been disabled in the source. Does nothing
    /// when the hands are not under the source root.
    /// </summary>
    private static void EnableAnimatedWeaponHands(Transform sourceRoot, Transform clonedRoot,
        Renderer? sourceHands)
    {
        if (!sourceHands || sourceHands.transform != sourceRoot && !sourceHands.transform.IsChildOf(sourceRoot))
            return;

        var clonedHands = sourceHands.transform == sourceRoot
            ? clonedRoot
            : clonedRoot.Find(GetRelativePath(sourceRoot, sourceHands.transform));
        var handRenderer = clonedHands ? clonedHands.GetComponent<Renderer>() : null;
        if (handRenderer) handRenderer.enabled = true;
    }

    /// <summary>
    /// Only the array's length bounds the random mesh index. After the mesh is chosen, three random
    /// clothing colors are drawn.
    /// </summary>
    private static void RandomizeClothing(SkinnedMeshRenderer? renderer, bool[]? available,
        Func<byte, Mesh> meshGetter, System.Random random, Vector3 skinColor)
    {
        if (!renderer || available is null || available.Length == 0) return;

        renderer.sharedMesh = meshGetter((byte)random.Next(available.Length));
        ShaderManager.SetPlayerColors(renderer, skinColor, RandomClothingUv(random),
            RandomClothingUv(random), RandomClothingUv(random));
    }

    /// <summary>
    /// An index outside 0..255 keeps the renderer's current mesh, but the stored colors are still
    /// applied.
    /// </summary>
    private static void ApplyStoredClothing(SkinnedMeshRenderer? renderer, int meshIndex,
        Func<byte, Mesh> meshGetter, Vector3 skinColor, Vector3 primaryColor, Vector3 secondColor,
        Vector3 thirdColor)
    {
        if (!renderer) return;

        if (meshIndex >= 0 && meshIndex <= 255)
            renderer.sharedMesh = meshGetter((byte)meshIndex);
        ShaderManager.SetPlayerColors(renderer, skinColor, primaryColor, secondColor, thirdColor);
    }

    /// <summary>
    /// The trigger capsule is 1.9 tall and centered 0.95 up, so it spans the figure's feet to 1.9.
    /// The NPC layer is applied only when that layer exists, which lets TryGetLivingPirateHit's NPC
    /// mask pick it up.
    /// </summary>
    private static void AddCrewHitbox(GameObject figure, Boat boat, bool isShooter, int appearanceSeed)
    {
        var hitboxObject = new GameObject("Pirate Hitbox");
        hitboxObject.tag = "NPC";
        var npcLayer = LayerMask.NameToLayer("NPC");
        if (npcLayer >= 0) hitboxObject.layer = npcLayer;
        hitboxObject.transform.SetParent(figure.transform, false);
        hitboxObject.transform.localPosition = new Vector3(0f, .95f, 0f);

        var hitbox = hitboxObject.AddComponent<CapsuleCollider>();
        hitbox.height = 1.9f;
        hitbox.radius = .28f;
        hitbox.direction = 1;
        hitbox.isTrigger = true;

        figure.AddComponent<PirateCrewHealth>().Initialize(boat, isShooter, hitbox, appearanceSeed);
    }

    /// <summary>
    /// X is uniform in 0..1, and Y is one of four fixed rows.
    /// </summary>
    private static Vector3 RandomSkinUv(System.Random random)
    {
        var rows = new[] { .20f, .23f, .45f, .48f };
        return new Vector3((float)random.NextDouble(), rows[random.Next(rows.Length)], 0f);
    }

    private static Vector3 RandomClothingUv(System.Random random)
    {
        var rows = new[] { .20f, .45f, .70f, .95f };
        return new Vector3((float)random.NextDouble(), rows[random.Next(rows.Length)], 0f);
    }

    private static void RemoveCollider(GameObject gameObject)
    {
        var collider = gameObject.GetComponent<Collider>();
        if (collider) UnityEngine.Object.Destroy(collider);
    }

    /// <summary>
    /// Assigning renderer.material gives this primitive its own material instance, so setting the
    /// color doesn't change the boat's shared material.
    /// </summary>
    private static void SetColor(GameObject gameObject, Color color, Renderer? materialSource = null)
    {
        var renderer = gameObject.GetComponent<Renderer>();
        if (!renderer) return;

        // Copy the boat's material so the primitive uses the same shader.
        if (materialSource && materialSource.sharedMaterial)
            renderer.material = new Material(materialSource.sharedMaterial);
        renderer.material.color = color;
    }
}
