// Stand-in for the game's items: item, creature, dead player, float points, extra bodies and the synced rigidbody.
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public enum CreatureBossType
{
    None,
    Giant
}

public class Item : NetworkBehaviour
{
    public SyncVar<Player> _syncedHolder = new SyncVar<Player>();
    public SyncVar<float> _cookness = new SyncVar<float>();

    internal string _displayName;
    internal string _spawnName;
    internal int _worth;
    internal float _weight = 1f;
    internal Creature _creature;
    internal DeadPlayer _deadPlayer;
    internal bool _ignoredByMoneyNPC;
    internal bool _ignoredByCloseDots;
    internal bool _disablePlayerColOnGround;
    internal List<Renderer> _renderers = new List<Renderer>();
    internal Collider _pickUpCollider;
    internal Collider[] _worldColliders = Array.Empty<Collider>();
    internal ItemExtraRigidbody[] _extraRigs = Array.Empty<ItemExtraRigidbody>();
    internal FloatInfo[] _floatInfos = Array.Empty<FloatInfo>();
    internal float _buoyancy = 15f;
    internal Vector3 _heldPos = new Vector3(0.3f, -0.3f, 0.7f);
    internal Vector3 _heldRot;
    internal Rigidbody _otherRigForBird;
    internal Vector3 _caughtOffset;
    internal bool _overridePlayerVelAmount;
    internal float _playerVelAmount = 1f;
    internal float _holdBobMulti = 1f;
    internal CollisionDetectionMode _defaultColMode;
    internal GameObject _inHandHolder;
    internal Player _holder;
    private int _id;
    private Rigidbody _rig;
    private RigidbodySync _sync;

    public float DefaultDamp { get; private set; }
    public float DefaultAngularDamp { get; private set; }
    public Rigidbody Rig => _rig ? _rig : _rig = GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => _sync ? _sync : _sync = GetComponent<RigidbodySync>();
    public int ID => _id;
    public string SpawnName => _spawnName;
    public int DefaultWorth => _worth;
    public int TotalWorth => Mathf.RoundToInt(_worth * _weight);
    public Creature Creature => _creature;
    public Player Holder => _holder;
    public Player SyncedHolder => _syncedHolder.Value;
    public bool HasPlayerHolder => _holder;
    public bool IsInInventory { get; private set; }
    // A bird carrying the item; no birds fly in the stand-in world.
    public Creature BirdHolder { get; internal set; }
    public float Cookness => _cookness.Value;
    public Vector3 HeldPos => _heldPos;
    public Vector3 HeldRot => _heldRot;
    public bool IsHovered { get; private set; }

