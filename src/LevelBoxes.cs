/*
 * Makes the host's level setup spawn one cosmetic box of each of the four tiers when the all-boxes
 * option is on, and lets the host spawn a single box of a chosen tier on demand. A Harmony
 * transpiler rewrites the coroutine step behind ValuableDirector.SetupHost so that its one call to
 * the loop-count getter goes to SpawnFour instead. SpawnFour calls the game's own spawn method for
 * each tier and falls back to placing a box at the truck when the director's target count did not
 * rise. BeginLevel must run before setup, because it fixes the flag that SpawnFour reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Dorvoto.MultiplayerPlus {
[HarmonyPatch] internal static class LevelBoxes {
    /// <summary>
    /// Reflection handles resolved once; TargetCount is read and written by reflection, both to
    /// detect native spawns and to count truck spawns.
    /// </summary>
    private static readonly MethodInfo LoopCount = AccessTools.Method(typeof(ValuableDirector), "CosmeticWorldObjectLevelLoopsClampedGet");
    private static readonly MethodInfo SpawnNative = AccessTools.Method(typeof(ValuableDirector), "SpawnCosmeticWorldObject");
    private static readonly FieldInfo TargetCount = AccessTools.Field(typeof(ValuableDirector), "cosmeticWorldObjectTargetAmount");
    /// <summary>
    /// Copied from the config at BeginLevel, so changing the option mid-level only affects the next
    /// level.
    /// </summary>
    internal static bool SpawnAllThisLevel { get; private set; }

    internal static void BeginLevel() { SpawnAllThisLevel = Plugin.AllBoxes.Value; }

    private static MethodBase TargetMethod() {
        return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ValuableDirector), "SetupHost"));
    }

    internal static bool ManualAvailable() {
        return Session.Host && LevelGenerator.Instance && LevelGenerator.Instance.Generated && SemiFunc.RunIsLevel()
            && TruckSafetySpawnPoint.instance && ValuableDirector.instance;
    }

    /// <summary>
    /// Tiers outside 0 to 3 are rejected before any scene state is checked.
    /// </summary>
    internal static bool SpawnManual(int tier) {
        return tier is >= 0 and <= 3 && ManualAvailable() && SpawnAtTruck(ValuableDirector.instance, tier);
    }

    private static bool SpawnAtTruck(ValuableDirector director, int tier) {
        var spawn = TruckSafetySpawnPoint.instance;
        // Tier indexes the director's setup list, so a list shorter than tier + 1 refuses the
        // spawn.
        if (!spawn || director.cosmeticWorldObjectSetups == null || tier >= director.cosmeticWorldObjectSetups.Count) return false;
        var setup = director.cosmeticWorldObjectSetups[tier];
        if (setup?.prefab == null || string.IsNullOrEmpty(setup.prefab.ResourcePath)) return false;
        var transform = spawn.transform;
        // Spreads the tiers sideways across the truck point, 0.3 units up: tier 0 sits at (0 -
        // 1.5) * 0.65 = -0.975 units along its right axis, tier 1 at -0.325, tier 2 at 0.325 and
        // tier 3 at 0.975.
        var pos = transform.position + transform.right * ((tier - 1.5f) * 0.65f) + Vector3.up * 0.3f;
        // Uses a networked room object whenever multiplayer or hosting, otherwise a plain local
        // instance of the prefab.
        var obj = SemiFunc.IsMultiplayer() || Session.Host
            ? PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, pos, transform.rotation)
            : UnityEngine.Object.Instantiate(setup.prefab.Prefab, pos, transform.rotation);
        if (!obj) return false;
        // Counts the truck box toward the director's target, the same field whose change SpawnFour
        // uses to judge a native spawn.
        TargetCount.SetValue(director, (int)TargetCount.GetValue(director) + 1);
        return true;
    }

    /// <summary>
    /// Gets the original call's director as its first argument, plus the coroutine's volume index
    /// array and volume lists. With the flag off it returns the game's own loop count unchanged;
    /// with it on it spawns tiers 0 to 3 and returns -1 in place of that count.
    /// </summary>
    private static int SpawnFour(ValuableDirector director, int[] indexes, List<ValuableVolume>[] volumes) {
        if (!SpawnAllThisLevel) return director.CosmeticWorldObjectLevelLoopsClampedGet();
        for (int i = 0; i < 4; i++) {
            int before = (int)TargetCount.GetValue(director);
            SpawnNative.Invoke(director, new object[] { (SemiFunc.Rarity)i, indexes, volumes });
            // An unchanged target count is taken to mean the native spawn placed nothing, so the
            // truck fallback is tried and only its failure is logged.
            if ((int)TargetCount.GetValue(director) == before && !SpawnAtTruck(director, i)) Plugin.Log.LogError("Could not spawn fallback box tier " + i);
        }
        return -1;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input, MethodBase original) {
        var type = original.DeclaringType;
        // Single throws unless exactly one matching field exists, which stops the patch on an
        // unexpected coroutine layout.
        var volumeIndexes = type.GetFields(AccessTools.all).Single(f => f.FieldType == typeof(int[]) && f.Name.Contains("volumeIndex"));
        var volumesField = type.GetFields(AccessTools.all).Single(f => f.FieldType == typeof(List<ValuableVolume>[]));
        int count = 0;
        foreach (var instruction in input) {
            if (instruction.Calls(LoopCount)) {
                count++;
                // The director is already on the stack for the replaced instance call, so only the
                // two coroutine fields are pushed before calling SpawnFour; moving the labels
                // keeps branches that targeted the old call landing on the new sequence.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldfld, volumeIndexes);
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, volumesField);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LevelBoxes), nameof(SpawnFour)));
            } else yield return instruction;
        }
        // Runs after every instruction is emitted and fails the patch unless exactly one call was
        // replaced.
        if (count != 1) throw new InvalidOperationException("Unsupported cosmetic generation layout");
    }
}}
