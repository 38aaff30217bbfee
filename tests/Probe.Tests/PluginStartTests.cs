/*
 * Checks that loading the plug-in into a ProbeWorld installs its Harmony patches under its own
 * GUID and writes its settings, and that disposing the world removes every one of those patches.
 * The other tests drive the version handshake between the host's ZNet and a Remote that plays the
 * far end over a pair of connected ZRpc objects. A peer with matching versions becomes ready. A
 * peer with a different plug-in version or compatibility number is disconnected with a version
 * error. A peer that never answers is dropped once the timeout passes. Each test builds its own
 * world, so patches, log and peers start fresh.
 */
using System.Reflection;
using DiagnosticDamageProbe;
using DiagnosticDamageProbe.Configuration;
using DiagnosticDamageProbe.Transport;
using HarmonyLib;
using UnityEngine;

namespace Probe.Tests;

public sealed class PluginStartTests
{
    /// <summary>
    /// Lists each method patched under the plug-in's GUID as "Type.Method", skipping patches owned
    /// by anyone else. The list is sorted ordinally, so comparing it with the expected array does
    /// not depend on the order Harmony reports methods in.
    /// </summary>
    private static string[] Patched() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(PublicIdentity.PluginGuid))
        .Select(m => m.DeclaringType!.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    [Fact]
    public void AwakeAppliesEveryPatchAndBindsTheConfigAndOnDestroyUndoesIt()
    {
        using (var world = new ProbeWorld())
        {
            // The expected names are in ordinal order to match Patched(). The nested checkHits
            // name is compared exactly as written, so it must match the game assembly's own name
            // for that method.
            Assert.Equal(new[]
            {
                "Aoe.ShouldHit", "Attack.<DoAreaAttack>g__checkHits|27_0", "Attack.DoAreaAttack", "Attack.DoMeleeAttack",
                "Character.ApplyDamage", "Character.OnDeath", "Character.RPC_Damage", "GameCamera.UpdateCamera",
                "GameCamera.UpdateFreeFly", "GameCamera.UpdateMouseCapture", "HitData.BlockDamage", "Hud.UpdateCrosshair",
                "Humanoid.BlockAttack", "Menu.Update", "PlayerController.InInventoryEtc", "PlayerController.TakeInput",
                "Projectile.IsValidTarget", "SE_Shield.IsDone", "SE_Shield.OnDamaged", "SE_Shield.SetLevel",
                "ZInput.GetButton", "ZInput.GetButtonDown", "ZInput.GetButtonUp", "ZInput.GetMouseScrollWheel",
                "ZNet.OnNewConnection", "ZNet.RemovePeer", "ZNet.Shutdown"
            }, Patched());
            // Reads back the file the plug-in's config was saved to. Each setting must appear as a
            // "Key = " assignment, which shows it was bound while the plug-in loaded.
            var config = File.ReadAllText(world.Plugin.Config.ConfigFilePath);
            foreach (var key in new[] { "ProbeLogging", "DetailsKey", "StatisticsKey", "UiScale" }) Assert.Contains(key + " = ", config);
        }
        // Runs after Dispose, so the plug-in's OnDestroy must have removed every patch it owned.
        Assert.Empty(Patched());
    }

    /// <summary>The other end of a connection, running the same handshake as a remote plug-in would.</summary>
    private sealed class Remote
    {
        internal readonly ZRpc Rpc = new();
        internal readonly CompatibilityHandshake Handshake;
        /// <summary>
        /// Holds the status the host sent through the "Error" RPC; it stays null until one arrives.
        /// </summary>
        internal int? Error;
        /// <summary>
        /// When false, the remote neither registers the handshake handler nor sends an offer, so
        /// the host never hears from it.
        /// </summary>
        private readonly bool _answer;
        internal Remote(string version, int compatibility, bool answer = true)
        {
            Handshake = new CompatibilityHandshake(version, compatibility);
            _answer = answer;
            // Registered even for a silent remote, so a status the host sends is still recorded.
            Rpc.Register<int>("Error", (_, status) => Error = status);
            if (!answer) return;
            Rpc.Register<ZPackage>(CompatibilityRuntime.Rpc, (rpc, package) =>
            {
                // Receive returns null when there is nothing to answer; only a non-null reply is
                // sent back over the same RPC.
                var reply = Handshake.Receive(package.GetArray());
                if (reply != null) rpc.Invoke(CompatibilityRuntime.Rpc, new ZPackage(reply));
            });
        }
        /// <summary>
        /// Connect calls this before the host is told about the peer.
        /// </summary>
        internal void Offer() { if (_answer) Rpc.Invoke(CompatibilityRuntime.Rpc, new ZPackage(Handshake.Offer())); }
    }

    /// <summary>
    /// Pairs a fresh local ZRpc with the remote's and lets the remote send its offer. It then hands
    /// the host a peer with id 5005, the id the log assertions look for.
    /// </summary>
    private static (ZNetPeer Peer, Remote Remote) Connect(ProbeWorld world, Remote remote)
    {
        var local = new ZRpc();
        ZRpc.Connect(local, remote.Rpc);
        remote.Offer();
        var peer = new ZNetPeer(local, 5005, false);
        world.Net.OnNewConnection(peer);
        // Each round runs one host frame and then lets the remote process what reached it. The
        // tests rely on these four rounds to finish the offer-and-reply exchange.
        for (int i = 0; i < 4; i++) { world.Frame(); remote.Rpc.Update(); }
        return (peer, remote);
    }

    [Fact]
    public void PeersWithTheSameVersionBecomeReady()
    {
        using var world = new ProbeWorld();
        var (peer, remote) = Connect(world, new Remote(BuildInfo.Version, CompatibilityPolicy.NetworkCompatibilityVersion));
        Assert.True(CompatibilityRuntime.IsReady(peer));
        Assert.True(remote.Handshake.Ready);
        // A ready peer is given a non-empty evidence scope id.
        Assert.NotEqual(Guid.Empty, CompatibilityRuntime.EvidenceScope(peer, true));
        Assert.Single(world.Lines("CombatMeterCompatibilityAccepted peer=5005"));
        // Past the timeout a ready peer stays connected.
        world.Frame(11f); world.Frame();
        Assert.Contains(peer, world.Net.GetPeers());
    }

    /// <summary>
    /// The first row changes the plug-in version. The second keeps BuildInfo.Version but changes
    /// the compatibility number. The logged reason names which of the two checks failed.
    /// </summary>
    [Theory]
    [InlineData("1.0.9", 2, "PluginVersionMismatch")]
    [InlineData(BuildInfo.Version, 3, "CompatibilityVersionMismatch")]
    public void AMismatchedPeerIsDisconnectedWithTheVersionError(string version, int compatibility, string reason)
    {
        using var world = new ProbeWorld();
        var (peer, remote) = Connect(world, new Remote(version, compatibility));
        Assert.False(CompatibilityRuntime.IsReady(peer));
        Assert.DoesNotContain(peer, world.Net.GetPeers());
        // The host sends ErrorVersion to the remote through its Error RPC, and also removes the
        // peer from its list.
        Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, remote.Error);
        Assert.Single(world.Lines("CombatMeterCompatibilityRejected peer=5005 reason=" + reason));
    }

    [Fact]
    public void NoReplyWithinTenSecondsTimesOut()
    {
        using var world = new ProbeWorld();
        var (peer, _) = Connect(world, new Remote(BuildInfo.Version, DiagnosticDamageProbe.Transport.CompatibilityPolicy.NetworkCompatibilityVersion, answer: false));
        // Connect already ran four frames of 1/60 s each. Worked example: 9.5 + 0.067 = 9.567 s,
        // still under ten, so the peer stays; the next second brings the total to 10.567 s, and
        // the peer is dropped.
        world.Frame(9.5f);
        Assert.Contains(peer, world.Net.GetPeers());
        world.Frame(1f);
        Assert.DoesNotContain(peer, world.Net.GetPeers());
        Assert.Single(world.Lines("reason=HandshakeTimeout"));
    }
}
