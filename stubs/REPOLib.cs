/*
 * Stand-in for the modding library's enemy registration and spawning: it keeps the registered
 * setups and copies a registered prefab into the level. In a room the copy is made for every
 * client, with one view id, as the networking library does.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public sealed class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;

        public List<GameObject> SpawnObjects { get; } = new();

        internal EnemySetup Setup => _setup;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> registered = new();

        public static IReadOnlyList<EnemySetup> RegisteredEnemies => registered;

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            var setup = enemyContent ? enemyContent.Setup : null;
            var prefabs = enemyContent ? enemyContent.SpawnObjects.Where(prefab => prefab).ToList() : new List<GameObject>();
            if (!setup || prefabs.Count == 0 || registered.Any(item => item && item.name == setup.name))
            {
                System.Console.WriteLine("[Error  :REPOLib] Refused an enemy without a setup or spawn objects, or registered twice.");
                return;
            }
            setup.spawnObjects = prefabs.Select(prefab => new PrefabRef(prefab)).ToList();
            registered.Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            if (!registered.Contains(enemySetup) || !LevelGenerator.Instance) return null;
            var spawned = new List<EnemyParent>();
            foreach (var prefab in enemySetup.spawnObjects.Select(item => item.Prefab))
            {
                var viewIds = new Dictionary<int, int>();
                var clients = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Players.Values.OrderBy(player => player != PhotonNetwork.LocalPlayer).ToList() : new() { null };
                foreach (var client in clients)
                {
                    GameObject copy;
                    using (PhotonNetwork.RunAs(client)) copy = Object.Instantiate(prefab, position, rotation);
                    var views = copy.GetComponentsInChildren<PhotonView>(true);
                    for (var i = 0; i < views.Length; i++)
                        views[i].ViewID = client is null ? 0 : viewIds.TryGetValue(i, out var id) ? id : viewIds[i] = PhotonNetwork.AllocateViewId();
                    if (client is null || client == PhotonNetwork.LocalPlayer) spawned.Add(copy.GetComponent<EnemyParent>());
                }
            }
            return spawned;
        }
    }
}
