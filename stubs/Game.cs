// Stand-in for the host game's own classes (global namespace) that the plug-in names, patches or
// reads: each keeps the fields the plug-in uses and does the plain thing its name says on this
// stand-in state. There are no scenes: a driver builds the objects a flow needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;

/// <summary>
/// Hosting runs from SteamLobbyManager.HostLobby, which copies GameManager.maxPlayers into
/// lobbyMaxMembers and starts the Photon connection, to NetworkConnect.OnConnectedToMaster, which
/// creates the room with that capacity and lists the room name under the room property server_name.
/// A level starts in LevelGenerator.Start: outside a room or on the master client, it runs
/// ValuableDirector.SetupHost step by step, spawns every avatar at the generator's transform, then
/// sends GenerateDone buffered to all, which sets Generated. Most managers publish themselves
/// through a static instance set in Awake, so an object must exist and be awake before code that
/// reads its instance runs.
/// </summary>
public static class SemiFunc
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }
    public static List<PlayerAvatar> PlayerGetList() => UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) =>
        PlayerGetList().Find(a => a.photonView && a.photonView.Owner == player);
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool RunIsLevel() => RunIs(RunManager.LevelType.Level);
    public static bool RunIsShop() => RunIs(RunManager.LevelType.Shop);
    public static bool RunIsLobby() => RunIs(RunManager.LevelType.Lobby);
    static bool RunIs(RunManager.LevelType type) => RunManager.instance && RunManager.instance.levelCurrent == type;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int maxPlayers = 6, maxPlayersPhoton = 6;
    void Awake() => instance = this;
    public void SetMaxPlayers(int players) => maxPlayers = players;
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public bool privateLobby, lobbyLocked, lobbyPublic;
    public int lobbyMaxMembers;
    void Awake() => instance = this;
    /// <summary>Makes the Steam lobby for GameManager's number of players, then connects to Photon.</summary>
    public void HostLobby()
    {
        lobbyMaxMembers = GameManager.instance.maxPlayers;
        lobbyPublic = !privateLobby;
        PhotonNetwork.ConnectUsingSettings();
    }
    public void LockLobby() => lobbyLocked = true;
    public void UnlockLobby(bool open)
    {
        lobbyLocked = false;
        lobbyPublic = open;
    }
}

public class NetworkConnect : MonoBehaviourPunCallbacks
{
    public string RoomName = "";
    /// <summary>Creates the room named as the host chose, for GameManager's number of players.</summary>
    public override void OnConnectedToMaster() => PhotonNetwork.CreateRoom(RoomName, new RoomOptions
    {
        MaxPlayers = GameManager.instance.maxPlayers,
        IsVisible = !SteamLobbyManager.instance.privateLobby,
        CustomRoomProperties = new Hashtable { { "server_name", RoomName } },
        CustomRoomPropertiesForLobby = new[] { "server_name" }
    });
    public override void OnCreatedRoom() => base.OnCreatedRoom();
}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    public readonly List<Player> spawnedPlayers = new();
    void Awake() => instance = this;
    public override void OnPlayerEnteredRoom(Player newPlayer) => base.OnPlayerEnteredRoom(newPlayer);
    public override void OnPlayerLeftRoom(Player otherPlayer) => spawnedPlayers.Remove(otherPlayer);
    public void PlayerSpawnedRPC(PhotonMessageInfo _info) => spawnedPlayers.Add(_info.Sender);
    public void KickPlayer(Player _player) => PhotonNetwork.CloseConnection(_player);
}

public class RunManager : MonoBehaviour
{
    public enum LevelType { Menu, Lobby, Level, Shop }
    public static RunManager instance;
    public LevelType levelCurrent = LevelType.Lobby;
    void Awake() => instance = this;
    /// <summary>Leaves the current level: the next one is what the run now stands in.</summary>
    public void ChangeLevel(LevelType next) => levelCurrent = next;
}

