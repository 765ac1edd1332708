// Stand-in for the game's player: movement and boat carrying, skin, arms with IK, vitals, and the position sent to the server.
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer;

    public Transform CamObject;
    public PlayerMovement Movement;
    public PlayerInventory Inventory;
    public PlayerHolding Holding;
    public PlayerSkin Skin;
    public PlayerArms Arms;
    public PlayerHands Hands;
    public PlayerOther Other;
    public PlayerVitals Vitals;
    public bool BlockInputs;
    public ulong PlayerId;
    internal bool _sendTeleport;

    public static bool LocalPlayerEnabled => LocalPlayer && LocalPlayer.isActiveAndEnabled;
    public Transform Transform => transform;

    public override void OnStartClient()
    {
        base.OnStartClient();
        PlayerId = (ulong)ObjectId;
        if (!PlayerManager.Players.Contains(this))
            PlayerManager.Players.Add(this);
        // The host's own player is the first one to start here.
        if (!LocalPlayer)
        {
            LocalPlayer = this;
            _sendTeleport = true;
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        PlayerManager.Players.Remove(this);
        if (LocalPlayer == this)
            LocalPlayer = null;
    }

    private void FixedUpdate()
    {
        if (LocalPlayer == this)
            SendPosRot();
    }

    // Sends the position, relative to the selected boat while aboard, and the camera angles.
    public void SendPosRot()
    {
        Boat boat = BoatManager.Boat;
        bool relative = Movement.OnBoat && boat && boat.VisualBoat;
        Vector3 pos = relative ? boat.VisualBoat.InverseTransformPoint(Transform.position) : Transform.position;
        Vector3 euler = CamObject.localEulerAngles;
        bool teleport = _sendTeleport;
        _sendTeleport = false;
        Server.Instance.UpdatePlayerPosRot(this, pos, new Vector2(euler.x, euler.y), relative, teleport, Channel.Unreliable);
    }
}

public class PlayerMovement : MonoBehaviour
{
    private Player _player;
    private Vector3 _lastPosition;

    public bool OnBoat { get; private set; }

    private void Awake()
    {
        _player = GetComponent<Player>();
        _lastPosition = transform.position;
    }

    public void SetBoat(bool onBoat)
    {
        OnBoat = onBoat;
        // Movement the boat made before boarding is not carried over.
        if (onBoat && BoatManager.Boat)
            BoatManager.Boat.ClearPlayerDelta();
    }

    // Nobody steers the player here, so it only rides along and measures its velocity.
    private void FixedUpdate()
    {
        if (OnBoat)
            AddBoatPos();
        if (_player.Other)
            _player.Other.Velocity = (transform.position - _lastPosition) / Time.fixedDeltaTime;
        _lastPosition = transform.position;
    }

    // Applies the movement the selected boat handed over since the last call.
    public void AddBoatPos()
    {
        Boat boat = BoatManager.Boat;
        if (!boat)
            return;
        transform.position = boat._playerDeltaRot * transform.position + boat._playerDeltaPos;
        Vector3 forward = boat._playerDeltaRot * transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.LookRotation(forward);
        boat.ClearPlayerDelta();
    }
}

public class PlayerSkin : MonoBehaviour
{
    internal SkinnedMeshRenderer _bodyRenderer;
    internal SkinnedMeshRenderer _outfitRenderer;
    internal SkinnedMeshRenderer _hatRenderer;
    internal SkinnedMeshRenderer _accessoryRenderer;
    internal SkinnedMeshRenderer _leftHand;
    internal SkinnedMeshRenderer _rightHand;
}

public class PlayerArms : MonoBehaviour
{
    internal IK _ikRight;
    internal IK _ikLeft;
}

public class PlayerHands : MonoBehaviour
{
    public Transform HandBoneRight;
    public Transform HandBoneLeft;
}

public class PlayerOther : MonoBehaviour
{
    public Transform CamProxy;
    public Vector3 Velocity;
}

public class PlayerVitals : MonoBehaviour
{
    internal float _playerDamageMultiplier = 0.25f;
    public int Health = 100;
    public Vector3 LastHitForce;

    public bool IsDead => Health <= 0;

    // Players take a share of each hit's damage, at least one point.
    public void Damage(int damage, Vector3 force)
    {
        if (damage <= 0)
            return;
        Health = Mathf.Max(0, Health - Mathf.Max(1, (int)(damage * _playerDamageMultiplier)));
        LastHitForce = force;
    }
}

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();

    public static List<Player> AlivePlayers => Players.FindAll(p => p && p.Vitals && !p.Vitals.IsDead);

    public static Player GetPlayerFromBodyPart(Transform bodyPart) => bodyPart ? bodyPart.GetComponentInParent<Player>() : null;
}

// A two-bone arm solver on a hand bone: the forearm is its parent, the upper arm the forearm's parent.
public class IK : MonoBehaviour
{
    public Transform Target;
    internal Transform _pole;

    private void Awake()
    {
        // A solver added without a target gets a default one at the hand.
        if (Target)
            return;
        Target = new GameObject(name + " IK Target").transform;
        Target.SetParent(transform.parent, false);
        Target.SetPositionAndRotation(transform.position, transform.rotation);
    }

    private void LateUpdate() => ResolveIK(true);

    public void ResolveIK(bool matchHandRotation)
    {
        Transform forearm = transform.parent;
        Transform upperArm = forearm ? forearm.parent : null;
        if (!Target || !upperArm)
            return;

        Vector3 root = upperArm.position;
        float upperLength = Vector3.Distance(root, forearm.position);
        float lowerLength = Vector3.Distance(forearm.position, transform.position);
        Vector3 toTarget = Target.position - root;
        Vector3 direction = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : Vector3.down;
        float reach = Mathf.Clamp(toTarget.magnitude, 1e-3f, upperLength + lowerLength - 1e-4f);

        // Bend towards the pole, or keep the current bend.
        Vector3 hint = (_pole ? _pole.position : forearm.position) - root;
        Vector3 bend = Vector3.ProjectOnPlane(hint, direction).normalized;
        if (bend.sqrMagnitude < 0.5f)
            bend = Vector3.ProjectOnPlane(Vector3.back, direction).normalized;
        float cosAngle = Mathf.Clamp((upperLength * upperLength + reach * reach - lowerLength * lowerLength) /
                                     (2f * upperLength * reach), -1f, 1f);
        float angle = Mathf.Acos(cosAngle);
        Vector3 elbow = root + (direction * Mathf.Cos(angle) + bend * Mathf.Sin(angle)) * upperLength;

        upperArm.rotation = FromTo(forearm.position - root, elbow - root) * upperArm.rotation;
        forearm.rotation = FromTo(transform.position - forearm.position, root + direction * reach - forearm.position) *
                           forearm.rotation;
        if (matchHandRotation)
            transform.rotation = Target.rotation;
    }

    private static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        Vector3 axis = Vector3.Cross(from, to);
        return axis.sqrMagnitude < 1e-12f ? Quaternion.identity : Quaternion.AngleAxis(Vector3.Angle(from, to), axis.normalized);
    }
}
