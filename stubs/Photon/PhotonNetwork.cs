// Stand-in for Photon PUN/Realtime's network state (one process: offline by default, or a room with players) and ExitGames' Hashtable, written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsInactive { get; internal set; }
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new();
        public bool IsMasterClient => this == Pun.PhotonNetwork.MasterClient;

        internal Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }

    public class Room
    {
        internal readonly SortedDictionary<int, Player> Players = new();
        internal Player MasterClient;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static Room room;

        public static Player LocalPlayer { get; } = new(1, "Player");
        public static bool InRoom => room != null;
        public static Room CurrentRoom => room;
        public static Player MasterClient => room != null ? room.MasterClient : LocalPlayer;
        public static bool IsMasterClient => MasterClient == LocalPlayer;
        public static Player[] PlayerList => room != null ? room.Players.Values.ToArray() : new[] { LocalPlayer };

        // stand-in only: joins a fresh room as actor 1; when the local player is not master, a remote "Host" (actor 2) is.
        public static Room StandInJoinRoom(bool localIsMaster = true)
        {
            StandInLeaveRoom();
            room = new Room();
            room.Players[1] = LocalPlayer;
            room.MasterClient = localIsMaster ? LocalPlayer : StandInAddRemotePlayer("Host");
            return room;
        }

        // stand-in only: a remote player joins the current room with the next actor number.
        public static Player StandInAddRemotePlayer(string nickName)
        {
            if (room == null) throw new System.InvalidOperationException("StandInAddRemotePlayer needs a room: call StandInJoinRoom first.");
            var player = new Player(room.Players.Keys.Max() + 1, nickName);
            room.Players[player.ActorNumber] = player;
            return player;
        }

        // stand-in only: leaves the room (offline again); remote players become inactive and the local properties are cleared.
        public static void StandInLeaveRoom()
        {
            if (room == null) return;
            foreach (var player in room.Players.Values) if (player != LocalPlayer) player.IsInactive = true;
            room = null;
            LocalPlayer.CustomProperties.Clear();
        }
    }
}
