/*
 * Loads a character model from an embedded asset bundle and drives a monster's combat on the
 * master client: picking a target, charging and firing two eye beams, punching, dashing sideways
 * and taking off or landing through a flight helper. Other clients receive a throttled RPC of pose
 * and effect state and render it with smoothing. HeatVision builds its HomelanderDash and
 * HomelanderFlight in Start. Each LateUpdate then either runs TickCombat followed by
 * SendVisualState (master) or RenderRemote (everyone else). HomelanderDash moves the nav agent
 * along an eased sideways path and raises the rigidbody through a temporary follow target. Create
 * instantiates the prefab cached by Load, so Load has to run first.
 */
using HarmonyLib;
using Photon.Pun;
using System.IO;
using UnityEngine;

namespace RepoHomelander;

internal static class CharacterModel
{
	private static GameObject prefab;

	internal static void Load()
	{
		// The bundle is unloaded with false in the finally block, which keeps the loaded prefab
		// alive. DontUnloadUnusedAsset stops an unused-asset sweep from dropping it, since nothing
		// in a scene references it between spawns.
		using (Stream resource = typeof(CharacterModel).Assembly.GetManifestResourceStream("RepoHomelander.Model"))
		{
			if (resource == null) throw new InvalidDataException("Missing embedded Homelander asset bundle");
			AssetBundle bundle = AssetBundle.LoadFromStream(resource);
			if (!bundle) throw new InvalidDataException("Failed to load the Homelander asset bundle");
			try
			{
				prefab = bundle.LoadAsset<GameObject>("Assets/Homelander/Preview/Homelander.prefab");
				// Start looks up both eye anchors by name and reads their MeshRenderer, so a
				// prefab without them is rejected here instead of failing at spawn.
				if (!prefab || !prefab.transform.Find("Left eye") || !prefab.transform.Find("Right eye")) throw new InvalidDataException("Homelander prefab is missing eye anchors");
				prefab.hideFlags |= HideFlags.DontUnloadUnusedAsset;
			}
			finally { bundle.Unload(false); }
		}
	}

	internal static Transform Create(Transform parent) => Object.Instantiate(prefab, parent, false).transform;
}

internal sealed class HeatVision : MonoBehaviour
{
	private const float Range = 12f;
	private const float ChargeSeconds = 1.2f;
	/// <summary>
	/// ChargeSeconds minus this gives the 0.95 s before the aim locks.
	/// </summary>
	private const float AimLockSeconds = 0.25f;
	/// <summary>
	/// Dot-product threshold of the facing cone, about 75.5 degrees either side.
	/// </summary>
	private const float FacingCone = 0.25f;
	private const float FlashSeconds = 0.22f;
	private const float CooldownSeconds = 4f;
	private const int BeamDamage = 35;
	private const float PunchRange = 1.65f;
	private const float PunchWindup = 0.48f;
	private const float PunchRecovery = 0.5f;
	private const int PunchDamage = 25;
	/// <summary>
	/// Reads PlayerAvatar's private isDisabled field through a Harmony field reference.
	/// </summary>
	private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

