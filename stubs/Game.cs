/*
 * Stand-in for the game's own classes that the plug-in uses, in the global namespace as in the
 * game: the enemy director and enemy components, the player, the level and the managers. Plain
 * versions of what the game does with them; the game is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public sealed class PrefabRef
{
    public PrefabRef(GameObject prefab) => Prefab = prefab;

    public GameObject Prefab { get; }
}

public sealed class RarityPreset : ScriptableObject { }

public sealed class EnemySetup : ScriptableObject
{
    public enum Status { Live }

    public List<PrefabRef> spawnObjects = new();
    public RarityPreset rarityPreset;
    public Status status;
}

public sealed class EnemyDirector : MonoBehaviour
{
    public List<EnemySetup> enemiesDifficulty1 = new();
    public List<EnemySetup> enemiesDifficulty2 = new();
    public List<EnemySetup> enemiesDifficulty3 = new();
    /// <summary>The setups picked for this level by AmountSetup.</summary>
    public List<EnemySetup> enemyList = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => enemyList.Clear();

    /// <summary>Picks one setup from each difficulty list for the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (var list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
            if (list.Count > 0) enemyList.Add(list[(int)(UnityEngine.Random.value * list.Count) % list.Count]);
    }
}

public sealed class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public GameObject EnableObject;
    public string enemyName;
    public Difficulty difficulty;
}

public enum EnemyState { Roaming, Despawn, LookUnderStart }

public sealed class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public float stunTimer;

    public bool IsStunned() => stunTimer > 0f;

    private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

public sealed class EnemyHealth : MonoBehaviour
{
    public int health = 100;
}

public sealed class EnemySlowWalker : MonoBehaviour
{
    public enum State { Idle, SpawnAnimation, SpawnIdle, Roam, Investigate, ChargeStart }

    public Enemy enemy;
    public State currentState;

    // The game starts every Slow Walker in its spawn animation.
    private void Start() => UpdateState(State.SpawnAnimation);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) => currentState = _state;
}

/// <summary>Moves its object with the nav agent on the same object, and can be stopped for a while.</summary>
public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public float stopTimer;

    public void Stop(float time) => stopTimer = Mathf.Max(stopTimer, time);

    public bool Move(Vector3 offset)
    {
        var agent = GetComponent<NavMeshAgent>();
        if (!agent || !agent.isOnNavMesh) return false;
        agent.nextPosition += offset;
        return true;
    }

    private void Update() => stopTimer = Mathf.Max(0f, stopTimer - Time.deltaTime);
}

/// <summary>The enemy's physical body: it follows its follow target, and the overrides last for the given seconds.</summary>
public sealed class EnemyRigidbody : MonoBehaviour
{
    public Transform followTarget;
    public float overrideFollowTimer, gravityDisableTimer, warpDisableTimer;

    public void OverrideFollowPosition(float time, float speed, float lerp) => overrideFollowTimer = time;
    public void OverrideFollowPositionGravityDisable(float time) => gravityDisableTimer = time;
    public void WarpDisable(float time) => warpDisableTimer = time;

    private void Update()
    {
        overrideFollowTimer = Mathf.Max(0f, overrideFollowTimer - Time.deltaTime);
        gravityDisableTimer = Mathf.Max(0f, gravityDisableTimer - Time.deltaTime);
        warpDisableTimer = Mathf.Max(0f, warpDisableTimer - Time.deltaTime);
        if (followTarget) transform.position = followTarget.position;
    }
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace) => health = Math.Max(0, health - damage);
}

public sealed class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    private bool isDisabled;
    public bool isLocal;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;

    /// <summary>The push moves the player as a velocity held for 0.1 s.</summary>
    public void ForceImpulse(Vector3 force) => transform.position += force * 0.1f;
}

public sealed class PlayerController : MonoBehaviour
{
    public PlayerAvatar playerAvatarScript;
}

public sealed class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public sealed class LevelPoint : MonoBehaviour { }

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();

    private void Awake() => Instance = this;
}

public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();

    private void Awake() => instance = this;
}

public sealed class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Public, Private }

    public static GameManager instance;
    private LobbyTypes lobbyType;

    private void Awake() => instance = this;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;

    private void Awake() => instance = this;
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
        SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList.Where(player => player).ToList() : new List<PlayerAvatar>();
    public static PlayerAvatar PlayerGetLocal() => PlayerGetList().FirstOrDefault(player => player.isLocal);

    public static Transform PlayerGetFaceEyeTransform(PlayerAvatar player) =>
        player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform : null;

    public static LayerMask LayerMaskGetVisionObstruct() => new() { value = ~0 };

    public static List<LevelPoint> LevelPointsGetAll() => LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.ToList() : new List<LevelPoint>();

    /// <summary>True when the position lies within range and nothing but the player blocks the line to it.</summary>
    public static bool PlayerVisionCheckPosition(Vector3 startPosition, Vector3 endPosition, float range, PlayerAvatar player)
    {
        var path = endPosition - startPosition;
        if (path.magnitude > range) return false;
        return !Physics.Raycast(startPosition, path, out var hit, path.magnitude, LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
            || hit.transform.GetComponentInParent<PlayerAvatar>() == player;
    }
}
