/*
 * Stand-in for the networking library. One process plays every client of a room: each player is
 * a client, objects spawned in a room are copied for each of them, and an RPC calls the named
 * [PunRPC] method on the other clients' copies of the view. No network is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;

        public int ActorNumber { get; }
        public Hashtable CustomProperties { get; } = new();

        /// <summary>Merges the properties, which every client sees at once; refused outside the current room.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (Photon.Pun.PhotonNetwork.CurrentRoom?.Players.ContainsValue(this) != true) return false;
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        public override string ToString() => $"Player #{ActorNumber}";
    }

    public class Room
    {
        /// <summary>The first player is the master client.</summary>
        public Room(params Player[] players)
        {
            MasterClient = players[0];
            foreach (var player in players) Players[player.ActorNumber] = player;
        }

        public Dictionary<int, Player> Players { get; } = new();
        internal Player MasterClient { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { Others }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;

        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        private static Player scope;
        private static Player localPlayer = new(1);
        private static int lastViewId;

        /// <summary>Set by the host: the room this process's clients are in, or null offline.</summary>
        public static Room CurrentRoom { get; set; }

        /// <summary>The client that runs now: the host's player, or the client whose object is being called.</summary>
        public static Player LocalPlayer
        {
            get => scope ?? localPlayer;
            set => localPlayer = value;
        }

        public static bool InRoom => CurrentRoom is not null;
        public static bool IsMasterClient => InRoom && LocalPlayer == MasterClient;
        public static Player MasterClient => CurrentRoom?.MasterClient;

        internal static int AllocateViewId() => ++lastViewId;

        internal static IDisposable RunAs(Player player)
        {
            var previous = scope;
            if (player is not null) scope = player;
            return new Restore(() => scope = previous);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action action) => this.action = action;
            public void Dispose() => action();
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> views = new();
        private MonoBehaviour[] rpcMonoBehaviours;
        /// <summary>The client whose copy of the object this is.</summary>
        internal Player client;

        public int ViewID;

        private void Awake()
        {
            client = PhotonNetwork.LocalPlayer;
            views.Add(this);
        }

        private void OnDestroy() => views.Remove(this);

        public void RefreshRpcMonoBehaviourCache() => rpcMonoBehaviours = GetComponents<MonoBehaviour>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
            foreach (var view in views.ToArray())
                if (view && view != this && view.ViewID == ViewID && view.client != info.Sender) view.Receive(methodName, parameters, info);
        }

        private void Receive(string methodName, object[] parameters, PhotonMessageInfo info)
        {
            rpcMonoBehaviours ??= GetComponents<MonoBehaviour>();
            using var scope = PhotonNetwork.RunAs(client);
            foreach (var behaviour in rpcMonoBehaviours.Where(item => item))
            {
                var method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(item => item.Name == methodName && item.IsDefined(typeof(PunRPC)));
                if (method is null) continue;
                var arguments = method.GetParameters().Length > parameters.Length ? parameters.Append(info).ToArray() : parameters;
                method.Invoke(behaviour, arguments);
            }
        }
    }
}
