/*
 * Tests how upgrades are shared: an item upgrade used by one player reaches every other player
 * with a Steam id, and level generation raises each player to the team's highest level per stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class UpgradeTests : PluginTest
{
    static Dictionary<string, int> Health => StatsManager.instance.playerUpgradeHealth;

    [Fact]
    public void ItemUpgradeReachesEveryPlayerOnce()
    {
        Host();
        Avatar(PhotonNetwork.LocalPlayer, 1);
        var guest = Remote(2);
        var user = Avatar(guest, 2);
        Avatar(Remote(3), 3);
        // The fourth player has an empty Steam id, so it is expected to get nothing.
        Avatar(Remote(4), 4).steamID = "";
        var item = new GameObject("Upgrade", typeof(ItemUpgrade)).GetComponent<ItemUpgrade>();
        item.user = user;

        item.PlayerUpgrade();
        // The user (player 2) is upgraded first, then players 1 and 3, each of whom gets one RPC
        // sent to Others.
        Assert.Equal(new[] { (Steam(2), 1), (Steam(1), 1), (Steam(3), 1) }, Health.Select(e => (e.Key, e.Value)));
        var announced = Server.Rpcs.Where(r => r.Method == "TesterUpgradeCommandRPC").ToArray();
        Assert.All(announced, r => Assert.Equal((RpcTarget?)RpcTarget.Others, r.Target));
        Assert.Equal(new[] { Steam(1), "Health", (object)1, Steam(3), "Health", 1 }, announced.SelectMany(r => r.Args));

        // A direct upgrade call raises only the named player and does not spread to the team.
        PunManager.instance.UpgradePlayerHealth(Steam(2), 1);
        Assert.Equal(2, Health[Steam(2)]);
        Assert.Equal(1, Health[Steam(1)]);

        item.user = null;
        // With no user the call throws, and the in-use flag must still be cleared afterwards.
        Assert.ThrowsAny<Exception>(item.PlayerUpgrade);
        Assert.False(Upgrades.UsingItem);

        // Once this client is no longer master, the item raises only its user: 2 becomes 3, and
        // player 3 stays at 1.
        PhotonNetwork.SetMasterClient(guest);
        item.user = user;
        item.PlayerUpgrade();
        Assert.Equal(3, Health[Steam(2)]);
        Assert.Equal(1, Health[Steam(3)]);
    }

    [Fact]
    public void TeamCatchesUpToItsHighestLevelsAtLevelStart()
    {
        Host();
        var host = Avatar(PhotonNetwork.LocalPlayer, 1);
        Avatar(Remote(2), 2);
        Avatar(Remote(3), 3);
        Health[Steam(1)] = 3;
        Health[Steam(2)] = 1;
        StatsManager.instance.playerUpgradeSpeed[Steam(2)] = 2;
        var level = Level();
        Generate();

        // Everyone ends at the per-stat maximum, health 3 from player 1 and speed 2 from player 2,
        // sent in one sync RPC.
        Assert.All(new[] { 1, 2, 3 }, n => Assert.Equal((3, 2), (Health[Steam(n)], StatsManager.instance.playerUpgradeSpeed[Steam(n)])));
        Assert.Single(Server.Rpcs, r => r.Method == "SyncAllDictionariesRPC");

        host.transform.position = new Vector3(4, 0, 0);
        // Spawning must leave an avatar that is already placed where it is.
        level.PlayerSpawn();
        Assert.Equal(new Vector3(4, 0, 0), host.transform.position);
    }

    [Fact]
    public void MissingAndRecipientRules()
    {
        // Missing is the gap to the highest level: a at 3 needs 0, b at 1 needs 2, an absent c
        // needs 3, and an empty map gives 0.
        Assert.Equal(0, Upgrades.Missing(new Dictionary<string, int>(), "a"));
        var levels = new Dictionary<string, int> { { "a", 3 }, { "b", 1 } };
        Assert.Equal((0, 2, 3), (Upgrades.Missing(levels, "a"), Upgrades.Missing(levels, "b"), Upgrades.Missing(levels, "c")));
        // Recipients drops the user, empty and null ids and duplicates, and keeps the order in
        // which ids first appear.
        Assert.Equal(new[] { "b", "c" }, Upgrades.Recipients("a", new[] { "a", "b", "", null, "b", "c", "a" }));
    }
}