	private Enemy enemy;
	private EnemyNavMeshAgent navigation;
	private HomelanderDash dash;
	private HomelanderFlight flight;
	private Transform body;
	private Vector3 restPosition;
	private CharacterPerformance performance;
	private Transform[] eyes;
	private MeshRenderer[] eyeMeshes;
	private LineRenderer[] beams;
	/// <summary>
	/// Fire writes these on the master and the RPC writes them on other clients. DrawEffects reads
	/// them to draw the beams.
	/// </summary>
	private readonly Vector3[] beamEnds = new Vector3[2];
	private Material rays;
	private AudioSource chargeSound;
	private AudioClip chargeClip;
	private readonly Color charged = new Color(1f, 0.045f, 0.04f);
	private readonly MaterialPropertyBlock glow = new MaterialPropertyBlock();
	/// <summary>
	/// Once set, the shot no longer tracks the player, and charging continues even without line of
	/// sight.
	/// </summary>
	private Vector3? lockedTarget;
	private PlayerAvatar attackTarget;
	private Vector3 shotFocus;
	private float charge;
	private float flash;
	private float cooldown;
	private float punchTime;
	private Vector3 punchDirection;
	/// <summary>
	/// Stores where a grounded shot missed, so the dash starts only after the flash ends.
	/// </summary>
	private Vector3? dashAfterFlash;
	private const float VisualInterval = 0.1f;
	private const float VisualTimeout = 0.5f;
	private PhotonView visualView;
	private Vector3? visualFocus;
	private float nextVisualUpdate;
	private bool sentFlash;
	private Quaternion remoteRotation;
	private Vector3 remoteMotion;
	private Vector3 smoothedMotion;
	private Vector3 remoteAnimation;
	private Vector3? remoteFocus;
	private float remoteFlash;
	/// <summary>
	/// Negative infinity makes the age infinite, so state counts as stale until the first RPC
	/// arrives.
	/// </summary>
	private float remoteReceivedAt = float.NegativeInfinity;

