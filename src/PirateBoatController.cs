/*
 * Drives a server-owned pirate boat by writing steering and throttle into the boat's own driver
 * inputs, and fires projectiles from per-gun state. FixedUpdate picks a movement goal each physics
 * step: orbit an open-ocean player or an enemy stream boat, flee when the crew cannot fight, or
 * roll while sinking. Update runs the guns and despawns the boat once it has sunk or finished a
 * retreat. LateUpdate copies the hidden physics body onto the visual body. Both loops share the
 * retreat, helm-takeover and lone-helmsman flags, so movement and firing agree on whether the boat
 * is fighting. Initialize must run before the first update.
 */
using FishNet;
using FishNet.Managing.Timing;
using FishNet.Object;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// Server-side boat movement and naval artillery for a pirate template. It drives
/// the normal boat inputs to circle targets, fire, retreat and sink.
/// </summary>
internal sealed class PirateBoatController : MonoBehaviour
{
    /// <summary>
    /// Mutable state for one gun, created per weapon in Initialize; ShooterIndex is the weapon's
    /// position in that list, and ShooterIndex + 1 is the crew index used to find the crew member
    /// who carries it.
    /// </summary>
    private sealed class ShooterState
    {
        public int ShooterIndex;
        /// <summary>
        /// Cached crew body found by ResolveShooterHealth; it stays null until a crew member with a
        /// matching index is found.
        /// </summary>
        public PirateCrewHealth Health;
        /// <summary>
        /// Set once a crew member has been bound. If Health later reads as null because the Unity
        /// object was destroyed, the shooter counts as gone instead of being searched for again or
        /// treated as a crewless gun.
        /// </summary>
        public bool WasBoundToCrew;
        public PirateWeaponDefinition Weapon;
        /// <summary>
        /// Time.time before which this gun may not fire. BeginRetreat sets it to positive infinity,
        /// and only ResumePursuit brings it back.
        /// </summary>
        public float NextShotTime;
        public int Ammo;
        public bool IsReloading;
        public float ReloadCompleteTime;
    }

    /// <summary>
    /// Heading error in degrees that maps to full steering: an 11 degree error gives 0.5, and
    /// anything beyond 22 degrees clamps to plus or minus 1.
    /// </summary>
    private const float FullSteerAngle = 22f;
    /// <summary>
    /// Input units per second that SetBoatInputs lets steering and throttle move. With a 0.02 s
    /// fixed step, each input changes by at most 0.06 per step, so going from 0 to full takes about
    /// a third of a second.
    /// </summary>
    private const float InputChangeSpeed = 3f;
    /// <summary>
    /// Smallest angle, measured around the target, by which GetOrbitPointDirection places the orbit
    /// point ahead of the boat's current bearing.
    /// </summary>
    private const float MinimumOrbitLookAheadAngle = 25f;
    /// <summary>
    /// Seconds over which GetSinkProgress ramps from 0 to 1; that value scales both the roll torque
    /// and the buoyancy cancellation.
    /// </summary>
    internal const float BuoyancyFadeDuration = 30f;
    private const float SinkRollAcceleration = 0.35f;
    /// <summary>
    /// Depth below the water height at which a sinking boat is despawned; MaxSinkDuration despawns
    /// it anyway after 45 seconds.
    /// </summary>
    private const float SinkDespawnDepth = 8f;
    private const float MaxSinkDuration = 45f;
    /// <summary>
    /// A retreat completes only after the boat has moved this far horizontally from where the
    /// retreat began, and only if no threat lies within RetreatThreatDespawnDistance.
    /// </summary>
    private const float RetreatDespawnDistance = 250f;
    private const float RetreatThreatDespawnDistance = 200f;
    /// <summary>
    /// Largest random aim error in degrees, shared by every projectile of one volley.
    /// </summary>
    private const float ShooterSpreadDegrees = 4f;
    /// <summary>
    /// Seconds a still-valid action target is kept before GetStreamActionTarget searches again.
    /// </summary>
    private const float StreamActionTargetRefreshInterval = 2f;
    internal const float ShooterHelmTakeoverDelay = 1f;
    /// <summary>
    /// Reflection handles to private Boat fields. ApplyNativeInputForce reads the current motor,
    /// and ReduceNativeBuoyancy reads the other three to rebuild the boat's water force.
    /// </summary>
    private static readonly FieldInfo CurrentMotorField = AccessTools.Field(typeof(Boat), "_curMotor");
    private static readonly FieldInfo ForcePointsField = AccessTools.Field(typeof(Boat), "_forcePoints");
    private static readonly FieldInfo ForceModeField = AccessTools.Field(typeof(Boat), "_forceMode");
    private static readonly FieldInfo BoatBouncinessField = AccessTools.Field(typeof(Boat), "_boatBounciness");

    /// <summary>
    /// _sinkStartedAt stays -1 until BeginSinking stores Time.time, which is never negative, so any
    /// non-negative value means sinking has begun.
    /// </summary>
    public bool IsSinking => _sinkStartedAt >= 0f;

    public bool IsRetreating => _isRetreatingFromIsland;

    private readonly List<ShooterState> _shooters = new();
    private Boat _boat;
    private OpenSeaBoundary _openSeaBoundary;
    private float _orbitRadius;
    private float _sinkStartedAt = -1f;
    private bool _clockwise;
    private float _sinkRollDirection;
    private float _steeringInput;
    private float _throttleInput;
    private bool _retreatComplete;
    private bool _isRetreatingFromIsland;
    private bool _loneHelmsmanShooting;
    private Vector3 _retreatStartPosition;
    /// <summary>
    /// Time from which a shooter may take the helm; positive infinity means no countdown has
    /// started. The first call to GetHelmShooter or NotifyHelmsmanLost starts it, and nothing
    /// resets it afterwards.
    /// </summary>
    private float _shooterTakeoverAllowedAt = float.PositiveInfinity;
    /// <summary>
    /// Closest enemy stream boat, cached for the frame stored in _streamShootingTargetFrame, so the
    /// movement and weapon passes in one frame share a single search.
    /// </summary>
    private Boat _streamShootingTarget;
    /// <summary>
    /// Boat to orbit in stream combat. It can differ from the shooting target and is refreshed at
    /// most every StreamActionTargetRefreshInterval while it stays valid.
    /// </summary>
    private Boat _streamActionTarget;
    private float _nextStreamActionTargetRefreshTime;
    private int _streamShootingTargetFrame = -1;

