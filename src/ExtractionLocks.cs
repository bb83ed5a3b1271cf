/*
 * Harmony patches on RoundDirector that run only when Session.Host is true and keep extraction
 * points from getting stuck. A prefix rejects activation requests for points that no longer exist
 * or are already complete. A postfix on Update runs at most once a second in generated levels.
 * Partway through a round, it looks for the state where nothing is active or transitioning, points
 * are only Idle or Complete, and some idle point is still locked. In that state it clears the
 * active flag and calls the game's ExtractionPointsUnlock. Private game fields are read through
 * FieldInfo handles resolved once when the class loads.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Dorvoto.MultiplayerPlus
{
    [HarmonyPatch]
    internal static class ExtractionLocks
    {
        private static readonly FieldInfo State = AccessTools.Field(typeof(ExtractionPoint), "currentState");
        private static readonly FieldInfo Next = AccessTools.Field(typeof(ExtractionPoint), "stateSetTo");
        private static readonly FieldInfo Locked = AccessTools.Field(typeof(ExtractionPoint), "isLocked");
        private static readonly FieldInfo Points = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo Current = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo Active = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo Total = AccessTools.Field(typeof(RoundDirector), "extractionPoints");
        private static readonly FieldInfo Done = AccessTools.Field(typeof(RoundDirector), "extractionPointsCompleted");
        /// <summary>
        /// Unscaled time before which CheckLocks does nothing; unscaled so time-scale changes don't
        /// stretch the one-second interval.
        /// </summary>
        private static float nextCheck;

        /// <summary>
        /// Reads the private currentState enum through reflection; LateJoin also uses this to skip
        /// completed points.
        /// </summary>
        internal static bool Completed(ExtractionPoint p)
        {
            return (ExtractionPoint.State)State.GetValue(p) == ExtractionPoint.State.Complete;
        }

        /// <summary>
        /// Returning false skips the original RPC. Non-hosts always run it; on the host, a view id
        /// __0 that resolves to no PhotonView, no ExtractionPoint or a completed point is rejected.
        /// </summary>
        [HarmonyPatch(typeof(RoundDirector), "RequestExtractionPointActivationRPC"), HarmonyPrefix]
        private static bool CheckRequest(int __0)
        {
            if (!Session.Host) return true;
            PhotonView view = PhotonView.Find(__0);
            ExtractionPoint point = view ? view.GetComponent<ExtractionPoint>() : null;
            return point && !Completed(point);
        }

        [HarmonyPatch(typeof(RoundDirector), "Update"), HarmonyPostfix]
        private static void CheckLocks(RoundDirector __instance)
        {
            if (Time.unscaledTime < nextCheck || !Session.Host) return;
            nextCheck = Time.unscaledTime + 1f;
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !SemiFunc.RunIsLevel()) return;

            int completed = (int)Done.GetValue(__instance);
            // Only checks mid-round: with 3 points, completed 0 (nothing done yet) or 3 (all done)
            // returns, while 1 or 2 go on.
            if (completed <= 0 || completed >= (int)Total.GetValue(__instance)) return;
            if (!NeedsUnlock(__instance)) return;

            Active.SetValue(__instance, false);
            __instance.ExtractionPointsUnlock();
            Plugin.Log.LogInfo("Released stale extraction lock after " + completed + " completed.");
        }

        /// <summary>
        /// Returns true only when every listed point is settled in Idle or Complete and at least
        /// one idle point is locked. Any doubt, such as a missing point or a pending state change,
        /// returns false and leaves the round alone.
        /// </summary>
        private static bool NeedsUnlock(RoundDirector round)
        {
            ExtractionPoint current = (ExtractionPoint)Current.GetValue(round);
            // A live current point that isn't complete means an extraction is underway, so nothing
            // is stale.
            if (current && !Completed(current)) return false;

            var all = (List<GameObject>)Points.GetValue(round);
            if (all == null) return false;
            bool foundLock = false;
            foreach (GameObject g in all)
            {
                ExtractionPoint p = g ? g.GetComponent<ExtractionPoint>() : null;
                // A destroyed object or one without an ExtractionPoint aborts the whole check
                // rather than being skipped.
                if (p == null) return false;
                ExtractionPoint.State state = (ExtractionPoint.State)State.GetValue(p);
                ExtractionPoint.State to = (ExtractionPoint.State)Next.GetValue(p);
                // A pending state (stateSetTo not None) or any state besides Idle or Complete
                // means a point is busy.
                if (to != ExtractionPoint.State.None || (state != ExtractionPoint.State.Idle && state != ExtractionPoint.State.Complete)) return false;
                if (state == ExtractionPoint.State.Idle && (bool)Locked.GetValue(p)) foundLock = true;
            }
            return foundLock;
        }
    }
}
