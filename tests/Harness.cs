using System;
using System.IO;
using System.Linq;
using BepInEx;
using Dorvoto.MultiplayerPlus;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test starts from a reset stand-in world with the plug-in loaded afresh by the loader.</summary>
public abstract class PluginTest
{
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "multiplayerplus-tests", Guid.NewGuid().ToString("N"));
    protected Plugin Loaded;

    protected PluginTest() => Load();

    protected void Load()
    {
        Engine.Reset();
        Server.Reset();
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        Loaded = Chainloader.Load<Plugin>(ConfigFolder);
    }

    protected static string Steam(int n) => (76561198000000000 + n).ToString();

    /// <summary>The game's managers, kept across loads as in the game, then the room made through the game's hosting path.</summary>
    protected static GameObject Host(string name = "Night run", bool privateLobby = false)
    {
        var game = new GameObject("Game", typeof(PhotonView), typeof(GameManager), typeof(SteamLobbyManager), typeof(NetworkConnect),
            typeof(NetworkManager), typeof(RunManager), typeof(StatsManager), typeof(PunManager), typeof(AssetManager), typeof(GameDirector));
        UnityEngine.Object.DontDestroyOnLoad(game);
        game.GetComponent<NetworkConnect>().RoomName = name;
        SteamLobbyManager.instance.privateLobby = privateLobby;
        SteamLobbyManager.instance.HostLobby();
        return game;
    }

    protected static Player Remote(int n, bool compatible = true) => Server.Join("Guest " + n, Steam(n), compatible
        ? new Hashtable { { "dorvoto.rmp/1.1", true }, { "dorvoto.rmp/single-token", true } } : null);

    /// <summary>An object whose view the player owns, its components woken once the owner is set.</summary>
    protected static GameObject Owned(Player owner, string name, params Type[] types)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        foreach (var type in types) go.AddComponent(type);
        go.SetActive(true);
        return go;
    }

    protected static PlayerAvatar Avatar(Player owner, int steam)
    {
        var avatar = Owned(owner, "Player " + owner.ActorNumber, typeof(PlayerHealth), typeof(PlayerAvatar)).GetComponent<PlayerAvatar>();
        avatar.steamID = Steam(steam);
        return avatar;
    }

    /// <summary>A level of the given kind with its directors and a truck, not generated yet.</summary>
    protected static LevelGenerator Level(RunManager.LevelType type = RunManager.LevelType.Level)
    {
        if (RunManager.instance) RunManager.instance.levelCurrent = type;
        new GameObject("Truck", typeof(TruckSafetySpawnPoint)).transform.position = new Vector3(10, 0, 5);
        return new GameObject("Level", typeof(PhotonView), typeof(LevelGenerator), typeof(ValuableDirector), typeof(RoundDirector))
            .GetComponent<LevelGenerator>();
    }

    /// <summary>Frames enough for the host's generation to run through GenerateDone.</summary>
    protected static void Generate() => Engine.Run(.3f);

    protected static Server.Rpc[] SentTo(Player p) => Server.Rpcs.Where(r => r.To == p).ToArray();
}
