/*
 * Raises room capacity to ten players, tags the advertised room name with a late-join marker, and
 * keeps player upgrades shared across the team. Capacity patches force Plugin.Limit wherever the
 * game sets, hosts or creates a room, and the room-name patches pass every outgoing "server_name"
 * through Plugin.Title. On the master client, players who join after the level is generated go
 * into TruckArrivals.Pending so that their first avatar spawn is moved to the truck safety point.
 * Upgrades run by an upgrade item are repeated for every other teammate, and at level start each
 * player is raised to the highest stat any teammate holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Dorvoto.MultiplayerPlus
{
    [BepInPlugin(Id, "REPO Multiplayer Plus", "1.1.11")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch in the assembly is registered under
        /// it.
        /// </summary>
        public const string Id = "dorvoto.repo.multiplayerplus";
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> HudSize;
        internal static ConfigEntry<bool> AllBoxes;
        internal static ConfigEntry<string> BanData;
        internal const int Limit = 10;
        internal const string Marker = "[MP+LateJoin]";
        void Awake()
        {
            Log=Logger;
            AllBoxes=Config.Bind("Cosmetics","Guarantee four boxes",false,
                "Generate one cosmetic box of each rarity on each level. Disable for normal game generation.");
            // Values outside 16 to 36 are clamped by the acceptable-value range; the default is
            // 22.
            HudSize=Config.Bind("HUD","Counter size",22,new ConfigDescription(
                "HUD text size in canvas units.",new AcceptableValueRange<int>(16,36)));
            BanData=Config.Bind("Administration","Bans","",
                "Permanent SteamID64 and encoded display name, one entry per comma.");
            gameObject.AddComponent<Session>();
            // PatchAll scans the whole assembly, so any class here with a HarmonyPatch attribute
            // takes effect without being listed.
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("REPO Multiplayer Plus 1.1.11 ready");
        }
        /// <summary>
        /// Strips every known late-join prefix, case-insensitively and repeatedly, then puts back
        /// exactly one Marker, so the result is the same however many times it is applied. For
        /// example, "LAST JOIN | My Room" becomes "[MP+LateJoin] My Room", and null, empty or a
        /// bare "LAST JOIN" becomes just Marker.
        /// </summary>
        internal static string Title(string value)
        {
            string suffix=(value??"").Trim();
            string[] prefixes={"LAST JOIN |","LAST JOIN ","->LAST JOIN<-",Marker,
                "[Late Join]","[中途加入]"};
            string known;
            // Array.Find returns the first match in array order, so "LAST JOIN |" is tried before
            // "LAST JOIN " and its pipe is removed with it.
            while((known=Array.Find(prefixes,s=>suffix.StartsWith(s,StringComparison.OrdinalIgnoreCase)))!=null)
                suffix=suffix.Substring(known.Length).TrimStart();
            return suffix.Length==0 || suffix.Equals("LAST JOIN",StringComparison.OrdinalIgnoreCase)
                ? Marker : Marker+" "+suffix;
        }
    }

    [HarmonyPatch(typeof(GameManager),"SetMaxPlayers")]
    static class CapacityChange
    {
        static void Prefix(GameManager __instance,ref int __0)
        {
            // Clients that are in a room but are not master leave the call unchanged; the master,
            // and anyone not yet in a room, always gets Limit whatever value the caller passed.
            if(PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            __instance.maxPlayersPhoton=Plugin.Limit; __0=Plugin.Limit;
        }
    }

    [HarmonyPatch(typeof(SteamLobbyManager),"HostLobby")]
    static class SteamCapacity
    {
        static void Prefix(){GameManager.instance.maxPlayers=Plugin.Limit;}
    }

    [HarmonyPatch(typeof(NetworkConnect),"OnConnectedToMaster")]
    static class PhotonCapacity
    {
        static void Prefix(){GameManager.instance.maxPlayers=Plugin.Limit;}
    }

    [HarmonyPatch]
    static class RoomCreation
    {
        /// <summary>
        /// Both Photon entry points that can create a room receive the same prefix, which relies on
        /// each having a parameter named roomOptions.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PhotonNetwork),"CreateRoom");
            yield return AccessTools.Method(typeof(PhotonNetwork),"JoinRandomOrCreateRoom");
        }
        static void Prefix(RoomOptions roomOptions)
        {
            if(roomOptions==null) return;
            roomOptions.MaxPlayers=Plugin.Limit;
            if(roomOptions.CustomRoomProperties==null)
                roomOptions.CustomRoomProperties=new ExitGames.Client.Photon.Hashtable();
            // A missing or non-string name reads as null here, which Title turns into the bare
            // Marker.
            roomOptions.CustomRoomProperties["server_name"]=Plugin.Title(
                roomOptions.CustomRoomProperties["server_name"] as string);
            // Adding the key to the lobby list makes the rewritten name visible to players
            // browsing rooms, not only to those inside the room.
            string[] aliases=roomOptions.CustomRoomPropertiesForLobby ?? new string[0];
            if(!aliases.Contains("server_name"))
                roomOptions.CustomRoomPropertiesForLobby=aliases.Concat(new[]{"server_name"}).ToArray();
        }
    }

    [HarmonyPatch(typeof(Room),"SetCustomProperties")]
    static class KeepRoomTitle
    {
        static void Prefix(Room __instance,ExitGames.Client.Photon.Hashtable __0)
        {
            // Only the master's writes to its current room are rewritten, so names arriving from
            // other clients and other rooms pass through unchanged.
            if(__instance==PhotonNetwork.CurrentRoom && PhotonNetwork.IsMasterClient
                && __0!=null && __0.ContainsKey("server_name"))
                __0["server_name"]=Plugin.Title(__0["server_name"] as string);
        }
    }

    [HarmonyPatch(typeof(NetworkConnect),"OnCreatedRoom")]
    static class AdvertisedName
    {
        static void Postfix()
        {
            Room room=PhotonNetwork.CurrentRoom;
            if(room==null || !PhotonNetwork.IsMasterClient) return;
            string original=room.CustomProperties["server_name"] as string;
            string adjusted=Plugin.Title(original);
            // SetCustomProperties also runs through KeepRoomTitle; because Title is idempotent,
            // that second pass leaves the value unchanged.
            if(original!=adjusted)room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable{{"server_name",adjusted}});
        }
    }

    [HarmonyPatch]
    static class TruckArrivals
    {
        /// <summary>
        /// Holds Photon actor numbers, not Steam ids; it is emptied whenever a new level starts
        /// generating.
        /// </summary>
        internal static readonly HashSet<int> Pending=new HashSet<int>();
        [HarmonyPatch(typeof(LevelGenerator),"Start"),HarmonyPrefix]
        static void NewScene(){Pending.Clear();LevelBoxes.BeginLevel();}
        [HarmonyPatch(typeof(NetworkManager),"OnPlayerEnteredRoom"),HarmonyPrefix]
        static void Joined(Player __0)
        {
            if(LateJoin.Accepting && __0!=null && !__0.IsLocal && PhotonNetwork.IsMasterClient
                && LevelGenerator.Instance && LevelGenerator.Instance.Generated)Pending.Add(__0.ActorNumber);
        }
        [HarmonyPatch(typeof(NetworkManager),"OnPlayerLeftRoom"),HarmonyPrefix]
        static void Left(Player __0){Pending.Remove(__0.ActorNumber);}
        [HarmonyPatch(typeof(PlayerAvatar),"Spawn"),HarmonyPrefix]
        static void Spawn(PlayerAvatar __instance,ref Vector3 __0,ref Quaternion __1)
        {
            // Pending.Remove both tests and consumes the entry, so only the first remote spawn
            // after a late join is redirected. The entry is spent even when no safety point
            // exists.
            if(!PhotonNetwork.IsMasterClient || __instance==PlayerAvatar.instance || !__instance.photonView
                || __instance.photonView.IsMine || !Pending.Remove(__instance.photonView.OwnerActorNr))return;
            TruckSafetySpawnPoint safe=TruckSafetySpawnPoint.instance;
            if(!safe) return;
            __0=safe.transform.position;
            __1=safe.transform.rotation;
        }
    }

    [HarmonyPatch]
    static class Upgrades
    {
        static readonly Dictionary<string,string> Fields=new Dictionary<string,string>
        {
            {"UpgradePlayerHealth","playerUpgradeHealth"},
            {"UpgradePlayerEnergy","playerUpgradeStamina"},
            {"UpgradePlayerExtraJump","playerUpgradeExtraJump"},
            {"UpgradeMapPlayerCount","playerUpgradeMapPlayerCount"},
            {"UpgradePlayerTumbleLaunch","playerUpgradeLaunch"},
            {"UpgradePlayerTumbleClimb","playerUpgradeTumbleClimb"},
            {"UpgradeDeathHeadBattery","playerUpgradeDeathHeadBattery"},
            {"UpgradePlayerTumbleWings","playerUpgradeTumbleWings"},
            {"UpgradePlayerSprintSpeed","playerUpgradeSpeed"},
            {"UpgradePlayerCrouchRest","playerUpgradeCrouchRest"},
            {"UpgradePlayerGrabStrength","playerUpgradeStrength"},
            {"UpgradePlayerThrowStrength","playerUpgradeThrow"},
            {"UpgradePlayerGrabRange","playerUpgradeRange"}
        };
        /// <summary>
        /// Pairs each PunManager upgrade method taking (string, int) with the StatsManager
        /// dictionary it changes; its keys are also the exact set of patched methods.
        /// </summary>
        static readonly Dictionary<MethodInfo,FieldInfo> StatFields=Fields.ToDictionary(
            e=>AccessTools.Method(typeof(PunManager),e.Key,new[]{typeof(string),typeof(int)}),
            e=>AccessTools.Field(typeof(StatsManager),e.Value));
        /// <summary>
        /// Set while the postfix re-invokes the patched method for teammates, so those nested calls
        /// return early instead of spreading the upgrade again.
        /// </summary>
        static bool distributing;
        internal static bool UsingItem;
        static IEnumerable<MethodBase> TargetMethods(){return StatFields.Keys;}
        static void Postfix(MethodBase __originalMethod,PunManager __instance,string __0,int __1)
        {
            if(!UsingItem || distributing || __1<=0 || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient
                || string.IsNullOrEmpty(__0))return;
            distributing=true;
            try
            {
                IEnumerable<string> team=SemiFunc.PlayerGetList().Where(avatar=>avatar)
                    .Select(SemiFunc.PlayerGetSteamID);
                // The RPC is sent the field name without its prefix, for example
                // "playerUpgradeHealth" becomes "Health".
                string field=StatFields[(MethodInfo)__originalMethod].Name;
                foreach(string id in Recipients(__0,team))
                {
                    __originalMethod.Invoke(__instance,new object[]{id,__1});
                    __instance.GetComponent<PhotonView>().RPC("TesterUpgradeCommandRPC",RpcTarget.Others,
                        id,field.Substring("playerUpgrade".Length),__1);
                }
            }
            finally{distributing=false;}
        }
        /// <summary>
        /// Returns how far id lags behind the highest value in the dictionary, floored at zero.
        /// With {a:3, b:1}, b is missing 2; an id that is absent counts as 0 and is missing 3; an
        /// empty dictionary gives 0.
        /// </summary>
        internal static int Missing(Dictionary<string,int> values,string id)
        {
            values.TryGetValue(id,out int current);
            return values.Count==0?0:Math.Max(0,values.Values.Max()-current);
        }
        /// <summary>
        /// Calls each upgrade method once with the player's gap to the team maximum and returns
        /// whether anything was applied, so the caller can sync just once.
        /// </summary>
        internal static bool CatchUp(PlayerAvatar avatar)
        {
            string id=SemiFunc.PlayerGetSteamID(avatar);
            if(string.IsNullOrEmpty(id) || !StatsManager.instance || !PunManager.instance)return false;
            bool changed=false;
            foreach(KeyValuePair<MethodInfo,FieldInfo> entry in StatFields)
            {
                Dictionary<string,int> values=(Dictionary<string,int>)entry.Value.GetValue(StatsManager.instance);
                if(values==null)continue;
                int missing=Missing(values,id);
                if(missing>0)
                {
                    entry.Key.Invoke(PunManager.instance,new object[]{id,missing});
                    changed=true;
                }
            }
            return changed;
        }
        /// <summary>
        /// Yields each non-empty teammate id once, in the order given, and skips the buyer, who
        /// already received the upgrade.
        /// </summary>
        internal static IEnumerable<string> Recipients(string buyer,IEnumerable<string> team)
        {
            HashSet<string> seen=new HashSet<string>{buyer};
            foreach(string id in team)
                if(!string.IsNullOrEmpty(id) && seen.Add(id))yield return id;
        }
    }

    [HarmonyPatch(typeof(LevelGenerator),"PlayerSpawn")]
    static class TeamAtLevelStart
    {
        static bool Prefix(LevelGenerator __instance)
        {
            if(!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)return true;
            // Returning false skips the game's own PlayerSpawn once the level is already
            // generated.
            if(__instance.Generated)return false;
            bool changed=false;
            foreach(PlayerAvatar avatar in SemiFunc.PlayerGetList())
                if(avatar)changed|=Upgrades.CatchUp(avatar);
            // Upgrades for all players are applied first and then followed by a single full
            // dictionary sync.
            if(changed)PunManager.instance.SyncAllDictionaries();
            return true;
        }
    }

    [HarmonyPatch(typeof(ItemUpgrade),"PlayerUpgrade")]
    static class ItemUse
    {
        /// <summary>
        /// Saves the previous flag in __state before setting it, and the finalizer restores it even
        /// if PlayerUpgrade throws, so nested or failed uses never leave UsingItem stuck true.
        /// </summary>
        static void Prefix(out bool __state){__state=Upgrades.UsingItem;Upgrades.UsingItem=true;}
        static void Finalizer(bool __state){Upgrades.UsingItem=__state;}
    }
}
