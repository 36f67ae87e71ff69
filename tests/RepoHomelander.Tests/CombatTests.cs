using System.Linq;
using Photon.Pun;
using RepoHomelander;
using UnityEngine;
using Xunit;

public sealed class CombatTests : PluginTest
{
    /// <summary>2.5 m from the enemy: too close to take off and too far to punch.</summary>
    private static readonly Vector3 GroundRange = new(0f, 0f, 3.5f);

    [Fact]
    public void TheEnemyTakesOffChargesLocksFiresAndLands()
    {
        var (level, vision) = Spawn();
        var flight = Field<HomelanderFlight>(vision, "flight");
        var chargeSound = Field<AudioSource>(vision, "chargeSound");
        // -1 marks an event not seen yet, so each callback keeps only its first frame.
        float highest = 0f, charged = -1f, locked = -1f, fired = -1f;
        level.Run(2.6f, time =>
        {
            highest = Mathf.Max(highest, flight.Lift);
            if (charged < 0f && chargeSound.isPlaying) charged = time;
            if (locked < 0f && Field<Vector3?>(vision, "lockedTarget").HasValue) locked = time;
            if (fired < 0f && level.Player.playerHealth.health < 100) fired = time;
        });
        Assert.True(highest > 1.5f, $"highest lift {highest}");
        // Each time is sampled once per frame, hence the two-frame tolerance: locking must follow
        // the charge sound by 0.95 s and firing by 1.2 s.
        Assert.InRange(locked - charged, 0.95f - 2 * Level.Frame, 0.95f + 2 * Level.Frame);
        Assert.InRange(fired - charged, 1.2f - 2 * Level.Frame, 1.2f + 2 * Level.Frame);
        // One heat-vision hit takes 35 of the player's 100 health.
        Assert.Equal(65, level.Player.playerHealth.health);
        Assert.Contains("[Debug  :Homelander] Homelander hit with heat vision.", Log);
        // 1.5 s after the shot the flight must have ended with no lift left.
        level.Run(1.5f);
        Assert.False(flight.IsActive);
        Assert.Equal(0f, flight.Lift);
    }

    [Fact]
    public void ARoofLowersThePeakAndTheFlightStillHovers()
    {
        var (level, vision) = Spawn();
        var flight = Field<HomelanderFlight>(vision, "flight");
        var body = Field<Transform>(vision, "body");
        var roof = new GameObject("Roof").AddComponent<BoxCollider>();
        roof.size = new Vector3(20f, 0.2f, 20f);
        // Subtracting the current lift places the roof relative to the grounded body. Its centre
        // is 1.3 above the scaled 1.91 height and its 0.2 thickness puts the underside 0.1 lower.
        // Lift then peaks between 1.03 and 1.085 instead of above 1.5 in the open.
        roof.transform.position = new Vector3(0f, body.position.y - flight.Lift + 1.91f * body.lossyScale.y + 1.3f, 0f);
        flight.Stop();
        float highest = 0f;
        var hovered = false;
        level.Run(1.6f, _ =>
        {
            highest = Mathf.Max(highest, flight.Lift);
            // CanFire becoming true on any frame shows the enemy still reached a hover under the
            // roof.
            hovered |= flight.CanFire;
        });
        Assert.True(hovered);
        Assert.InRange(highest, 1.03f, 1.085f);
    }

    [Fact]
    public void AWallAfterTheAimLocksBlocksTheBeamAndTheGroundedMissDashesSideways()
    {
        var (level, vision) = Spawn(player: GroundRange);
        BoxCollider wall = null;
        level.Run(2.5f, _ =>
        {
            // The wall is built once, on the first frame that has a locked aim, so it tests a
            // blocked beam rather than a blocked lock.
            if (wall || !Field<Vector3?>(vision, "lockedTarget").HasValue) return;
            wall = new GameObject("Wall").AddComponent<BoxCollider>();
            // At z 5 the wall stands between the enemy at z 6 and the player at z 3.5, spanning
            // heights 0 to 3.
            wall.transform.position = new Vector3(0f, 1.5f, 5f);
            wall.size = new Vector3(1f, 3f, 0.2f);
        });
        Assert.True(wall);
        Assert.Equal(100, level.Player.playerHealth.health);
        Assert.Contains("Homelander missed with heat vision.", Log);
        Assert.Contains("Homelander started an aerial dash.", Log);
        // The dash may go either way along x, so only its size is checked: 3 to 3.3 m.
        Assert.InRange(System.Math.Abs(vision.transform.position.x), 3f, 3.3f);
    }

    [Fact]
    public void APlayerWithinReachIsPunchedAndPushed()
    {
        // The player stands 1.2 m from the enemy at z 6.
        var (level, _) = Spawn(player: new Vector3(0f, 0f, 4.8f));
        level.Run(0.8f);
        Assert.Equal(75, level.Player.playerHealth.health);
        // A punch takes 25 health and pushes the player away from the enemy, to lower z.
        Assert.True(level.Player.transform.position.z < 4.6f);
        Assert.Contains("Homelander hit with a punch.", Log);
    }

    [Fact]
    public void StunOrALevelNotRunningInterruptsCombat()
    {
        var (level, vision) = Spawn();
        var flight = Field<HomelanderFlight>(vision, "flight");
        var motor = level.Enemies[0].GetComponentInChildren<EnemyRigidbody>();
        level.Run(0.6f);
        Assert.True(flight.IsActive);
        vision.GetComponent<Enemy>().stunTimer = 5f;
        // One frame of stun is enough for the motor to follow the enemy's own transform again.
        level.Run(Level.Frame);
        Assert.Equal(vision.transform, motor.followTarget);
        vision.GetComponent<Enemy>().stunTimer = 0f;
        // A state other than the running one must keep charge at zero and deal no damage for 3 s.
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        level.Run(3f);
        Assert.Equal(0f, Field<float>(vision, "charge"));
        Assert.Equal(100, level.Player.playerHealth.health);
    }

