/*
 * Poses the inside of the character model every frame on every client. HeatVision places and
 * turns the body itself, so this class moves only the body's eye anchors: it captures their rest
 * pose at construction and rebuilds the pose from it on each Tick, easing toward what the inputs
 * ask for. The eyes turn toward the focus, the charge and the flash make the pose tremble and
 * tense, the punch draws back and comes through, dash and flight lean it forward, vertical speed
 * tilts it and compression lowers it. ResetMotion puts every anchor back to rest.
 */
using UnityEngine;

namespace RepoHomelander;

internal sealed class CharacterPerformance
{
    /// <summary>
    /// Rate of the exponential easing toward the wanted pose, per second; offsets are in the body's
    /// local units and angles in degrees.
    /// </summary>
    private const float Response = 14f;
    private const float CrouchDepth = 0.14f;
    private const float StrainDepth = 0.02f;
    private const float PunchDrawBack = 0.06f;
    private const float PunchReach = 0.09f;
    private const float FlightLean = 14f;
    private const float DashLean = 18f;
    private const float ClimbTilt = 6f;
    private const float MaxClimbTilt = 12f;

    private readonly Transform body;
    private readonly Transform[] parts;
    private readonly Vector3[] restPositions;
    private readonly Quaternion[] restRotations;
    private readonly Quaternion[] gaze;
    /// <summary>
    /// Idle phase in radians taken from the id, so that copies do not breathe in step.
    /// </summary>
    private readonly float phase;
    private float clock;
    private Vector3 offset;
    private float pitch;

    internal CharacterPerformance(Transform body, int id)
    {
        this.body = body;
        parts = new[] { body.Find("Left eye"), body.Find("Right eye") };
        restPositions = new Vector3[parts.Length];
        restRotations = new Quaternion[parts.Length];
        gaze = new Quaternion[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            restPositions[i] = parts[i].localPosition;
            gaze[i] = restRotations[i] = parts[i].localRotation;
        }
        phase = (id & 1023) * 2.39996f;
    }

    internal void Tick(float dt, Vector3? focus, float intensity, bool flashing, float punchWindup, float punchRecovery, float dashLift, float flightBlend, float verticalSpeed, float compression)
    {
        clock += dt;
        var t = 1f - Mathf.Exp(-Response * dt);
        // The flash holds full strain; otherwise the charge sets it.
        var strain = flashing ? 1f : Mathf.Clamp01(intensity);
        var breath = 0.006f * Mathf.Sin(clock * 1.8f + phase);
        var tremble = 0.004f * strain * Mathf.Sin(clock * 53f + phase);
        var wantedOffset = new Vector3(tremble, breath - CrouchDepth * Mathf.Clamp01(compression) - StrainDepth * strain, PunchReach * punchRecovery - PunchDrawBack * punchWindup);
        // Climbing tilts back and sinking tilts forward, within MaxClimbTilt.
        var climb = Mathf.Max(-MaxClimbTilt, Mathf.Min(MaxClimbTilt, verticalSpeed * ClimbTilt));
        var wantedPitch = FlightLean * Mathf.Clamp01(flightBlend) + DashLean * Mathf.Clamp01(dashLift) - climb;
        offset = Vector3.Lerp(offset, wantedOffset, t);
        pitch = Mathf.Lerp(pitch, wantedPitch, t);

        var lean = Quaternion.AngleAxis(pitch, Vector3.right);
        for (var i = 0; i < parts.Length; i++)
        {
            parts[i].localPosition = lean * (restPositions[i] + offset);
            var wantedGaze = restRotations[i];
            if (focus.HasValue)
            {
                // The direction to the focus in the leaned body space, so the eye points at it.
                var local = Quaternion.Inverse(lean) * (Quaternion.Inverse(body.rotation) * (focus.Value - parts[i].position));
                if (local.sqrMagnitude > 0.0001f) wantedGaze = Quaternion.LookRotation(local);
            }
            gaze[i] = Quaternion.Slerp(gaze[i], wantedGaze, t);
            parts[i].localRotation = lean * gaze[i];
        }
    }

    internal void ResetMotion()
    {
        clock = pitch = 0f;
        offset = Vector3.zero;
        for (var i = 0; i < parts.Length; i++)
        {
            gaze[i] = restRotations[i];
            parts[i].localPosition = restPositions[i];
            parts[i].localRotation = restRotations[i];
        }
    }
}
