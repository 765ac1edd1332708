using System.Reflection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates;

internal sealed class PirateCrewHealth : MonoBehaviour
{
    private Boat _boat;
    private Collider _hitbox;
    private Creature _creature;
    private bool _isShooter;
    private const int PirateMaxHealth = 200;
    private static readonly FieldInfo PlayerDamageMultiplierField =
        AccessTools.Field(typeof(PlayerVitals), "_playerDamageMultiplier");
    private int _crewIndex;
    private float _helmsmanLostAt = -1f;
    private int _appearanceSeed;
    private int _maxHealth;
    private float _playerDamageMultiplier;
    private bool _isCollectible;
    private bool _deathHandled;
    private float _nextBindingRetryTime;
    private float _nextProxyRecoveryTime;

    public void Initialize(Boat boat, bool isShooter, Collider hitbox, int appearanceSeed)
    {
        _boat = boat;
        _isShooter = isShooter;
        _hitbox = hitbox;
        _appearanceSeed = appearanceSeed;

        PlayerVitals vitals = GameInfo.PlayerPrefab
            ? GameInfo.PlayerPrefab.Vitals
            : null;
        _maxHealth = PirateMaxHealth;
        // Without a player prefab a multiplier of 0.25 is used; a negative field value is clamped
        // to zero.
        _playerDamageMultiplier = vitals
            ? Mathf.Max(0f, (float)PlayerDamageMultiplierField.GetValue(vitals))
            : 0.25f;

        // Spawn the server-side creature proxy right away when the server is
        // running and no island is loading.
        if (!IslandManager.IsLoading && Server.Instance && Server.Instance.IsServerInitialized)
            PirateCollectibleSupport.SpawnLivingCreature(this);
    }

    /// <summary>
    /// Alive while the bound creature has health left; without a creature,
    /// the boat's helm or radar state stands in for it.
    /// </summary>
    public bool Alive => _creature
        ? _creature._hp.Value > 0
        : (_boat
            ? (_isShooter ? _boat.BoatRadarUnlocked : _boat.BoatUnlocked)
            : false);

    /// <summary>
    /// Shooter is the boat's second crew member.
    /// </summary>
    public bool IsSecondCrewMember => _isShooter;
    public bool IsShooter => _isShooter;

    /// <summary>
    /// Zero-based position within the boat's crew priority.
    /// </summary>
    public int CrewIndex => _crewIndex;

    public int AppearanceSeed => _appearanceSeed;

    /// <summary>
    /// Only a living helmsman holds the helm. A shooter takes command only
    /// when no living helmsman and no living shooter of lower index remain.
    /// </summary>
    public bool IsAtHelm
    {
        get
        {
            if (!Alive)
                return false;
            PirateBoatController controller = _boat.GetComponent<PirateBoatController>();

            if (!_isShooter)
            {
                if (controller)
                    return !controller.IsHelmsmanShooting(this);
                // Without a controller, radar being unlocked or a steering input above 0.05 counts
                // as manning the helm.
                return _boat.BoatRadarUnlocked || Mathf.Abs(_boat._driverYInput.Value) > 0.05f;
            }

            if (controller)
                return controller.IsShooterAtHelm(this);

            // Without a boat controller, the first read after the helm locks records the loss time
            // when no death handler has set it.
            if (_helmsmanLostAt < 0f)
            {
                if (_boat.BoatUnlocked)
                    return false;
                _helmsmanLostAt = Time.time;
            }

            // Wait one second after the helmsman is lost before taking over.
            if (Time.time - _helmsmanLostAt < PirateBoatController.ShooterHelmTakeoverDelay)
                return false;

            foreach (PirateCrewHealth crew
                in _boat.GetComponentsInChildren<PirateCrewHealth>())
            {
                // Any living helmsman, or a living shooter with a lower index, keeps this shooter
                // off the helm.
                if (crew.Alive && (!crew.IsShooter || crew.CrewIndex < _crewIndex))
                    return false;
            }
            return true;
        }
    }

    public int MaxHealth => _maxHealth;
    public Collider Hitbox => _hitbox;

    /// <summary>
    /// The creature bound to this damageable body, or null before binding.
    /// </summary>
    public Creature BoundCreature => _creature;
    public Boat Boat => _boat;

    public void SetCrewIndex(int crewIndex)
    {
        _crewIndex = Mathf.Max(0, crewIndex);
    }

    public int ScalePlayerDamage(int damage)
    {
        // At least one damage always gets through, even with a zero multiplier.
        return Mathf.Max(1, (int)(damage * _playerDamageMultiplier));
    }

    public void AttachCreature(Creature creature)
    {
        _creature = creature;
    }

    /// <summary>
    /// While alive and unbound, the server periodically respawns the creature
    /// proxy and clients periodically try to bind a pending one.
    /// </summary>
    private void Update()
    {
        if (_isCollectible || _deathHandled || IslandManager.IsLoading)
            return;
        if (Server.Instance && Server.Instance.IsServerInitialized)
        {
            if (!_creature && _boat && Time.time >= _nextProxyRecoveryTime)
            {
                // The server retries once a second and the client every quarter second until a
                // creature is bound.
                _nextProxyRecoveryTime = Time.time + 1f;
                PirateCollectibleSupport.SpawnLivingCreature(this);
            }
            return;
        }
        if (_creature || Time.time < _nextBindingRetryTime)
            return;

        _nextBindingRetryTime = Time.time + 0.25f;
        PirateCollectibleSupport.TryBindPendingCreature(this);
    }

    /// <summary>
    /// Applies the boat's crew rules when the creature dies.
    /// </summary>
    public void HandleCreatureDeath()
    {
        // Death is handled once, even if it is reported again.
        if (_deathHandled)
            return;
        _deathHandled = true;

        if (Server.Instance && Server.Instance.IsServerInitialized && _boat)
        {
            if (_isShooter)
            {
                // Radar stays unlocked only while another shooter is alive.
                bool anyShooter = false;
                foreach (PirateCrewHealth crew in _boat.GetComponentsInChildren<PirateCrewHealth>())
                {
                    if (crew != this && crew.IsShooter && crew.Alive)
                    {
                        anyShooter = true;
                        break;
                    }
                }
                _boat._boatRadarUnlocked.Value = anyShooter;
            }
            else
            {
                // The helmsman is gone: lock the helm and start the shooters'
                // takeover delay.
                _boat._boatUnlocked.Value = false;
                // All shooters share the same loss time so their one-second takeover delay starts
                // together.
                float lostAt = Time.time;
                foreach (PirateCrewHealth crew in _boat.GetComponentsInChildren<PirateCrewHealth>())
                {
                    if (crew.IsShooter)
                        crew._helmsmanLostAt = lostAt;
                }

                PirateBoatController controller = _boat.GetComponent<PirateBoatController>();
                if (controller)
                    controller.NotifyHelmsmanLost();
            }
        }
    }

    /// <summary>
    /// Turns the body into a collectible: its hitbox is disabled and all of
    /// its renderers are shown.
    /// </summary>
    public void ConvertToCollectible()
    {
        _isCollectible = true;
        if (_hitbox)
            _hitbox.enabled = false;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            renderer.enabled = true;
    }

    /// <summary>
    /// A living body that is destroyed takes its server-side creature with it; collectible corpses
    /// keep theirs.
    /// </summary>
    private void OnDestroy()
    {
        if (_isCollectible
            || !_creature
            || _creature.IsDeinitializing
            || !Server.Instance
            || !Server.Instance.IsServerInitialized)
            return;
        Server.Instance.Despawn(_creature.gameObject);
    }
}
