/*
 * Runs the plug-in as the example host does: the loader's Awake, the game's EnemyDirector calls
 * and engine frames on the stand-ins, reading the plug-in's log from the console.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();

    protected PluginTest() => Console.SetOut(log);

    protected string Log => log.ToString();

    public void Dispose() => Console.SetOut(console);

    /// <summary>Each start loads the plug-in again, so the previous one's patches are taken off first.</summary>
    protected static Level Start(bool coop = false)
    {
        new Harmony("repo.homelander.prototype").UnpatchAll("repo.homelander.prototype");
        return Level.Start(coop);
    }

    /// <summary>Presses F7 in a new level, puts the player where asked and runs the enemy's first frame.</summary>
    private protected static (Level Level, RepoHomelander.HeatVision Vision) Spawn(bool coop = false, Vector3? player = null)
    {
        var level = Start(coop);
        Engine.Press(KeyCode.F7);
        level.Run(Level.Frame);
        level.Player.transform.position = player ?? Vector3.zero;
        level.Run(Level.Frame);
        return (level, level.Enemies[0].GetComponentInChildren<RepoHomelander.HeatVision>(true));
    }

    protected static T Field<T>(object target, string name) => (T)AccessTools.Field(target.GetType(), name).GetValue(target);

    protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.001f) =>
        Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
}
