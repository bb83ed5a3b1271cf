/*
 * Checks that loading the plugin writes its config file with default settings, puts a Session
 * component on the loaded object and registers its Harmony patches under the plugin id.
 */
using System.IO;
using System.Linq;
using Dorvoto.MultiplayerPlus;
using HarmonyLib;
using Xunit;

namespace Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void LoaderStartsThePluginWithItsSettingsSessionAndPatches()
    {
        var config = File.ReadAllLines(Path.Combine(ConfigFolder, Plugin.Id + ".cfg"));
        Assert.Contains("Guarantee four boxes = false", config);
        Assert.Contains("Counter size = 22", config);
        Assert.Contains("Bans = ", config);
        Assert.NotNull(Loaded.GetComponent<Session>());

        // Each method here must carry a transpiler owned by the plugin; SetupHost is a coroutine,
        // so its patch sits on the generated MoveNext.
        var transpiled = new[]
        {
            AccessTools.Method(typeof(CosmeticWorldObject), "ExtractRPC"),
            AccessTools.Method(typeof(MenuPageServerList), "CreateServerElement"),
            AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ValuableDirector), "SetupHost")),
        };
        foreach (var method in transpiled)
            Assert.Contains(Harmony.GetPatchInfo(method).Transpilers, p => p.owner == Plugin.Id);
        Assert.True(new Harmony(Plugin.Id).GetPatchedMethods().Count() >= 30);
    }
}
