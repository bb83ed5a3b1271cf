// The start: does the loader's part (the plug-in on the loader's manager object, with a config
// folder of its own), then hosts a room through the game's own path and shows what came of it.
using System;
using System.IO;
using BepInEx;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using UnityEngine;

Engine.Reset();
Server.Reset();
string config = Path.Combine(Path.GetTempPath(), "multiplayerplus-example");
Chainloader.Load<Plugin>(config);
Console.WriteLine("Config file: " + Path.Combine(config, Plugin.Id + ".cfg"));

var game = new GameObject("Game", typeof(GameManager), typeof(SteamLobbyManager), typeof(NetworkConnect));
game.GetComponent<NetworkConnect>().RoomName = "Night run";
SteamLobbyManager.instance.HostLobby();
var room = PhotonNetwork.CurrentRoom;
Console.WriteLine($"Room title: {room.CustomProperties["server_name"]}");
Console.WriteLine($"Room capacity: {room.MaxPlayers}, Steam lobby: {SteamLobbyManager.instance.lobbyMaxMembers}");