    [Fact]
    public void ThePerformanceTurnsTheEyesToTheFocusCrouchesOnCompressionAndResets()
    {
        var (level, vision) = Spawn(player: GroundRange);
        level.Run(0.6f);
        var eyes = Field<Transform[]>(vision, "eyes");
        var aim = level.Player.PlayerVisionTarget.VisionTransform.position;
        Assert.True(Field<float>(vision, "charge") > 0f);
        // A dot above 0.998 keeps each eye's forward within about 3.6 degrees of the player's
        // vision target.
        foreach (var eye in eyes) Assert.True(Vector3.Dot(eye.forward, (aim - eye.position).normalized) > 0.998f);

        // Ticking the performance directly with the last argument at 1 must drop the first eye
        // more than 0.1 below its rest height of 1.62.
        Field<CharacterPerformance>(vision, "performance").Tick(0.5f, null, 0f, false, 0f, 0f, 0f, 0f, 0f, 1f);
        Assert.True(eyes[0].localPosition.y < 1.62f - 0.1f, $"eye at {eyes[0].localPosition}");
        // Deactivating the enemy must reset the eye to its rest position and rotation.
        vision.gameObject.SetActive(false);
        AssertNear(new Vector3(-0.035f, 1.62f, 0.12f), eyes[0].localPosition);
        AssertNear(Vector3.forward, eyes[0].localRotation * Vector3.forward);
    }

    [Fact]
    public void TheOtherClientRendersTheMastersStateAndEasesBackWhenItGoesStale()
    {
        var (level, _) = Spawn(coop: true);
        // Enemies[1] is the copy on the other client, which only renders what the master sends.
        var remote = level.Enemies[1].GetComponentInChildren<HeatVision>();
        var body = Field<Transform>(remote, "body");
        var sound = Field<AudioSource>(remote, "chargeSound");
        var beams = remote.GetComponentsInChildren<LineRenderer>(true);
        bool glowed = false, beamed = false, sounded = false;
        // The flags accumulate over all frames, so each effect needs to show at least once.
        level.Run(2.3f, _ =>
        {
            glowed |= remote.GetComponentsInChildren<MeshRenderer>(true).Any(eye => eye.enabled);
            beamed |= beams.All(beam => beam.enabled);
            sounded |= sound.isPlaying;
        });
        Assert.True(glowed && beamed && sounded, $"glow {glowed}, beams {beamed}, sound {sounded}");
        // Still 65: the rendered copy deals no second hit.
        Assert.Equal(65, level.Player.playerHealth.health);

        level.Run(0.3f);
        Assert.True(body.position.y > 1f, $"remote model at {body.position}");
        // Disabling the master's enemy stops its updates. The remote model must stay up 0.4 s
        // later, but be back near the ground after another 0.5 s.
        level.Enemies[0].gameObject.SetActive(false);
        level.Run(0.4f);
        Assert.True(body.position.y > 1f, "a fresh update was dropped");
        level.Run(0.5f);
        Assert.InRange(body.position.y, 0f, 0.05f);
        Assert.False(sound.isPlaying);
    }

    [Fact]
    public void OnlyTheMastersUpdateIsAccepted()
    {
        var (level, _) = Spawn(coop: true);
        level.Run(0.2f);
        var remote = level.Enemies[1].GetComponentInChildren<HeatVision>();
        var rpc = typeof(HeatVision).GetMethod("HomelanderVisualStateRPC", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // 9 is a flash value that the remote copy would not otherwise hold, so it shows whether
        // the update was applied; the sender goes in the message info.
        object[] State(Photon.Realtime.Player sender) => new object[] { Quaternion.identity, Vector3.zero, Vector3.zero, 9f, false, Vector3.zero, Vector3.zero, Vector3.zero, new PhotonMessageInfo(sender) };
        PhotonNetwork.LocalPlayer = level.Second;
        // An update from a sender other than the master must be ignored.
        rpc.Invoke(remote, State(level.Second));
        Assert.NotEqual(9f, Field<float>(remote, "remoteFlash"));
        rpc.Invoke(remote, State(level.Master));
        Assert.Equal(9f, Field<float>(remote, "remoteFlash"));
        // The local player is static, so it is restored for the tests that follow.
        PhotonNetwork.LocalPlayer = level.Master;
    }

    [Fact]
    public void TheChargeSoundLastsTheChargeRisesInPitchAndFades()
    {
        var (_, vision) = Spawn();
        var clip = Field<AudioSource>(vision, "chargeSound").clip;
        // 22050 samples per second for 1.2 s gives 26460 samples.
        Assert.Equal((22050, 26460, 1.2f), (clip.frequency, clip.samples, clip.length));
        var data = new float[clip.samples];
        clip.GetData(data, 0);
        float Loudest(int from, int count) => data.Skip(from).Take(count).Max(System.Math.Abs);
        // Counts sign changes over 4410 samples, 0.2 s, as a measure of pitch.
        int Crossings(int from) => Enumerable.Range(from, 4410).Count(i => data[i] < 0f != data[i + 1] < 0f);
        // The first and last 50 samples stay below 0.01, so the sound fades in and out, while the
        // middle stretch passes 0.2.
        Assert.True(Loudest(0, 50) < 0.01f && Loudest(data.Length - 50, 50) < 0.01f && Loudest(13000, 2000) > 0.2f);
        // More than twice as many crossings near 0.82 s as near 0.15 s shows the pitch rising.
        Assert.True(Crossings(18000) > 2 * Crossings(3300), $"{Crossings(3300)} then {Crossings(18000)}");
    }
}
