/*
 * Tests for cosmetic box spawning and extraction counting. BoxLevel builds a level whose director
 * holds one box prefab per rarity 0 to 3, and places free volumes only for the rarities asked for.
 * Generate then runs level generation, and the tests check which boxes appear and where. A box
 * whose rarity has no volume is expected in a row beside the truck point, which AssertAtTruck
 * checks. Every test calls Host first, so the local client is master before anything is generated.
 */
using System.Linq;
using Dorvoto.MultiplayerPlus;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class BoxTests : PluginTest
{
    /// <summary>
    /// Expected truck position that boxes without a volume must land around.
    /// </summary>
    static readonly Vector3 Truck = new(10, 0, 5);

    /// <summary>A level whose director knows a box prefab per rarity, with free volumes for the given rarities.</summary>
    static LevelGenerator BoxLevel(params int[] volumes)
    {
        var level = Level();
        // One prefab per rarity value 0 to 3, each registered with Server and added to the
        // director by its resource path.
        for (int r = 0; r < 4; r++)
        {
            var box = new GameObject("Box " + r, typeof(PhotonView), typeof(CosmeticWorldObject));
            box.GetComponent<CosmeticWorldObject>().rarity = (SemiFunc.Rarity)r;
            Server.Register(box);
            ValuableDirector.instance.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = new PrefabRef { ResourcePath = box.name, Prefab = box } });
        }
        foreach (int r in volumes)
        {
            var volume = new GameObject("Volume", typeof(ValuableVolume));
            volume.GetComponent<ValuableVolume>().rarity = (SemiFunc.Rarity)r;
            // Volume x equals its rarity, so a box can be identified by where it spawned; for
            // example, rarity 2 lands at (2, 0, 0).
            volume.transform.position = new Vector3(r, 0, 0);
        }
        return level;
    }

    static CosmeticWorldObject[] Boxes() => Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None);

    static void AssertAtTruck(CosmeticWorldObject box, int rarity)
    {
        var at = box.transform.position;
        // Boxes sit 0.65 apart, centred on the truck's x. Rarity 1 gives 10 + (1 - 1.5) * 0.65 =
        // 9.675, and rarity 3 gives 10.975; both are compared to 3 decimals.
        Assert.Equal(Truck.x + (rarity - 1.5f) * .65f, at.x, 3);
        // Height is fixed at 0.3, and depth equals the truck's z.
        Assert.Equal((.3f, Truck.z), (at.y, at.z));
    }

    [Fact]
    public void FourBoxesPerLevelFallBackToTheTruck()
    {
        Host();
        Plugin.AllBoxes.Value = true;
        BoxLevel(0, 2);
        Generate();
        // The config is switched off right after generating, so the assertion below shows that the
        // level flag, not the config, carries the decision.
        Plugin.AllBoxes.Value = false;
        Assert.True(LevelBoxes.SpawnAllThisLevel);
        // All four rarities are targeted, one box each.
        Assert.Equal(4, ValuableDirector.instance.cosmeticWorldObjectTargetAmount);
        var boxes = Boxes().OrderBy(b => b.rarity).ToArray();
        Assert.Equal(new[] { 0, 1, 2, 3 }, boxes.Select(b => (int)b.rarity));
        // Rarities 0 and 2 had volumes and spawn there, while 1 and 3 fall back to the truck.
        Assert.Equal((Vector3.zero, new Vector3(2, 0, 0)), (boxes[0].transform.position, boxes[2].transform.position));
        AssertAtTruck(boxes[1], 1);
        AssertAtTruck(boxes[3], 3);

        // On a second level with AllBoxes off, normal generation gives a single common box and a
        // target of 1.
        SceneManager.LoadScene("Level");
        BoxLevel(0, 2);
        ValuableDirector.instance.cosmeticWorldObjectLevelLoops = 2;
        Generate();
        Assert.Equal(SemiFunc.Rarity.Common, Assert.Single(Boxes()).rarity);
        Assert.Equal(1, ValuableDirector.instance.cosmeticWorldObjectTargetAmount);
    }

    [Fact]
    public void ManualSpawnPutsOneBoxAtTheTruck()
    {
        Host();
        BoxLevel();
        // Manual spawning is refused before generation and accepted after it. The rarity must lie
        // in 0 to 3, so 4 and -1 are refused and add no box.
        Assert.False(LevelBoxes.SpawnManual(2));
        Generate();
        Assert.True(LevelBoxes.SpawnManual(2));
        AssertAtTruck(Assert.Single(Boxes()), 2);
        Assert.False(LevelBoxes.SpawnManual(4));
        Assert.False(LevelBoxes.SpawnManual(-1));
        Assert.Single(Boxes());
    }

    [Fact]
    public void ExtractionCountsEachBoxOnceUnderARaisedCap()
    {
        Host();
        Level();
        Generate();
        var extracted = RoundDirector.instance.cosmeticWorldObjectsExtracted;
        CosmeticWorldObject Box() => new GameObject("Box", typeof(CosmeticWorldObject)).GetComponent<CosmeticWorldObject>();
        var first = Box();
        // Extracting the same box twice records it only once.
        first.ExtractRPC();
        first.ExtractRPC();
        Assert.Single(extracted);
        // Four distinct boxes give three entries, the cap while this client hosts.
        foreach (var box in new[] { Box(), Box(), Box() }) box.ExtractRPC();
        Assert.Equal(3, extracted.Count);

        // Under an incompatible master the cap drops, so of two new boxes only one is kept.
        PhotonNetwork.SetMasterClient(Remote(2, compatible: false));
        extracted.Clear();
        Box().ExtractRPC();
        Box().ExtractRPC();
        Assert.Single(extracted);
    }
}