    /// <summary>
    /// Builds one ShooterState per weapon with a full magazine and a random first shot 1.5 to 3
    /// seconds away, so the guns do not open fire together. It also picks a random orbit direction
    /// and makes the hidden rigidbody a non-kinematic body at rest. An empty weapon list leaves no
    /// shooters, so CanFightWithDriver fails and the boat can fight only through the lone-helmsman
    /// path.
    /// </summary>
    public void Initialize(Boat boat, IReadOnlyList<PirateWeaponDefinition> shooterWeapons, float orbitRadius, OpenSeaBoundary openSeaBoundary)
    {
        _boat = boat;
        _openSeaBoundary = openSeaBoundary;
        _orbitRadius = orbitRadius;
        for (var i = 0; i < shooterWeapons.Count; i++)
        {
            var weapon = shooterWeapons[i];
            _shooters.Add(new ShooterState
            {
                ShooterIndex = i,
                Weapon = weapon,
                Ammo = weapon.MagazineSize,
                NextShotTime = Time.time + UnityEngine.Random.Range(1.5f, 3f)
            });
        }

        // Flips the sign of the lookahead rotation in GetOrbitPointDirection, and so the side on
        // which the boat circles its target.
        _clockwise = UnityEngine.Random.value >= 0.5f;
        // Individual pirate ships can roll to either side when they sink.
        _sinkRollDirection = UnityEngine.Random.value >= 0.5f ? 1f : -1f;

        var hiddenRig = boat.HiddenPhysicsRig;
        // Interpolation smooths the hidden body's transform between physics steps, and LateUpdate
        // copies that pose to the visual body each frame.
        hiddenRig.interpolation = RigidbodyInterpolation.Interpolate;
        hiddenRig.isKinematic = false;
        hiddenRig.linearVelocity = Vector3.zero;
        hiddenRig.angularVelocity = Vector3.zero;

    }

    /// <summary>
    /// Runs after physics and animation each frame, so the visual body shows the pose the hidden
    /// rig actually reached.
    /// </summary>
    private void LateUpdate()
    {
        if (!_boat || !_boat.IsServerInitialized || IslandManager.IsLoading)
            return;

        // Apply the final hidden physics result to the visual body on the same frame.
        var hiddenRig = _boat.HiddenPhysicsRig;
        var visualRig = _boat.VisualPhysicsRig;
        if (!hiddenRig || !visualRig)
            return;
        visualRig.transform.SetPositionAndRotation(hiddenRig.transform.position, hiddenRig.transform.rotation);
    }

    /// <summary>
    /// Chooses this physics step's steering and throttle. A sinking boat only receives roll torque.
    /// Stream combatants use the boat-versus-boat logic. All others chase or flee the closest
    /// open-ocean player.
    /// </summary>
    private void FixedUpdate()
    {
        if (!_boat || !_boat.IsServerInitialized || IslandManager.IsLoading)
            return;

        if (IsSinking)
        {
            var hiddenRig = _boat.HiddenPhysicsRig;
            var sinkProgress = GetSinkProgress();
            // The torque grows with sink progress: 15 seconds in, progress is 0.5, so the roll
            // acceleration about the hull's forward axis is 0.175.
            hiddenRig.AddTorque(hiddenRig.transform.forward * (_sinkRollDirection * SinkRollAcceleration * sinkProgress), ForceMode.Acceleration);
            return;
        }

        var rig = _boat.HiddenPhysicsRig;
        if (PirateBoatSupport.IsStreamCombatant(_boat))
        {
            UpdateStreamSteering(rig);
            return;
        }
        // Only players beyond the open-sea boundary count as targets here, so a player who returns
        // to the island ends the pursuit.
        var target = FindClosestOceanPlayer(rig.position);
        UpdateRetreatState(target);
        // Computed before steering because a firing lone helmsman stops the boat, which zeroes
        // steering and throttle below.
        _loneHelmsmanShooting = !_isRetreatingFromIsland && IsLoneHelmsmanInFiringPosition(target);

        Vector3 desiredDirection;
        if (_isRetreatingFromIsland)
        {
            var traveledVector = rig.position - _retreatStartPosition;
            traveledVector.y = 0f;
            // The threat check uses any living player, including one near the island, so a retreat
            // does not complete while someone is within range.
            var player = FindClosestLivingPlayer(rig.position);
            var playerVector = player ? player.Transform.position - rig.position : Vector3.zero;
            playerVector.y = 0f;
            // Example: after travelling 260 units with the nearest player 150 units away, the
            // retreat continues until that player is 200 units or more away.
            var playerClear = !player || playerVector.sqrMagnitude >= RetreatThreatDespawnDistance * RetreatThreatDespawnDistance;
            if (traveledVector.sqrMagnitude >= RetreatDespawnDistance * RetreatDespawnDistance && playerClear)
            {
                // Update sees this flag on a later frame and despawns the boat.
                _retreatComplete = true;
                SetBoatInputs(0f, 0f);
                return;
            }
            // Head straight away from the player, or from the island when no player remains.
            var awayVector = player
                ? rig.position - player.Transform.position
                : rig.position - Island.IslandPos;
            awayVector.y = 0f;
            // If the boat sits on the point it flees from, it keeps its current heading.
            desiredDirection = awayVector.sqrMagnitude > 0.01f ? awayVector.normalized : GetHullForward();
        }
        else
        {
            if (!target)
            {
                SetBoatInputs(0f, 0f);
                return;
            }

            // Follow the desired tangent on a circular path around the player.
            desiredDirection = GetOrbitPointDirection(rig.position, target.Transform.position);
        }

        var forward = GetHullForward();
        // Example: with the desired direction 45 degrees clockwise of the bow, SignedAngle returns
        // 45, and 45 / 22 is about 2.05, which clamps to 1. A zero forward vector (bow vertical)
        // gives no steering.
        var steering = forward.sqrMagnitude > 0.01f
            ? Mathf.Clamp(Vector3.SignedAngle(forward, desiredDirection, Vector3.up) / FullSteerAngle, -1f, 1f)
            : 0f;
        // The boat moves only when it is unlocked or a shooter has taken the helm, and never while
        // the lone helmsman is firing. Otherwise both inputs ease toward zero and the boat coasts.
        var crewMaySteer = !_loneHelmsmanShooting && (_boat.BoatUnlocked || GetHelmShooter() != null);
        if (!crewMaySteer)
            steering = 0f;
        var throttle = crewMaySteer ? 1f : 0f;
        SetBoatInputs(steering, throttle);
    }