	private void Start()
	{
		enemy = GetComponent<Enemy>();
		visualView = GetComponent<PhotonView>();
		// Refreshes Photon's cached RPC component list so this added component's RPC method can be
		// found.
		visualView.RefreshRpcMonoBehaviourCache();
		navigation = GetComponent<EnemyNavMeshAgent>();
		EnemyRigidbody motor = GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true);
		dash = new HomelanderDash(navigation, motor);
		// Collected before the model is created, so only the original visuals are hidden.
		Renderer[] originalRenderers = GetComponentsInChildren<Renderer>(true);
		body = CharacterModel.Create(transform);
		// PoseModel rebuilds the body position from this every frame, so lifts never accumulate.
		restPosition = body.localPosition;
		flight = new HomelanderFlight(navigation, motor, body);
		performance = new CharacterPerformance(body, GetInstanceID());
		foreach (Renderer renderer in originalRenderers) renderer.forceRenderingOff = true;
		eyes = new[] { body.Find("Left eye"), body.Find("Right eye") };
		eyeMeshes = new[] { eyes[0].GetComponent<MeshRenderer>(), eyes[1].GetComponent<MeshRenderer>() };
		// One material is shared by both beams and destroyed in OnDestroy.
		rays = new Material(Shader.Find("Sprites/Default")) { color = charged };
		beams = new LineRenderer[2];
		for (int i = 0; i < beams.Length; i++)
		{
			LineRenderer beam = eyes[i].gameObject.AddComponent<LineRenderer>();
			beam.sharedMaterial = rays;
			beam.useWorldSpace = true;
			beam.positionCount = 2;
			beam.startWidth = 0.036f;
			beam.endWidth = 0.018f;
			beam.enabled = false;
			beams[i] = beam;
		}
		chargeClip = CreateChargeClip();
		chargeSound = body.gameObject.AddComponent<AudioSource>();
		chargeSound.playOnAwake = false;
		chargeSound.spatialBlend = 1f;
		chargeSound.minDistance = 2f;
		chargeSound.maxDistance = 16f;
		chargeSound.rolloffMode = AudioRolloffMode.Linear;
		chargeSound.dopplerLevel = 0f;
		chargeSound.volume = 0.6f;
		chargeSound.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
		chargeSound.clip = chargeClip;
	}

	private void LateUpdate()
	{
		float dt = Time.deltaTime;
		if (SemiFunc.IsNotMasterClient())
		{
			RenderRemote(dt);
			return;
		}
		visualFocus = null;
		TickCombat(dt);
		SendVisualState();
	}

	private void TickCombat(float dt)
	{
		// Timers run down before the gating check, so the cooldown keeps expiring while combat is
		// interrupted.
		cooldown = Mathf.Max(0f, cooldown - dt);
		flash = Mathf.Max(0f, flash - dt);
		if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main || enemy.IsStunned() || enemy.CurrentState == EnemyState.Despawn || enemy.CurrentState == EnemyState.LookUnderStart)
		{
			InterruptCombat(dt);
			return;
		}
		Vector3 origin = (eyes[0].position + eyes[1].position) * 0.5f;
		// Single player always targets the local player. In multiplayer, retargeting happens only
		// when idle (no charge, punch, flash, dash or pending dash), and the previous target is
		// kept if none is found.
		if (!SemiFunc.IsMultiplayer()) attackTarget = SemiFunc.PlayerGetLocal();
		else if (charge == 0f && punchTime == 0f && flash == 0f && !dash.IsActive && !dashAfterFlash.HasValue) attackTarget = FindCoopTarget(origin) ?? attackTarget;
		PlayerAvatar player = attackTarget;
		if (!CanTarget(player))
		{
			InterruptCombat(dt);
			return;
		}
		Vector3 aim = AimPoint(player);
		Vector3 toPlayer = Vector3.ProjectOnPlane(aim - origin, Vector3.up);
		// The vision raycast runs only while charging or when the target lies inside the 0.25 dot
		// cone of the facing. That facing is the body while flying and the root transform
		// otherwise.
		bool visible = (charge > 0f || Vector3.Dot(flight.IsActive ? body.forward : transform.forward, toPlayer.normalized) > FacingCone) && SemiFunc.PlayerVisionCheckPosition(origin, aim, Range, player);
		flight.Tick(dt, visible);
		// During the flash the pose holds on the shot point and nothing else runs.
		if (flash > 0f)
		{
			Animate(dt, shotFocus);
			return;
		}
		if (dashAfterFlash.HasValue)
		{
			// The pending dash is cleared whether or not TryStart accepts it.
			dash.TryStart(dashAfterFlash.Value);
			dashAfterFlash = null;
		}
		if (dash.IsActive)
		{
			body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(dash.Direction), 460f * dt);
			dash.Tick(dt);
			Animate(dt, null);
			return;
		}
		if (punchTime > 0f)
		{
			float previousPunchTime = punchTime;
			punchTime = Mathf.Max(0f, punchTime - dt);
			navigation.Stop(0.1f);
			// The hit lands once, on the frame punchTime crosses PunchRecovery. Starting from
			// 0.98, that happens after the 0.48 s windup. It also needs the target visible, within
			// 1.65 m horizontally and within about 41 degrees (dot 0.75) of the direction locked
			// at the start.
			if (previousPunchTime > PunchRecovery && punchTime <= PunchRecovery && visible && toPlayer.sqrMagnitude <= PunchRange * PunchRange && Vector3.Dot(punchDirection, toPlayer.normalized) > 0.75f)
			{
				player.playerHealth.HurtOther(PunchDamage, player.transform.position, false);
				player.ForceImpulse(punchDirection * 3.2f + Vector3.up * 0.45f);
				Plugin.RecordPunch();
			}
			Animate(dt, origin + punchDirection * 3f);
			return;
		}
		// Faces the locked shot point, else the visible player, else the root's forward.
		Vector3? heading = lockedTarget ?? (visible ? aim : null);
		Vector3 desired = heading.HasValue ? Vector3.ProjectOnPlane(heading.Value - origin, Vector3.up) : transform.forward;
		if (desired.sqrMagnitude > 0.001f) body.rotation = Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(desired), 270f * dt);
		// Takes off only when the horizontal distance is between 3.25 m (sqrt 10.5625) and 10 m
		// (sqrt 100), with cooldown over and no charge.
		if (!flight.IsActive && visible && cooldown == 0f && charge == 0f && toPlayer.sqrMagnitude >= 10.5625f && toPlayer.sqrMagnitude <= 100f) flight.TryStart();
		if (flight.IsActive && !flight.CanFire)
		{
			CancelCharge();
			Animate(dt, heading);
			return;
		}
		// A punch starts only on the ground, without a charge, within 1.65 m and with the body
		// facing within about 20 degrees (dot 0.94).
		if (!flight.IsActive && charge == 0f && visible && toPlayer.sqrMagnitude <= PunchRange * PunchRange && Vector3.Dot(body.forward, toPlayer.normalized) > 0.94f)
		{
			punchDirection = body.forward;
			punchTime = PunchWindup + PunchRecovery;
			navigation.Stop(0.1f);
			Animate(dt, aim);
			return;
		}
		// A locked charge always continues. A new charge needs cooldown over, line of sight and
		// either an existing charge or the 20-degree facing.
		if (lockedTarget.HasValue || (cooldown == 0f && visible && (charge > 0f || Vector3.Dot(body.forward, toPlayer.normalized) > 0.94f)))
		{
			if (charge == 0f) chargeSound.Play();
			navigation.Stop(0.1f);
			if (lockedTarget.HasValue) charge += dt;
			else
			{
				// The charge is clamped at 0.95 s, where the aim locks. It then grows to 1.2 s, so
				// the last 0.25 s fire at a frozen point.
				charge = Mathf.Min(ChargeSeconds - AimLockSeconds, charge + dt);
				if (charge >= ChargeSeconds - AimLockSeconds) lockedTarget = aim;
			}
		}
		else CancelCharge();
		if (charge >= ChargeSeconds && lockedTarget.HasValue)
		{
			// shotFocus is copied before CancelCharge clears lockedTarget.
			shotFocus = lockedTarget.Value;
			CancelCharge();
			flash = FlashSeconds;
			cooldown = CooldownSeconds;
			// Posed at full intensity because CancelCharge has already zeroed charge.
			Pose(dt, shotFocus, 1f);
			bool hit = Fire(player, shotFocus);
			// An airborne shot ends the flight. A grounded miss schedules a dash away from the
			// miss. A grounded hit does neither.
			if (flight.CanFire) flight.Land();
			else if (!hit) dashAfterFlash = shotFocus;
			// Drawn after Fire so the beams use this shot's end points.
			DrawEffects();
		}
		else Animate(dt, heading);
	}

	private void InterruptCombat(float dt)
	{
		CancelCharge();
		attackTarget = null;
		flash = 0f;
		punchTime = 0f;
		dashAfterFlash = null;
		dash.Stop();
		flight.Land();
		// The motor is released only when stunned. The cooldown is left running.
		if (enemy.IsStunned()) flight.ReleaseMotor();
		flight.Tick(dt, false);
		Animate(dt, null);
	}

	/// <summary>
	/// Returns the closest player by full 3D distance within Range who is inside the facing cone
	/// and passes the vision check, or null if none qualifies.
	/// </summary>
	private PlayerAvatar FindCoopTarget(Vector3 origin)
	{
		PlayerAvatar selected = null;
		float selectedDistanceSqr = Range * Range;
		Vector3 facing = flight.IsActive ? body.forward : transform.forward;
		foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
		{
			if (!CanTarget(player)) continue;
			Vector3 aim = AimPoint(player);
			Vector3 delta = aim - origin;
			Vector3 direction = Vector3.ProjectOnPlane(delta, Vector3.up);
			if (delta.sqrMagnitude < selectedDistanceSqr && Vector3.Dot(facing, direction.normalized) > FacingCone && SemiFunc.PlayerVisionCheckPosition(origin, aim, Range, player))
			{
				selected = player;
				selectedDistanceSqr = delta.sqrMagnitude;
			}
		}
		return selected;
	}

	private static bool CanTarget(PlayerAvatar player) => player && player.playerHealth && !PlayerDisabled(player);

	private static Vector3 AimPoint(PlayerAvatar player)
	{
		// Multiplayer prefers the player's vision transform, then the face eye transform, then 0.8
		// m above the avatar root.
		if (SemiFunc.IsMultiplayer() && player.PlayerVisionTarget && player.PlayerVisionTarget.VisionTransform) return player.PlayerVisionTarget.VisionTransform.position;
		Transform eye = SemiFunc.PlayerGetFaceEyeTransform(player);
		return eye ? eye.position : player.transform.position + Vector3.up * 0.8f;
	}

	/// <summary>
	/// Each eye casts a Range-long ray toward the aim point against vision-obstruction layers, and
	/// its beam ends at the hit or at full length. A hit counts if the collider maps to the target
	/// through PlayerAvatar, PlayerController or PlayerTumble. Damage is applied once even when
	/// both eyes hit.
	/// </summary>
	private bool Fire(PlayerAvatar player, Vector3 aim)
	{
		bool hit = false;
		LayerMask blockers = SemiFunc.LayerMaskGetVisionObstruct();
		for (int i = 0; i < eyes.Length; i++)
		{
			Vector3 start = eyes[i].position;
			Vector3 direction = (aim - start).normalized;
			beamEnds[i] = start + direction * Range;
			if (Physics.Raycast(start, direction, out RaycastHit block, Range, blockers, QueryTriggerInteraction.Ignore))
			{
				beamEnds[i] = block.point;
				PlayerAvatar target = block.transform.GetComponentInParent<PlayerAvatar>();
				if (!target) { PlayerController controller = block.transform.GetComponentInParent<PlayerController>(); if (controller != null) target = controller.playerAvatarScript; }
				if (!target) { PlayerTumble tumble = block.transform.GetComponentInParent<PlayerTumble>(); if (tumble != null) target = tumble.playerAvatar; }
				hit |= target == player;
			}
		}
		if (hit) player.playerHealth.HurtOther(BeamDamage, player.transform.position, false);
		Plugin.RecordHeatVision(hit);
		return hit;
	}

	private void Animate(float dt, Vector3? focus)
	{
		Pose(dt, focus, charge / ChargeSeconds);
		DrawEffects();
	}

	private void Pose(float dt, Vector3? focus, float intensity)
	{
		visualFocus = focus;
		PoseModel(dt, focus, intensity, flash > 0f, punchTime, dash.Lift, flight.Lift, flight.VerticalSpeed, flight.Compression);
	}

	private void PoseModel(float dt, Vector3? focus, float intensity, bool flashing, float punch, float dashLift, float flightLift, float verticalSpeed, float compression)
	{
		// punchWindup eases from 0 to 1 as punch falls from 0.98 to 0.5, then eases back to 0 with
		// punch/0.5. punchRecovery is 0 during windup, 1 at 0.5 and 0 from 0.1 down. For example,
		// punch 0.3 gives (0.6 - 0.2) / 0.8 = 0.5.
		float punchWindup = punch > PunchRecovery ? Mathf.SmoothStep(0f, 1f, 1f - (punch - PunchRecovery) / PunchWindup) : Mathf.SmoothStep(0f, 1f, punch / PunchRecovery);
		float punchRecovery = punch <= PunchRecovery ? Mathf.SmoothStep(0f, 1f, (punch / PunchRecovery - 0.2f) / 0.8f) : 0f;
		body.position = transform.TransformPoint(restPosition) + Vector3.up * (dashLift + flightLift);
		// Flight lift is normalised against 0.55 and eased into a 0 to 1 blend.
		performance.Tick(dt, focus, intensity, flashing, punchWindup, punchRecovery, dashLift, Mathf.SmoothStep(0f, 1f, flightLift / 0.55f), verticalSpeed, compression);
	}

	private void DrawEffects() => DrawEffects(charge / ChargeSeconds, flash > 0f);

	private void DrawEffects(float chargeIntensity, bool flashing)
	{
		// A flash forces full glow regardless of charge.
		float intensity = flashing ? 1f : chargeIntensity;
		for (int i = 0; i < eyes.Length; i++)
		{
			// The eye mesh stays hidden until glow exceeds 2 percent.
			eyeMeshes[i].enabled = intensity > 0.02f;
			glow.SetColor("_Color", charged * intensity);
			glow.SetColor("_EmissionColor", charged * (intensity * 2f));
			eyeMeshes[i].SetPropertyBlock(glow);
			beams[i].enabled = flashing;
			if (beams[i].enabled)
			{
				beams[i].SetPosition(0, eyes[i].position);
				beams[i].SetPosition(1, beamEnds[i]);
			}
		}
	}

	private void CancelCharge()
	{
		// Stopping only when a charge was active makes repeated calls harmless.
		if (charge > 0f) chargeSound.Stop();
		charge = 0f;
		lockedTarget = null;
	}

	/// <summary>
	/// Produces 1.2 s at 22050 Hz, which is 26460 mono samples. The pitch sweeps quadratically from
	/// 155 to 600 Hz, with phase accumulated so the sweep stays continuous. The sound fades in over
	/// the first 10 percent and out over the last 4 percent. Amplitude rises from 0.25 to 1, and a
	/// second harmonic is added, for a peak of 0.5.
	/// </summary>
	private static AudioClip CreateChargeClip()
	{
		const int Rate = 22050;
		float[] samples = new float[Mathf.RoundToInt(Rate * ChargeSeconds)];
		float phase = 0f;
		for (int i = 0; i < samples.Length; i++)
		{
			float progress = (float)i / samples.Length;
			phase += Mathf.PI * 2f * Mathf.Lerp(155f, 600f, progress * progress) / Rate;
			float envelope = Mathf.SmoothStep(0f, 1f, progress * 10f) * Mathf.SmoothStep(0f, 1f, (1f - progress) * 25f);
			samples[i] = envelope * (0.25f + 0.75f * progress) * (0.38f * Mathf.Sin(phase) + 0.12f * Mathf.Sin(phase * 2f));
		}
		AudioClip clip = AudioClip.Create("Homelander heat vision charge", samples.Length, 1, Rate, false);
		clip.SetData(samples, 0);
		return clip;
	}

	private void OnDisable()
	{
		// Null checks cover a disable that happens before Start has run.
		if (body) body.localPosition = restPosition;
		performance?.ResetMotion();
		CancelCharge();
		flash = 0f;
		punchTime = 0f;
		attackTarget = null;
		dashAfterFlash = null;
		dash?.Stop();
		flight?.Stop();
		ResetRemote();
		if (eyeMeshes != null) foreach (MeshRenderer mesh in eyeMeshes) mesh.enabled = false;
		if (beams != null) foreach (LineRenderer beam in beams) beam.enabled = false;
	}

	private void OnDestroy()
	{
		// The material and clip were created at runtime, so they are destroyed explicitly.
		if (rays) Destroy(rays);
		if (chargeClip) Destroy(chargeClip);
	}

	private void SendVisualState()
	{
		// Only the master in a room with a valid view sends.
		if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !visualView || visualView.ViewID == 0) return;
		bool flashing = flash > 0f;
		// Sends at most every 0.1 s of unscaled time, but immediately whenever the flash starts or
		// stops.
		if (flashing == sentFlash && Time.unscaledTime < nextVisualUpdate) return;
		nextVisualUpdate = Time.unscaledTime + VisualInterval;
		sentFlash = flashing;
		// Dash lift, flight lift and vertical speed travel in one Vector3. Charge fraction,
		// punchTime and compression travel in another. The nullable focus is sent as a flag plus a
		// vector.
		visualView.RPC("HomelanderVisualStateRPC", RpcTarget.Others, body.rotation, new Vector3(dash.Lift, flight.Lift, flight.VerticalSpeed), new Vector3(charge / ChargeSeconds, punchTime, flight.Compression), flash, visualFocus.HasValue, visualFocus ?? default, beamEnds[0], beamEnds[1]);
	}

	[PunRPC]
	private void HomelanderVisualStateRPC(Quaternion rotation, Vector3 motion, Vector3 animation, float flashLeft, bool hasFocus, Vector3 focus, Vector3 leftBeamEnd, Vector3 rightBeamEnd, PhotonMessageInfo info)
	{
		// Only non-master clients accept updates, and only from the current master client.
		if (!isActiveAndEnabled || !SemiFunc.IsNotMasterClient() || info.Sender != PhotonNetwork.MasterClient) return;
		// After a gap longer than 0.5 s, motion snaps to the new values instead of blending from
		// stale ones.
		if (Time.unscaledTime - remoteReceivedAt > VisualTimeout) smoothedMotion = motion;
		remoteReceivedAt = Time.unscaledTime;
		remoteRotation = rotation;
		remoteMotion = motion;
		remoteAnimation = animation;
		remoteFlash = flashLeft;
		remoteFocus = hasFocus ? focus : null;
		beamEnds[0] = leftBeamEnd;
		beamEnds[1] = rightBeamEnd;
	}

	private void RenderRemote(float dt)
	{
		float age = Time.unscaledTime - remoteReceivedAt;
		bool fresh = age < VisualTimeout;
		// Frame-rate independent smoothing: at 60 fps, t = 1 - e^-0.3, about 0.26 per frame.
		float t = 1f - Mathf.Exp(-18f * dt);
		smoothedMotion = Vector3.Lerp(smoothedMotion, fresh ? remoteMotion : Vector3.zero, t);
		// When stale, motion eases to zero and rotation eases back to the root transform.
		body.rotation = Quaternion.Slerp(body.rotation, fresh ? remoteRotation : transform.rotation, t);
		float chargeIntensity = fresh ? remoteAnimation.x : 0f;
		// The flash plays while its remaining time exceeds the packet age. For example, 0.22 s
		// received 0.1 s ago still shows.
		bool flashing = remoteFlash > age;
		// The punch timer is extrapolated by subtracting the packet's age.
		float punch = fresh ? Mathf.Max(0f, remoteAnimation.y - age) : 0f;
		if (chargeIntensity > 0f && !chargeSound.isPlaying)
		{
			// Starts the sound at an offset matching the charge. Intensity 0.5 starts at 0.6 s,
			// clamped just below the clip end.
			chargeSound.time = Mathf.Min(chargeClip.length - 0.01f, chargeIntensity * ChargeSeconds);
			chargeSound.Play();
		}
		else if (chargeIntensity == 0f && chargeSound.isPlaying) chargeSound.Stop();
		PoseModel(dt, fresh ? remoteFocus : null, chargeIntensity, flashing, punch, smoothedMotion.x, smoothedMotion.y, smoothedMotion.z, fresh ? remoteAnimation.z : 0f);
		DrawEffects(chargeIntensity, flashing);
	}

	private void ResetRemote()
	{
		remoteReceivedAt = float.NegativeInfinity;
		smoothedMotion = Vector3.zero;
		nextVisualUpdate = 0f;
		if (chargeSound) chargeSound.Stop();
	}
}

