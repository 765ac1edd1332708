using System;
using System.Collections.Generic;
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// The weapon a crew member holds: its muzzle, its recoil, and whether it is out and ready. A crew
/// member at the helm puts it away; a dead one drops its pose. The crew animator moves the whole
/// figure, weapon included, while it reloads.
/// </summary>
internal sealed class PirateWeaponVisual : MonoBehaviour
{
    private const float RecoilDistance = 0.08f;
    private const float RecoilRecoverySpeed = 8f;
    private static readonly List<PirateWeaponVisual> ActiveVisuals = new();

    private Boat _boat;
    private GameObject _weapon;
    private Transform _muzzle;
    private PirateCrewPoseDriver _crewPose;
    private Renderer[] _hiddenPlayerHands = Array.Empty<Renderer>();
    private Vector3 _restLocalPosition;
    private float _recoil;
    private float _reloadedAt;
    private bool _driving;
    private bool _corpse;

    public void Initialize(Boat boat, GameObject root, Transform muzzle, PirateCrewPoseDriver crewPose,
        Renderer[] hiddenPlayerHands)
    {
        _boat = boat;
        _weapon = root;
        _muzzle = muzzle;
        _crewPose = crewPose;
        _hiddenPlayerHands = hiddenPlayerHands ?? Array.Empty<Renderer>();
        _restLocalPosition = transform.localPosition;
    }

    /// <summary>
    /// Only a loaded weapon that is out, on a living crew member, fires.
    /// </summary>
    public bool CanFire => !_corpse && !_driving && isActiveAndEnabled && _boat && Time.time >= _reloadedAt;

    public bool HasHandPose => !_corpse && _crewPose && _crewPose.HasPose;

    public Vector3 GetMuzzlePosition(Vector3 target)
    {
        return _muzzle ? _muzzle.position : transform.position + (target - transform.position).normalized * 0.7f;
    }

    public void Fire()
    {
        _recoil = 1f;
    }

    public void Reload(float duration)
    {
        _reloadedAt = Time.time + duration;
    }

    /// <summary>
    /// At the helm the weapon and its hand pose are put away and the figure's own hands show.
    /// </summary>
    public void SetDriving(bool driving)
    {
        if (_corpse)
            return;
        _driving = driving;
        if (_weapon && _weapon != gameObject)
            _weapon.SetActive(!driving);
        if (_crewPose)
            _crewPose.enabled = !driving;
        ShowPlayerHands(driving);
    }

    public void PrepareForCorpse()
    {
        _corpse = true;
        if (_crewPose)
            _crewPose.enabled = false;
        ShowPlayerHands(true);
        enabled = false;
    }

    /// <summary>
    /// A shot received from the server is shown on the weapon nearest its origin.
    /// </summary>
    public static void FireClosestTo(Vector3 position)
    {
        PirateWeaponVisual closest = null;
        float closestDistance = float.PositiveInfinity;
        foreach (PirateWeaponVisual visual in ActiveVisuals)
        {
            if (!visual.CanFire)
                continue;
            float distance = (visual.GetMuzzlePosition(position) - position).sqrMagnitude;
            if (distance >= closestDistance)
                continue;
            closest = visual;
            closestDistance = distance;
        }
        if (closest)
            closest.Fire();
    }

    private void ShowPlayerHands(bool show)
    {
        foreach (Renderer hand in _hiddenPlayerHands)
        {
            if (hand)
                hand.enabled = show;
        }
    }

    private void OnEnable()
    {
        ActiveVisuals.Add(this);
    }

    private void OnDisable()
    {
        ActiveVisuals.Remove(this);
    }

    private void LateUpdate()
    {
        _recoil = Mathf.MoveTowards(_recoil, 0f, Time.deltaTime * RecoilRecoverySpeed);
        transform.localPosition = _restLocalPosition + Vector3.back * (_recoil * RecoilDistance);
    }
}
