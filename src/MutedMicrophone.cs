/*
 * Harmony prefix that, while the host has blocked this client's microphone, turns off transmission
 * on the local player's recorder and skips the original tick; every other voice chat runs
 * normally.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;

namespace Dorvoto.MultiplayerPlus {
[HarmonyPatch(typeof(PlayerVoiceChat), "TransmitEnabledTick")] internal static class MutedMicrophone {
    private static bool Prefix(PlayerVoiceChat __instance, Recorder ___recorder) {
        if (!Session.Current || !Session.Current.microphoneBlocked || !___recorder) return true;
        var view = __instance.GetComponent<PhotonView>();
        if (!view || !view.IsMine) return true;
        if (___recorder.TransmitEnabled) ___recorder.TransmitEnabled = false;
        return false;
    }
}}