    /// <summary>
    /// Stream-combat movement. It retreats when the crew cannot fight. Otherwise it orbits the
    /// action target, while the lone-helmsman check uses the closest enemy, the one Update actually
    /// shoots at.
    /// </summary>
    private void UpdateStreamSteering(Rigidbody rig)
    {
        var hostileTarget = GetClosestStreamShootingTarget();
        UpdateStreamRetreatState(hostileTarget);

        if (_isRetreatingFromIsland)
        {
            _loneHelmsmanShooting = false;
            UpdateStreamRetreatMovement(rig, hostileTarget);
            return;
        }

        var actionTarget = GetStreamActionTarget();
        if (!actionTarget)
        {
            _loneHelmsmanShooting = false;
            SetBoatInputs(0f, 0f);
            return;
        }

        var targetPosition = actionTarget.HiddenPhysicsRig
            ? actionTarget.HiddenPhysicsRig.position
            : actionTarget.transform.position;
        // Falls back from the enemy's hidden rig to its transform, and to the action target's
        // position when there is no hostile boat.
        var shootingTargetPosition = hostileTarget && hostileTarget.HiddenPhysicsRig
            ? hostileTarget.HiddenPhysicsRig.position
            : hostileTarget ? hostileTarget.transform.position : targetPosition;
        _loneHelmsmanShooting = IsLoneHelmsmanInFiringPosition(shootingTargetPosition);

        var desiredDirection = GetOrbitPointDirection(rig.position, targetPosition);
        var forward = GetHullForward();
        var steering = forward.sqrMagnitude > 0.01f
            ? Mathf.Clamp(Vector3.SignedAngle(forward, desiredDirection, Vector3.up) / FullSteerAngle, -1f, 1f)
            : 0f;
        var crewMaySteer = !_loneHelmsmanShooting && (_boat.BoatUnlocked || GetHelmShooter() != null);
        if (!crewMaySteer)
            steering = 0f;
        SetBoatInputs(steering, crewMaySteer ? 1f : 0f);
    }

    /// <summary>
    /// The retreat decision depends only on the crew; the target only selects which reason text is
    /// passed.
    /// </summary>
    private void UpdateStreamRetreatState(Boat target)
    {
        if (CanFightWithDriver())
        {
            ResumePursuit();
            return;
        }

        BeginRetreat(target ? "Only the driver remains" : "No enemy stream boat remains");
    }

    /// <summary>
    /// Like the ocean retreat, but it flees the enemy boat, or the island when none remains. The
    /// lone-helmsman check does not stop the boat here.
    /// </summary>
    private void UpdateStreamRetreatMovement(Rigidbody rig, Boat target)
    {
        var threatPosition = target
            ? (target.HiddenPhysicsRig ? target.HiddenPhysicsRig.position : target.transform.position)
            : Island.IslandPos;
        var toThreat = threatPosition - rig.position;
        toThreat.y = 0f;
        var traveledVector = rig.position - _retreatStartPosition;
        traveledVector.y = 0f;
        var threatClear = !target || toThreat.sqrMagnitude >= RetreatThreatDespawnDistance * RetreatThreatDespawnDistance;
        if (traveledVector.sqrMagnitude >= RetreatDespawnDistance * RetreatDespawnDistance && threatClear)
        {
            _retreatComplete = true;
            SetBoatInputs(0f, 0f);
            return;
        }

        // toThreat points from the boat to the threat, so its negation heads away.
        var desiredDirection = -toThreat;
        if (desiredDirection.sqrMagnitude <= 0.01f)
            desiredDirection = GetHullForward();
        else
            desiredDirection.Normalize();

        var forward = GetHullForward();
        var steering = forward.sqrMagnitude > 0.01f
            ? Mathf.Clamp(Vector3.SignedAngle(forward, desiredDirection, Vector3.up) / FullSteerAngle, -1f, 1f)
            : 0f;
        // Unlike pursuit, a lone helmsman does not halt the boat during a retreat.
        var crewMaySteer = _boat.BoatUnlocked || GetHelmShooter() != null;
        SetBoatInputs(crewMaySteer ? steering : 0f, crewMaySteer ? 1f : 0f);
    }

    /// <summary>
    /// Returns a zero vector when the bow points straight up or down. Callers test for that with
    /// sqrMagnitude &gt; 0.01 before steering.
    /// </summary>
    private Vector3 GetHullForward()
    {
        // Bow axis of the visual model (its local -X is forward), flattened onto
        // the ocean plane.
        return Vector3.ProjectOnPlane(-_boat.VisualBoat.right, Vector3.up).normalized;
    }

    /// <summary>
    /// Returns a flat unit direction toward a point on the orbit circle ahead of the boat. Example:
    /// radius 50 and distance 100 give a tangent angle of acos(0.5) = 60 degrees, so the point lies
    /// 60 degrees around the circle from the boat's bearing, which makes the boat head along the
    /// tangent. Inside the circle the angle drops to 0, and the 25 degree minimum keeps the boat
    /// moving around rather than straight at the target.
    /// </summary>
    private Vector3 GetOrbitPointDirection(Vector3 boatPosition, Vector3 targetPosition)
    {
        var targetVector = boatPosition - targetPosition;
        targetVector.y = 0f;
        var distance = targetVector.magnitude;
        // A boat exactly on top of the target uses the reverse of its heading as the bearing, so
        // the math still has a direction.
        var fromTarget = distance > 0.01f ? targetVector / distance : -GetHullForward();
        // Keeps a zero or negative radius from dividing by zero in the tangent angle.
        var orbitRadius = Mathf.Max(0.1f, _orbitRadius);

        // Request a lookahead that is at least the tangent angle to the orbit circle.
        var tangentAngle = distance > orbitRadius
            ? Mathf.Acos(Mathf.Clamp01(orbitRadius / distance)) * Mathf.Rad2Deg
            : 0f;
        var lookAhead = Mathf.Max(MinimumOrbitLookAheadAngle, tangentAngle);
        var orbitPoint = targetPosition + (Quaternion.AngleAxis(_clockwise ? -lookAhead : lookAhead, Vector3.up) * fromTarget) * orbitRadius;
        // Flattened to the boat's height so the returned direction stays horizontal.
        orbitPoint.y = boatPosition.y;
        var pointVector = orbitPoint - boatPosition;
        return pointVector.sqrMagnitude > 0.01f
            ? pointVector.normalized
            : Vector3.Cross(Vector3.up, fromTarget) * (_clockwise ? -1f : 1f);
    }

