/*
 * Lifts a ground enemy into a short hover and sets it back down by moving the point its rigidbody
 * follows, not by moving the navigation agent. TryStart measures headroom, swaps the motor's
 * follow target for a child transform and begins rising. Tick must then be called every frame to
 * advance Rising, Hovering, Landing and Settling, to place that child above the ground target and
 * to keep navigation stopped. Land ends a flight early, and Stop or ReleaseMotor hand the original
 * follow target back.
 */
using UnityEngine;
using UnityEngine.AI;

namespace RepoHomelander;

internal sealed class HomelanderFlight
{
    /// <summary>
    /// Heights are world units above the ground follow target; times are seconds.
    /// </summary>
    private const float MaxLift = 1.65f;
    private const float HoverBob = 0.045f;
    private const float RiseTime = 1.05f;
    private const float LandTime = 0.95f;

    private readonly EnemyNavMeshAgent navigation;
    private readonly NavMeshAgent agent;
    private readonly EnemyRigidbody motor;
    private readonly Transform model;
    private readonly Transform owner;
    private readonly Vector3 restPosition;
    /// <summary>
    /// Shared hit buffers for Clearance; a full buffer is treated as blocked because further hits
    /// may have been dropped.
    /// </summary>
    private readonly Collider[] overlaps = new Collider[32];
    private readonly RaycastHit[] overhead = new RaycastHit[32];

    private Transform groundTarget;
    private Transform airTarget;
    private Phase phase;
    private float elapsed;
    private float peak;
    private float descentStart;
    private float lostSight;
    private float retry;

