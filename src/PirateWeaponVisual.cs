using System;
using System.Collections.Generic;
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// The weapon a crew member holds: its muzzle, recoil and reload motion, and whether it is out.
/// A crew member at the helm puts it away; a dead one drops its pose.
/// </summary>
internal sealed class PirateWeaponVisual : MonoBehaviour
{
    private const float RecoilDistance = 0.08f;
    private const float RecoilRecoverySpeed = 8f;
    private const float ReloadTiltDegrees = 35f;
    private static readonly List<PirateWeaponVisual> ActiveVisuals = new();

    private Boat _boat;
    private GameObject _weapon;
    private Transform _muzzle;
    private PirateCrewPoseDriver _crewPose;
    private Renderer[] _hiddenPlayerHands = Array.Empty<Renderer>();
    private Vector3 _restLocalPosition;
    private Quaternion _restLocalRotation;
    private float _recoil;
    private float _reloadStart = -1f;
    private float _reloadDuration;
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
        _restLocalRotation = transform.localRotation;
    }

    /// <summary>
    /// Only a weapon that is out, on a living crew member, fires.
    /// </summary>
    public bool CanFire => !_corpse && !_driving && isActiveAndEnabled && _boat;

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
        _reloadStart = Time.time;
        _reloadDuration = Mathf.Max(0.1f, duration);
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
        float reload = 0f;
        if (_reloadStart >= 0f)
        {
            float progress = (Time.time - _reloadStart) / _reloadDuration;
            if (progress >= 1f)
                _reloadStart = -1f;
            else
                reload = Mathf.Sin(progress * Mathf.PI);
        }

        transform.localPosition = _restLocalPosition + Vector3.back * (_recoil * RecoilDistance);
        transform.localRotation = _restLocalRotation * Quaternion.Euler(reload * ReloadTiltDegrees, 0f, 0f);
    }
}