    /// <summary>
    /// Per-frame server logic: despawning a sinking boat, despawning a boat that finished
    /// retreating, and running the guns. Movement itself runs in FixedUpdate.
    /// </summary>
    private void Update()
    {
        if (!_boat || !_boat.IsServerInitialized || IslandManager.IsLoading)
            return;

        // A boat with neither unlock flag set is treated as lost. Sinking starts once, and the
        // despawn checks run each frame after that.
        if (!_boat.BoatUnlocked && !_boat.BoatRadarUnlocked)
        {
            if (!IsSinking)
                BeginSinking();
            // Despawns once the hull is SinkDespawnDepth below the water, or after 45 seconds of
            // sinking, whichever comes first.
            if (_boat.HiddenPhysicsRig.position.y <= WaterManager.WaterHeight - SinkDespawnDepth
                || Time.time - _sinkStartedAt >= MaxSinkDuration)
            {
                if (Server.Instance && Server.Instance.IsServerInitialized)
                {
                    PirateBoatSupport.UnregisterServerPirate(_boat);
                    Server.Instance.Despawn(_boat.gameObject);
                }
            }
            return;
        }

        // Set by the retreat movement in FixedUpdate once distance and threat conditions are met.
        if (_retreatComplete)
        {
            PirateBoatSupport.UnregisterServerPirate(_boat);
            Server.Instance.Despawn(_boat.gameObject);
            return;
        }

        if (PirateBoatSupport.IsStreamCombatant(_boat))
        {
            UpdateStreamWeapons();
            return;
        }

        // Uses the visual position, which LateUpdate keeps equal to the hidden rig's pose at the
        // end of each frame.
        var oceanTarget = FindClosestOceanPlayer(_boat.VisualBoat.position);
        // Re-evaluated here so the guns stop in the same frame a retreat begins, even before the
        // next physics step.
        UpdateRetreatState(oceanTarget);
        _loneHelmsmanShooting = !_isRetreatingFromIsland && IsLoneHelmsmanInFiringPosition(oceanTarget);
        if (_isRetreatingFromIsland)
            return;
        if (!oceanTarget)
            return;

        // Each UpdateShooter call skips guns whose crew member is dead or at the helm.
        foreach (var shooter in _shooters)
            UpdateShooter(shooter, oceanTarget);
        // The lone helmsman fires the shortest-range weapon.
        if (_loneHelmsmanShooting)
        {
            // The helmsman borrows the shortest-range gun's state, sharing its ammo, cooldown and
            // reload timers. Those timers belong to a dead shooter, because the lone-helmsman case
            // requires every shooter to be dead.
            var helmsman = ResolveHelmsmanHealth();
            var weapon = GetShortestRangeShooter();
            if (helmsman && weapon != null)
                UpdateShooter(weapon, oceanTarget, helmsman);
        }
    }

    /// <summary>
    /// Stream-combat firing. The retreat flag comes from UpdateStreamSteering in FixedUpdate and is
    /// not re-evaluated here.
    /// </summary>
    private void UpdateStreamWeapons()
    {
        if (_isRetreatingFromIsland)
        {
            _loneHelmsmanShooting = false;
            // Aim targets are cleared so the crew animators stop pointing at an enemy they no
            // longer shoot.
            ClearCrewAimTargets();
            return;
        }

        var enemy = GetClosestStreamShootingTarget();
        if (!enemy)
        {
            _loneHelmsmanShooting = false;
            ClearCrewAimTargets();
            return;
        }

        var enemyPosition = enemy.VisualBoat.position;
        _loneHelmsmanShooting = IsLoneHelmsmanInFiringPosition(enemyPosition);
        foreach (var shooter in _shooters)
            UpdateShooter(shooter, enemy);
        if (_loneHelmsmanShooting)
        {
            var helmsman = ResolveHelmsmanHealth();
            var weapon = GetShortestRangeShooter();
            if (helmsman && weapon != null)
                UpdateShooter(weapon, enemy, helmsman);
        }
    }

    /// <summary>
    /// Aims 0.8 units above the player's transform, leads with the player's velocity, and passes
    /// the targeted player as the projectile owner.
    /// </summary>
    private void UpdateShooter(ShooterState shooter, Player target, PirateCrewHealth actingHelmsman = null)
    {
        UpdateShooter(shooter, target, target.Transform.position + Vector3.up * 0.8f, target.Other.Velocity,
            streamProjectile: false, actingHelmsman: actingHelmsman);
    }

    /// <summary>
    /// Owner is the local player; without one, nothing fires. Aims at the centre of the hitbox of
    /// the enemy crew member closest to this boat, or 0.8 units above the enemy hull, and leads
    /// with the enemy's hidden-rig velocity.
    /// </summary>
    private void UpdateShooter(ShooterState shooter, Boat target, PirateCrewHealth actingHelmsman = null)
    {
        var owner = Player.LocalPlayer;
        if (!owner)
            return;
        var targetCrew = PirateBoatSupport.FindClosestLivingCrew(target, _boat.VisualBoat.position);
        var targetPosition = targetCrew && targetCrew.Hitbox
            ? targetCrew.Hitbox.bounds.center
            : target.VisualBoat.position + Vector3.up * 0.8f;
        var targetVelocity = target.HiddenPhysicsRig ? target.HiddenPhysicsRig.linearVelocity : Vector3.zero;
        UpdateShooter(shooter, owner, targetPosition, targetVelocity, streamProjectile: true, actingHelmsman: actingHelmsman);
    }

