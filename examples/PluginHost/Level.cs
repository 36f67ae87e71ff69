/*
 * The loader's and the game's part for the plug-in on the engine stand-in: loads the plug-in the
 * way the mod loader does and builds a small level with managers, players, level points and an
 * EnemyDirector holding the Slow Walker template, then calls the director as the game does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

public sealed class Level
{
    public const float Frame = 1f / 60f;

    public Component Plugin;
    public EnemyDirector Director;
    public EnemySetup SlowWalker;
    public PlayerAvatar Player;
    public GameManager Game;
    public Player Master, Second;
    public List<LevelPoint> Points = new();

    /// <summary>Loads the plug-in, builds the level, runs one frame and calls AmountSetup.</summary>
    public static Level Start(bool coop)
    {
        Engine.Reset();
        var level = new Level();
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.LocalPlayer = level.Master = new Player(1);
        if (coop)
        {
            level.Second = new Player(2);
            PhotonNetwork.CurrentRoom = new Room(level.Master, level.Second);
            // The second client runs the plug-in too, and so advertises the same property.
            level.Second.SetCustomProperties(new Hashtable { { "repo.homelander.coop", "1" } });
        }
        level.LoadPlugin();
        level.Build(coop);
        Engine.Tick(Frame);
        level.Director.AmountSetup();
        return level;
    }

    /// <summary>Creates the class that carries [BepInPlugin] on a manager object, so its Awake runs.</summary>
    public void LoadPlugin()
    {
        var type = typeof(RepoHomelander.Plugin).Assembly.GetTypes().Single(item => item.IsDefined(typeof(BepInPlugin), false));
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent(type);
    }

    public void Build(bool coop)
    {
        Game = new GameObject("Game Manager").AddComponent<GameManager>();
        SetLobby(GameManager.LobbyTypes.Private);
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Audio Manager").AddComponent<AudioManager>();
        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        director.currentState = GameDirector.gameState.Main;
        var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        generator.Generated = true;

        Player = AddPlayer("Player", Vector3.zero, true);
        director.PlayerList.Add(Player);
        if (coop) director.PlayerList.Add(AddPlayer("Second player", new Vector3(2f, 0f, 0f), false));
        // The nearest point is too close to the player; the next one, 6 m ahead, faces the player.
        foreach (var position in new[] { new Vector3(0f, 0f, 1.5f), new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, -12f) })
        {
            var point = new GameObject("Level Point").AddComponent<LevelPoint>();
            point.transform.position = position;
            point.transform.rotation = Quaternion.LookRotation(-position);
            Points.Add(point);
        }
        generator.LevelPathPoints.AddRange(Points);

        SlowWalker = ScriptableObject.CreateInstance<EnemySetup>();
        SlowWalker.name = "Enemy - Slow Walker";
        SlowWalker.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        SlowWalker.spawnObjects.Add(new PrefabRef(CreateSlowWalkerPrefab()));
        // The director's lists are set before it wakes, as in a loaded scene.
        var holder = new GameObject("Enemy Director");
        holder.SetActive(false);
        Director = holder.AddComponent<EnemyDirector>();
        Director.enemiesDifficulty2.Add(SlowWalker);
        holder.SetActive(true);
    }

    public void SetLobby(GameManager.LobbyTypes type) => AccessTools.FieldRefAccess<GameManager, GameManager.LobbyTypes>("lobbyType")(Game) = type;

    private static PlayerAvatar AddPlayer(string name, Vector3 position, bool local)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        var collider = root.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.6f, 1.8f, 0.6f);
        var vision = new GameObject("Vision");
        vision.transform.SetParent(root.transform, false);
        vision.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.PlayerVisionTarget = root.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = vision.transform;
        return avatar;
    }

    /// <summary>A prefab asset: it lies under an inactive holder, so it never runs itself.</summary>
    private static GameObject CreateSlowWalkerPrefab()
    {
        var assets = new GameObject("Prefabs");
        assets.SetActive(false);
        var root = Child("Enemy - Slow Walker", assets.transform);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Slow Walker";
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;
        parent.EnableObject = Child("Enable", root.transform);
        var controller = Child("Controller", parent.EnableObject.transform);
        var enemy = controller.AddComponent<Enemy>();
        controller.AddComponent<PhotonView>();
        controller.AddComponent<NavMeshAgent>();
        controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<EnemySlowWalker>().enemy = enemy;
        controller.AddComponent<EnemyHealth>().health = 200;
        Child("Mesh", controller.transform).AddComponent<MeshRenderer>();
        Child("Rigidbody", parent.EnableObject.transform).AddComponent<EnemyRigidbody>().followTarget = controller.transform;
        return root;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    /// <summary>The spawned enemies in the level: the master's copy first, then the other clients'.</summary>
    public EnemyParent[] Enemies => UnityEngine.Object.FindObjectsOfType<EnemyParent>();

    public void Run(float seconds, Action<float> everyFrame = null)
    {
        for (var time = 0f; time < seconds; time += Frame)
        {
            Engine.Tick(Frame);
            everyFrame?.Invoke(time);
        }
    }
}