    protected virtual void Awake()
    {
        _syncedHolder.OnChange += OnSyncedHolderChange;
        _cookness.OnChange += OnCooknessChange;
        if (Rig)
        {
            DefaultDamp = Rig.linearDamping;
            DefaultAngularDamp = Rig.angularDamping;
            _defaultColMode = Rig.collisionDetectionMode;
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        ItemManager.Add(this, _pickUpCollider, _worldColliders);
        UpdateLayer();
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        ItemManager.Remove(this, _pickUpCollider, _worldColliders);
    }

    protected virtual void OnDestroy() => ItemManager.Forget(this);

    public void SetID(int id) => _id = id;

    public string GetDisplayName() => string.IsNullOrEmpty(_displayName) ? name : _displayName;

    public void Hover() => IsHovered = true;

    public void UnHover() => IsHovered = false;

    // Held items follow the hand as kinematic bodies and show their in-hand model.
    public void OnSyncedHolderChange(Player prev, Player next, bool asServer)
    {
        _holder = next;
        if (RigidbodySync)
            RigidbodySync.SetKinematic(next || IsInInventory);
        if (_inHandHolder)
            _inHandHolder.SetActive(next);
        UpdateLayer();
    }

    // The cooked look is a shader value on the item's renderers.
    public void OnCooknessChange(float prev, float next, bool asServer)
    {
        foreach (Renderer renderer in _renderers)
        {
            if (renderer && renderer.sharedMaterial)
                renderer.material.SetVector(CooknessId, new Vector4(next, 0f, 0f, 0f));
        }
    }

    private static readonly int CooknessId = Shader.PropertyToID("_Cookness");

    // Takes the item into a player's hands (null lets go of it).
    internal void SetHolder(Player player)
    {
        if (_holder && _holder != player && _holder.Holding.HeldItem == this)
            _holder.Holding.HeldItem = null;
        if (IsInInventory)
        {
            IsInInventory = false;
            gameObject.SetActive(true);
        }
        _holder = player;
        _syncedHolder.Value = player;
    }

    public void Drop(bool sendToServer, Vector3 pos, Vector3 force)
    {
        Player holder = _holder;
        SetHolder(null);
        if (holder && holder == Player.LocalPlayer && ItemUI.Instance)
            ItemUI.Instance.HideSpecificItemInfo();
        if (pos != Vector3.zero && RigidbodySync)
            RigidbodySync.TeleportToPosRot(pos, transform.rotation);
        if (force != Vector3.zero && Rig && !Rig.isKinematic)
            Rig.AddForce(force, ForceMode.Impulse);
    }

    // Stored items leave the world: out of the hands, kinematic and inactive until taken out again.
    public void PutInInventory(Player owner)
    {
        if (owner && owner.Holding.HeldItem == this)
            owner.Holding.HeldItem = null;
        IsInInventory = true;
        _holder = null;
        _syncedHolder.Value = null;
        if (RigidbodySync)
            RigidbodySync.SetKinematic(true);
        gameObject.SetActive(false);
    }

    // World colliders lie on the item layer, or on the item-part layer that players walk through.
    public void UpdateLayer()
    {
        int layer = LayerMask.NameToLayer(_disablePlayerColOnGround ? "ItemPart" : "Item");
        if (layer < 0)
            return;
        foreach (Collider collider in _worldColliders)
        {
            if (collider)
                collider.gameObject.layer = layer;
        }
    }

    // A physical hit: pushes the item's body at the point.
    public virtual void LocalHit(int damage, Vector3 point, Vector3 force)
    {
        if (Rig && !Rig.isKinematic)
            Rig.AddForceAtPosition(force, point, ForceMode.Impulse);
    }
}

public class Creature : Item
{
    public SyncVar<int> _hp = new SyncVar<int>(100);
    internal int _maxHp = 100;
    internal bool _excludeFromJournal;
    internal float _headPos = 0.2f;
    internal bool _skipRandomizedWeight;
    internal Vector3 _eatPos;
    internal Vector3 _eatRot;
    internal CreatureBossType _bossType;

    public CreatureBossType BossType => _bossType;
    public bool ExcludeFromJournal => _excludeFromJournal;
    public bool IsDead => _hp.Value <= 0;
    public Vector3 EatPos => _eatPos;
    public Vector3 EatRot => _eatRot;

    protected override void Awake()
    {
        base.Awake();
        _hp.OnChange += OnHealthChange;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (!_skipRandomizedWeight)
            _weight = UnityEngine.Random.Range(0.8f, 1.25f);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!IsDead)
            CreatureManager.AddAliveCreature(this);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        CreatureManager.RemoveAliveCreature(this);
    }

    public override void LocalHit(int damage, Vector3 point, Vector3 force)
    {
        base.LocalHit(damage, point, force);
        if (IsServerInitialized && !IsDead)
            ServerChangeHp(-damage);
    }

    public void ServerChangeHp(int change) => _hp.Value = Mathf.Clamp(_hp.Value + change, 0, _maxHp);

    // A creature that dies stops swimming.
    public void OnHealthChange(int prev, int next, bool asServer)
    {
        if (next <= 0)
            CreatureManager.RemoveAliveCreature(this);
    }
}

public class DeadPlayer : Item
{
    internal SkinnedMeshRenderer _bodyRenderer;
    internal float _maxVel = 20f;

    public float Buoyancy => _buoyancy;
    public bool OverridePlayerVelAmount => _overridePlayerVelAmount;
    public float PlayerVelAmount => _playerVelAmount;
    public float HoldBobMulti => _holdBobMulti;
    public FloatInfo[] FloatInfos => _floatInfos;
}

// A buoyancy sample point: a body, and optionally a point on it.
[Serializable]
public class FloatInfo
{
    internal Rigidbody _rig;
    internal Transform _customPoint;

    public Rigidbody Rig => _rig;
}

// A further body of an item (a ragdoll limb) that belongs to the item.
public class ItemExtraRigidbody : MonoBehaviour
{
    private Item _item;
    private Rigidbody _rig;

