using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Behold.Pirates;

internal sealed class PirateBoatAudio : MonoBehaviour
{
    /// <summary>
    /// Loop sources get their maxDistance raised to at least 80 so the motor can be heard farther
    /// away; a larger existing value is kept.
    /// </summary>
    private const float PirateBoatAudibleDistance = 80f;

    /// <summary>
    /// Reads Boat's private motor and start/stop volume fields by name through HarmonyLib, because
    /// Boat does not expose them.
    /// </summary>
    private static readonly FieldInfo CurrentMotorField = AccessTools.Field(typeof(Boat), "_curMotor");
    private static readonly FieldInfo StartStopVolumeField = AccessTools.Field(typeof(Boat), "_boatStartStopSoundVolume");

    private Boat _boat;
    private BoatMotor _playingMotor;
    private Coroutine _startCoroutine;
    /// <summary>
    /// Latched only by StopMotor(true); while set, StartMotor and EnsureSourcesPlaying do nothing,
    /// and StopMotor(false) clears it.
    /// </summary>
    private bool _stopped;

    private void Awake()
    {
        _boat = GetComponent<Boat>();
    }

    private void OnEnable()
    {
        StartMotor();
    }

    private void Update()
    {
        if (!_boat)
            return;

        // A locked boat plays its stop sound once and then holds the latch. If it unlocks again,
        // the next check sees a changed motor, and StopMotor(false) clears the latch before the
        // restart.
        if (!_boat.BoatUnlocked && !_boat.BoatRadarUnlocked)
        {
            StopMotor(true);
            return;
        }

        BoatMotor current = GetCurrentMotor();
        // Waiting for a pending start keeps a motor swap from restarting every frame during the
        // start delay.
        if (current != _playingMotor && _startCoroutine == null)
        {
            StopMotor(false);
            StartMotor();
        }

        // Runs each frame, so sources that were stopped or disabled elsewhere resume.
        EnsureSourcesPlaying(current);
    }

    private void StartMotor()
    {
        if (!_boat || _stopped)
            return;

        BoatMotor motor = GetCurrentMotor();
        if (!motor)
            return;

        _playingMotor = motor;
        AudioManager.PlayClipAt(
            motor.MotorStartSoundName,
            motor.transform.position,
            false,
            AudioDistance.Normal,
            GetStartStopVolume(),
            0.1f);

        _startCoroutine = StartCoroutine(StartLoopsAfterDelay(motor));
    }

    private System.Collections.IEnumerator StartLoopsAfterDelay(BoatMotor motor)
    {
        if (motor.MotorStartDelay > 0f)
            yield return new WaitForSeconds(motor.MotorStartDelay);

        // Cleared before the check so Update can retry if the motor changed during the wait.
        _startCoroutine = null;
        // The loops start only if nothing stopped the motor and it is still the current motor
        // after the delay.
        if (_boat && !_stopped && motor == GetCurrentMotor())
        {
            PlaySources(motor.MotorSounds);
            PlaySources(motor.MotorIdleSounds);
        }
    }

    private static void PlaySources(AudioSource[] sources)
    {
        foreach (AudioSource source in sources)
        {
            if (!source)
                continue;

            source.enabled = true;
            source.maxDistance = Mathf.Max(source.maxDistance, PirateBoatAudibleDistance);
            if (!source.isPlaying)
                source.Play();
        }
    }

    private void EnsureSourcesPlaying(BoatMotor motor)
    {
        if (!motor || _stopped || _startCoroutine != null)
            return;

        PlaySources(motor.MotorSounds);
        PlaySources(motor.MotorIdleSounds);
    }

    private static void StopSources(AudioSource[] sources)
    {
        foreach (AudioSource source in sources)
        {
            if (!source)
                continue;

            source.Stop();
            source.enabled = false;
        }
    }

    private void StopMotor(bool playStopSound)
    {
        // Repeated stops that play the sound do nothing once latched, so the stop clip plays only
        // once. A silent stop always runs and clears the latch.
        if (_stopped && playStopSound)
            return;

        if (_startCoroutine != null)
        {
            StopCoroutine(_startCoroutine);
            _startCoroutine = null;
        }

        // Falls back to the boat's current motor when nothing has started playing yet.
        BoatMotor motor = _playingMotor ?? GetCurrentMotor();
        if (motor)
        {
            StopSources(motor.MotorSounds);
            StopSources(motor.MotorIdleSounds);

            if (playStopSound)
            {
                AudioManager.PlayClipAt(
                    motor.MotorStopSoundName,
                    motor.transform.position,
                    false,
                    AudioDistance.Normal,
                    GetStartStopVolume(),
                    0.1f);
            }
        }

        _playingMotor = null;
        _stopped = playStopSound;
    }

    private BoatMotor GetCurrentMotor()
    {
        return _boat ? (BoatMotor)CurrentMotorField.GetValue(_boat) : null;
    }

    private float GetStartStopVolume()
    {
        // Uses full volume when there is no boat.
        return _boat ? (float)StartStopVolumeField.GetValue(_boat) : 1f;
    }

    private void OnDisable()
    {
        // A silent stop leaves the latch clear, so OnEnable can start the motor again.
        StopMotor(false);
    }
}