    /// <summary>
    /// Order of checks: living and free shooter, aim, reload completion, cooldown, weapon visual
    /// readiness, range and line of sight. Any failed check returns without spending ammo or
    /// cooldown, so the shot is retried on the next frame.
    /// </summary>
    private void UpdateShooter(ShooterState shooter, Player projectileOwner, Vector3 targetPosition,
        Vector3 targetVelocity, bool streamProjectile, PirateCrewHealth actingHelmsman)
    {
        var weapon = shooter.Weapon;
        // An acting helmsman replaces both the crew body and the alive check, and skips the
        // at-helm test that would otherwise exclude the gun.
        var health = actingHelmsman ? actingHelmsman : ResolveShooterHealth(shooter);
        var shooterAlive = actingHelmsman
            ? actingHelmsman.Alive
            : IsShooterAlive(shooter, health) && !IsShooterAtHelm(shooter);
        if (!shooterAlive)
            return;

        // Aim is set before the cooldown checks, so crew keep tracking their target while
        // reloading or waiting.
        health?.GetComponent<PirateCrewAnimator>()?.SetAimTarget(targetPosition);

        // Reloads finish lazily here: the magazine refills on the first call after
        // ReloadCompleteTime.
        if (shooter.IsReloading)
        {
            if (Time.time < shooter.ReloadCompleteTime)
                return;

            shooter.IsReloading = false;
            shooter.Ammo = weapon.MagazineSize;
        }

        if (Time.time < shooter.NextShotTime)
            return;

        var visual = health ? health.GetComponentInChildren<PirateWeaponVisual>() : null;
        // A weapon visual that reports it cannot fire vetoes the shot. Crewless guns have no
        // visual and skip this check.
        if (visual && !visual.CanFire)
            return;

        // Without a visual, the muzzle position comes from a per-index fallback on the boat.
        var muzzlePosition = visual
            ? visual.GetMuzzlePosition(targetPosition)
            : PirateBoatSupport.GetShooterMuzzleFallback(_boat, shooter.ShooterIndex, targetPosition);

        // Rough naval fire-control lead relative to the target's current velocity.
        var distance = Vector3.Distance(muzzlePosition, targetPosition);
        // Example: muzzle 60 units away with a projectile speed of 120 gives 0.5 seconds, so a
        // target moving at 10 units per second is led by 5 units. The lead time never exceeds 1.5
        // seconds.
        var predictionTime = Mathf.Min(1.5f, distance / weapon.ProjectileSpeed);
        targetPosition += targetVelocity * predictionTime;
        // First-order vertical compensation for ballistic drop.
        targetPosition.y += 0.5f * weapon.Projectile.ProjectileGravity * predictionTime * predictionTime;

        var toTarget = targetPosition - muzzlePosition;
        var targetDistance = toTarget.magnitude;
        // Range is measured to the led point, and a level-geometry hit between muzzle and target
        // blocks the shot.
        if (targetDistance > weapon.AttackRange || Physics.Raycast(muzzlePosition, toTarget, targetDistance, GameInfo.LevelLayer))
            return;

        FireAt(shooter, projectileOwner, visual, muzzlePosition, targetPosition, toTarget.normalized, streamProjectile);
        // Example: with a magazine of 5, the fifth shot takes Ammo to 0 and starts the empty
        // reload instead of the normal fire interval.
        shooter.Ammo--;
        if (shooter.Ammo <= 0)
        {
            StartReload(shooter, visual, empty: true);
            return;
        }

        shooter.NextShotTime = Time.time + weapon.FireInterval;
    }

    /// <summary>
    /// Clears the aim of every bound shooter and of the helmsman.
    /// </summary>
    private void ClearCrewAimTargets()
    {
        foreach (var shooter in _shooters)
        {
            var health = ResolveShooterHealth(shooter);
            health?.GetComponent<PirateCrewAnimator>()?.ClearAimTarget();
        }

        var helmsman = ResolveHelmsmanHealth();
        helmsman?.GetComponent<PirateCrewAnimator>()?.ClearAimTarget();
    }

    /// <summary>
    /// Reuses the cached enemy when it was found this frame and is either still a targetable
    /// enemy-team combatant or null. A cached enemy that became invalid during the frame triggers a
    /// new search.
    /// </summary>
    private Boat GetClosestStreamShootingTarget()
    {
        var currentHasValidTeam = _streamShootingTarget && PirateBoatSupport.IsTargetableStreamCombatant(_streamShootingTarget)
            && PirateBoatSupport.GetTeam(_streamShootingTarget) != PirateBoatSupport.GetTeam(_boat);
        if (_streamShootingTargetFrame == Time.frameCount && (currentHasValidTeam || !_streamShootingTarget))
            return _streamShootingTarget;

        _streamShootingTarget = PirateBoatSupport.FindClosestEnemyBoat(_boat);
        _streamShootingTargetFrame = Time.frameCount;
        return _streamShootingTarget;
    }

    /// <summary>
    /// Keeps a valid enemy action target for up to 2 seconds. An invalid or expired one is replaced
    /// by the enemy FindEnemyBoatAtMostAction returns, falling back to the closest enemy. A null
    /// result still sets the timer, but the next call searches again because null never counts as
    /// valid.
    /// </summary>
    private Boat GetStreamActionTarget()
    {
        var currentHasValidTeam = _streamActionTarget && PirateBoatSupport.IsTargetableStreamCombatant(_streamActionTarget)
            && PirateBoatSupport.GetTeam(_streamActionTarget) != PirateBoatSupport.GetTeam(_boat);
        if (currentHasValidTeam && Time.time < _nextStreamActionTargetRefreshTime)
            return _streamActionTarget;

        _streamActionTarget = PirateBoatSupport.FindEnemyBoatAtMostAction(_boat)
            ?? GetClosestStreamShootingTarget();
        _nextStreamActionTargetRefreshTime = Time.time + StreamActionTargetRefreshInterval;
        return _streamActionTarget;
    }