public class GameDirector : MonoBehaviour
{
    public bool outro;
    public void OutroStart() => outro = true;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public PhotonView PhotonView;
    public int ModulesSpawnedTarget;
    public List<Player> ModulesReadyPlayerList = new();
    public GameObject PlayerDeathHeadPrefab, PlayerTumblePrefab;
    void Awake()
    {
        Instance = this;
        PhotonView = GetComponent<PhotonView>();
    }
    /// <summary>The host generates the level; clients wait for its GenerateDone.</summary>
    public void Start()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) StartCoroutine(Generate());
    }
    IEnumerator Generate()
    {
        for (var setup = ValuableDirector.instance.SetupHost(); setup.MoveNext();) yield return setup.Current;
        PlayerSpawn();
        yield return null;
        PhotonView.RPC("GenerateDone", RpcTarget.AllBuffered);
    }
    public void PlayerSpawn()
    {
        foreach (var avatar in SemiFunc.PlayerGetList()) avatar.Spawn(transform.position, transform.rotation, false);
    }
    public void ModulesReadyRPC(PhotonMessageInfo _info) => ModulesReadyPlayerList.Add(_info.Sender);
    public void GenerateDone() => GenerateDoneApply();
    public void GenerateDoneApply() => Generated = true;
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
}

public class CosmeticWorldObjectSetup
{
    public PrefabRef prefab;
}

public class ValuableVolume : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<GameObject> valuableList = new();
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new();
    public int cosmeticWorldObjectTargetAmount, cosmeticWorldObjectLevelLoops = 1;
    void Awake() => instance = this;
    public int CosmeticWorldObjectLevelLoopsClampedGet() => Mathf.Clamp(cosmeticWorldObjectLevelLoops, 1, 5);
    /// <summary>Gathers the level's volumes by rarity, then places the level's number of boxes, cycling the rarities.</summary>
    public IEnumerator SetupHost()
    {
        int[] volumeIndex = new int[4];
        var volumes = new List<ValuableVolume>[4];
        for (int i = 0; i < 4; i++) volumes[i] = new List<ValuableVolume>();
        foreach (var volume in FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)) volumes[(int)volume.rarity].Add(volume);
        yield return null;
        int loops = CosmeticWorldObjectLevelLoopsClampedGet();
        for (int i = 0; i < loops; i++) SpawnCosmeticWorldObject((SemiFunc.Rarity)(i % 4), volumeIndex, volumes);
        yield return null;
    }
    /// <summary>Places the rarity's box in its next free volume and counts it; places nothing when none is free.</summary>
    public void SpawnCosmeticWorldObject(SemiFunc.Rarity rarity, int[] volumeIndex, List<ValuableVolume>[] volumes)
    {
        int r = (int)rarity;
        if (volumeIndex[r] >= volumes[r].Count) return;
        var place = volumes[r][volumeIndex[r]++].transform;
        var prefab = cosmeticWorldObjectSetups[r].prefab;
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, place.position, place.rotation);
        else Instantiate(prefab.Prefab, place.position, place.rotation);
        cosmeticWorldObjectTargetAmount++;
    }
}