internal sealed class HomelanderDash
{
	private const float Distance = 3.5f;
	private const float Duration = 0.65f;
	private const float Height = 0.55f;
	private const float ClearanceRadius = 0.38f;

	private readonly EnemyNavMeshAgent navigation;
	private readonly UnityEngine.AI.NavMeshAgent agent;
	private readonly EnemyRigidbody motor;
	private Transform originalFollowTarget;
	private Transform liftedFollowTarget;
	private float elapsed;

	internal Vector3 Direction { get; private set; }
	internal float Lift { get; private set; }
	/// <summary>
	/// Active while the original follow target is stored.
	/// </summary>
	internal bool IsActive => originalFollowTarget;

	internal HomelanderDash(EnemyNavMeshAgent navigation, EnemyRigidbody motor)
	{
		this.navigation = navigation;
		this.motor = motor;
		agent = navigation.GetComponent<UnityEngine.AI.NavMeshAgent>();
	}

	internal void TryStart(Vector3 oldAim)
	{
		// Needs an enabled agent on the nav mesh and a motor with a follow target.
		if (!agent.enabled || !agent.isOnNavMesh || !motor || !motor.followTarget) return;
		Vector3 start = agent.nextPosition;
		Vector3 toward = Vector3.ProjectOnPlane(oldAim - start, Vector3.up).normalized;
		// A miss straight above or below gives no horizontal direction, so no dash starts.
		if (toward.sqrMagnitude < 0.5f) return;
		// Picks a random side 65 degrees off the miss direction and tries the mirror side if that
		// path is blocked.
		float angle = Random.value < 0.5f ? -65f : 65f;
		Vector3 sideways = Quaternion.AngleAxis(angle, Vector3.up) * toward;
		if (!Clear(start, sideways, Distance))
		{
			sideways = Quaternion.AngleAxis(-angle, Vector3.up) * toward;
			if (!Clear(start, sideways, Distance)) return;
		}
		Direction = sideways;
		elapsed = 0f;
		originalFollowTarget = motor.followTarget;
		// The lifted follow target is created once and reused by later dashes.
		if (!liftedFollowTarget) liftedFollowTarget = new GameObject("Homelander dash follow target").transform;
		liftedFollowTarget.SetParent(originalFollowTarget, false);
		motor.followTarget = liftedFollowTarget;
		navigation.Stop(0.1f);
		Plugin.RecordDash();
	}