    internal float Lift { get; private set; }
    internal float VerticalSpeed { get; private set; }
    /// <summary>
    /// Traces a half sine over the 0.34 second Settling phase, peaking at 1 after 0.17 seconds, and
    /// is 0 in every other phase.
    /// </summary>
    internal float Compression => phase == Phase.Settling ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(elapsed / 0.34f)) : 0f;
    internal bool IsActive => phase != Phase.Ground;
    internal bool CanFire => phase == Phase.Hovering;

    internal HomelanderFlight(EnemyNavMeshAgent navigation, EnemyRigidbody motor, Transform model)
    {
        this.navigation = navigation;
        agent = navigation.GetComponent<NavMeshAgent>();
        this.motor = motor;
        this.model = model;
        owner = navigation.GetComponentInParent<EnemyParent>().transform;
        restPosition = model.localPosition;
    }

    // The enlarged capsule must clear every map blocker above it, not only roof geometry.
    private float Clearance()
    {
        // The sphere centre sits one radius below the point 1.91 scaled units above the rest
        // position, so the top of the 0.38 sphere reaches that height.
        var aloft = model.parent.TransformPoint(restPosition) + Vector3.up * (1.91f * model.lossyScale.y - 0.38f);
        var layers = SemiFunc.LayerMaskGetVisionObstruct();
        var hits = Physics.OverlapSphereNonAlloc(aloft, 0.38f, overlaps, layers, QueryTriggerInteraction.Ignore);
        // A foreign collider already overlapping the probe means there is no headroom at all;
        // colliders under the enemy's own parent are ignored.
        if (hits == overlaps.Length) return 0f;
        for (var i = 0; i < hits; i++)
            if (!overlaps[i].transform.IsChildOf(owner)) return 0f;

        var available = 1.695f;
        // The cast reaches 0.12 past the 1.695 cap and keeps a 0.12 margin, so a hit at distance
        // 1.0 leaves 0.88 of headroom, while no hit leaves the full 1.695.
        hits = Physics.SphereCastNonAlloc(aloft, 0.38f, Vector3.up, overhead, available + 0.12f, layers, QueryTriggerInteraction.Ignore);
        if (hits == overhead.Length) return 0f;
        for (var i = 0; i < hits; i++)
            if (!overhead[i].transform.IsChildOf(owner))
                available = Mathf.Min(available, Mathf.Max(0f, overhead[i].distance - 0.12f));
        return available;
    }

    internal void TryStart()
    {
        // retry is set before the clearance test, so a refused attempt waits 0.6 seconds before
        // TryStart tries again.
        if (IsActive || retry > 0f || !agent.enabled || !agent.isOnNavMesh || !motor || !motor.followTarget) return;
        retry = 0.6f;
        // Reserves room for the hover bob: clearance 1.695 gives a peak of 1.65, while clearance
        // 0.69 gives 0.645 and the flight is refused.
        peak = Mathf.Min(MaxLift, Clearance() - HoverBob);
        if (peak < 0.65f) return;
        groundTarget = motor.followTarget;
        // The air target is created once and reused, parented at zero offset so it tracks the
        // ground target until Tick raises it.
        if (!airTarget) airTarget = new GameObject("Homelander flight follow target").transform;
        airTarget.SetParent(groundTarget, false);
        airTarget.localPosition = Vector3.zero;
        airTarget.localRotation = Quaternion.identity;
        motor.followTarget = airTarget;
        phase = Phase.Rising;
        elapsed = lostSight = 0f;
        navigation.Stop(0.1f);
    }

    internal void Land()
    {
        // Landing and Settling are left alone, so a repeated call cannot restart the descent.
        if (phase is not (Phase.Rising or Phase.Hovering)) return;
        phase = Phase.Landing;
        elapsed = 0f;
        // The descent starts from the current height, which may be partway up if the rise was cut
        // short.
        descentStart = Lift;
    }

    internal void Tick(float dt, bool visible)
    {
        // retry counts down even while grounded, which is what lets TryStart run again.
        retry = Mathf.Max(0f, retry - dt);
        if (!IsActive || dt <= 0f) return;
        lostSight = visible ? 0f : lostSight + dt;
        // Losing sight for more than 0.65 seconds, or the agent leaving the navmesh, brings the
        // enemy down.
        if (lostSight > 0.65f || !agent.enabled || !agent.isOnNavMesh) Land();
        elapsed += dt;
        var previous = Lift;
        if (phase is Phase.Rising or Phase.Hovering)
        {
            var clearance = Clearance();
            // Rising eases from 0 to peak over 1.05 seconds. Hovering bobs up to 0.045 around peak
            // at 2.8 radians per second, with the bob faded in over 0.4 seconds so it starts
            // exactly at peak.
            var wanted = phase == Phase.Rising
                ? Mathf.SmoothStep(0f, peak, elapsed / RiseTime)
                : peak + HoverBob * Mathf.Sin(elapsed * 2.8f) * Mathf.SmoothStep(0f, 1f, elapsed / 0.4f);
            // Headroom is measured again every frame. If the wanted height no longer fits, Lift
            // keeps its previous value and the landing starts from there.
            if (wanted > clearance + 0.001f) Land();
            else Lift = wanted;

            // After the full rise the timer restarts, and the hover then lasts at most 3.5 seconds
            // before landing.
            if (phase == Phase.Rising && elapsed >= RiseTime)
            {
                phase = Phase.Hovering;
                elapsed = 0f;
            }
            else if (phase == Phase.Hovering && elapsed > 3.5f) Land();
        }
        else if (phase == Phase.Landing)
        {
            Lift = Mathf.SmoothStep(descentStart, 0f, elapsed / LandTime);
            if (elapsed >= LandTime)
            {
                phase = Phase.Settling;
                elapsed = 0f;
            }
        }
        else if (elapsed >= 0.34f)
        {
            // The enemy settles for 0.34 seconds before the flight ends. retry is set after Stop
            // because Stop clears it, giving a 7 second cooldown.
            Stop();
            retry = 7f;
            return;
        }
        // A per-second rate from this frame's height change; dt is known to be positive here.
        VerticalSpeed = (Lift - previous) / dt;
        // Every override here lasts only 0.1 seconds, so each one must be renewed every tick. The
        // follow overrides apply only while the motor still follows the air target.
        if (agent.enabled && agent.isOnNavMesh) navigation.Stop(0.1f);
        if (groundTarget && motor && motor.followTarget == airTarget)
        {
            airTarget.position = groundTarget.position + Vector3.up * Lift;
            motor.OverrideFollowPosition(0.1f, 12f, 40f);
            motor.OverrideFollowPositionGravityDisable(0.1f);
            motor.WarpDisable(0.1f);
        }
    }

    internal void ReleaseMotor()
    {
        // The ground target is restored only if nothing else has replaced the motor's follow
        // target in the meantime.
        if (motor && groundTarget && motor.followTarget == airTarget) motor.followTarget = groundTarget;
        groundTarget = null;
    }

    internal void Stop()
    {
        ReleaseMotor();
        phase = Phase.Ground;
        Lift = VerticalSpeed = 0f;
        retry = 0f;
    }

    private enum Phase { Ground, Rising, Hovering, Landing, Settling }
}
