/*
 * Tests for the player count HUD. StartLevelHud builds a haul label for the HUD to copy its font
 * and colour from, then steps one frame so the HUD is created. The HUD text shows join notices
 * above the count, then a status line that is offline when the room is full, closed or hidden.
 * Engine.Step advances one frame and Engine.Run advances simulated time.
 */
using System.Linq;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class HudTests : PluginTest
{
    const string Online = "\nSTATUS: <color=#8DED91>ONLINE</color>", Offline = "\nSTATUS: <color=#F19B83>OFFLINE</color>";
    static TextMeshProUGUI Label => CountHud.Instance.GetComponent<TextMeshProUGUI>();

    static TextMeshProUGUI StartLevelHud()
    {
        var canvas = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas));
        var haul = new GameObject("Haul", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(HaulUI));
        haul.transform.SetParent(canvas.transform, false);
        var sample = haul.GetComponent<TextMeshProUGUI>();
        sample.font = new TMP_FontAsset();
        sample.color = new Color(1, .5f, 0);
        // One frame lets the HUD appear and copy the sample's style.
        Engine.Step();
        return sample;
    }

    [Fact]
    public void HudCountsPlayersAndShowsJoinNotices()
    {
        Host();
        var sample = StartLevelHud();
        Assert.Same(sample.font, Label.font);
        Assert.Equal(sample.color, Label.color);
        // Font size is fixed at 22, not copied from the sample.
        Assert.Equal(22, Label.fontSize);
        Assert.Equal("PLAYER COUNT: <color=#FFA329>1</color>/10" + Online, Label.text);

        var lobby = new GameObject("Lobby", typeof(RectTransform), typeof(MenuPageLobby));
        new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(lobby.transform, false);
        SceneManager.LoadScene("Lobby");
        Engine.Step();
        // Changing scene must not create a second HUD.
        Assert.Single(Object.FindObjectsByType<CountHud>(FindObjectsSortMode.None));

        var guest = Remote(2);
        // A remote join adds a Joining line above the count at once.
        Assert.Equal("Guest 2 Joining\nPLAYER COUNT: <color=#FFA329>2</color>/10" + Online, Label.text);
        var avatar = Avatar(guest, 2);
        var other = Remote(3);
        // The RPC on guest 2's avatar is sent by player 3, so guest 2 stays Joining.
        Server.Receive(avatar.photonView, "LoadingLevelAnimationCompletedRPC", other);
        Assert.StartsWith("Guest 2 Joining\nGuest 3 Joining\n", Label.text);
        // Player 3 leaving drops its notice. The same RPC sent by guest 2 itself turns its line
        // into Joined.
        Server.Leave(other);
        Server.Receive(avatar.photonView, "LoadingLevelAnimationCompletedRPC", guest);
        Assert.StartsWith("Guest 2 Joined\nPLAYER COUNT:", Label.text);
        // The Joined notice is still shown after 4.5 seconds and gone by 5.2.
        Engine.Run(4.5f);
        Assert.StartsWith("Guest 2 Joined\n", Label.text);
        Engine.Run(.7f);
        Assert.Equal("PLAYER COUNT: <color=#FFA329>2</color>/10" + Online, Label.text);
    }

    [Fact]
    public void HudShowsUnlistedRoomsOfflineAndNicknamesAsPlainText()
    {
        Host();
        StartLevelHud();
        var room = PhotonNetwork.CurrentRoom;
        // Nine guests plus the host fill the room to 10/10, which shows as offline.
        var guests = Enumerable.Range(2, 9).Select(n => Remote(n)).ToArray();
        Engine.Run(.25f);
        Assert.EndsWith("10</color>/10" + Offline, Label.text);

        // A leaving player's notice goes at once, and the count and status refresh after a short
        // run.
        Server.Leave(guests[0]);
        Assert.DoesNotContain("Guest 2", Label.text);
        Engine.Run(.25f);
        Assert.EndsWith("9</color>/10" + Online, Label.text);
        // A closed room and a hidden room are both shown as offline.
        room.IsOpen = false;
        Engine.Run(.25f);
        Assert.EndsWith(Offline, Label.text);
        room.IsOpen = true;
        room.IsVisible = false;
        Engine.Run(.25f);
        Assert.EndsWith(Offline, Label.text);

        // Angle brackets in a nickname become full-width and newlines become spaces, so the name
        // shows as plain text.
        Server.Join("<b>Bad\nName</b>", Steam(20));
        Assert.Contains("＜b＞Bad Name＜/b＞ Joining\n", Label.text);
        // Leaving the room disables the label.
        PhotonNetwork.LeaveRoom();
        Assert.False(Label.enabled);
    }
}
