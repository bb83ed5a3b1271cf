/*
 * Tests for the host session: token gifts with receipts, muting and bans. Messages travel as
 * raised events with code 176, whose data holds a key, an operation, a nonce, an empty string and
 * a number; Send fakes such an event arriving from a player. Client makes a remote player master,
 * so the local client plays the receiving side. Inventory creates the token store that a client
 * waits for before it grants anything. Session.Current holds the status text and state the tests
 * read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Tests;

public class SessionTests : PluginTest
{
    const string Key = "dorvoto.rmp/1.1";
    static Session Session => Session.Current;
    static int[] Tokens => MetaManager.instance.cosmeticTokens;
    static void Inventory() => new GameObject("Meta", typeof(MetaManager), typeof(CosmeticTokenUI));
    /// <summary>
    /// Always five data items here; shorter or mistyped payloads are tested separately.
    /// </summary>
    static void Send(Player from, string op, string nonce, int number, string key = Key) =>
        Server.Event(from, 176, new object[] { key, op, nonce, "", number });
    static object[] Data(Server.Raised e) => (object[])e.Data;

    /// <summary>The local client in a room whose master is the returned remote player.</summary>
    static Player Client()
    {
        Host();
        var master = Remote(2);
        PhotonNetwork.SetMasterClient(master);
        return master;
    }

    [Fact]
    public void HostGiftRoundWaitsForEachReceipt()
    {
        Host();
        Inventory();
        var guests = new[] { Remote(2), Remote(3), Remote(4) };
        // The host raises every count in its own four-entry token store from 0 to 1, and sends one
        // event to each guest, each with its own nonce.
        Session.GiveEveryone();
        Assert.Equal(new[] { 1, 1, 1, 1 }, Tokens);
        Assert.Equal(new[] { 2, 3, 4 }, Server.Events.Select(e => e.Actors.Single()));
        Assert.All(Server.Events, e => Assert.Equal("tokens", Data(e)[1]));
        Assert.Equal("Waiting for token delivery.", Session.Status);
        var nonces = Server.Events.Select(e => (string)Data(e)[2]).ToArray();
        // A second round is refused while receipts are pending, and no event is sent.
        Session.GiveEveryone();
        Assert.Equal(("Waiting for previous token receipts.", 3), (Session.Status, Server.Events.Count));

        Send(guests[0], "receipt", nonces[0], 0);
        // Receipts are matched by sender and nonce. Guest 3 answering with guest 4's nonce does
        // not count, so two receipts are still awaited.
        Send(guests[1], "receipt", nonces[2], 0);
        Assert.Equal("Waiting for 2 token receipts.", Session.Status);
        // A pending guest leaving is reported, and once the rest have answered, the round ends as
        // unconfirmed.
        Server.Leave(guests[2]);
        Assert.Equal("Player left before confirming tokens.", Session.Status);
        Send(guests[1], "receipt", nonces[1], 0);
        Assert.Equal("Some tokens were not confirmed.", Session.Status);

        Session.GiveEveryone();
        // Each new event is answered by the player it was addressed to, with its own nonce, which
        // completes the round.
        foreach (var e in Server.Events.Skip(3)) Send(PhotonNetwork.CurrentRoom.GetPlayer(e.Actors[0]), "receipt", (string)Data(e)[2], 0);
        Assert.Equal("Token delivery confirmed.", Session.Status);

        Session.GiveSingle(guests[0], 2);
        var single = Data(Server.Events.Last());
        // A single grant carries the token index as its number and adds one event, making six in
        // all.
        Assert.Equal(("singleToken", 2, 6), (single[1], single[4], Server.Events.Count));
    }

    [Fact]
    public void ClientGrantsOncePerNonceThenSendsItsReceipt()
    {
        var master = Client();
        // A gift that arrives before the store exists is held without being acknowledged, then
        // applied once the store appears.
        Send(master, "tokens", "n1", 0);
        Engine.Run(.5f);
        Assert.Empty(Server.Events);
        Inventory();
        Engine.Run(.3f);
        Assert.Equal(new[] { 1, 1, 1, 1 }, Tokens);
        var receipt = Assert.Single(Server.Events);
        // The receipt repeats the nonce and goes only to the master, actor 2.
        Assert.Equal(("receipt", "n1", 2), (Data(receipt)[1], Data(receipt)[2], receipt.Actors.Single()));

        // A repeated nonce is not granted again, while a single grant adds one to index 3.
        Send(master, "tokens", "n1", 0);
        Send(master, "singleToken", "n2", 3);
        Engine.Run(.3f);
        Assert.Equal(new[] { 1, 1, 1, 2 }, Tokens);
    }

    [Fact]
    public void ClientIgnoresEventsItMustNotTake()
    {
        var master = Client();
        Inventory();
        var other = Remote(3);
        // Each event breaks one rule: the sender is not master, the key is wrong, there are only
        // four items, the number is a string, the single index 4 is out of range, a mute carries a
        // foreign key, or the event arrives while the local client is itself master.
        Send(other, "tokens", "a", 0);
        Send(master, "tokens", "b", 0, key: "other/1.0");
        Server.Event(master, 176, new object[] { Key, "tokens", "c", "" });
        Server.Event(master, 176, new object[] { Key, "tokens", "d", "", "0" });
        Send(master, "singleToken", "e", 4);
        Send(master, "mute", "", 1, key: "other/1.0");
        PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
        Send(PhotonNetwork.LocalPlayer, "tokens", "f", 0);
        Engine.Run(.3f);
        Assert.Equal(new[] { 0, 0, 0, 0 }, Tokens);
        Assert.Empty(Server.Events);
        Assert.False(Session.microphoneBlocked);
    }

    [Fact]
    public void HostMutesCompatibleRemotePlayersOnly()
    {
        Host();
        var guest = Remote(2);
        // Toggling sends a mute event with 1, then one with 0.
        Session.ToggleMute(guest);
        Assert.True(Session.Muted(guest));
        Session.ToggleMute(guest);
        Assert.False(Session.Muted(guest));
        Assert.Equal(new object[] { 1, 0 }, Server.Events.Select(e => Data(e)[4]));

        var others = new[] { PhotonNetwork.LocalPlayer, Remote(3, compatible: false), Server.Join("No id", "guest", Remote(4).CustomProperties) };
        // None of these three can be muted, and no further event is sent.
        foreach (var p in others) Session.ToggleMute(p);
        Assert.Equal(2, Server.Events.Count);
        Assert.DoesNotContain(others, Session.Muted);
    }

    [Fact]
    public void MutedClientMicrophoneStaysOffUntilReleased()
    {
        var master = Client();
        var recorder = Owned(PhotonNetwork.LocalPlayer, "Voice", typeof(Recorder), typeof(PlayerVoiceChat)).GetComponent<Recorder>();
        // One frame lets the voice object set up, with transmit still on.
        Engine.Step();
        Assert.True(recorder.TransmitEnabled);
        Send(master, "mute", "", 1);
        Engine.Step();
        // A mute takes effect on the next frame, and a mute with 0 releases it.
        Assert.False(recorder.TransmitEnabled);
        Send(master, "mute", "", 0);
        Engine.Step();
        Assert.True(recorder.TransmitEnabled);

        Send(master, "mute", "", 1);
        PhotonNetwork.SetMasterClient(Remote(3));
        // A change of master releases a block set by the previous master.
        Engine.Step();
        Assert.True(recorder.TransmitEnabled);
        Send(PhotonNetwork.MasterClient, "mute", "", 1);
        // Leaving the room clears the block as well.
        PhotonNetwork.LeaveRoom();
        Assert.False(Session.microphoneBlocked);
    }

    [Fact]
    public void BanIsSavedEnforcedOnRejoinAndLifted()
    {
        var game = Host();
        var guest = Server.Join("Bad, Name:x", Steam(2));
        Session.Remove(guest, ban: true);
        var entry = Steam(2) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Bad, Name:x"));
        // A ban entry holds the Steam id and the nickname as Base64 of its UTF-8 bytes, so commas
        // and colons in the name stay inside the encoding.
        Assert.Equal(entry, Plugin.BanData.Value);
        Assert.Null(PhotonNetwork.CurrentRoom.GetPlayer(guest.ActorNumber));
        bool InRoom(Player p) => PhotonNetwork.CurrentRoom.GetPlayer(p.ActorNumber) == p;

        // While there is no NetworkManager, the banned player can rejoin. Once a manager exists,
        // the player is removed within the next check.
        UnityEngine.Object.Destroy(NetworkManager.instance);
        var back = Server.Join("Back", Steam(2));
        Engine.Run(.3f);
        Assert.True(InRoom(back));
        game.AddComponent<NetworkManager>();
        Engine.Run(.3f);
        Assert.False(InRoom(back));

        Load();
        game = Host();
        // After reloading, the saved ban reads back by id with the original name.
        Assert.Equal("Bad, Name:x", Session.Bans()[Steam(2)]);
        UnityEngine.Object.Destroy(NetworkManager.instance);
        back = Server.Join("Back", Steam(2));
        // Unbanning before the manager returns empties the list and rewrites the saved config, so
        // the player stays in the room.
        Session.Unban(Steam(2));
        Assert.Empty(Session.Bans());
        Assert.Contains("Bans = ", File.ReadAllLines(Path.Combine(ConfigFolder, Plugin.Id + ".cfg")));
        game.AddComponent<NetworkManager>();
        Engine.Run(.3f);
        Assert.True(InRoom(back));
    }

    [Fact]
    public void BansSkipsMalformedEntries()
    {
        // Entries are separated by commas, with a colon between id and Base64 name. A name that
        // cannot be decoded shows as Unknown; entries with no colon or extra colons, and empty
        // entries, are skipped.
        Plugin.BanData.Value = "1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Ann")) + ",2:!!,3,4:a:b,";
        Assert.Equal(new[] { ("1", "Ann"), ("2", "Unknown") }, Session.Bans().Select(b => (b.Key, b.Value)));
    }
}
