/*
 * Host-side late joining for a Photon room and its Steam lobby. When this client creates a room,
 * it records the room and whether it is publicly visible. On ChangeLevel or the outro, it closes
 * and hides the room, locks the Steam lobby and sets transitioning. It reopens them with the saved
 * visibility once a different LevelGenerator finishes GenerateDoneApply. When a player listed in
 * TruckArrivals.Pending reports PlayerSpawnedRPC, the host sends level setup RPCs to that player
 * alone. FinishJoin then polls every 0.1 s until the player's avatar and modules are ready, sends
 * a snapshot of level state, spawns the avatar at the truck and ends with GenerateDone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Dorvoto.MultiplayerPlus
{
    [HarmonyPatch]
    internal static class LateJoin
    {
        /// <summary>
        /// The room this client created; every host patch compares it with CurrentRoom, so nothing
        /// acts after the client moves to another room.
        /// </summary>
        private static Room hosted;
        /// <summary>
        /// Visibility to restore on reopen, since Transition hides the room.
        /// </summary>
        private static bool listed;
        private static bool steamPublic;
        private static bool transitioning;
        /// <summary>
        /// Generator that was live when the transition began; its own GenerateDoneApply must not
        /// reopen the room.
        /// </summary>
        private static LevelGenerator closingLevel;
        /// <summary>
        /// Actor numbers with a join sequence in flight; HashSet.Add rejects a second sequence for
        /// the same actor.
        /// </summary>
        private static readonly HashSet<int> syncing = new HashSet<int>();
        private static readonly FieldInfo AnimationDone = AccessTools.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
        private static readonly FieldInfo ModuleTarget = AccessTools.Field(typeof(LevelGenerator), "ModulesSpawnedTarget");
        private static readonly FieldInfo ModuleReady = AccessTools.Field(typeof(LevelGenerator), "ModulesReadyPlayerList");
        private static readonly FieldInfo SteamPrivate = AccessTools.Field(typeof(SteamLobbyManager), "privateLobby");
        private static readonly FieldInfo ActivePoint = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo Active = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo Head = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo Tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo Park = AccessTools.Field(typeof(AssetManager), "physDisabledPosition");
        /// <summary>
        /// True only outside transitions, in the recorded room, while it is open; FinishJoin stops
        /// polling as soon as it turns false.
        /// </summary>
        internal static bool Accepting => !transitioning && hosted != null && hosted == PhotonNetwork.CurrentRoom && hosted.IsOpen;

        [HarmonyPostfix, HarmonyPatch(typeof(NetworkConnect), "OnCreatedRoom")]
        private static void RememberRoom()
        {
            if (!Session.Host) return;

            transitioning = false;
            closingLevel = null;
            syncing.Clear();
            hosted = PhotonNetwork.CurrentRoom;
            // steamPublic starts out equal to Photon visibility until RememberAccess reads the
            // Steam lobby setting.
            listed = hosted.IsVisible;
            steamPublic = listed;
        }

        /// <summary>
        /// Priority 800 makes this prefix run ahead of normal-priority patches on ButtonStart. It
        /// adopts the current room if RememberRoom didn't record it, and treats a missing Steam
        /// lobby as not public.
        /// </summary>
        [HarmonyPriority(800), HarmonyPrefix, HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
        private static void RememberAccess()
        {
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;
            if (hosted != PhotonNetwork.CurrentRoom)
            {
                hosted = PhotonNetwork.CurrentRoom;
                listed = hosted.IsVisible;
            }
            SteamLobbyManager lobby = SteamLobbyManager.instance;
            steamPublic = lobby && !(bool)SteamPrivate.GetValue(lobby);
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel"), HarmonyPrefix]
        private static void Transition()
        {
            if (hosted == null || PhotonNetwork.CurrentRoom != hosted || !PhotonNetwork.IsMasterClient) return;
            // Idempotent: ChangeLevel and OutroStart can both fire for one level change, and only
            // the first closes the room.
            if (transitioning) return;

            transitioning = true;
            closingLevel = LevelGenerator.Instance;
            TruckArrivals.Pending.Clear();
            if (hosted.IsOpen)
            {
                PhotonNetwork.SetRoomOpen(false);
            }
            if (hosted.IsVisible)
            {
                hosted.IsVisible = false;
            }
            if (SteamLobbyManager.instance)
            {
                SteamLobbyManager.instance.LockLobby();
            }
            // In-flight FinishJoin loops exit, because Accepting turns false and their syncing
            // entries are gone.
            syncing.Clear();
        }

        [HarmonyPatch(typeof(GameDirector), "OutroStart"), HarmonyPostfix]
        private static void LeavingMap()
        {
            Transition();
        }

        [HarmonyPatch(typeof(LevelGenerator), "GenerateDoneApply"), HarmonyPostfix]
        private static void OpenLoadedLevel()
        {
            if (hosted == null || PhotonNetwork.CurrentRoom != hosted || !PhotonNetwork.IsMasterClient) return;
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return;
            // Example: ChangeLevel stores generator A; a late GenerateDoneApply from A is ignored,
            // and only a new generator B reopens the room.
            if (transitioning && closingLevel && closingLevel == LevelGenerator.Instance) return;

            transitioning = false;
            closingLevel = null;
            PhotonNetwork.SetRoomOpen(true);
            hosted.IsVisible = listed;
            Plugin.Log.LogInfo("Late join open. Public listing: " + listed + ", players: " + hosted.PlayerCount);
            if (SteamLobbyManager.instance)
            {
                SteamLobbyManager.instance.UnlockLobby(steamPublic);
            }
        }

        /// <summary>
        /// Removing the actor also ends its FinishJoin loop, which requires the actor to stay in
        /// syncing.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
        private static void Cancel(Player __0) => syncing.Remove(__0.ActorNumber);

        [HarmonyPatch(typeof(NetworkManager), "PlayerSpawnedRPC"), HarmonyPostfix]
        private static void AvatarReady(NetworkManager __instance, PhotonMessageInfo __0)
        {
            Player player = __0.Sender;
            // The sender must be a remote player in the recorded room who is awaiting a truck
            // arrival and isn't already syncing.
            if (!PhotonNetwork.IsMasterClient || player == null || player.IsLocal || hosted == null ||
                hosted != PhotonNetwork.CurrentRoom || hosted.GetPlayer(player.ActorNumber) != player ||
                !Accepting || !TruckArrivals.Pending.Contains(player.ActorNumber) || !syncing.Add(player.ActorNumber)) return;

            __instance.photonView.RPC("AllPlayerSpawnedRPC", player);
            LevelGenerator level = LevelGenerator.Instance;
            if (!level)
            {
                // Without a generator the entry is dropped, so a later PlayerSpawnedRPC can start
                // over.
                syncing.Remove(player.ActorNumber);
                return;
            }
            level.PhotonView.RPC("ModuleAmountRPC", player, (int)ModuleTarget.GetValue(level));
            __instance.StartCoroutine(FinishJoin(player, level));
        }

        /// <summary>
        /// Polls until the joiner is ready, then sends catch-up state in one pass. The 12-second
        /// timeout doesn't abort the wait: it logs one diagnostic line, sets failAt to infinity and
        /// keeps waiting while the loop conditions hold.
        /// </summary>
        private static IEnumerator FinishJoin(Player player, LevelGenerator level)
        {
            const float timeout = 12f;
            float failAt = Time.unscaledTime + timeout;
            while (Accepting && level && LevelGenerator.Instance == level &&
                   hosted == PhotonNetwork.CurrentRoom && PhotonNetwork.IsMasterClient &&
                   syncing.Contains(player.ActorNumber) && hosted.GetPlayer(player.ActorNumber) == player)
            {
                PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
                List<Player> ready = (List<Player>)ModuleReady.GetValue(level);
                // Ready means the generator lists the player in ModulesReadyPlayerList and their
                // own avatar is registered with a Steam ID. The singletons used below must also
                // exist.
                if (ready != null && ready.Contains(player) && avatar && avatar != PlayerAvatar.instance &&
                    avatar.photonView && !avatar.photonView.IsMine && avatar.photonView.Owner == player &&
                    StatsManager.instance && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar)) &&
                    TruckSafetySpawnPoint.instance && ValuableDirector.instance && PunManager.instance)
                {
                    syncing.Remove(player.ActorNumber);
                    ValuableDirector director = ValuableDirector.instance;
                    PhotonView view = director.GetComponent<PhotonView>();
                    // The `v => v` predicate uses Unity's bool conversion, so destroyed entries
                    // are left out of the target counts.
                    view.RPC("ValuablesTargetSetRPC", player, new object[] { director.valuableList.Count(v => v) });
                    view.RPC("CosmeticWorldObjectTargetSetRPC", player, new object[] { RoundDirector.instance.cosmeticWorldObjects.Count(v => v) });
                    view.RPC("VolumesAndSwitchSetupRPC", player);
                    Upgrades.CatchUp(avatar);
                    PunManager.instance.SyncAllDictionaries();
                    // Each other avatar's current pose goes to the joiner only, so existing
                    // players appear where they stand rather than at their own spawns.
                    foreach (PlayerAvatar other in SemiFunc.PlayerGetList())
                    {
                        if (other && other != avatar && other.photonView)
                        {
                            other.photonView.RPC("SpawnRPC", player, other.transform.position, other.transform.rotation, false);
                        }
                    }
                    Transform truck = TruckSafetySpawnPoint.instance.transform;
                    avatar.Spawn(truck.position, truck.rotation, false);
                    AttachBodies(avatar, level);
                    ExtractionPoint point = (ExtractionPoint)ActivePoint.GetValue(RoundDirector.instance);
                    // Resends activation only for a point that is both active and not yet
                    // complete.
                    if (point && !ExtractionLocks.Completed(point) && (bool)Active.GetValue(RoundDirector.instance))
                    {
                        RoundDirector.instance.GetComponent<PhotonView>().RPC("ExtractionPointActivateRPC", player, point.GetComponent<PhotonView>().ViewID);
                    }

                    PlayerAvatar host = PlayerAvatar.instance;
                    // Sent only after the host's own avatar finished its level animation, so the
                    // joiner never gets it early.
                    if (host && host.photonView && host.photonView.Owner == PhotonNetwork.LocalPlayer && (bool)AnimationDone.GetValue(host))
                    {
                        host.photonView.RPC("LoadingLevelAnimationCompletedRPC", player);
                        Plugin.Log.LogInfo("Host loading confirmation sent to actor " + player.ActorNumber);
                    }
                    // Sent last, after all state above. SceneInitialization stops buffering the
                    // host's GenerateDone, so this direct send is how a late joiner receives it.
                    level.PhotonView.RPC("GenerateDone", player);
                    Plugin.Log.LogInfo("Truck spawn and level snapshot sent to actor " + player.ActorNumber);
                    yield break;
                }

                if (Time.unscaledTime >= failAt)
                {
                    Plugin.Log.LogInfo("Waiting for late join actor " + player.ActorNumber + "; modules ready=" +
                                       (ready != null && ready.Contains(player)) + ", avatar registered=" + (bool)avatar);
                    failAt = float.PositiveInfinity;
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }
        }

        /// <summary>
        /// Creates a networked death head and tumble object at the asset manager's parked position
        /// for whichever of the two the avatar lacks. The new object and the avatar are linked in
        /// both directions.
        /// </summary>
        private static void AttachBodies(PlayerAvatar avatar, LevelGenerator level)
        {
            Vector3 parked = (Vector3)Park.GetValue(AssetManager.instance);
            if (!(PlayerDeathHead)Head.GetValue(avatar))
            {
                GameObject go = PhotonNetwork.Instantiate(level.PlayerDeathHeadPrefab.name, parked, Quaternion.identity, 0);
                PlayerDeathHead head = go.GetComponent<PlayerDeathHead>();
                head.playerAvatar = avatar;
                Head.SetValue(avatar, head);
            }
            if (!(PlayerTumble)Tumble.GetValue(avatar))
            {
                GameObject go = PhotonNetwork.Instantiate(level.PlayerTumblePrefab.name, parked, Quaternion.identity, 0);
                PlayerTumble tumble = go.GetComponent<PlayerTumble>();
                tumble.playerAvatar = avatar;
                Tumble.SetValue(avatar, tumble);
            }
        }
    }
}
