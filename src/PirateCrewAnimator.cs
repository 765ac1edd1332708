/*
 * Offsets a crew member's transform in every LateUpdate from a stored base pose. A sine wave gives
 * idle sway, a decaying recoil value pushes the body back and pitches it, and a reload timer
 * produces a dip, while shooters also turn towards any aim target. When enabled, it also
 * overwrites the upper arm and forearm rotations found above each hand, posing them to hold a
 * weapon or in a passive carry. Initialize records the base pose, the hands and their arm bones;
 * SetBasePose replaces the base later.
 */
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// Layers subtle procedural motion over a crew member's body: idle sway,
/// recoil, reload dip, aiming and arm poses.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class PirateCrewAnimator : MonoBehaviour
{
    private bool _isShooter;
    private Vector3 _baseLocalPosition;
    private Quaternion _baseLocalRotation;
    private float _phase;
    private float _recoil;
    private float _reloadStart = -1f;
    private float _reloadDuration;
    private bool _animateArms = true;

    public Transform RightHand
    {
        get;
        private set;
    }

    public Transform LeftHand
    {
        get;
        private set;
    }

    public void Initialize(bool isShooter, Transform rightHand, Transform leftHand)
    {
        _isShooter = isShooter;
        RightHand = rightHand;
        LeftHand = leftHand;
        _baseLocalPosition = transform.localPosition;
        _baseLocalRotation = transform.localRotation;
        // A random phase keeps several crew members from swaying in unison.
        _phase = Random.Range(0f, Mathf.PI * 2f);
        _rightArm = CreateArmAnimation(rightHand, 1f);
        // The left arm gets side -1 so the same angles mirror across the body.
        _leftArm = CreateArmAnimation(leftHand, -1f);
    }

    public void Fire()
    {
        // Recoil starts at 1 and LateUpdate decays it at 7 per second, so a kick fades within
        // about 0.14 seconds.
        if (_isShooter)
            _recoil = 1f;
    }

    public void SetArmed(bool armed)
    {
        _isShooter = armed;
        // Disarming drops any recoil or reload in progress, so the body does not keep moving as if
        // it were firing.
        if (!armed)
        {
            _recoil = 0f;
            _reloadStart = -1f;
        }
    }

    public void Reload(float duration)
    {
        if (!_isShooter)
            return;
        // A negative start time means no reload is running; the 0.1 second floor keeps the
        // progress division bounded.
        _reloadStart = Time.time;
        _reloadDuration = Mathf.Max(0.1f, duration);
    }

    /// <summary>
    /// Suspends the procedural arm pose while an external pose drives the
    /// limb rotations directly.
    /// </summary>
    public void SetExternalArmPose(bool externalPoseActive)
    {
        _animateArms = !externalPoseActive;
    }

    public void SetBasePose(Vector3 localPosition, Quaternion localRotation)
    {
        _baseLocalPosition = localPosition;
        _baseLocalRotation = localRotation;
    }

    private void LateUpdate()
    {
        float wave = Mathf.Sin(Time.time * 2f + _phase);
        _recoil = Mathf.MoveTowards(_recoil, 0f, Time.deltaTime * 7f);

        float reload = 0f;
        if (_reloadStart >= 0f)
        {
            // Progress runs from 0 to 1, and its sine over a half turn peaks at the midpoint. For
            // a 2 second reload, at 1 second the body is 0.12 lower and pitched 12 degrees.
            float progress = (Time.time - _reloadStart) / _reloadDuration;
            if (progress >= 1f)
                _reloadStart = -1f;
            else
                reload = Mathf.Sin(progress * Mathf.PI);
        }

        transform.localPosition = _baseLocalPosition
            + Vector3.up * (wave * 0.025f - reload * 0.12f)
            + Vector3.back * (_recoil * 0.12f);
        Quaternion localRotation = Quaternion.Euler(
            -reload * 12f + _recoil * 9f,
            0f,
            wave * 1.25f);
        Quaternion targetRotation = _baseLocalRotation * localRotation;
        if (_isShooter && _hasAimTarget && transform.parent)
        {
            // Turn the shooter towards its target on the horizontal plane.
            Vector3 toTarget = transform.parent.InverseTransformPoint(_aimTarget) - transform.localPosition;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.01f)
            {
                float yaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
                targetRotation = _baseLocalRotation * Quaternion.Euler(
                    -reload * 12f + _recoil * 9f,
                    yaw,
                    wave * 0.5f);
            }
        }
        // Rotation eases towards the target at five times the frame time instead of snapping,
        // while the position is set directly.
        transform.localRotation = Quaternion.Slerp(
            transform.localRotation,
            targetRotation,
            Time.deltaTime * 5f);

        if (_animateArms)
        {
            AnimateArm(_rightArm, wave, reload, _recoil, true);
            AnimateArm(_leftArm, wave, reload, _recoil, false);
        }
    }

    private sealed class ArmAnimation
    {
        public Transform UpperArm;
        public Transform Forearm;
        public Quaternion UpperBaseRotation;
        public Quaternion ForearmBaseRotation;
        public float Side;
    }

    private ArmAnimation _rightArm;
    private ArmAnimation _leftArm;

    /// <summary>
    /// Records the forearm and upper arm above a hand so their rotations can
    /// be changed while keeping the skeleton's bone lengths and local axes.
    /// </summary>
    private static ArmAnimation CreateArmAnimation(Transform hand, float side)
    {
        // Needs two ancestors above the hand; otherwise that side's arm is not animated.
        if (!hand || !hand.parent || !hand.parent.parent)
            return null;

        Transform forearm = hand.parent;
        Transform upperArm = forearm.parent;
        return new ArmAnimation
        {
            UpperArm = upperArm,
            Forearm = forearm,
            UpperBaseRotation = upperArm.localRotation,
            ForearmBaseRotation = forearm.localRotation,
            Side = side
        };
    }

    private void AnimateArm(
        ArmAnimation arm,
        float idleWave,
        float reload,
        float recoil,
        bool right)
    {
        if (arm == null || !arm.UpperArm || !arm.Forearm)
            return;

        float swing = idleWave * 2.5f;
        if (_isShooter)
        {
            // The right and left arms use different raise and forward angles, which gives an
            // uneven two-handed hold.
            float raise = right ? 67f : 72f;
            float forward = right ? 28f : 42f;
            arm.UpperArm.localRotation = arm.UpperBaseRotation * Quaternion.Euler(
                forward - reload * 18f + recoil * 7f,
                0f,
                arm.Side * raise + swing);
            arm.Forearm.localRotation = arm.ForearmBaseRotation * Quaternion.Euler(
                0f,
                arm.Side * (right ? 24f : 38f),
                arm.Side * (-54f + reload * 30f));
        }
        else
        {
            // Passive carry: upper arm down with a slight elbow bend.
            arm.UpperArm.localRotation = arm.UpperBaseRotation * Quaternion.Euler(
                8f,
                0f,
                arm.Side * (72f + swing));
            arm.Forearm.localRotation = arm.ForearmBaseRotation * Quaternion.Euler(
                0f,
                0f,
                arm.Side * -42f);
        }
    }

    public void SetAimTarget(Vector3 worldPosition)
    {
        _aimTarget = worldPosition;
        // The target stays in effect until ClearAimTarget is called, and it is used only while the
        // crew member is a shooter.
        _hasAimTarget = true;
    }

    public void ClearAimTarget()
    {
        _hasAimTarget = false;
    }

    private bool _hasAimTarget;
    private Vector3 _aimTarget;
}
