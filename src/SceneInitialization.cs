/*
 * Rewrites the target of selected PhotonView.RPC calls in rooms where Session.ManagedRoom is true.
 * One-time level setup RPCs become buffered, so a client entering later receives them from
 * Photon's buffer. The host's buffered GenerateDone becomes unbuffered, because LateJoin sends it
 * at the right moment.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;

namespace Dorvoto.MultiplayerPlus
{
    [HarmonyPatch(typeof(PhotonView), "RPC", new[] { typeof(string), typeof(RpcTarget), typeof(object[]) })]
    internal static class SceneInitialization
    {
        private static readonly HashSet<string> Initial = new HashSet<string>
        {
            "ModuleConnectionSetRPC", "ModuleConnectionSetMegaRPC", "StartRoundRPC", "HaulGoalSetRPC", "SetItemNameRPC"
        };

        private static void Prefix(string __0, ref RpcTarget __1)
        {
            if (!Session.ManagedRoom) return;
            if (__1 == RpcTarget.All && __0 == "LoadingLevelAnimationCompletedRPC")
            {
                __1 = RpcTarget.AllBuffered;
                return;
            }
            if (__1 == RpcTarget.All && Initial.Contains(__0) && PhotonNetwork.IsMasterClient)
            {
                __1 = RpcTarget.AllBuffered;
                return;
            }
            // For the master, these become OthersBuffered: other clients and later joiners receive
            // them instead of the master itself. Other senders keep MasterClient.
            if (__1 == RpcTarget.MasterClient && (__0 == "PrefabsLoadRPC" || __0 == "DollarValueSetRPC"))
            {
                if (PhotonNetwork.IsMasterClient)
                {
                    __1 = RpcTarget.OthersBuffered;
                }
                return;
            }
            if (__1 == RpcTarget.AllBuffered && __0 == "GenerateDone" && PhotonNetwork.IsMasterClient)
            {
                __1 = RpcTarget.All;
            }
        }
    }
}