    public Rigidbody Rig => _rig ? _rig : _rig = GetComponent<Rigidbody>();
    public Item Item => _item;
    public float OrigLinearDamping { get; private set; }
    public float OrigAngularDamping { get; private set; }

    private void Awake()
    {
        if (!Rig)
            return;
        OrigLinearDamping = Rig.linearDamping;
        OrigAngularDamping = Rig.angularDamping;
    }

    public void SetItem(Item item) => _item = item;
}

// Keeps an item's body (and its extra hinge bodies) in step over the network; the host simulates them.
public class RigidbodySync : NetworkBehaviour
{
    public enum HingeDirection
    {
        None,
        Right,
        Up,
        Free
    }

    private const int VelocitySampleCount = 4;

    internal Rigidbody[] _extraHinges = Array.Empty<Rigidbody>();
    internal HingeDirection _hingeDirection;
    internal float[] _serverExtraHingeAngles = Array.Empty<float>();
    internal Quaternion[] _serverExtraHingeRots = Array.Empty<Quaternion>();
    internal Vector3 _fakeVelocity;
    internal Vector3 _fakeAngularVelocity;
    internal List<Vector3> _velSamples = new List<Vector3>();
    private Vector3 _lastPos;
    private bool _hasLastPos;
    private Rigidbody _rig;

    private Rigidbody Rig => _rig ? _rig : _rig = GetComponent<Rigidbody>();
    public Rigidbody[] ExtraHinges => _extraHinges;
    public Vector3 FakeVelocity => _fakeVelocity;
    public Vector3 FakeAngularVelocity => _fakeAngularVelocity;
    public bool OnBoat { get; private set; }

    public void SetBoat(bool onBoat) => OnBoat = onBoat;

    // A body released from kinematic motion keeps the velocity it was carried with.
    public void SetKinematic(bool kinematic)
    {
        bool released = Rig && Rig.isKinematic && !kinematic;
        if (Rig)
            Rig.isKinematic = kinematic;
        foreach (Rigidbody hinge in _extraHinges)
        {
            if (hinge)
                hinge.isKinematic = kinematic;
        }
        if (released)
            InheritFakeVel();
    }

    public void TeleportToPosRot(Vector3 pos, Quaternion rot)
    {
        transform.SetPositionAndRotation(pos, rot);
        if (Rig)
        {
            Rig.position = pos;
            Rig.rotation = rot;
        }
        _lastPos = pos;
        _hasLastPos = true;
        _velSamples.Clear();
        _fakeVelocity = Vector3.zero;
        _fakeAngularVelocity = Vector3.zero;
    }

    // This peer takes over the simulation, starting from the given motion.
    public void StartSimulateLocal(Vector3 velocity, Vector3 angularVelocity)
    {
        _fakeVelocity = velocity;
        _fakeAngularVelocity = angularVelocity;
        InheritFakeVel();
    }

    public void InheritFakeVel() => WriteVelocity(_fakeVelocity, _fakeAngularVelocity);

    public void ZeroVelocity() => WriteVelocity(Vector3.zero, Vector3.zero);

    private void WriteVelocity(Vector3 linear, Vector3 angular)
    {
        if (Rig)
        {
            Rig.linearVelocity = linear;
            Rig.angularVelocity = angular;
        }
        foreach (Rigidbody hinge in _extraHinges)
        {
            if (!hinge)
                continue;
            hinge.linearVelocity = linear;
            hinge.angularVelocity = angular;
        }
    }

    // Samples the motion of a kinematic (carried or synced) body.
    private void FixedUpdate()
    {
        Vector3 pos = transform.position;
        if (Rig && Rig.isKinematic && _hasLastPos && Time.fixedDeltaTime > 0f)
        {
            _velSamples.Add((pos - _lastPos) / Time.fixedDeltaTime);
            if (_velSamples.Count > VelocitySampleCount)
                _velSamples.RemoveAt(0);
            Vector3 sum = Vector3.zero;
            foreach (Vector3 sample in _velSamples)
                sum += sample;
            _fakeVelocity = sum / _velSamples.Count;
        }
        else if (Rig && !Rig.isKinematic)
        {
            _velSamples.Clear();
        }
        _lastPos = pos;
        _hasLastPos = true;
    }
}
