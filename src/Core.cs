/*
 * Harmony patches that change cosmetic box extraction, show a room HUD, rewrite server-list player
 * counts and catch late arrivals up with the host's state. BoxExtraction's prefix and postfix
 * record which box made the extracted list grow, so a box is not counted twice. Its transpiler
 * also routes the loop count through ExtractionLimit. The HUD is created once, from HaulUI or the
 * lobby page, and kept across scenes. It redraws when Photon room callbacks fire and at most every
 * 0.2 s from polling. When an avatar's owner reports its level animation finished, the HUD marks
 * that player joined and NewListener, on the host, sends cart poses and the voice binding once per
 * actor per level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dorvoto.MultiplayerPlus
{
    /// <summary>
    /// Counts each extracted cosmetic box only once and, when adjusting,
    /// keeps the extraction loop count at three or more.
    /// </summary>
    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    internal static class BoxExtraction
    {
        /// <summary>
        /// Keys are held weakly, so destroyed boxes drop out. The stored value is unused, and only
        /// the presence of a key matters.
        /// </summary>
        static readonly ConditionalWeakTable<CosmeticWorldObject, object> done = new();
        static readonly FieldInfo Extracted = AccessTools.Field(typeof(RoundDirector), "cosmeticWorldObjectsExtracted");

        /// <summary>
        /// Callers only run this when RoundDirector.instance exists: the prefix checks it, and the
        /// postfix runs it only when the prefix stored a count.
        /// </summary>
        static int Count() => ((List<SemiFunc.Rarity>)Extracted.GetValue(RoundDirector.instance)).Count;

        /// <summary>
        /// A __state of -1 tells the postfix not to record anything. Returning false skips the
        /// original ExtractRPC.
        /// </summary>
        static bool Prefix(CosmeticWorldObject __instance, out int __state)
        {
            if (!AdjustExtraction)
            {
                __state = -1;
                return true;
            }

            __state = RoundDirector.instance ? Count() : -1;
            // A box already recorded is blocked even when no RoundDirector exists.
            return !done.TryGetValue(__instance, out _);
        }

        static void Postfix(CosmeticWorldObject __instance, int __state)
        {
            // The box is recorded only if the list actually grew, so a call that added nothing can
            // run again. For example, 4 before and 5 after marks the box.
            if (__state >= 0 && Count() > __state)
                done.GetOrCreateValue(__instance);
        }

        static bool AdjustExtraction => Session.ManagedRoom
            || (!PhotonNetwork.InRoom && LevelBoxes.SpawnAllThisLevel);

        /// <summary>
        /// For example, a native value of 1 becomes 3 when adjusting, and 5 stays 5.
        /// </summary>
        static int ExtractionLimit(int native) => AdjustExtraction ? Math.Max(3, native) : native;

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo loopCount = AccessTools.Method(typeof(ValuableDirector), nameof(ValuableDirector.CosmeticWorldObjectLevelLoopsClampedGet));
            MethodInfo limit = AccessTools.Method(typeof(BoxExtraction), nameof(ExtractionLimit));
            bool found = false;
            foreach(CodeInstruction i in code)
            {
                // Each call to the loop-count getter leaves its result on the stack, and the
                // inserted call replaces it with ExtractionLimit's result. Every occurrence is
                // patched.
                if(i.Calls(loopCount))
                {
                    found = true;
                    yield return i;
                    yield return new CodeInstruction(OpCodes.Call, limit);
                }
                else yield return i;
            }
            // Throwing makes the patch fail when the getter call is absent, instead of silently
            // applying no change.
            if(!found) throw new InvalidOperationException("Unsupported extraction routine.");
        }
    }

    /// <summary>
    /// Heads-up display that shows the room's player count and whether it is listed online.
    /// </summary>
    [HarmonyPatch(typeof(HaulUI), nameof(HaulUI.Start))]
    internal static class HudInstall
    {
        static void Postfix(HaulUI __instance) => Create(__instance.GetComponent<TextMeshProUGUI>());

        internal static void Create(TextMeshProUGUI sample)
        {
            if (!sample || !sample.canvas) return;
            // Only one HUD is built; the lobby and HaulUI paths share it.
            if (CountHud.Instance) return;
            var host = new GameObject("DORVOTO Session HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            // The overlay canvas survives scene loads, so the counter stays visible from lobby
            // into levels.
            UnityEngine.Object.DontDestroyOnLoad(host);
            var canvas = host.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 9000;
            var scale = host.GetComponent<CanvasScaler>(); scale.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scale.referenceResolution = new Vector2(1920, 1080); scale.matchWidthOrHeight = .5f;
            var go = new GameObject("DORVOTO Player Counter", typeof(RectTransform), typeof(TextMeshProUGUI)); go.transform.SetParent(host.transform, false);
            var status = go.GetComponent<TextMeshProUGUI>(); var r = status.rectTransform;
            // Anchor and pivot sit at the bottom-left corner, offset 12 by 10 reference pixels.
            r.anchorMin = r.anchorMax = r.pivot = Vector2.zero; r.anchoredPosition = new Vector2(12, 10);
            status.font = sample.font; status.fontSharedMaterial = sample.fontSharedMaterial; status.color = sample.color;
            status.fontSize = Plugin.HudSize.Value;
            // The box scales with font size; a size of 20 gives 560 by 340.
            r.sizeDelta = new Vector2(status.fontSize * 28, status.fontSize * 17);
            status.richText = true; status.alignment = TextAlignmentOptions.BottomLeft; status.raycastTarget = false;
            go.AddComponent<CountHud>();
        }
    }

    /// <summary>
    /// Installs the same display from the lobby page.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageLobby), "Start")]
    internal static class LobbyHud
    {
        static void Postfix(MenuPageLobby __instance) => HudInstall.Create(__instance.GetComponentInChildren<TextMeshProUGUI>(true));
    }

    public sealed class CountHud : MonoBehaviourPunCallbacks
    {
        TextMeshProUGUI label;
        internal static CountHud Instance;
        /// <summary>
        /// Starting at -1 forces the first Refresh inside a room to draw.
        /// </summary>
        int previousCount = -1, previousMax = -1;
        bool online; float nextPoll; bool dirty;
        /// <summary>
        /// A hideAt of 0 means the player is still joining. Otherwise it is the unscaled time when
        /// the "Joined" notice disappears.
        /// </summary>
        sealed class Arrival { internal string name; internal float hideAt; }
        /// <summary>
        /// Sorted by actor number, so notices are listed in join-number order.
        /// </summary>
        readonly SortedDictionary<int, Arrival> arrivals = new();
        readonly List<int> expired = new();
        internal void Ready(int actor)
        {
            // Unknown actors and ones already marked are ignored, so a repeated call does not
            // extend the five-second window.
            if (!arrivals.TryGetValue(actor, out Arrival arrival) || arrival.hideAt != 0) return;
            arrival.hideAt = Time.unscaledTime + 5; dirty = true; Refresh();
        }

        void Awake() { Instance = this; label = GetComponent<TextMeshProUGUI>(); Refresh(); }
        /// <summary>
        /// Unscaled time keeps polling going when the time scale is zero.
        /// </summary>
        void Update() { if (Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + .2f; Refresh(); } }
        void Refresh()
        {
            var room = PhotonNetwork.CurrentRoom;
            label.enabled = room != null;
            // Clearing state outside a room makes the next room start fresh and redraw.
            if (room is null) { arrivals.Clear(); previousCount = -1; return; }
            bool now = Listed(room.IsVisible, room.IsOpen, room.PlayerCount, room.MaxPlayers);
            expired.Clear();
            // Expired keys are collected first because entries cannot be removed while the
            // dictionary is being enumerated.
            foreach(var entry in arrivals) if(entry.Value.hideAt > 0 && entry.Value.hideAt <= Time.unscaledTime) expired.Add(entry.Key);
            foreach(int actor in expired) { arrivals.Remove(actor); dirty = true; }
            // The text is rebuilt only when notices, listing state, count or capacity changed.
            if (!dirty && online == now && previousCount == room.PlayerCount && previousMax == room.MaxPlayers) return;
            online = now; previousCount = room.PlayerCount; previousMax = room.MaxPlayers; dirty = false;
            var notices = new System.Text.StringBuilder();
            foreach(var arrival in arrivals.Values)
                notices.Append(arrival.name).AppendLine(arrival.hideAt == 0 ? " Joining" : " Joined");
            // Each notice ends with a newline, so the counter lines appear below them.
            label.text = notices + "PLAYER COUNT: " + SlotText.Format(previousCount, previousMax)
                + "\nSTATUS: " + (online ? "<color=#8DED91>ONLINE</color>" : "<color=#F19B83>OFFLINE</color>");
        }
        internal static bool Listed(bool visible, bool open, int count, int maximum)
            => visible && open && count < maximum;
        public override void OnJoinedRoom() => Refresh();
        public override void OnLeftRoom() => Refresh();
        public override void OnPlayerEnteredRoom(Player p)
        {
            // Angle brackets are swapped for full-width forms so a nickname cannot act as a
            // rich-text tag. Line breaks become spaces so each notice stays on one line.
            string name = (p.NickName ?? "Player").Replace('<', '＜').Replace('>', '＞')
                .Replace('\n', ' ').Replace('\r', ' ');
            // A returning actor's entry is overwritten and goes back to "Joining".
            arrivals[p.ActorNumber] = new Arrival { name = name };
            dirty = true; Refresh();
        }
        public override void OnPlayerLeftRoom(Player p) { arrivals.Remove(p.ActorNumber); dirty = true; Refresh(); }
    }

    /// <summary>
    /// Marks a player as arrived once their level loading animation has completed
    /// and passes them on to the host's catch-up sync.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC))]
    internal static class ArrivalReady
    {
        static void Postfix(
            PlayerAvatar __instance, PhotonMessageInfo __0, bool ___levelAnimationCompleted)
        {
            // The field value is read after the RPC ran. Only an RPC sent by the avatar's own view
            // owner is acted on.
            if(!___levelAnimationCompleted || __0.Sender is null || !__instance.photonView
                || __instance.photonView.Owner != __0.Sender) return;
            if(CountHud.Instance) CountHud.Instance.Ready(__0.Sender.ActorNumber);
            NewListener.Ready(__instance, __0.Sender);
        }
    }

    /// <summary>
    /// Highlights the player count of full-size rooms in the server list.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageServerList), nameof(MenuPageServerList.CreateServerElement))]
    internal static class SlotText
    {
        internal static string Format(int count, int max)
            => "<color=#FFA329>" + count + "</color>/" + max;

        static void SetSlots(TMP_Text label, string value)
        {
            // For example, "3/8" is coloured only when 8 equals Plugin.Limit; any other text is
            // set unchanged.
            string[] slots = value.Split('/');
            if(slots.Length == 2 && int.TryParse(slots[0], out int count)
                && int.TryParse(slots[1], out int max) && max == Plugin.Limit)
            {
                label.richText = true; label.text = Format(count, max);
            }
            else label.text = value;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            FieldInfo slots = AccessTools.Field(typeof(MenuElementServer), "textPlayers");
            MethodInfo setter = AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.text));
            bool loaded = false, replaced = false;
            foreach(CodeInstruction i in code)
            {
                // The flag is set when textPlayers is loaded, so the next text setter after it is
                // taken to write that label.
                if(i.LoadsField(slots, false)) loaded = true;
                if(loaded && i.Calls(setter))
                {
                    // The stack already holds the label and the string, which matches
                    // SetSlots(TMP_Text, string), so the virtual setter call can become a static
                    // call.
                    i.opcode = OpCodes.Call;
                    i.operand = AccessTools.Method(typeof(SlotText), nameof(SetSlots));
                    // Resetting the flag limits replacement to the first setter after each load.
                    loaded = false; replaced = true;
                }
                yield return i;
            }
            if(!replaced) throw new InvalidOperationException("Unsupported server list text layout");
        }
    }

    /// <summary>
    /// Sends cart positions and the host's voice binding to a newly arrived player.
    /// </summary>
    internal static class NewListener
    {
        /// <summary>
        /// Actors already served in the current level; the set is cleared when
        /// LevelGenerator.Instance changes.
        /// </summary>
        private static readonly HashSet<int> readyActors = new();
        private static LevelGenerator scene;
        internal static void Ready(PlayerAvatar avatar, Player recipient)
        {
            // The recipient must still be the same player object in the current room and must own
            // the avatar.
            if (!Session.Host || recipient is null || recipient.IsLocal || !avatar
                || !avatar.photonView || avatar.photonView.Owner != recipient
                || PhotonNetwork.CurrentRoom.GetPlayer(recipient.ActorNumber) != recipient)
            {
                return;
            }
            LevelGenerator level = LevelGenerator.Instance;
            if(!level) return;
            if(scene != level){ scene = level; readyActors.Clear(); }
            // Add returns false for an actor already handled this level, so the catch-up is sent
            // once.
            if(!readyActors.Add(recipient.ActorNumber)) return;
            foreach(var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
            {
                var grabbed = cart.GetComponentInParent<PhysGrabObject>();
                if(grabbed && grabbed.rb)
                {
                    var view = grabbed.GetComponent<PhotonView>();
                    // Views with ViewID 0 or less are skipped. The pose is sent only to the
                    // recipient.
                    if(view && view.ViewID > 0) view.RPC("SetPositionRPC", recipient, grabbed.rb.position, grabbed.rb.rotation);
                }
            }
            // The coroutine runs on the level, so it stops if that level is destroyed.
            level.StartCoroutine(RefreshVoice(level, recipient, PhotonNetwork.CurrentRoom));
        }

        // Retry for a short while until the local voice object is ready,
        // then send its binding to the arrived player.
        private static IEnumerator RefreshVoice(LevelGenerator level, Player recipient, Room room)
        {
            // The retry window is 10 s. At 0.25 s per try that is about 40 attempts, and it ends
            // early if the level, host role, room or recipient changes.
            float until = Time.unscaledTime + 10;
            while(level && LevelGenerator.Instance == level && Session.Host
                && room == PhotonNetwork.CurrentRoom && room.GetPlayer(recipient.ActorNumber) == recipient
                && Time.unscaledTime < until)
            {
                var local = PlayerAvatar.instance;
                var voice = PlayerVoiceChat.instance;
                var view = voice ? voice.GetComponent<PhotonView>() : null;
                if(local && local.photonView && local.photonView.IsMine
                    && view && view.IsMine && view.ViewID > 0)
                {
                    local.photonView.RPC("UpdateMyPlayerVoiceChat", recipient, view.ViewID);
                    // Voice targets are invalidated only after the binding has been sent.
                    PlayerVoiceChat.VoiceTargetPlayersInvalidate();
                    Plugin.Log.LogInfo("Host voice binding sent to ready actor " + recipient.ActorNumber);
                    break;
                }
                yield return new WaitForSecondsRealtime(.25f);
            }
        }
    }
}
