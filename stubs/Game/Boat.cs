// Stand-in for the game's boat: hidden and visual physics rigs, native float, motors, skins, collider holders and carrying.
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Unity.Mathematics;
using UnityEngine;

public class Boat : NetworkBehaviour
{
    public static bool IsDrivingLocally;
    public static bool WantToDrive;

    public Rigidbody HiddenPhysicsRig;
    public Rigidbody VisualPhysicsRig;
    // The visible hull; its local -X is the bow.
    public Transform VisualBoat;
    public Transform DriverPos;
    public BoatTrigger BoatTrigger;
    public BoatSkinPreset SkinPreset;
    public HandTransforms HandTransformsRight;
    public HandTransforms HandTransformsLeft;

    public readonly SyncVar<byte> _curSkin = new SyncVar<byte>();
    public readonly SyncVar<bool> _boatUnlocked = new SyncVar<bool>();
    public readonly SyncVar<bool> _boatRadarUnlocked = new SyncVar<bool>();
    public readonly SyncVar<byte> _motorIndex = new SyncVar<byte>();
    public readonly SyncVar<half> _driverXInput = new SyncVar<half>();
    public readonly SyncVar<half> _driverYInput = new SyncVar<half>();

    internal Transform[] _forcePoints;
    internal ForceMode _forceMode = ForceMode.Acceleration;
    internal float _boatBounciness = 0.3f;
    internal List<BoatMotor> _motors = new List<BoatMotor>();
    internal BoatMotor _curMotor;
    internal float _boatStartStopSoundVolume = 0.6f;
    internal Renderer _skinRenderer;
    internal BoatInteractable _boatInteractable;
    internal Collider[] _dynamicObjectCols;
    internal Transform _dynamicObjectColsHolder;
    internal Rigidbody _itemColsHolder;
    internal Vector3 _curLerpedPos;
    internal Quaternion _curLerpedRot = Quaternion.identity;

    private const float MaxPropellerYaw = 35f;
    private const float KeelDrag = 2f;
    // Pose of the visible hull at the last GiveBoatDeltaToPlayerAndItems, and the movement handed to the player since.
    private bool _hasGivenPose;
    private Vector3 _givenPos;
    private Quaternion _givenRot;
    internal Quaternion _playerDeltaRot = Quaternion.identity;
    internal Vector3 _playerDeltaPos;

    public bool BoatUnlocked => _boatUnlocked.Value;
    public bool BoatRadarUnlocked => _boatRadarUnlocked.Value;
    public byte CurSkin => _curSkin.Value;
    public byte MotorIndex => _motorIndex.Value;

    private void Awake()
    {
        _motorIndex.OnChange += OnMotorIndexChange;
        OnMotorIndexChange(0, _motorIndex.Value, false);
        if (VisualPhysicsRig)
        {
            _curLerpedPos = VisualPhysicsRig.transform.position;
            _curLerpedRot = VisualPhysicsRig.transform.rotation;
        }
    }

    private void OnMotorIndexChange(byte prev, byte next, bool asServer)
    {
        _curMotor = _motors.Count > 0 ? _motors[Mathf.Min(next, _motors.Count - 1)] : null;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Only the server simulates the hidden rig.
        HiddenPhysicsRig.isKinematic = false;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        BoatManager.SetBoat(_dynamicObjectCols, this);
    }

    // The boat's physics step: the native float on the server, the propeller yaw, then the colliders and the carry.
    private void FixedUpdate()
    {
        if (IsServerInitialized && HiddenPhysicsRig && !HiddenPhysicsRig.isKinematic)
        {
            float force = WaterManager.BoatWaterForce;
            bool inWater = false;
            foreach (Transform point in _forcePoints)
            {
                KeyValuePair<bool, float> water = WaterManager.GetWaterInfo(point.position);
                if (!water.Key)
                    continue;
                float upward = force * Mathf.Abs(water.Value);
                float verticalVelocity = HiddenPhysicsRig.GetPointVelocity(point.position).y;
                float damping = Mathf.Clamp(-verticalVelocity * force * (1f - _boatBounciness), -upward, force);
                HiddenPhysicsRig.AddForceAtPosition(Vector3.up * (upward + damping), point.position, _forceMode);
                inWater = true;
            }
            // The hull resists sliding sideways (along its local Z) through the water.
            Vector3 beam = HiddenPhysicsRig.transform.forward;
            if (inWater)
                HiddenPhysicsRig.AddForce(-beam * (Vector3.Dot(HiddenPhysicsRig.linearVelocity, beam) * KeelDrag), ForceMode.Acceleration);
        }

        // Steering turns the propeller; its thrust along -right pushes the stern sideways. Thrust itself is added
        // only while the local player drives, which nobody does here.
        if (_curMotor && _curMotor.Propeller)
            _curMotor.Propeller.localRotation = Quaternion.Euler(0f, -(float)_driverXInput.Value * MaxPropellerYaw, 0f);

        UpdateCollider();
        GiveBoatDeltaToPlayerAndItems();
    }

    // The visible hull (no rigidbody above it) follows the visual rig's pose.
    private void Update()
    {
        if (!VisualPhysicsRig)
            return;
        _curLerpedPos = VisualPhysicsRig.transform.position;
        _curLerpedRot = VisualPhysicsRig.transform.rotation;
        VisualBoat.SetPositionAndRotation(_curLerpedPos, _curLerpedRot);
    }

    private void LateUpdate()
    {
        // Clients show the synced hidden pose; the server's visual rig is left to whoever moves it.
        if (!IsServerInitialized && HiddenPhysicsRig && VisualPhysicsRig)
            VisualPhysicsRig.transform.SetPositionAndRotation(HiddenPhysicsRig.position, HiddenPhysicsRig.rotation);
    }