public class CosmeticWorldObject : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    void Start() { if (RoundDirector.instance) RoundDirector.instance.cosmeticWorldObjects.Add(this); }
    /// <summary>Counts the box as extracted while the level's cap allows.</summary>
    public void ExtractRPC()
    {
        var extracted = RoundDirector.instance.cosmeticWorldObjectsExtracted;
        if (extracted.Count < ValuableDirector.instance.CosmeticWorldObjectLevelLoopsClampedGet()) extracted.Add(rarity);
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { None, Idle, Active, Success, Surplus, Warning, Cancel, Extracting, Complete }
    public State currentState = State.Idle, stateSetTo;
    public bool isLocked;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<CosmeticWorldObject> cosmeticWorldObjects = new();
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new();
    public List<GameObject> extractionPointList = new();
    public ExtractionPoint extractionPointCurrent;
    public bool extractionPointActive;
    public int extractionPoints, extractionPointsCompleted;
    void Awake() => instance = this;
    public void Update() => extractionPointsCompleted = Points().Count(p => p.currentState == ExtractionPoint.State.Complete);
    IEnumerable<ExtractionPoint> Points() => extractionPointList.Where(g => g).Select(g => g.GetComponent<ExtractionPoint>());
    public void RequestExtractionPointActivationRPC(int photonViewID)
    {
        if (!extractionPointActive) GetComponent<PhotonView>().RPC("ExtractionPointActivateRPC", RpcTarget.All, photonViewID);
    }
    /// <summary>The point becomes the current, active one and the others are locked.</summary>
    public void ExtractionPointActivateRPC(int photonViewID)
    {
        var point = PhotonView.Find(photonViewID).GetComponent<ExtractionPoint>();
        extractionPointCurrent = point;
        extractionPointActive = true;
        point.currentState = ExtractionPoint.State.Active;
        foreach (var other in Points()) other.isLocked = other != point;
    }
    public void ExtractionPointsUnlock()
    {
        foreach (var point in Points()) point.isLocked = false;
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Vector3 physDisabledPosition;
    void Awake() => instance = this;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public void HealOther(int healAmount, bool effect) => health = Math.Min(maxHealth, health + healAmount);
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtEffect)
    {
        health = Math.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().PlayerDeath(enemyIndex);
    }
}

public class PlayerDeathHead : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class PlayerTumble : MonoBehaviour { public PlayerAvatar playerAvatar; }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PlayerTumble tumble;
    public string steamID;
    public bool isDisabled, levelAnimationCompleted;
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        if (photonView.IsMine) instance = this;
    }
    public void Spawn(Vector3 position, Quaternion rotation, bool ghost)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
    public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info) => levelAnimationCompleted = true;
    public void Revive(bool _revivedByTruck)
    {
        isDisabled = false;
        playerHealth.health = playerHealth.maxHealth;
    }
    public void PlayerDeath(int enemyIndex)
    {
        isDisabled = true;
        playerHealth.health = 0;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeHealth = new(), playerUpgradeStamina = new(), playerUpgradeExtraJump = new(),
        playerUpgradeMapPlayerCount = new(), playerUpgradeLaunch = new(), playerUpgradeTumbleClimb = new(),
        playerUpgradeDeathHeadBattery = new(), playerUpgradeTumbleWings = new(), playerUpgradeSpeed = new(),
        playerUpgradeCrouchRest = new(), playerUpgradeStrength = new(), playerUpgradeThrow = new(), playerUpgradeRange = new();
    void Awake() => instance = this;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;
    static StatsManager Stats => StatsManager.instance;
    static int Add(Dictionary<string, int> stat, string steamID, int value)
    {
        stat.TryGetValue(steamID, out int level);
        return stat[steamID] = level + value;
    }
    public int UpgradePlayerHealth(string _steamID, int value) => Add(Stats.playerUpgradeHealth, _steamID, value);
    public int UpgradePlayerEnergy(string _steamID, int value) => Add(Stats.playerUpgradeStamina, _steamID, value);
    public int UpgradePlayerExtraJump(string _steamID, int value) => Add(Stats.playerUpgradeExtraJump, _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value) => Add(Stats.playerUpgradeMapPlayerCount, _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value) => Add(Stats.playerUpgradeLaunch, _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value) => Add(Stats.playerUpgradeTumbleClimb, _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value) => Add(Stats.playerUpgradeDeathHeadBattery, _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value) => Add(Stats.playerUpgradeTumbleWings, _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value) => Add(Stats.playerUpgradeSpeed, _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value) => Add(Stats.playerUpgradeCrouchRest, _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value) => Add(Stats.playerUpgradeStrength, _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value) => Add(Stats.playerUpgradeThrow, _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value) => Add(Stats.playerUpgradeRange, _steamID, value);
    /// <summary>Sends every upgrade dictionary to the other clients.</summary>
    public void SyncAllDictionaries() => GetComponent<PhotonView>().RPC("SyncAllDictionariesRPC", RpcTarget.Others);
}