	internal void Tick(float dt)
	{
		if (!agent.enabled || !agent.isOnNavMesh)
		{
			Stop();
			return;
		}
		// Each tick moves by the difference between two eased distances, so the total is exactly
		// 3.5 m over 0.65 s. At half time, 1.75 m has been covered.
		float travelled = Mathf.SmoothStep(0f, Distance, elapsed / Duration);
		elapsed = Mathf.Min(Duration, elapsed + dt);
		float step = Mathf.SmoothStep(0f, Distance, elapsed / Duration) - travelled;
		// The dash ends as soon as the next step is blocked or the move fails.
		if (step > 0.0001f && (!Clear(agent.nextPosition, Direction, step) || !navigation.Move(Direction * step)))
		{
			Stop();
			return;
		}
		// A sine arc: zero at both ends and 0.55 m at the midpoint.
		Lift = Height * Mathf.Sin(Mathf.PI * elapsed / Duration);
		liftedFollowTarget.position = originalFollowTarget.position + Vector3.up * Lift;
		navigation.Stop(0.1f);
		// Overrides are renewed every tick for 0.1 s, so they lapse shortly after the dash stops.
		motor.OverrideFollowPosition(0.1f, 9f, 38f);
		motor.OverrideFollowPositionGravityDisable(0.1f);
		motor.WarpDisable(0.1f);
		if (elapsed >= Duration) Stop();
	}

	internal void Stop()
	{
		// Restoring the follow target makes repeated Stop calls harmless.
		if (motor && originalFollowTarget) motor.followTarget = originalFollowTarget;
		originalFollowTarget = null;
		Lift = 0f;
	}

	private bool Clear(Vector3 start, Vector3 direction, float distance)
	{
		Vector3 lowerSphere = start + Vector3.up * 0.5f;
		Vector3 upperSphere = start + Vector3.up * 1.89f;
		LayerMask obstruction = SemiFunc.LayerMaskGetVisionObstruct();
		// Fails if the nav mesh path to the end point is blocked, or if a capsule of radius 0.38
		// spanning 0.5 to 1.89 m above the start hits an obstruction along the way.
		return !agent.Raycast(start + direction * distance, out _) && !Physics.CapsuleCast(lowerSphere, upperSphere, ClearanceRadius, direction, distance, obstruction, QueryTriggerInteraction.Ignore);
	}
}