    // Moves the collider holders to the boat's visual pose.
    public void UpdateCollider()
    {
        if (_dynamicObjectColsHolder)
            _dynamicObjectColsHolder.SetPositionAndRotation(_curLerpedPos, _curLerpedRot);
        if (_itemColsHolder)
        {
            _itemColsHolder.MovePosition(_curLerpedPos);
            _itemColsHolder.MoveRotation(_curLerpedRot);
        }
    }

    // Hands the selected boat's movement since its last call to the local player (applied by
    // PlayerMovement.AddBoatPos) and moves the items lying on it.
    public void GiveBoatDeltaToPlayerAndItems()
    {
        Boat boat = BoatManager.Boat;
        if (!boat || !boat.VisualBoat)
            return;

        Transform rig = boat.VisualBoat;
        Quaternion rot = Quaternion.identity;
        Vector3 offset = Vector3.zero;
        if (boat._hasGivenPose)
        {
            rot = rig.rotation * Quaternion.Inverse(boat._givenRot);
            offset = rig.position - rot * boat._givenPos;
        }
        boat._hasGivenPose = true;
        boat._givenPos = rig.position;
        boat._givenRot = rig.rotation;

        Player player = Player.LocalPlayer;
        if (player && player.Movement.OnBoat)
        {
            boat._playerDeltaRot = rot * boat._playerDeltaRot;
            boat._playerDeltaPos = rot * boat._playerDeltaPos + offset;
        }
        else
        {
            boat.ClearPlayerDelta();
        }

        if (!boat.BoatTrigger)
            return;
        foreach (RigidbodySync sync in boat.BoatTrigger.ItemsOnBoat)
        {
            if (sync && sync.OnBoat)
                sync.transform.SetPositionAndRotation(rot * sync.transform.position + offset, rot * sync.transform.rotation);
        }
    }

    internal void ClearPlayerDelta()
    {
        _playerDeltaRot = Quaternion.identity;
        _playerDeltaPos = Vector3.zero;
    }

    // The helm can be used only while the local player is aboard.
    public void SetLocalPlayerOnBoat(Player player)
    {
        if (_boatInteractable)
            _boatInteractable.ToggleIsInteractable(player);
    }
}

// A trigger on the boat that tells the local player and the items when they are aboard.
public class BoatTrigger : MonoBehaviour
{
    public List<RigidbodySync> ItemsOnBoat = new List<RigidbodySync>();
    internal bool _localPlayerOnBoat;
    internal bool _oldLocalPlayerOnBoat;
    private Collider _collider;

    private void Awake() => _collider = GetComponent<Collider>();

    private void FixedUpdate()
    {
        Bounds bounds = _collider.bounds;
        Player player = Player.LocalPlayer;
        _localPlayerOnBoat = player && bounds.Contains(player.Transform.position);
        TellPlayerTheyAreOnBoat();
        _oldLocalPlayerOnBoat = _localPlayerOnBoat;

        ItemsOnBoat.RemoveAll(sync => !sync);
        foreach (Item item in ItemManager.Items.Values)
        {
            RigidbodySync sync = item ? item.RigidbodySync : null;
            if (!sync)
                continue;
            bool inside = bounds.Contains(item.transform.position);
            if (inside == ItemsOnBoat.Contains(sync))
                continue;
            if (inside)
                ItemsOnBoat.Add(sync);
            else
                ItemsOnBoat.Remove(sync);
            sync.SetBoat(inside);
        }
    }

    public void TellPlayerTheyAreOnBoat()
    {
        Player player = Player.LocalPlayer;
        if (_localPlayerOnBoat == _oldLocalPlayerOnBoat || !player)
            return;
        player.Movement.SetBoat(_localPlayerOnBoat);
        if (BoatManager.Boat)
            BoatManager.Boat.SetLocalPlayerOnBoat(_localPlayerOnBoat ? player : null);
    }
}

// The boat the local player's movement, carrying and hits refer to.
public static class BoatManager
{
    private static Collider[] _boatColliders;

    public static Boat Boat { get; private set; }

    public static void SetBoat(Collider[] cols, Boat boat)
    {
        _boatColliders = cols;
        Boat = boat;
    }
}

public class BoatMotor : MonoBehaviour
{
    public Transform Propeller;
    public float Force;
    public string MotorStartSoundName;
    public string MotorStopSoundName;
    public float MotorStartDelay;
    public AudioSource[] MotorSounds = Array.Empty<AudioSource>();
    public AudioSource[] MotorIdleSounds = Array.Empty<AudioSource>();
}

public class Interactable : MonoBehaviour
{
    public bool IsInteractable { get; private set; } = true;
    public bool IsHovered { get; private set; }

    public void Hover() => IsHovered = true;
    public void UnHover() => IsHovered = false;
    public virtual void Interact() { }
    public void ToggleIsInteractable(bool interactable) => IsInteractable = interactable;
}

// The helm: using it makes the local player want to drive.
public class BoatInteractable : Interactable
{
    public override void Interact()
    {
        if (IsInteractable)
            Boat.WantToDrive = true;
    }
}

[Serializable]
public class BoatSkin
{
    public string Name;
    public Material Material;
}

public class BoatSkinPreset : ScriptableObject
{
    public List<BoatSkin> Skins = new List<BoatSkin>();
}

// A hand pose on a grip: the hand's local pose under Parent, and finger rotations. A component, so that
// copies of a boat point at their own grips.
public class HandTransforms : MonoBehaviour
{
    public bool Exists;
    public Transform Parent;
    public Vector3 HandPos;
    public Quaternion HandRot = Quaternion.identity;
    public Quaternion[] FingerRots = Array.Empty<Quaternion>();
}
