/*
 * Example host: starts the plug-in as the mod loader would, in a small stand-in level, presses F7
 * and runs five seconds of frames, printing the plug-in's log and the player's health. With the
 * argument "coop" it is the master of a private lobby with a second player and also prints what
 * the second client's copy of the enemy shows from the master's updates.
 */
using System;
using System.Linq;
using UnityEngine;

var coop = args.Contains("coop");
var level = Level.Start(coop);
Console.WriteLine($"Hardest spawn list: {string.Join(", ", level.Director.enemiesDifficulty3.Select(setup => setup.name).DefaultIfEmpty("(empty)"))}");
Console.WriteLine("Host presses F7.");
Engine.Press(KeyCode.F7);
var nextReport = 0f;
level.Run(5f, time =>
{
    if (time < nextReport) return;
    nextReport += 0.5f;
    Console.WriteLine($"t={time:0.0}s player health {level.Player.playerHealth.health}");
    var remote = level.Enemies.Skip(1).FirstOrDefault();
    var beam = remote ? remote.GetComponentInChildren<LineRenderer>(true) : null;
    if (!beam) return;
    var model = beam.transform.parent;
    var glow = model.GetComponentsInChildren<MeshRenderer>(true).Any(eye => eye.enabled);
    var sound = model.GetComponent<AudioSource>().isPlaying;
    Console.WriteLine($"  second client's copy: model at {model.position}, facing {model.forward}, eye glow {(glow ? "on" : "off")}, beams {(beam.enabled ? "on" : "off")}, charge sound {(sound ? "playing" : "silent")}");
});
Console.WriteLine($"Player health after the run: {level.Player.playerHealth.health}");
