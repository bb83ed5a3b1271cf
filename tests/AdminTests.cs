using System;
using System.IO;
using System.Linq;
using System.Text;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class AdminTests : PluginTest
{
    /// <summary>The pause menu as the game builds it: a main block with a settings and a customize button.</summary>
    static MenuPageEsc PauseMenu()
    {
        // The canvas carries the EventSystem, whose OnEnable runs during construction and makes it
        // EventSystem.current, which the selection asserts read.
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(EventSystem));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        var page = new GameObject("Pause", typeof(RectTransform), typeof(MenuPage), typeof(MenuPageEsc));
        page.transform.SetParent(canvas.transform, false);
        var main = new GameObject("Main", typeof(RectTransform));
        main.transform.SetParent(page.transform, false);
        var esc = page.GetComponent<MenuPageEsc>();
        esc.mainMenuRectTransform = (RectTransform)main.transform;
        // Each button gets its esc method as a persistent call, as the editor would. The test
        // expects the ADMIN entry to carry none and to be 300 by 40, the Options row's size.
        MenuButton Make(string name, string method, float width)
        {
            var button = new GameObject(name, typeof(RectTransform), typeof(Button), typeof(MenuButton), typeof(MenuButtonPopUp));
            button.transform.SetParent(main.transform, false);
            ((RectTransform)button.transform).sizeDelta = new Vector2(width, 40);
            new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(button.transform, false);
            var selection = new GameObject("Selection", typeof(RectTransform), typeof(MenuSelectableElement));
            selection.transform.SetParent(button.transform, false);
            button.GetComponent<MenuButton>().rectTransformSelection = (RectTransform)selection.transform;
            Engine.AddPersistentListener(button.GetComponent<Button>().onClick, esc, method);
            return button.GetComponent<MenuButton>();
        }
        esc.customizeButton = Make("Customize", "ButtonEventCustomize", 200);
        Make("Options", "ButtonEventSettings", 300);
        // One frame runs Start on every new component before the menu is handed back.
        Engine.Step();
        return esc;
    }

    /// <summary>
    /// Only buttons on active objects are returned, in creation order, so rows of a hidden page
    /// drop out and the order is the order in which the rows were built.
    /// </summary>
    static string[] Rows() => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Select(b => b.name).ToArray();
    /// <summary>
    /// Single throws when no button or more than one button has the name, so a duplicated row label
    /// fails the test.
    /// </summary>
    static Button Row(string name) => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Single(b => b.name == name);
    /// <summary>
    /// Stepping a frame first lets Start, Update and coroutines run. Engine.Click does nothing on a
    /// button that is not interactable or not active.
    /// </summary>
    static void Click(string name)
    {
        Engine.Step();
        Engine.Click(Row(name));
    }

    [Fact]
    public void HostHealsAndKillsAPlayerFromThePauseMenu()
    {
        Host();
        Avatar(PhotonNetwork.LocalPlayer, 1);
        var guest = Remote(2);
        var health = Avatar(guest, 2).playerHealth;
        health.health = 40;
        var esc = PauseMenu();
        var entry = Row("ADMIN");
        var main = esc.mainMenuRectTransform;
        // The ADMIN entry must sit under the same parent as the main block, directly after it.
        Assert.Equal((main.parent, main.GetSiblingIndex() + 1), (entry.transform.parent, entry.transform.GetSiblingIndex()));
        // The entry must sit 32 units below the main block's anchored position, with depth
        // unchanged.
        Assert.Equal(main.anchoredPosition3D + Vector3.down * 32, ((RectTransform)entry.transform).anchoredPosition3D);
        Assert.Equal(new Vector2(300, 40), ((RectTransform)entry.transform).sizeDelta);
        Assert.Equal(0, entry.onClick.GetPersistentEventCount());

        Click("ADMIN");
        Assert.Equal(new[] { "GIVE COSMETICS", "SPAWN", "PLAYERS STATUS", "PLAYERS", "BAN LIST", "BACK TO PAUSE MENU" }, Rows());
        Assert.Equal("GIVE COSMETICS", EventSystem.current.currentSelectedGameObject.name);
        Click("GIVE COSMETICS");
        Click("ON");
        // The change must be written to the plug-in's config file on disk, not only held in
        // memory.
        Assert.Contains("Guarantee four boxes = true", File.ReadAllLines(Path.Combine(ConfigFolder, Plugin.Id + ".cfg")));
        Click("BACK");
        Click("PLAYERS");
        Click("Player 2");
        Click("HEAL");
        Assert.Equal(100, health.health);
        Click("KILL");
        Assert.True(health.GetComponent<PlayerAvatar>().isDisabled);
        Click("HEAL");
        Assert.Equal("PLAYER IS ALREADY DEAD", Session.Current.Status);
        Click("BACK");
        Assert.Equal("REVIVE ALL", EventSystem.current.currentSelectedGameObject.name);
        // With the selection on Player 2 and the health changed, half a second of frames (ten
        // default steps) must leave the selection where it is.
        EventSystem.current.SetSelectedGameObject(Row("Player 2").gameObject);
        health.health = 10;
        Engine.Run(.5f);
        Assert.Equal("Player 2", EventSystem.current.currentSelectedGameObject.name);
        Click("BACK");
        Click("BACK TO PAUSE MENU");
        Assert.Equal(new[] { "Customize", "Options", "ADMIN" }, Rows());

        // Once the guest is master, a newly built pause menu must get no AdminScreen.
        PhotonNetwork.SetMasterClient(guest);
        Assert.Null(PauseMenu().GetComponent<AdminScreen>());

        // The setting made through GIVE COSMETICS must survive a reload.
        Load();
        Assert.True(Plugin.AllBoxes.Value);
    }

    [Fact]
    public void BanListPagesAndRemovalsThroughConfirm()
    {
        Host();
        // This gives 17 bans for Steam ids 10 to 26, each with the base64 of "P" plus its number.
        // At eight rows a page they split 8, 8 and 1, with PREVIOUS and NEXT shown only where
        // another page exists.
        Plugin.BanData.Value = string.Join(",", Enumerable.Range(10, 17).Select(n => Steam(n) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes("P" + n))));
        var kicked = Remote(2);
        var banned = Remote(3);
        PauseMenu();
        Click("ADMIN");
        Click("BAN LIST");
        int Unbans() => Rows().Count(r => r.StartsWith("UNBAN"));
        Assert.Equal(8, Unbans());
        Assert.Equal(new[] { "NEXT", "BACK" }, Rows().Skip(8));
        Click("NEXT");
        Assert.Equal(8, Unbans());
        Assert.Equal(new[] { "PREVIOUS", "NEXT", "BACK" }, Rows().Skip(8));
        Click("NEXT");
        Assert.Equal(1, Unbans());
        Assert.Equal(new[] { "PREVIOUS", "BACK" }, Rows().Skip(1));

        Click("BACK");
        Click("PLAYERS");
        Click("Player 2");
        Click("KICK");
        // KICK replaces the player's rows with just a confirm row and CANCEL.
        Assert.Equal(new[] { "CONFIRM KICK", "CANCEL" }, Rows());
        Click("CANCEL");
        Click("KICK");
        Click("CONFIRM KICK");
        Click("Player 3");
        Click("BAN");
        Click("CONFIRM BAN");
        // Only the local host, actor 1, must remain after the kick and the ban.
        Assert.Equal(new[] { 1 }, PhotonNetwork.PlayerList.Select(p => p.ActorNumber));
        // The ban adds Steam(3) under the name "Guest 3" to the 17 already there, making 18, while
        // the kick leaves no ban for Steam(2).
        Assert.Equal(("Guest 3", 18), (Session.Bans()[Steam(3)], Session.Bans().Count));
        Assert.DoesNotContain(Steam(2), Session.Bans().Keys);
    }
}