    /// <summary>
    /// One random aim error is applied to the whole volley, then each projectile gets its own
    /// jitter of up to weapon.Spread degrees per axis, and all projectiles fly at the same speed.
    /// </summary>
    private void FireAt(ShooterState shooter, Player projectileOwner, PirateWeaponVisual visual, Vector3 muzzlePosition,
        Vector3 targetPosition, Vector3 direction, bool streamProjectile)
    {
        var weapon = shooter.Weapon;
        var projectileCount = weapon.ProjectileCount;
        var spreadOffset = UnityEngine.Random.insideUnitCircle * ShooterSpreadDegrees;
        // The vertical offset is negated because a positive Euler x pitches downward, so a
        // positive y offset raises the shot.
        var spread = Quaternion.Euler(-spreadOffset.y, spreadOffset.x, 0f);
        var baseDirection = Quaternion.LookRotation(direction, Vector3.up) * spread * Vector3.forward;
        var velocities = new Vector3[projectileCount];
        for (var i = 0; i < velocities.Length; i++)
        {
            var jitter = UnityEngine.Random.insideUnitSphere * weapon.Spread;
            velocities[i] = Quaternion.Euler(jitter) * baseDirection * weapon.ProjectileSpeed;
        }

        // One ID block covers the whole volley. Stream shots carry this boat's team;
        // player-targeted shots use PirateTeam.None.
        var projectileOwnerId = PirateProjectileSupport.AllocateIds(velocities.Length,
            streamProjectile ? PirateBoatSupport.GetTeam(_boat) : PirateTeam.None);
        if (streamProjectile)
            PirateBoatSupport.RecordStreamShot(_boat, muzzlePosition, targetPosition);
        // A single projectile uses the single-projectile calls; volleys use the array versions.
        // Each path registers the volley with observers first, then adds it locally, with the same
        // tick-free local arguments.
        if (velocities.Length == 1)
        {
            ProjectileManager.Instance.ObserverAddProjectile(projectileOwner, weapon.Projectile,
                InstanceFinder.TimeManager.Tick, projectileOwnerId, muzzlePosition, velocities[0]);
            ProjectileManager.Instance.AddProjectile(projectileOwner, weapon.Projectile, noReload: false,
                muzzlePosition, velocities[0], 0u, projectileOwnerId, !streamProjectile);
        }
        else
        {
            ProjectileManager.Instance.ObserverAddProjectiles(projectileOwner, weapon.Projectile,
                InstanceFinder.TimeManager.Tick, projectileOwnerId, muzzlePosition, velocities);
            ProjectileManager.Instance.AddProjectiles(projectileOwner, weapon.Projectile, noReload: false,
                muzzlePosition, velocities, 0u, projectileOwnerId, !streamProjectile);
        }
        var attachments = weapon.Attachments;
        PirateGunshotAudio.Play(attachments.FireSound, attachments.FireSoundCount,
            muzzlePosition, attachments.FireSoundVolume, weapon.FireInterval * 0.8f);
        if (visual)
            visual.Fire();
        var crewAnimator = visual ? visual.GetComponentInParent<PirateCrewAnimator>() : null;
        if (crewAnimator)
            crewAnimator.Fire();
    }

    /// <summary>
    /// Blocks firing until the reload ends and plays matching reload animations. The empty flag
    /// picks the longer or shorter duration; here it is only called with empty set to true.
    /// </summary>
    private void StartReload(ShooterState shooter, PirateWeaponVisual visual, bool empty)
    {
        shooter.IsReloading = true;
        var weapon = shooter.Weapon;
        var reloadDuration = empty ? weapon.EmptyReloadDuration : weapon.ReloadDuration;
        shooter.ReloadCompleteTime = Time.time + reloadDuration;
        // No shot is allowed before the reload completes.
        shooter.NextShotTime = shooter.ReloadCompleteTime;
        if (visual)
            visual.Reload(reloadDuration);
        var crewAnimator = visual ? visual.GetComponentInParent<PirateCrewAnimator>() : null;
        if (crewAnimator)
            crewAnimator.Reload(reloadDuration);
    }

    /// <summary>
    /// Binds a gun to its crew member lazily. Example: shooter 0 matches the shooter crew whose
    /// CrewIndex is 1. Until a match is found, every call searches all children again. Once bound,
    /// a destroyed crew member makes this return null permanently.
    /// </summary>
    private PirateCrewHealth ResolveShooterHealth(ShooterState shooter)
    {
        if (shooter.Health)
            return shooter.Health;
        if (shooter.WasBoundToCrew)
            return null;

        var targetCrewIndex = shooter.ShooterIndex + 1;
        foreach (var health in _boat.GetComponentsInChildren<PirateCrewHealth>())
        {
            if (!health.IsShooter || health.CrewIndex != targetCrewIndex)
                continue;

            shooter.Health = health;
            shooter.WasBoundToCrew = true;
            return shooter.Health;
        }
        return null;
    }

    /// <summary>
    /// A gun that never had a crew body counts as alive only while the radar unlock is set; a gun
    /// whose bound crew body was destroyed counts as dead.
    /// </summary>
    private bool IsShooterAlive(ShooterState shooter, PirateCrewHealth health)
    {
        if (health)
            return health.Alive;
        return !shooter.WasBoundToCrew && _boat.BoatRadarUnlocked;
    }

    private bool IsShooterAtHelm(ShooterState shooter)
    {
        var helm = GetHelmShooter();
        return helm != null && ReferenceEquals(helm, shooter);
    }

    /// <summary>
    /// Lets other components ask whether a crew body is manning the helm. When the helm gun has no
    /// bound body, it matches by crew index instead.
    /// </summary>
    internal bool IsShooterAtHelm(PirateCrewHealth shooterHealth)
    {
        var helm = GetHelmShooter();
        if (helm == null)
            return false;

        var helmHealth = ResolveShooterHealth(helm);
        if (!helmHealth)
            return shooterHealth.CrewIndex == helm.ShooterIndex + 1;

        return helmHealth == shooterHealth;
    }

    /// <summary>
    /// Starts the takeover countdown only once; later calls leave the first deadline in place.
    /// </summary>
    internal void NotifyHelmsmanLost()
    {
        if (!float.IsPositiveInfinity(_shooterTakeoverAllowedAt))
            return;
        _shooterTakeoverAllowedAt = Time.time + ShooterHelmTakeoverDelay;
    }

    /// <summary>
    /// A shooter takes the helm only while the boat is not unlocked but its radar unlock is set,
    /// and only after the takeover delay has passed. Among living guns it picks the shortest attack
    /// range, with ties going to the lower index. Example: ranges 40, 25, 25 at indices 0, 1, 2
    /// choose index 1.
    /// </summary>
    private ShooterState GetHelmShooter()
    {
        if (_boat.BoatUnlocked || !_boat.BoatRadarUnlocked)
            return null;

        if (float.IsPositiveInfinity(_shooterTakeoverAllowedAt))
            _shooterTakeoverAllowedAt = Time.time + ShooterHelmTakeoverDelay;
        if (Time.time < _shooterTakeoverAllowedAt)
            return null;

        ShooterState chosen = null;
        foreach (var shooter in _shooters)
        {
            var health = ResolveShooterHealth(shooter);
            if (!IsShooterAlive(shooter, health))
                continue;
            // Approximately treats nearly equal float ranges as a tie, so the index decides.
            if (chosen == null
                || shooter.Weapon.AttackRange < chosen.Weapon.AttackRange
                || (Mathf.Approximately(shooter.Weapon.AttackRange, chosen.Weapon.AttackRange)
                    && shooter.ShooterIndex < chosen.ShooterIndex))
            {
                chosen = shooter;
            }
        }
        return chosen;
    }