public class ItemUpgrade : MonoBehaviour
{
    public string upgrade = "UpgradePlayerHealth";
    public int amount = 1;
    public PlayerAvatar user;
    /// <summary>Applies the item's upgrade to the player who used it.</summary>
    public void PlayerUpgrade() =>
        typeof(PunManager).GetMethod(upgrade).Invoke(PunManager.instance, new object[] { SemiFunc.PlayerGetSteamID(user), amount });
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    void Awake() => rb = GetComponent<Rigidbody>();
}
public class PhysGrabCart : MonoBehaviour { }

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public static bool voiceTargetsDirty;
    public Recorder recorder;
    void Awake()
    {
        recorder = GetComponent<Recorder>();
        if (GetComponent<PhotonView>().IsMine) instance = this;
    }
    void Update() => TransmitEnabledTick();
    /// <summary>The local player's own voice transmits.</summary>
    public void TransmitEnabledTick()
    {
        if (GetComponent<PhotonView>().IsMine) recorder.TransmitEnabled = true;
    }
    public static void VoiceTargetPlayersInvalidate() => voiceTargetsDirty = true;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public int[] cosmeticTokens = new int[4];
    void Awake() => instance = this;
    public void CosmeticTokenAdd(SemiFunc.Rarity rarity) => cosmeticTokens[(int)rarity]++;
}

public class CosmeticTokenUI : MonoBehaviour
{
    public static CosmeticTokenUI instance;
    void Awake() => instance = this;
}

public class HaulUI : MonoBehaviour
{
    public TextMeshProUGUI Text;
    public void Start() => Text = GetComponent<TextMeshProUGUI>();
}

public class MenuPageLobby : MonoBehaviour
{
    public TextMeshProUGUI header;
    public void Start() => header = GetComponentInChildren<TextMeshProUGUI>(true);
    /// <summary>The host starts the run: the run goes from the lobby to its first level.</summary>
    public void ButtonStart() => RunManager.instance.ChangeLevel(RunManager.LevelType.Level);
}

public class MenuElementServer : MonoBehaviour
{
    public TextMeshProUGUI textPlayers;
}

public class MenuPageServerList : MonoBehaviour
{
    /// <summary>Adds a listed room's row, its player text reading count/max.</summary>
    public MenuElementServer CreateServerElement(string roomName, int playerCount, int maxPlayers)
    {
        var row = new GameObject(roomName, typeof(RectTransform), typeof(MenuElementServer));
        row.transform.SetParent(transform, false);
        var element = row.GetComponent<MenuElementServer>();
        var players = new GameObject("Players", typeof(RectTransform), typeof(TextMeshProUGUI));
        players.transform.SetParent(row.transform, false);
        element.textPlayers = players.GetComponent<TextMeshProUGUI>();
        element.textPlayers.text = playerCount + "/" + maxPlayers;
        return element;
    }
}

public class MenuPage : MonoBehaviour
{
    public bool pageActive;
    public List<MenuSelectableElement> selectableElements = new();
}

public class MenuSelectableElement : MonoBehaviour
{
    void Start()
    {
        var page = GetComponentInParent<MenuPage>();
        if (page) page.selectableElements.Add(this);
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public bool holdLogic, hasHold, doButtonEffect, disabled, resizeButton, customHoverArea;
    public RectTransform rectTransformSelection;
}

public class MenuButtonPopUp : MonoBehaviour
{
    public bool disabled;
}

public class MenuPageEsc : MonoBehaviour
{
    public MenuButton customizeButton;
    public RectTransform mainMenuRectTransform;
    /// <summary>The pause page opens active.</summary>
    public void Start() => GetComponent<MenuPage>().pageActive = true;
}
