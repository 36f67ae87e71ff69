using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using RepoHomelander;
using UnityEngine;
using Xunit;

public sealed class PluginTests : PluginTest
{
    /// <summary>
    /// Static because Harmony calls the prefix as a static method, so the data must be set before
    /// the load runs.
    /// </summary>
    private static Stream replacement;

    /// <summary>
    /// Harmony binds prefix parameters by name, so by reference this takes LoadFromStream's stream
    /// argument and swaps in the replacement before the original reads it.
    /// </summary>
    private static void ReplaceStream(ref Stream stream) => stream = replacement;

    [Fact]
    public void AwakeLoadsTheModelPatchesTheGameAndIsReady()
    {
        Start();
        Assert.Contains("[Info   :Homelander] Homelander ready.", Log);
        Assert.Contains("repo.homelander.prototype", Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDirector), "Awake")).Owners);
    }

    [Theory]
    [InlineData("no bundle", "Failed to load the Homelander asset bundle")]
    [InlineData("UnityStandInBundle\nasset\tAssets/Homelander/Preview/Homelander.prefab\nobject\tHomelander\t0 0 0\n", "Homelander prefab is missing eye anchors")]
    public void ModelLoadRefusesWhatIsNoUsableBundle(string bundle, string message)
    {
        var harmony = new Harmony("tests.bundle");
        harmony.Patch(AccessTools.Method(typeof(AssetBundle), "LoadFromStream"), new HarmonyMethod(typeof(PluginTests), nameof(ReplaceStream)));
        replacement = new MemoryStream(Encoding.UTF8.GetBytes(bundle));
        try { Assert.Equal(message, Assert.Throws<InvalidDataException>(CharacterModel.Load).Message); }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    [Fact]
    public void DirectorAwakeRegistersAHardierCopyOfTheSlowWalker()
    {
        var level = Start();
        Assert.Contains("Registered Enemy - Homelander using Enemy - Slow Walker (Enemy - Slow Walker).", Log);
        var setup = Enemies.RegisteredEnemies.Single(item => item && item.name == "Enemy - Homelander");
        var prefab = setup.spawnObjects.Single().Prefab;
        // The copy is kept inactive so it does not run as a live enemy in the scene.
        Assert.False(prefab.activeInHierarchy);
        Assert.Equal(("Homelander", EnemyParent.Difficulty.Difficulty3), (prefab.GetComponent<EnemyParent>().enemyName, prefab.GetComponent<EnemyParent>().difficulty));
        // The copy has 350 health against the template's 200, and only the copy carries
        // HeatVision.
        Assert.Equal(350, prefab.GetComponentInChildren<EnemyHealth>(true).health);
        Assert.True(prefab.GetComponentInChildren<Enemy>(true).GetComponent<HeatVision>());
        var template = level.SlowWalker.spawnObjects[0].Prefab;
        Assert.Equal(200, template.GetComponentInChildren<EnemyHealth>(true).health);
        Assert.False(template.GetComponentInChildren<HeatVision>(true));
    }

    [Fact]
    public void RegistrationWarnsWithoutTemplateAndRetriesAfterARefusal()
    {
        new Harmony("repo.homelander.prototype").UnpatchAll("repo.homelander.prototype");
        // Resetting by hand instead of Start leaves no director yet, so the next director sees no
        // template.
        Engine.Reset();
        PhotonNetwork.CurrentRoom = null;
        var level = new Level();
        level.LoadPlugin();
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Empty director").AddComponent<EnemyDirector>();
        Assert.Contains("[Warning:Homelander] The Slow Walker template was unavailable on this EnemyDirector.", Log);

        // A setup named Enemy - Homelander already registered makes REPOLib refuse the plug-in's
        // own.
        var taken = ScriptableObject.CreateInstance<EnemySetup>();
        taken.name = "Enemy - Homelander";
        var content = ScriptableObject.CreateInstance<EnemyContent>();
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, taken);
        content.SpawnObjects.Add(new GameObject("Other enemy"));
        Enemies.RegisterEnemy(content);
        level.Build(false);
        Assert.Contains("[Error  :Homelander] REPOLib did not register Homelander.", Log);
        Assert.DoesNotContain("Registered Enemy - Homelander", Log);

        // With the name free again, the director is filled while inactive so its Awake only runs
        // on SetActive(true), after the template is in the list.
        Object.Destroy(taken);
        var holder = new GameObject("Next director");
        holder.SetActive(false);
        holder.AddComponent<EnemyDirector>().enemiesDifficulty2.Add(level.SlowWalker);
        holder.SetActive(true);
        Assert.Contains("Registered Enemy - Homelander", Log);
    }

    [Fact]
    public void AmountSetupOffersTheEnemyInCoopOnlyWhenEveryConditionHolds()
    {
        var level = Start(coop: true);
        // The local player advertises a compatible version through this custom property.
        Assert.Equal("1", PhotonNetwork.LocalPlayer.CustomProperties["repo.homelander.coop"]);
        var hardest = level.Director.enemiesDifficulty3;
        level.Director.AmountSetup();
        Assert.Single(hardest, item => item.name == "Enemy - Homelander");
        var setup = hardest.Single();

        // A public lobby takes the enemy out of the hardest list.
        level.SetLobby(GameManager.LobbyTypes.Public);
        level.Director.AmountSetup();
        Assert.Empty(hardest);

        level.SetLobby(GameManager.LobbyTypes.Private);
        // So does a player without the property.
        level.Second.CustomProperties.Clear();
        level.Director.AmountSetup();
        Assert.Empty(hardest);

        level.Second.CustomProperties["repo.homelander.coop"] = "1";
        // So does a client that is not the master.
        PhotonNetwork.LocalPlayer = level.Second;
        level.Director.AmountSetup();
        Assert.Empty(hardest);
        PhotonNetwork.LocalPlayer = level.Master;

        // In a level started without co-op, a setup added by hand stays in the list.
        level = Start();
        level.Director.enemiesDifficulty3.Add(setup);
        level.Director.AmountSetup();
        Assert.Contains(setup, level.Director.enemiesDifficulty3);
    }

    [Fact]
    public void SlowWalkerStatesChangeOnlyForTheHomelander()
    {
        var (level, vision) = Spawn();
        var walker = vision.GetComponent<EnemySlowWalker>();
        Assert.Equal(EnemySlowWalker.State.SpawnIdle, walker.currentState);
        walker.UpdateState(EnemySlowWalker.State.Investigate);
        walker.UpdateState(EnemySlowWalker.State.ChargeStart);
        // Investigate and ChargeStart are refused for the Homelander, so it stays in SpawnIdle,
        // while Roam is accepted.
        Assert.Equal(EnemySlowWalker.State.SpawnIdle, walker.currentState);
        walker.UpdateState(EnemySlowWalker.State.Roam);
        Assert.Equal(EnemySlowWalker.State.Roam, walker.currentState);

        // The template's own walker accepts the same kind of change, so the filter affects only
        // the Homelander.
        var ordinary = level.SlowWalker.spawnObjects[0].Prefab.GetComponentInChildren<EnemySlowWalker>(true);
        ordinary.UpdateState(EnemySlowWalker.State.SpawnAnimation);
        Assert.Equal(EnemySlowWalker.State.SpawnAnimation, ordinary.currentState);
        ordinary.UpdateState(EnemySlowWalker.State.Investigate);
        Assert.Equal(EnemySlowWalker.State.Investigate, ordinary.currentState);
    }

    [Fact]
    public void F7SpawnsAtTheNearestPointFarEnoughAndLogsEachRefusal()
    {
        var (level, _) = Spawn();
        Assert.Contains("Homelander test enemy spawned 6.2 metres away.", Log);
        AssertNear(new Vector3(0f, 0f, 6f), level.Enemies.Single().transform.position);

        // Press captures the variable level, so after the reassignment below it runs frames of the
        // new level.
        void Press(string expected)
        {
            Engine.Press(KeyCode.F7);
            level.Run(Level.Frame);
            // Each refusal must be the last line logged; line endings are normalised first.
            Assert.EndsWith(expected + "\n", Log.ReplaceLineEndings("\n"));
        }
        Press("The test enemy already exists in this level.");
        Object.Destroy(level.Enemies.Single().gameObject);
        // Removing index 1 twice takes away the two following points, leaving none near the
        // player.
        LevelGenerator.Instance.LevelPathPoints.RemoveAt(1);
        LevelGenerator.Instance.LevelPathPoints.RemoveAt(1);
        Press("No level point near the player. Walk into a room and press F7 again.");
        LevelGenerator.Instance.Generated = false;
        Press("Homelander test spawn requires a generated level.");
        level = Start(coop: true);
        level.SetLobby(GameManager.LobbyTypes.Public);
        // A public co-op lobby refuses the spawn.
        Press("Homelander requires a private lobby where every player has a compatible version.");
    }
}