    /// <summary>
    /// Reports whether the current target lies outside the orbit radius horizontally. It returns
    /// true when there is no target and false when the boat itself is gone.
    /// </summary>
    internal bool IsOutsideCirclingRange()
    {
        if (!_boat)
            return false;

        var boatPosition = _boat.HiddenPhysicsRig
            ? _boat.HiddenPhysicsRig.position
            : _boat.transform.position;
        if (PirateBoatSupport.IsStreamCombatant(_boat))
        {
            var target = GetStreamActionTarget();
            if (!target)
                return true;
            var targetPosition = target.HiddenPhysicsRig
                ? target.HiddenPhysicsRig.position
                : target.transform.position;
            var targetVector = targetPosition - boatPosition;
            targetVector.y = 0f;
            return targetVector.sqrMagnitude > _orbitRadius * _orbitRadius;
        }

        var player = FindClosestLivingPlayer(boatPosition);
        if (!player)
            return true;

        var playerVector = player.Transform.position - boatPosition;
        playerVector.y = 0f;
        return playerVector.sqrMagnitude > _orbitRadius * _orbitRadius;
    }

    private Player FindClosestOceanPlayer(Vector3 position)
    {
        return FindClosestLivingPlayer(position, requireOpenOcean: true);
    }

    /// <summary>
    /// Linear scan over living players; on equal distance the first player found is kept. When
    /// requireOpenOcean is set, players inside the open-sea boundary are ignored.
    /// </summary>
    private Player FindClosestLivingPlayer(Vector3 position, bool requireOpenOcean = false)
    {
        Player closest = null;
        var bestDistanceSqr = float.PositiveInfinity;
        foreach (var player in PlayerManager.AlivePlayers)
        {
            if (!player || !player.Transform)
                continue;
            if (requireOpenOcean
                && !_openSeaBoundary.IsBeyondBoundary(player.Transform.position, _openSeaBoundary.DistanceBeyondIsland))
                continue;

            var distanceSqr = (player.Transform.position - position).sqrMagnitude;
            if (distanceSqr < bestDistanceSqr)
            {
                closest = player;
                bestDistanceSqr = distanceSqr;
            }
        }
        return closest;
    }

    /// <summary>
    /// Moves the stored inputs at most InputChangeSpeed per fixed step toward the request, then
    /// writes them to the boat's driver input fields as half-precision values. Because the stored
    /// floats keep full precision, rounding does not build up between steps.
    /// </summary>
    private void SetBoatInputs(float steering, float throttle)
    {
        _steeringInput = Mathf.MoveTowards(_steeringInput, steering, InputChangeSpeed * Time.fixedDeltaTime);
        _throttleInput = Mathf.MoveTowards(_throttleInput, throttle, InputChangeSpeed * Time.fixedDeltaTime);
        _boat._driverXInput.Value = (Unity.Mathematics.half)_steeringInput;
        _boat._driverYInput.Value = (Unity.Mathematics.half)_throttleInput;
    }

    /// <summary>
    /// Public hook that adds motor thrust at the propeller. It does nothing unless the throttle is
    /// positive, the boat is unlocked or radar-unlocked, and the propeller is under water. Force
    /// scales with the throttle, so half throttle gives half of motor.Force.
    /// </summary>
    public void ApplyNativeInputForce()
    {
        if (!_boat || (!_boat.BoatUnlocked && !_boat.BoatRadarUnlocked) || _throttleInput <= 0f)
            return;

        var motor = (BoatMotor)CurrentMotorField.GetValue(_boat);
        if (!motor || !motor.Propeller || !WaterManager.IsUnderWater(motor.Propeller.position))
            return;

        var rig = _boat.HiddenPhysicsRig;
        var thrustDirection = -motor.Propeller.right;
        var hullForward = GetHullForward();
        // The propeller's axis is flipped when needed so the thrust always has a forward component
        // along the hull.
        if (Vector3.Dot(thrustDirection, hullForward) < 0f)
            thrustDirection = -thrustDirection;
        rig.AddForceAtPosition(thrustDirection * (motor.Force * _throttleInput), motor.Propeller.position);
    }

    /// <summary>
    /// Resumes pursuit when an open-ocean player exists and the boat can either fight with a driver
    /// or let its lone helmsman fire. Otherwise it starts a retreat, choosing a reason that
    /// describes why.
    /// </summary>
    private void UpdateRetreatState(Player oceanTarget)
    {
        var helmsmanAlive = HasLivingHelmsman();

        // Pursuit needs both an open-ocean player and a driver plus at least one free shooter, or
        // a lone helmsman with the player inside the attack orbit.
        if (oceanTarget && (CanFightWithDriver() || IsLoneHelmsmanInFiringPosition(oceanTarget)))
        {
            ResumePursuit();
            return;
        }

        string reason;
        if (!oceanTarget)
            reason = "No living player remains in the open ocean";
        else if (helmsmanAlive)
            reason = "Only the helmsman remains and the player is outside the attack orbit";
        else
            reason = "No living pirate remains able to fight";
        BeginRetreat(reason);
    }

    /// <summary>
    /// Fighting with a driver needs the boat unlocked or a shooter at the helm, plus at least one
    /// other living shooter to man a gun.
    /// </summary>
    private bool CanFightWithDriver()
    {
        return (_boat.BoatUnlocked || GetHelmShooter() != null) && HasLivingFreeShooter();
    }

