/*
 * Switches a pirate between driving at the helm and riding as a passenger, depending on the health
 * component's helm flag, and eases it between the two stored local poses. Initialize sets the role
 * and snaps to its pose. Each Update re-checks the role and, when it changes, reconfigures the
 * animator, helm pose driver and weapon before moving toward the new pose. The pose goes to the
 * animator's base pose when there is an animator, otherwise directly to the local transform.
 */
using UnityEngine;

namespace Behold.Pirates;

internal sealed class PirateCrewRole : MonoBehaviour
{
    /// <summary>
    /// Position moves at a constant 3 units per second (0.05 per frame at 60 fps). Rotation closes
    /// 6·dt of the remaining angle each frame (10% at 60 fps), so it eases out instead of moving at
    /// a fixed rate.
    /// </summary>
    private const float PositionChangeSpeed = 3f;
    private const float RotationChangeSpeed = 6f;

    private Boat _boat;
    private PirateCrewHealth _health;
    private Vector3 _driverLocalPosition, _passengerLocalPosition, _currentLocalPosition;
    private Quaternion _driverLocalRotation, _passengerLocalRotation, _currentLocalRotation;
    private PirateCrewAnimator _animator;
    private PirateCrewPoseDriver _helmPose;
    private PirateWeaponVisual _weapon;
    private bool _isDriving, _initialized;

    public void Initialize(Boat boat, PirateCrewHealth health,
        Vector3 driverLocalPosition, Quaternion driverLocalRotation,
        Vector3 passengerLocalPosition, Quaternion passengerLocalRotation,
        PirateCrewAnimator animator,
        PirateCrewPoseDriver helmPose, PirateWeaponVisual weapon)
    {
        _boat = boat;
        _health = health;
        _driverLocalPosition = driverLocalPosition;
        _driverLocalRotation = driverLocalRotation;
        _passengerLocalPosition = passengerLocalPosition;
        _passengerLocalRotation = passengerLocalRotation;
        _animator = animator;
        _helmPose = helmPose;
        _weapon = weapon;

        ApplyRole(snapToPosition: true);
        // Set last, so Update does nothing until the role has been applied once.
        _initialized = true;
    }

    private void Update()
    {
        // A dead pirate keeps its last role and pose.
        if (!_initialized || _boat == null || !IsAlive())
            return;

        // A role change does not snap; the pose then glides over the following frames.
        if (ShouldDrive() != _isDriving)
            ApplyRole(snapToPosition: false);

        var targetPosition = _isDriving ? _driverLocalPosition : _passengerLocalPosition;
        var targetRotation = _isDriving ? _driverLocalRotation : _passengerLocalRotation;
        _currentLocalPosition = Vector3.MoveTowards(
            _currentLocalPosition, targetPosition, PositionChangeSpeed * Time.deltaTime);
        _currentLocalRotation = Quaternion.Slerp(
            _currentLocalRotation, targetRotation, RotationChangeSpeed * Time.deltaTime);
        ApplyCurrentPose();
    }

    /// <summary>
    /// Driving disarms the animator. External arm posing is turned on only when the component that
    /// would supply it has a hand pose: the helm driver while driving, the weapon otherwise. The
    /// helm driver is enabled only while driving, so its LateUpdate stops overriding the hands
    /// afterwards.
    /// </summary>
    private void ApplyRole(bool snapToPosition)
    {
        _isDriving = ShouldDrive();
        _animator?.SetArmed(!_isDriving);

        if (_isDriving)
        {
            _animator?.SetExternalArmPose(_helmPose != null && _helmPose.HasPose);
        }
        else
        {
            _animator?.SetExternalArmPose(_weapon != null && _weapon.HasHandPose);
        }

        if (_helmPose != null)
            _helmPose.enabled = _isDriving;
        _weapon?.SetDriving(_isDriving);

        if (snapToPosition)
        {
            _currentLocalPosition = _isDriving ? _driverLocalPosition : _passengerLocalPosition;
            _currentLocalRotation = _isDriving ? _driverLocalRotation : _passengerLocalRotation;
            ApplyCurrentPose();
        }
    }

    private void ApplyCurrentPose()
    {
        if (_animator != null)
            _animator.SetBasePose(_currentLocalPosition, _currentLocalRotation);
        else
        {
            transform.localPosition = _currentLocalPosition;
            transform.localRotation = _currentLocalRotation;
        }
    }

    /// <summary>
    /// The Unity bool check also treats a destroyed health component as dead.
    /// </summary>
    private bool IsAlive() => _health && _health.Alive;

    private bool ShouldDrive() => _health.IsAtHelm;
}
