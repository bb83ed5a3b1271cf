/*
 * Tests for the room hosting rules. While this client is master, hosting forces a ten-player limit
 * and rewrites the listed title property to a single marked form, whatever title it is given.
 * Plugin.Title is the pure title rule. The other tests check that the rule is applied on Host, on
 * JoinRandomOrCreateRoom and on later property writes, and that the server list highlights
 * ten-player rooms.
 */
using System.Linq;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Tests;

public class HostingTests : PluginTest
{
    /// <summary>
    /// Reads the title that is listed in the lobby.
    /// </summary>
    static string Title => (string)PhotonNetwork.CurrentRoom.CustomProperties["server_name"];

    [Fact]
    public void HostedRoomTakesTenPlayersAndKeepsItsMarkedTitle()
    {
        Host("Night run");
        var room = PhotonNetwork.CurrentRoom;
        Assert.Equal(10, room.MaxPlayers);
        Assert.Equal(10, SteamLobbyManager.instance.lobbyMaxMembers);
        Assert.Equal("[MP+LateJoin] Night run", Title);
        Assert.Single(room.PropertiesListedInLobby, "server_name");

        // A lower limit set while hosting is raised back to ten, in both the game field and the
        // Photon field.
        GameManager.instance.SetMaxPlayers(4);
        Assert.Equal(10, GameManager.instance.maxPlayers);
        Assert.Equal(10, GameManager.instance.maxPlayersPhoton);

        // Later writes to the title go through the same rule, and an empty title keeps only the
        // mark.
        room.SetCustomProperties(new Hashtable { { "server_name", "LAST JOIN | Night run" } });
        Assert.Equal("[MP+LateJoin] Night run", Title);
        room.SetCustomProperties(new Hashtable { { "server_name", "" } });
        Assert.Equal("[MP+LateJoin]", Title);

        // Once another player is master, this client's writes and limit stay as given.
        PhotonNetwork.SetMasterClient(Remote(2));
        room.SetCustomProperties(new Hashtable { { "server_name", "LAST JOIN | Day" } });
        Assert.Equal("LAST JOIN | Day", Title);
        GameManager.instance.SetMaxPlayers(4);
        Assert.Equal(4, GameManager.instance.maxPlayers);
    }

    [Fact]
    public void JoinRandomOrCreateRoomTakesTheSameRule()
    {
        // Both the requested limit of 4 and the foreign marker are overridden.
        PhotonNetwork.JoinRandomOrCreateRoom("Quick", new RoomOptions { MaxPlayers = 4, CustomRoomProperties = new Hashtable { { "server_name", "[Late Join] Quick" } } });
        Assert.Equal(10, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Equal("[MP+LateJoin] Quick", Title);
        // The title is the only property listed in the lobby.
        Assert.Equal(new[] { "server_name" }, PhotonNetwork.CurrentRoom.PropertiesListedInLobby);
    }

    [Fact]
    public void TitleRule()
    {
        // Known late-join markers and separators are stripped wherever they lead, in any case or
        // order, along with extra spaces; then a single mark is prefixed.
        Assert.Equal("[MP+LateJoin] Room", Plugin.Title("LAST JOIN | [Late Join] Room"));
        Assert.Equal("[MP+LateJoin] Room", Plugin.Title("[MP+LateJoin] Room"));
        Assert.Equal("[MP+LateJoin] Room", Plugin.Title("->LAST JOIN<- [中途加入] Last Join Room"));
        Assert.Equal("[MP+LateJoin] Room", Plugin.Title("[late join] [Late Join]  LAST JOIN |Room"));
        // Null, blank or marker-only titles give just the mark, with no trailing space.
        foreach (var bare in new[] { null, "", "  ", "LAST JOIN", "last join |" })
            Assert.Equal("[MP+LateJoin]", Plugin.Title(bare));
    }

    [Fact]
    public void ServerListColoursTenPlayerRooms()
    {
        var list = new GameObject("Servers", typeof(RectTransform), typeof(MenuPageServerList)).GetComponent<MenuPageServerList>();
        var full = list.CreateServerElement("Night run", 7, 10).textPlayers;
        // A room with a maximum of 10 gets its player count coloured, with rich text on; a room
        // with a maximum of 8 shows a plain count.
        Assert.Equal("<color=#FFA329>7</color>/10", full.text);
        Assert.True(full.richText);
        Assert.Equal("7/8", list.CreateServerElement("Day run", 7, 8).textPlayers.text);
    }
}
