/*
 * Tests for RPC target rewriting and for the catch-up sent to ready players. Sent fires an RPC
 * from a bare view and reads back the target that Server recorded, so each assertion shows what
 * was changed. Whether a target is rewritten depends on who is master: the local host, a
 * compatible remote, or an incompatible remote.
 */
using System.Linq;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Tests;

public class ListenerTests : PluginTest
{
    [Fact]
    public void SetupRpcTargetsAreRewrittenOnlyInManagedRooms()
    {
        var view = new GameObject("View", typeof(PhotonView)).GetComponent<PhotonView>();
        RpcTarget? Sent(string method, RpcTarget target)
        {
            view.RPC(method, target);
            return Server.Rpcs.Last().Target;
        }
        const RpcTarget All = RpcTarget.All, Buffered = RpcTarget.AllBuffered, Master = RpcTarget.MasterClient;

        // Before hosting, targets pass through unchanged.
        Assert.Equal(All, Sent("ModuleConnectionSetRPC", All));
        Host();
        // Listed setup RPCs sent to All become AllBuffered, so Photon replays them to players who
        // join later.
        foreach (var name in new[] { "ModuleConnectionSetRPC", "ModuleConnectionSetMegaRPC", "StartRoundRPC", "HaulGoalSetRPC", "SetItemNameRPC", "LoadingLevelAnimationCompletedRPC" })
            Assert.Equal(Buffered, Sent(name, All));
        // Master-only sends become buffered for others, and GenerateDone loses its buffer.
        // Unlisted methods and targets other than All keep theirs.
        Assert.Equal(RpcTarget.OthersBuffered, Sent("PrefabsLoadRPC", Master));
        Assert.Equal(RpcTarget.OthersBuffered, Sent("DollarValueSetRPC", Master));
        Assert.Equal(All, Sent("GenerateDone", Buffered));
        Assert.Equal(All, Sent("OtherRPC", All));
        Assert.Equal(RpcTarget.Others, Sent("StartRoundRPC", RpcTarget.Others));

        var compatible = Remote(2);
        // Under a compatible remote master only the animation RPC is still buffered; the other
        // rewrites stop.
        PhotonNetwork.SetMasterClient(compatible);
        Assert.Equal(Buffered, Sent("LoadingLevelAnimationCompletedRPC", All));
        Assert.Equal(All, Sent("StartRoundRPC", All));
        Assert.Equal(Master, Sent("PrefabsLoadRPC", Master));
        Assert.Equal(Buffered, Sent("GenerateDone", Buffered));

        PhotonNetwork.SetMasterClient(Remote(3, compatible: false));
        // Under an incompatible master, nothing is rewritten.
        Assert.Equal(All, Sent("LoadingLevelAnimationCompletedRPC", All));
    }

    [Fact]
    public void ReadyPlayerGetsCartPosesThenTheHostVoiceBindingOnce()
    {
        Host();
        Level();
        Generate();
        Avatar(PhotonNetwork.LocalPlayer, 1);
        var cart = new GameObject("Cart", typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject));
        new GameObject("Handle", typeof(PhysGrabCart)).transform.SetParent(cart.transform, false);
        cart.GetComponent<Rigidbody>().position = new Vector3(1, 2, 3);
        var guest = Remote(2);
        var avatar = Avatar(guest, 2);

        Server.Receive(avatar.photonView, "LoadingLevelAnimationCompletedRPC", guest);
        // Once the guest finishes its level animation, it gets a single pose RPC for the cart,
        // carrying the rigidbody's position and rotation.
        var pose = Assert.Single(SentTo(guest));
        Assert.Equal(("SetPositionRPC", cart.GetComponent<PhotonView>()), (pose.Method, pose.View));
        Assert.Equal(new object[] { new Vector3(1, 2, 3), Quaternion.identity }, pose.Args);
        Engine.Run(1);
        // No further pose is sent later.
        Assert.Single(SentTo(guest));

        // Cleared so the test can see the binding set it again.
        PlayerVoiceChat.voiceTargetsDirty = false;
        var voice = Owned(PhotonNetwork.LocalPlayer, "Voice", typeof(Recorder), typeof(PlayerVoiceChat));
        // Once the host's voice object exists, its view id is sent to the guest through the local
        // avatar's view, and voice targets are marked dirty.
        Engine.Run(.3f);
        var binding = SentTo(guest).Last();
        Assert.Equal(("UpdateMyPlayerVoiceChat", PlayerAvatar.instance.photonView), (binding.Method, binding.View));
        Assert.Equal(voice.GetComponent<PhotonView>().ViewID, binding.Args[0]);
        Assert.True(PlayerVoiceChat.voiceTargetsDirty);

        // A repeated ready report sends neither poses nor the voice binding again.
        Server.Receive(avatar.photonView, "LoadingLevelAnimationCompletedRPC", guest);
        Engine.Run(.3f);
        Assert.Equal(2, SentTo(guest).Length);
    }
}