    /// <summary>
    /// True if any living shooter is not the one at the helm.
    /// </summary>
    private bool HasLivingFreeShooter()
    {
        foreach (var shooter in _shooters)
        {
            var health = ResolveShooterHealth(shooter);
            if (!IsShooterAlive(shooter, health))
                continue;
            if (IsShooterAtHelm(shooter))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Searches the children on every call; the first non-shooter in hierarchy order is the
    /// helmsman.
    /// </summary>
    private PirateCrewHealth ResolveHelmsmanHealth()
    {
        // The first non-shooter crew member is the helmsman.
        foreach (var health in _boat.GetComponentsInChildren<PirateCrewHealth>())
        {
            if (health.IsShooter)
                continue;
            return health;
        }
        return null;
    }

    /// <summary>
    /// Unlike GetHelmShooter, this ignores whether shooters are alive, so it returns null only when
    /// the boat has no guns.
    /// </summary>
    private ShooterState GetShortestRangeShooter()
    {
        ShooterState chosen = null;
        foreach (var shooter in _shooters)
        {
            if (chosen == null
                || shooter.Weapon.AttackRange < chosen.Weapon.AttackRange
                || (Mathf.Approximately(shooter.Weapon.AttackRange, chosen.Weapon.AttackRange)
                    && shooter.ShooterIndex < chosen.ShooterIndex))
            {
                chosen = shooter;
            }
        }
        return chosen;
    }

    /// <summary>
    /// With no helmsman body, the helmsman counts as alive only while the boat is unlocked.
    /// </summary>
    private bool HasLivingHelmsman()
    {
        var helmsman = ResolveHelmsmanHealth();
        if (!helmsman)
            return _boat.BoatUnlocked;
        return helmsman.Alive;
    }

    /// <summary>
    /// True only when the helmsman is alive, every shooter is dead, and the player lies within the
    /// orbit radius horizontally. Example: radius 40 and a player 30 units away give true; at 50
    /// units the boat retreats instead.
    /// </summary>
    private bool IsLoneHelmsmanInFiringPosition(Player target)
    {
        if (!target || !HasLivingHelmsman())
            return false;

        foreach (var shooter in _shooters)
        {
            var health = ResolveShooterHealth(shooter);
            if (IsShooterAlive(shooter, health))
                return false;
        }

        var boatPosition = _boat.HiddenPhysicsRig
            ? _boat.HiddenPhysicsRig.position
            : _boat.transform.position;
        var toTarget = target.Transform.position - boatPosition;
        toTarget.y = 0f;
        return toTarget.sqrMagnitude <= _orbitRadius * _orbitRadius;
    }

    /// <summary>
    /// Same test against a position, used for enemy boats in stream combat.
    /// </summary>
    private bool IsLoneHelmsmanInFiringPosition(Vector3 targetPosition)
    {
        if (!HasLivingHelmsman())
            return false;

        foreach (var shooter in _shooters)
        {
            var health = ResolveShooterHealth(shooter);
            if (IsShooterAlive(shooter, health))
                return false;
        }

        var boatPosition = _boat.HiddenPhysicsRig
            ? _boat.HiddenPhysicsRig.position
            : _boat.transform.position;
        var toTarget = targetPosition - boatPosition;
        toTarget.y = 0f;
        return toTarget.sqrMagnitude <= _orbitRadius * _orbitRadius;
    }

    /// <summary>
    /// Lets other components know whether this crew body is the helmsman currently firing.
    /// </summary>
    internal bool IsHelmsmanShooting(PirateCrewHealth helmsman)
    {
        return _loneHelmsmanShooting && ResolveHelmsmanHealth() == helmsman;
    }

    /// <summary>
    /// Starts a retreat once, unless the boat is sinking. It records the start point used for the
    /// despawn distance and blocks all guns with an infinite next-shot time.
    /// </summary>
    private void BeginRetreat(string reason)
    {
        if (IsSinking)
            return;
        if (_isRetreatingFromIsland)
            return;
        _isRetreatingFromIsland = true;
        _retreatStartPosition = _boat.HiddenPhysicsRig.position;
        foreach (var shooter in _shooters)
        {
            // An abandoned reload still refills the magazine, so no shot leaves it empty.
            if (shooter.IsReloading)
                shooter.Ammo = shooter.Weapon.MagazineSize;
            shooter.IsReloading = false;
            shooter.NextShotTime = float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Leaves a retreat and clears any pending completion, so a boat that regains a target before
    /// despawning fights on.
    /// </summary>
    private void ResumePursuit()
    {
        if (!_isRetreatingFromIsland || IsSinking)
            return;
        _isRetreatingFromIsland = false;
        _retreatComplete = false;
        foreach (var shooter in _shooters)
        {
            // Staggered resume so the whole crew does not volley simultaneously.
            shooter.NextShotTime = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
        }
    }

    /// <summary>
    /// Public hook that pushes the hull down while sinking. Per submerged force point it computes
    /// an upward force from depth plus a velocity damping term, then applies that force downward
    /// scaled by sink progress. Example: water force 10, depth value 0.5, point falling at 1 unit
    /// per second, bounciness 0.2: upward 5, damping 8, reduction clamped to 8, net 13; at progress
    /// 0.5 the downward push is 6.5.
    /// </summary>
    public void ReduceNativeBuoyancy()
    {
        if (!IsSinking)
            return;

        // Counter the native water force at each force point, fading in with the sink progress.
        var sinkProgress = GetSinkProgress();
        var rig = _boat.HiddenPhysicsRig;
        var forcePoints = (Transform[])ForcePointsField.GetValue(_boat);
        var forceMode = (ForceMode)ForceModeField.GetValue(_boat);
        var bounciness = (float)BoatBouncinessField.GetValue(_boat);
        foreach (var forcePoint in forcePoints)
        {
            if (!forcePoint)
                continue;
            var water = WaterManager.GetWaterInfo(forcePoint.position);
            // Points for which the water lookup returns a false key get no force.
            if (!water.Key)
                continue;
            var nativeUpwardForce = WaterManager.BoatWaterForce * Mathf.Abs(water.Value);
            var verticalVelocity = rig.GetPointVelocity(forcePoint.position).y;
            var nativeDampingForce = WaterManager.BoatWaterForce * (1f - bounciness);
            // The lower bound keeps the net force from going negative, so a fast-rising point
            // never gets an upward push from this code.
            var reduction = Mathf.Clamp(-verticalVelocity * nativeDampingForce, -nativeUpwardForce, WaterManager.BoatWaterForce);
            var netUpwardForce = nativeUpwardForce + reduction;
            rig.AddForceAtPosition(Vector3.down * (netUpwardForce * sinkProgress), forcePoint.position, forceMode);
        }
    }

    /// <summary>
    /// Example: 12 seconds after sinking began, progress is 12 / 30 = 0.4; from 30 seconds on it
    /// stays at 1.
    /// </summary>
    private float GetSinkProgress()
    {
        return Mathf.Clamp01((Time.time - _sinkStartedAt) / BuoyancyFadeDuration);
    }

    /// <summary>
    /// Marks the start of sinking and caps both damping values, keeping them if already lower. That
    /// lets the hull roll and drop instead of settling. The input call eases steering and throttle
    /// only one step toward zero.
    /// </summary>
    private void BeginSinking()
    {
        _sinkStartedAt = Time.time;
        SetBoatInputs(0f, 0f);

        var hiddenRig = _boat.HiddenPhysicsRig;
        hiddenRig.linearDamping = Mathf.Min(hiddenRig.linearDamping, 0.35f);
        hiddenRig.angularDamping = Mathf.Min(hiddenRig.angularDamping, 0.5f);
    }

    /// <summary>
    /// Removes the template registration when the pirate boat is destroyed, so
    /// stream combat cannot target a dead boat.
    /// </summary>
    private void OnDestroy()
    {
        PirateBoatSupport.UnregisterServerPirate(_boat);
    }
}
