/*
 * Per-client Photon component for host moderation and cosmetic token grants. On joining, the
 * client advertises two room-player properties, and the host only sends to players that advertise
 * them. The host sends targeted reliable events laid out as key, op, nonce, value and number.
 * Clients apply mute or token grants from the current master and answer token grants with a
 * receipt, which the host matches against its pending nonces to build Status. All tracking state
 * is cleared on joining, leaving or a master switch. Bans live in the plugin config as
 * comma-separated id:base64-name pairs and are enforced on the host when a banned player enters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Dorvoto.MultiplayerPlus {
public sealed class Session : MonoBehaviourPunCallbacks, IOnEventCallback {
    /// <summary>
    /// Set in Awake and read by the Harmony patches and the menu code.
    /// </summary>
    internal static Session Current;
    internal static bool Host => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    /// <summary>
    /// True when this client is the host or the current master has advertised Key.
    /// </summary>
    internal static bool ManagedRoom => PhotonNetwork.InRoom && (Host || Compatible(PhotonNetwork.MasterClient));
    private const byte Channel = 176;
    private const string Key = "dorvoto.rmp/1.1";
    private const string SingleTokenKey = "dorvoto.rmp/single-token";
    private readonly HashSet<int> muted = new();
    /// <summary>
    /// Maps each outstanding grant nonce to the actor expected to send its receipt.
    /// </summary>
    private readonly Dictionary<string, int> pendingTokens = new();
    /// <summary>
    /// Nonces this client has already acted on, so a repeated grant event adds no tokens.
    /// </summary>
    private readonly HashSet<string> received = new();
    internal string Status = "";
    internal bool microphoneBlocked;
    /// <summary>
    /// Marks a batch in which a send failed or a recipient left before replying; it is cleared only
    /// when a new batch starts with nothing pending.
    /// </summary>
    private bool incomplete;

    private void Awake() { Current = this; }

    public override void OnJoinedRoom() {
        Reset();
        var values = new ExitGames.Client.Photon.Hashtable();
        values.Add(Key, true);
        values.Add(SingleTokenKey, true);
        PhotonNetwork.LocalPlayer.SetCustomProperties(values);
    }
    public override void OnLeftRoom() { Reset(); }
    /// <summary>
    /// A new master clears the mute block and pending grants, because they belonged to the previous
    /// host.
    /// </summary>
    public override void OnMasterClientSwitched(Player next) { Reset(); }
    private void Reset() {
        muted.Clear();
        received.Clear();
        pendingTokens.Clear();
        incomplete = false;
        microphoneBlocked = false;
        Status = "";
    }

    public override void OnPlayerLeftRoom(Player p) {
        muted.Remove(p.ActorNumber);
        foreach (var nonce in pendingTokens.Where(x => x.Value == p.ActorNumber).Select(x => x.Key).ToArray()) {
            pendingTokens.Remove(nonce);
            incomplete = true;
            Status = "Player left before confirming tokens.";
        }
    }
    internal static bool Compatible(Player p) => p != null && (p.IsLocal || Equals(p.CustomProperties[Key], true));
    /// <summary>
    /// Requires the player to still be the same object in the current room and to have a numeric
    /// UserId whose upper 32 bits equal the fixed constant.
    /// </summary>
    internal static bool Valid(Player p) =>
        p != null && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.GetPlayer(p.ActorNumber, false) == p
        && ulong.TryParse(p.UserId, out var id) && id >> 32 == 17825793;
    /// <summary>
    /// Returns RaiseEvent's result, which callers use to decide whether to record the send.
    /// </summary>
    private static bool Send(Player p, string op, string nonce, string value, int number) =>
        PhotonNetwork.RaiseEvent(Channel, new object[] { Key, op, nonce, value, number }, new RaiseEventOptions { TargetActors = new[] { p.ActorNumber } }, SendOptions.SendReliable);

    public void OnEvent(EventData e) {
        // Drops any event that is not on this channel, that arrives outside a room, or that is not
        // a five-element array starting with Key and ending in an int.
        if (e.Code != Channel || !PhotonNetwork.InRoom || e.CustomData is not object[] d || d.Length != 5 || !Equals(d[0], Key)
            || d[4] is not int number) return;
        var op = d[1] as string; var nonce = d[2] as string;
        if (op == "receipt") {
            // Only the host accepts a receipt, and only from the actor the nonce was sent to; with
            // two pending, one valid receipt sets "Waiting for 1 token receipts."
            if (Host && nonce != null && pendingTokens.TryGetValue(nonce, out var expected) && expected == e.Sender && pendingTokens.Remove(nonce))
                Status = pendingTokens.Count == 0 ? incomplete ? "Some tokens were not confirmed." : "Token delivery confirmed." : "Waiting for " + pendingTokens.Count + " token receipts.";
            return;
        }
        // Mute and grant orders are only taken from the current master, and the master ignores its
        // own.
        if (e.Sender != PhotonNetwork.MasterClient.ActorNumber || PhotonNetwork.IsMasterClient) return;
        if (op == "mute") microphoneBlocked = number != 0;
        // A single-token order must carry a tier from 0 to 3, while "tokens" maps to -1, meaning
        // all four; received.Add rejects a nonce already seen.
        if ((op == "tokens" || op == "singleToken") && (op == "tokens" || number is >= 0 and < 4) && !string.IsNullOrEmpty(nonce) && received.Add(nonce)) StartCoroutine(GrantWhenReady(PhotonNetwork.CurrentRoom, PhotonNetwork.MasterClient, nonce, op == "tokens" ? -1 : number));
    }
    private IEnumerator GrantWhenReady(Room room, Player host, string nonce, int tier) {
        // Polls every quarter second of real time until the token managers exist, then grants and
        // replies once; a change of room or master ends the wait without a receipt.
        while (room == PhotonNetwork.CurrentRoom && host == PhotonNetwork.MasterClient) {
            if (MetaManager.instance && CosmeticTokenUI.instance) { GiveLocal(tier); Send(host, "receipt", nonce, "", 0); break; }
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }
    private static void GiveLocal(int tier) {
        if (tier >= 0) MetaManager.instance.CosmeticTokenAdd((SemiFunc.Rarity)tier);
        else for (int i = 0; i < 4; i++) MetaManager.instance.CosmeticTokenAdd((SemiFunc.Rarity)i);
    }
    internal static bool SupportsSingle(Player p) => p != null && (p.IsLocal || Equals(p.CustomProperties[SingleTokenKey], true));
    private void Deliver(Player p, int tier) {
        if (p.IsLocal) { GiveLocal(tier); return; }
        var nonce = Guid.NewGuid().ToString("N");
        // For "tokens" the number is unused by the receiver, so -1 is sent as 0; only a successful
        // send is recorded as pending.
        if (Send(p, tier < 0 ? "tokens" : "singleToken", nonce, "", Math.Max(0, tier))) { pendingTokens.Add(nonce, p.ActorNumber); Status = "Waiting for token delivery."; }
        else { incomplete = true; Status = "Token delivery failed."; }
    }
    internal void GiveSingle(Player p, int tier) {
        if (!Host || !SupportsSingle(p) || PhotonNetwork.CurrentRoom.GetPlayer(p.ActorNumber, false) != p || tier is < 0 or > 3) return;
        if (p.IsLocal && (!MetaManager.instance || !CosmeticTokenUI.instance)) { Status = "Token inventory is loading."; return; }
        // A failure from an unfinished earlier batch keeps being reported until every receipt is
        // in.
        if (pendingTokens.Count == 0) incomplete = false;
        Status = "Added one token to " + p.NickName + ".";
        Deliver(p, tier);
    }
    internal void GiveEveryone() {
        // Refuses the grant if any player in the room has not advertised Key.
        if (!Host || !MetaManager.instance || !CosmeticTokenUI.instance || PhotonNetwork.PlayerList.Any(p => !Compatible(p))) return;
        // Only one all-player batch may be outstanding at a time.
        if (pendingTokens.Count > 0) { Status = "Waiting for previous token receipts."; return; }
        incomplete = false;
        Status = "Added one of each token.";
        foreach (var p in PhotonNetwork.PlayerList) Deliver(p, -1);
    }
    internal bool Muted(Player p) => muted.Contains(p.ActorNumber);
    internal void ToggleMute(Player p) {
        if (!Host || !Valid(p) || p.IsLocal || !Compatible(p)) return;
        bool mute = !Muted(p);
        // The local mute set changes only if the event was sent.
        if (!Send(p, "mute", "", "", mute ? 1 : 0)) return;
        if (mute) muted.Add(p.ActorNumber); else muted.Remove(p.ActorNumber);
    }
    internal static Dictionary<string, string> Bans() {
        var dict = new Dictionary<string, string>();
        // Entries without exactly one colon are skipped, and an empty setting gives a single empty
        // entry that is skipped too; a repeated id keeps its last name, and undecodable base64
        // stores "Unknown".
        foreach (var entry in Plugin.BanData.Value.Split(',')) {
            var parts = entry.Split(':');
            if (parts.Length == 2) try { dict[parts[0]] = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])); } catch (FormatException) { dict[parts[0]] = "Unknown"; }
        }
        return dict;
    }
    private static void Save(Dictionary<string, string> bans) {
        // Writes the setting and saves the config file at once, so bans persist.
        Plugin.BanData.Value = string.Join(",", bans.Select(x => x.Key + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(x.Value))).ToArray());
        Plugin.BanData.ConfigFile.Save();
    }
    internal void Unban(string id) { if (!Host) return; var bans = Bans(); if (bans.Remove(id)) Save(bans); }
    internal void Remove(Player p, bool ban) {
        if (!Host || !Valid(p) || p.IsLocal || !NetworkManager.instance) return;
        // Records the ban under the UserId before kicking, with an empty name when NickName is
        // null.
        if (ban) { var bans = Bans(); bans[p.UserId] = p.NickName ?? ""; Save(bans); }
        Plugin.Log.LogInfo("Host moderation disconnect, actor " + p.ActorNumber);
        NetworkManager.instance.KickPlayer(p);
    }
    public override void OnPlayerEnteredRoom(Player p) { if (Host && Valid(p) && Bans().ContainsKey(p.UserId)) StartCoroutine(EnforceBan(p)); }
    private IEnumerator EnforceBan(Player p) {
        // Waits in 0.2-second real-time steps for the NetworkManager, checks the ban list again so
        // an unban in the meantime cancels the kick, then kicks once; losing host status or the
        // player ends the wait.
        while (Host && Valid(p)) {
            if (NetworkManager.instance) {
                if (!Bans().ContainsKey(p.UserId)) break;
                Plugin.Log.LogInfo("Host ban disconnect, actor " + p.ActorNumber);
                NetworkManager.instance.KickPlayer(p);
                break;
            }
            yield return new WaitForSecondsRealtime(0.2f);
        }
    }
}}
