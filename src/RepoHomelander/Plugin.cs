/*
 * Registers a tougher copy of the Slow Walker enemy with REPOLib and controls when it may appear
 * in co-op. Harmony patches hook EnemyDirector.Awake to build the copy once,
 * EnemyDirector.AmountSetup to add it to or drop it from the hardest spawn list, and
 * EnemySlowWalker.UpdateState to change states for copies carrying HeatVision. Each client
 * advertises a protocol value as a Photon player property. The master client allows a spawn in
 * multiplayer only when every player in a private lobby advertises it. Update also handles the F7
 * test spawn near the host.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System.Linq;
using UnityEngine;

namespace RepoHomelander;

[BepInDependency("REPOLib", "4.5.1")]
[BepInPlugin(Id, "Homelander", "0.6.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Id = "repo.homelander.prototype";
    private const string CoopProperty = "repo.homelander.coop";
    private const string CoopProtocol = "1";
    /// <summary>
    /// Reads GameManager's non-public lobbyType field by reflection.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameManager, GameManager.LobbyTypes> LobbyType = AccessTools.FieldRefAccess<GameManager, GameManager.LobbyTypes>("lobbyType");
    /// <summary>
    /// Static so the Harmony patch classes and the Record methods can reach the loaded plugin; it
    /// is set in Awake before patching.
    /// </summary>
    private static Plugin instance;

    /// <summary>
    /// Set only after REPOLib accepts the registration. While it is null, spawning is blocked and
    /// the Awake patch keeps retrying registration.
    /// </summary>
    private EnemySetup setup;
    private GameObject storage;
    private EnemyParent debugSpawn;
    private Room advertisedRoom;

    private void Awake()
    {
        CharacterModel.Load();
        instance = this;
        new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Homelander ready. The host can press F7 in a generated level to test spawn.");
    }

    private static bool CanSpawnInCoop()
    {
        // Only the master client of a room can pass.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !GameManager.instance) return false;
        // Only private lobbies are allowed.
        if (LobbyType(GameManager.instance) != GameManager.LobbyTypes.Private) return false;
        // Every present player must advertise a compatible version.
        return PhotonNetwork.CurrentRoom.Players.Values.All(player =>
            player.CustomProperties.TryGetValue(CoopProperty, out var value) && Equals(value, CoopProtocol));
    }

    private void Register(EnemyDirector director)
    {
        // Matches the template by its setup name across all three difficulty lists and requires
        // exactly one spawn object.
        var candidates = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
            .Where(item => item && item.name == "Enemy - Slow Walker" && item.spawnObjects?.Count == 1);
        foreach (var candidate in candidates)
        {
            var prefab = candidate.spawnObjects[0]?.Prefab;
            // Skips prefabs that lack the parent, slow walker or health components the clone is
            // changed through.
            if (!prefab || !prefab.TryGetComponent(out EnemyParent parent) || !parent.EnableObject ||
                !prefab.GetComponentInChildren<EnemySlowWalker>(true) || !prefab.GetComponentInChildren<EnemyHealth>(true)) continue;

            // The cache object is inactive and survives scene loads, so the clone stays dormant
            // and remains available as a spawn template.
            storage = new GameObject("Homelander Prototype Cache");
            storage.SetActive(false);
            DontDestroyOnLoad(storage);
            var clone = Instantiate(prefab, storage.transform, false);
            clone.name = "RepoHomelander_Coop_v1";
            var clonedParent = clone.GetComponent<EnemyParent>();
            clonedParent.enemyName = "Homelander";
            clonedParent.difficulty = EnemyParent.Difficulty.Difficulty3;
            clone.GetComponentInChildren<EnemyHealth>(true).health = 350;
            // HeatVision also serves as the marker the UpdateState patch uses to tell this enemy
            // from ordinary Slow Walkers.
            clone.GetComponentInChildren<Enemy>(true).gameObject.AddComponent<HeatVision>();

            var content = ScriptableObject.CreateInstance<EnemySetup>();
            content.name = "Enemy - Homelander";
            content.status = EnemySetup.Status.Live;
            content.rarityPreset = candidate.rarityPreset;

            var enemyContent = ScriptableObject.CreateInstance<REPOLib.Objects.Sdk.EnemyContent>();
            // The setup is written into EnemyContent's private _setup field by reflection.
            AccessTools.Field(typeof(REPOLib.Objects.Sdk.EnemyContent), "_setup").SetValue(enemyContent, content);
            enemyContent.SpawnObjects.Add(clone);

            Enemies.RegisterEnemy(enemyContent);
            // The wrapper is destroyed straight after registration, and success is judged only by
            // whether the setup appears in REPOLib's registered list.
            Destroy(enemyContent);
            if (Enemies.RegisteredEnemies.Contains(content))
            {
                setup = content;
                Logger.LogInfo($"Registered {setup.name} using {candidate.name} ({prefab.name}).");
                return;
            }
            // Only the first valid candidate is tried. On failure the setup and cache are
            // destroyed, leaving setup null.
            Destroy(content);
            Destroy(storage);
            Logger.LogError("REPOLib did not register Homelander.");
            return;
        }
        Logger.LogWarning("The Slow Walker template was unavailable on this EnemyDirector.");
    }

    private void Update()
    {
        var currentRoom = PhotonNetwork.CurrentRoom;
        // Advertises the protocol once per room. If SetCustomProperties returns false,
        // advertisedRoom is unchanged and the next frame tries again. Leaving a room clears it so
        // a later room is advertised too.
        if (currentRoom is not null && currentRoom != advertisedRoom)
        {
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { CoopProperty, CoopProtocol } })) advertisedRoom = currentRoom;
        }
        if (currentRoom is null) advertisedRoom = null;

        if (!Input.GetKeyDown(KeyCode.F7)) return;
        if (SemiFunc.IsNotMasterClient()) return;
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !setup)
        {
            Logger.LogInfo("Homelander test spawn requires a generated level.");
            return;
        }
        // Single player skips the lobby and version check.
        if (SemiFunc.IsMultiplayer() && !CanSpawnInCoop())
        {
            Logger.LogInfo("Homelander requires a private lobby where every player has a compatible version.");
            return;
        }
        // While the earlier test enemy object still exists, another spawn is refused.
        if (debugSpawn)
        {
            Logger.LogInfo("The test enemy already exists in this level.");
            return;
        }

        var player = SemiFunc.PlayerGetLocal();
        if (!player) return;
        var eye = SemiFunc.PlayerGetFaceEyeTransform(player);
        var playerPosition = eye ? eye.position : player.transform.position;
        // Picks the nearest level point at least 2.5 units from the eye, comparing squared
        // distances against 6.25. A point 2 units away is skipped in favour of one 3 units away.
        var target = SemiFunc.LevelPointsGetAll()
            .Where(candidate => candidate && (candidate.transform.position - playerPosition).sqrMagnitude >= 2.5f * 2.5f)
            .OrderBy(candidate => (candidate.transform.position - playerPosition).sqrMagnitude)
            .FirstOrDefault();
        if (!target)
        {
            Logger.LogInfo("No level point near the player. Walk into a room and press F7 again.");
            return;
        }
        // Only the first spawned parent is kept. A null result leaves debugSpawn empty, so F7 can
        // be pressed again.
        debugSpawn = Enemies.SpawnEnemy(setup, target.transform.position, target.transform.rotation, false)?.FirstOrDefault();
        if (debugSpawn)
            Logger.LogInfo($"Homelander test enemy spawned {Vector3.Distance(target.transform.position, playerPosition):0.0} metres away.");
    }

    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    private static class EnemyDirectorAwake
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyDirector __instance)
        {
            // Runs on every EnemyDirector.Awake while RunManager exists. Once setup is set, later
            // calls skip, but a failed registration is tried again on the next Awake.
            if (!instance.setup && RunManager.instance) instance.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    private static class EnemyDirectorAmountSetup
    {
        private static void Prefix(EnemyDirector __instance)
        {
            // Single player spawn lists are left untouched.
            if (!instance.setup || !SemiFunc.IsMultiplayer()) return;
            // Checked again on every AmountSetup. The enemy is dropped from the hardest list
            // whenever the lobby is not private or any player lacks the property, and it is added
            // back only if absent, so it never appears twice.
            if (!CanSpawnInCoop()) { __instance.enemiesDifficulty3.Remove(instance.setup); return; }
            if (!__instance.enemiesDifficulty3.Contains(instance.setup)) __instance.enemiesDifficulty3.Add(instance.setup);
        }
    }

    [HarmonyPatch(typeof(EnemySlowWalker), "UpdateState")]
    private static class SlowWalkerUpdateState
    {
        /// <summary>
        /// Harmony treats this as a prefix by its name. __0 is the requested state, passed by ref
        /// so it can be rewritten.
        /// </summary>
        private static bool Prefix(EnemySlowWalker __instance, ref EnemySlowWalker.State __0)
        {
            if (!__instance.enemy || !__instance.enemy.TryGetComponent(out HeatVision _)) return true;
            // The spawn animation becomes the idle spawn state. Returning false skips the original
            // method, so requests for Investigate or ChargeStart are dropped.
            if (__0 == EnemySlowWalker.State.SpawnAnimation) __0 = EnemySlowWalker.State.SpawnIdle;
            return __0 != EnemySlowWalker.State.Investigate && __0 != EnemySlowWalker.State.ChargeStart;
        }
    }

    /// <summary>
    /// Logged at debug level only.
    /// </summary>
    internal static void RecordHeatVision(bool hit) =>
        instance.Logger.LogDebug(hit ? "Homelander hit with heat vision." : "Homelander missed with heat vision.");

    internal static void RecordPunch() => instance.Logger.LogDebug("Homelander hit with a punch.");
    internal static void RecordDash() => instance.Logger.LogDebug("Homelander started an aerial dash.");
}
