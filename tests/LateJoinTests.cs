/*
 * Tests for late joining and for opening and closing the room. The first test spawns players
 * around an activated extraction point. It checks that a player who spawns after generation
 * receives, addressed to it alone, the sequence of RPCs that rebuilds the level, and then lands at
 * the truck spawn with its death head and tumble objects bound to its avatar. The second test
 * follows the room's open, visible and locked state across lobby start, level generation and
 * outro.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class LateJoinTests : PluginTest
{
    /// <summary>
    /// Registered with Server so it can be spawned for the guest.
    /// </summary>
    static GameObject Prefab<T>(string name) where T : Component
    {
        var prefab = new GameObject(name, typeof(PhotonView), typeof(T));
        Server.Register(prefab);
        return prefab;
    }

    [Fact]
    public void LateJoinerGetsTheLevelSnapshotAndSpawnsAtTheTruck()
    {
        Host();
        var early = Remote(3);
        var level = Level();
        level.PlayerDeathHeadPrefab = Prefab<PlayerDeathHead>("Death Head");
        level.PlayerTumblePrefab = Prefab<PlayerTumble>("Tumble");
        AssetManager.instance.physDisabledPosition = new Vector3(0, -50, 0);
        Avatar(PhotonNetwork.LocalPlayer, 1).levelAnimationCompleted = true;
        var point = new GameObject("Extraction", typeof(PhotonView), typeof(ExtractionPoint)).GetComponent<ExtractionPoint>();
        RoundDirector.instance.extractionPointList.Add(point.gameObject);
        Generate();
        RoundDirector.instance.RequestExtractionPointActivationRPC(point.GetComponent<PhotonView>().ViewID);

        var manager = NetworkManager.instance.photonView;
        // Player 3 was in the room before generation, so its spawn must not start a catch-up.
        Server.Receive(manager, "PlayerSpawnedRPC", early);
        var guest = Remote(2);
        var gone = Remote(4);
        Server.Receive(manager, "PlayerSpawnedRPC", guest);
        Server.Receive(manager, "PlayerSpawnedRPC", gone);
        // Player 4 spawns and then leaves before its modules are ready; it is expected to have
        // received only two RPCs.
        Server.Leave(gone);
        var avatar = Avatar(guest, 2);
        // The guest's modules-ready report starts the catch-up that is sent to it alone.
        Server.Receive(level.PhotonView, "ModulesReadyRPC", guest);
        Engine.Run(.2f);

        Assert.Empty(SentTo(early));
        Assert.Equal(2, SentTo(gone).Length);
        // The order is: spawn notice, module count and targets, volume setup, the spawn itself,
        // the active extraction point, animation completion, and finally generation done.
        Assert.Equal(new[] { "AllPlayerSpawnedRPC", "ModuleAmountRPC", "ValuablesTargetSetRPC", "CosmeticWorldObjectTargetSetRPC",
            "VolumesAndSwitchSetupRPC", "SpawnRPC", "ExtractionPointActivateRPC", "LoadingLevelAnimationCompletedRPC", "GenerateDone" },
            SentTo(guest).Select(r => r.Method));
        var order = Server.Rpcs.Select(r => r.Method).ToList();
        // The last dictionary sync must fall between volume setup and the spawn.
        Assert.InRange(order.LastIndexOf("SyncAllDictionariesRPC"), order.IndexOf("VolumesAndSwitchSetupRPC"), order.IndexOf("SpawnRPC"));

        Assert.Equal(TruckSafetySpawnPoint.instance.transform.position, avatar.transform.position);
        Assert.Same(avatar, avatar.playerDeathHead.playerAvatar);
        Assert.Same(avatar, avatar.tumble.playerAvatar);
        // The tumble object is parked at the disabled position set above.
        Assert.Equal(new Vector3(0, -50, 0), avatar.tumble.transform.position);
    }

    [Fact]
    public void RoomClosesBetweenLevelsAndReopensAsListed()
    {
        Host(privateLobby: true);
        var room = PhotonNetwork.CurrentRoom;
        var lobby = Level(RunManager.LevelType.Lobby);
        Generate();
        // A private lobby's room stays open during the lobby level.
        Assert.True(room.IsOpen);

        SteamLobbyManager.instance.privateLobby = false;
        new GameObject("Lobby page", typeof(MenuPageLobby)).GetComponent<MenuPageLobby>().ButtonStart();
        // Starting the game closes, hides and locks the room, and a new player cannot get in.
        Assert.False(room.IsOpen);
        Assert.False(room.IsVisible);
        Assert.True(SteamLobbyManager.instance.lobbyLocked);
        Assert.Null(Remote(5));
        // Finishing lobby generation does not reopen the room.
        lobby.GenerateDoneApply();
        Assert.False(room.IsOpen);

        SceneManager.LoadScene("Level");
        Level();
        Generate();
        // After level generation the room opens again but stays hidden in Photon. The Steam lobby
        // turns unlocked and public, since privateLobby was switched off.
        Assert.True(room.IsOpen);
        Assert.False(room.IsVisible);
        Assert.False(SteamLobbyManager.instance.lobbyLocked);
        Assert.True(SteamLobbyManager.instance.lobbyPublic);
        Assert.NotNull(Remote(5));

        // The outro closes and locks the room again.
        new GameObject("Director", typeof(GameDirector)).GetComponent<GameDirector>().OutroStart();
        Assert.False(room.IsOpen);
        Assert.True(SteamLobbyManager.instance.lobbyLocked);
    }
}
