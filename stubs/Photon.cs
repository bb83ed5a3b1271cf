// Stand-in for Photon (PUN, Realtime, the Photon client types and Voice): one room in the process,
// which the local client can host and be master of, with remote players that the server side adds
// and removes. Every RPC and event sent is recorded with its target. Server is this stand-in's control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>A missing key reads null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
        internal void Merge(Hashtable values)
        {
            foreach (var pair in values) this[pair.Key] = pair.Value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable;
    }
}

namespace Photon.Realtime
{
    using Photon.Pun;

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public Hashtable CustomProperties { get; } = new();
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            CustomProperties.Merge(propertiesToSet);
            return true;
        }
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsVisible = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public class Room
    {
        internal readonly SortedDictionary<int, Player> players = new();
        internal int master, lastActor;
        public string Name { get; internal set; }
        public int MaxPlayers;
        public bool IsOpen = true, IsVisible = true;
        public Hashtable CustomProperties { get; } = new();
        public string[] PropertiesListedInLobby { get; internal set; }
        public int PlayerCount => players.Count;
        public Player GetPlayer(int id, bool findMaster = false) =>
            players.TryGetValue(id == 0 && findMaster ? master : id, out var p) ? p : null;
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            CustomProperties.Merge(propertiesToSet);
            return true;
        }
        internal Player Add(string nickName, string userId)
        {
            var p = new Player { ActorNumber = ++lastActor, NickName = nickName, UserId = userId };
            players.Add(p.ActorNumber, p);
            return p;
        }
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public bool TransmitEnabled;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>0 is a room object, owned by the master.</summary>
        public int OwnerActorNr;
        [NonSerialized] public int ViewID;
        void Awake() { if (ViewID == 0) ViewID = ++Server.lastView; }
        public Player Owner => OwnerActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public bool IsMine => OwnerActorNr == 0 ? !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public static PhotonView Find(int viewID) => FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Server.Rpcs.Add(new Server.Rpc(this, methodName, target, null, parameters));
            // AllViaServer and AllBufferedViaServer run on this client at once in this stub,
            // unlike PUN, which runs them here only when the server sends them back.
            if (target is RpcTarget.All or RpcTarget.AllBuffered or RpcTarget.AllViaServer or RpcTarget.AllBufferedViaServer
                || (target == RpcTarget.MasterClient && (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)))
                Server.Receive(this, methodName, PhotonNetwork.LocalPlayer, parameters);
        }
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            Server.Rpcs.Add(new Server.Rpc(this, methodName, null, targetPlayer, parameters));
            if (targetPlayer.IsLocal) Server.Receive(this, methodName, targetPlayer, parameters);
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
        public virtual void OnEnable() => Server.targets.Add(this);
        public virtual void OnDisable() => Server.targets.Remove(this);
        public virtual void OnConnectedToMaster() { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; internal set; }
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.master == LocalPlayer.ActorNumber;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.master);
        public static Player[] PlayerList => CurrentRoom?.players.Values.ToArray() ?? new Player[0];

        public static bool ConnectUsingSettings()
        {
            Server.Call(t => t.OnConnectedToMaster());
            return true;
        }
        public static bool CreateRoom(string roomName, RoomOptions roomOptions) => Open(roomName, roomOptions);
        /// <summary>There is no other room to join here, so this always creates one.</summary>
        public static bool JoinRandomOrCreateRoom(string roomName, RoomOptions roomOptions) => Open(roomName, roomOptions);
        static bool Open(string roomName, RoomOptions options)
        {
            if (InRoom) return false;
            options ??= new RoomOptions();
            var room = new Room
            {
                Name = roomName, MaxPlayers = options.MaxPlayers, IsVisible = options.IsVisible,
                PropertiesListedInLobby = options.CustomRoomPropertiesForLobby ?? new string[0]
            };
            if (options.CustomRoomProperties != null) room.CustomProperties.Merge(options.CustomRoomProperties);
            var local = room.Add(LocalPlayer.NickName, LocalPlayer.UserId);
            local.CustomProperties.Merge(LocalPlayer.CustomProperties);
            room.master = local.ActorNumber;
            LocalPlayer = local;
            CurrentRoom = room;
            // Both callbacks run before CreateRoom returns in this stub, unlike PUN, where they
            // come only after the server has answered.
            Server.Call(t => t.OnCreatedRoom());
            Server.Call(t => t.OnJoinedRoom());
            return true;
        }
        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            CurrentRoom = null;
            Server.Call(t => t.OnLeftRoom());
            return true;
        }
        public static void SetRoomOpen(bool open) => CurrentRoom.IsOpen = open;
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (CurrentRoom?.GetPlayer(masterClientPlayer.ActorNumber) != masterClientPlayer) return false;
            // The switch and its callback happen at once in this stub, unlike PUN, which only asks
            // the server and calls OnMasterClientSwitched once the server confirms.
            CurrentRoom.master = masterClientPlayer.ActorNumber;
            Server.Call(t => t.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }
        /// <summary>The master drops a player from the room.</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer.IsLocal) return false;
            // The player is dropped from the room at once in this stub, unlike PUN, which asks
            // that client to leave and reports OnPlayerLeftRoom only once it has gone.
            Server.Leave(kickPlayer);
            return true;
        }
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Any event code is recorded in this stub, unlike PUN, which refuses codes of 200 and
            // up as reserved.
            if (!InRoom) return false;
            Server.Events.Add(new Server.Raised(eventCode, eventContent, raiseEventOptions?.TargetActors));
            return true;
        }
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Server.Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber);
        /// <summary>
        /// Any client makes the room object in this stub, unlike PUN, which logs an error and
        /// returns null unless the master client calls it.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Server.Spawn(prefabName, position, rotation, 0);
    }

    /// <summary>
    /// The stand-in's server side: remote players join and leave, RPCs and events arrive from them,
    /// prefabs are registered by name, and what was sent is read back.
    /// </summary>
    public static class Server
    {
        public sealed record Rpc(PhotonView View, string Method, RpcTarget? Target, Player To, object[] Args);
        public sealed record Raised(byte Code, object Data, int[] Actors);
        public static readonly List<Rpc> Rpcs = new();
        public static readonly List<Raised> Events = new();
        internal static readonly List<MonoBehaviourPunCallbacks> targets = new();
        static readonly Dictionary<string, GameObject> prefabs = new();
        static GameObject shelf;
        internal static int lastView;

        /// <summary>Out of any room, with a fresh local player holding the given steam id.</summary>
        public static void Reset(string nickName = "Host", string userId = "76561198000000001")
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer = new Player { ActorNumber = -1, NickName = nickName, UserId = userId };
            Rpcs.Clear();
            Events.Clear();
            prefabs.Clear();
        }
        internal static void Call(Action<MonoBehaviourPunCallbacks> callback)
        {
            foreach (var t in targets.ToArray()) if (t) callback(t);
        }
        /// <summary>Keeps the prefab under an inactive holder kept across loads, out of the running world.</summary>
        public static void Register(GameObject prefab)
        {
            if (!shelf)
            {
                shelf = new GameObject("Prefabs");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            prefab.transform.SetParent(shelf.transform, false);
            prefabs[prefab.name] = prefab;
        }
        internal static GameObject Spawn(string name, Vector3 position, Quaternion rotation, int owner)
        {
            var made = UnityEngine.Object.Instantiate(prefabs[name], position, rotation);
            foreach (var view in made.GetComponentsInChildren<PhotonView>(true)) view.OwnerActorNr = owner;
            return made;
        }
        /// <summary>A remote player joins, unless the room is closed or full.</summary>
        public static Player Join(string nickName, string userId, Hashtable properties = null)
        {
            var room = PhotonNetwork.CurrentRoom;
            // A MaxPlayers of 0 turns every join away in this stub, unlike Photon, which reads 0
            // as no limit on players.
            if (room == null || !room.IsOpen || room.PlayerCount >= room.MaxPlayers) return null;
            var p = room.Add(nickName, userId);
            if (properties != null) p.CustomProperties.Merge(properties);
            Call(t => t.OnPlayerEnteredRoom(p));
            return p;
        }
        /// <summary>A player leaves; when it was the master, the lowest actor becomes master.</summary>
        public static void Leave(Player p)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || !room.players.Remove(p.ActorNumber)) return;
            Call(t => t.OnPlayerLeftRoom(p));
            if (room.master != p.ActorNumber) return;
            room.master = room.players.Keys.First();
            Call(t => t.OnMasterClientSwitched(room.GetPlayer(room.master)));
        }
        /// <summary>Runs an RPC on the view's components as sent by the given player.</summary>
        public static void Receive(PhotonView view, string method, Player sender, params object[] args)
        {
            foreach (var c in view.gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                // Any public or non-public method of that name runs, marked [PunRPC] or not,
                // unlike PUN, which only calls methods carrying that attribute.
                var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                var info = new PhotonMessageInfo { Sender = sender };
                m.Invoke(c, m.GetParameters().Length > args.Length ? args.Append(info).ToArray() : args);
            }
        }
        /// <summary>An event from a remote actor reaches the event callback targets.</summary>
        public static void Event(Player sender, byte code, object data)
        {
            var e = new EventData { Code = code, CustomData = data, Sender = sender.ActorNumber };
            Call(t => (t as IOnEventCallback)?.OnEvent(e));
        }
    }
}
