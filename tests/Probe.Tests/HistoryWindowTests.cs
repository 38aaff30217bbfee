/*
 * Runs the plug-in in a simulated game world with a real history store under the config path.
 * HistoryWindowTests make this process the host. Each test seeds the store, starts the plug-in and
 * then drives the F7 statistics window with key taps, clicks and wheel steps in panel coordinates,
 * or runs the combatmeter_history console command. One host test also connects a client ZRpc that
 * completes the handshake, reads a page and receives revision notices. HistoryClientTests make the
 * plug-in a client, with a remote ZRpc server that answers the handshake and serves history reads
 * from its own store through HistoryReadService and the codecs.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using DiagnosticDamageProbe;
using DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.History;
using DiagnosticDamageProbe.Snapshot;
using UnityEngine;
using UnityEngine.UI;

namespace Probe.Tests;

/// <summary>
/// The host's history as the statistics window and the console command reach it through the
/// plug-in's transport, in a world where this process is the server with a local player.
/// </summary>
public sealed class HistoryWindowTests : IDisposable
{
    /// <summary>
    /// A random positive world uid gives each test its own store folder, which Dispose deletes.
    /// </summary>
    private readonly long _worldUid = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly ProbeWorld _world = new();
    private readonly Terminal _console = new GameObject("Console").AddComponent<Terminal>();
    /// <summary>
    /// The folder for this world's store under the config path, the same path Start hands to the
    /// store.
    /// </summary>
    private string Folder => Path.Combine(Paths.ConfigPath, "CombatMeter", EncounterHistoryStore.WorldKey(_worldUid));

    /// <summary>
    /// The world uid must be set before the first frame so that the plug-in opens this world's
    /// store when it starts.
    /// </summary>
    public HistoryWindowTests() => _world.Net.m_worldUID = _worldUid;

    public void Dispose()
    {
        _world.Dispose();
        UnityEngine.Object.Destroy(_console.gameObject);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The transport is read from a private field of the plug-in by reflection, and the test throws
    /// if that field is absent.
    /// </summary>
    private DamageCommitTransport Transport =>
        (DamageCommitTransport)typeof(Plugin).GetField("_transport", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_world.Plugin)!;

    /// <summary>Earlier days made through the store itself, then the plug-in starts on them.</summary>
    private void Start(int earlier)
    {
        // The seeding store must be disposed before the first frame, because the plug-in cannot
        // open the world while it is held.
        using (var store = new EncounterHistoryStore(Path.GetDirectoryName(Folder)!, EncounterHistoryStore.WorldKey(_worldUid)))
        {
            var epoch = Guid.NewGuid();
            // Ten minutes separate the encounters. The first three are moved back 1440 minutes, a
            // full day, so they fall on the day before the first day.
            for (int i = 0; i < earlier; i++) store.AddCompletedEncounter(HistoryData.Encounter(epoch, i + 1, HistoryData.Day1.AddMinutes(i * 10 - (i < 3 ? 1440 : 0))));
        }
        _world.Frame();
        Assert.True(Transport.Ready);
    }

    private void Finish(long id, string name = "Ragnar") =>
        Assert.Equal(HistoryAddResult.Stored, Transport.Store.AddCompletedEncounter(HistoryData.Encounter(Transport.HostEpoch, id, HistoryData.Day1.AddHours(id), name: name)));

    /// <summary>One frame with the key going down in it, as the game reads it.</summary>
    private void Tap(KeyCode key)
    {
        // The key is down only during one manager Update, which the plug-in reads as a fresh
        // press, and the world frame that follows runs with the key released.
        Time.Advance(1f / 60);
        Input.SetKey(key, true);
        Chainloader.ManagerObject.SendMessage("Update");
        Input.SetKey(key, false);
        _world.Frame();
    }

    /// <summary>Clicks a point of the statistics panel, in its top-left coordinates.</summary>
    private void Click(float x, float y)
    {
        var panel = GameObject.Find("CombatStatisticsCanvas").transform.Find("CombatStatisticsPanel");
        // Top-left panel coordinates are shifted by 750 and 500 with y flipped, then turned into
        // world coordinates through the panel's transform.
        Input.mousePosition = panel.TransformPoint(new Vector3(x - 750, 500 - y, 0));
        Tap(KeyCode.Mouse0);
    }

    /// <summary>Turns the wheel over a point of the statistics panel.</summary>
    private void Scroll(float x, float y, float wheel)
    {
        var panel = GameObject.Find("CombatStatisticsCanvas").transform.Find("CombatStatisticsPanel");
        Input.mousePosition = panel.TransformPoint(new Vector3(x - 750, 500 - y, 0));
        Time.Advance(1f / 60);
        // The wheel delta is set and one Update is sent, with no world frame, and the delta is not
        // reset afterwards.
        Input.mouseScrollDelta = new Vector2(0, wheel);
        Chainloader.ManagerObject.SendMessage("Update");
    }

    private static Dictionary<string, Text> Window() => GameObject.Find("CombatStatisticsCanvas").GetComponentsInChildren<Text>(true).ToDictionary(t => t.name);
    /// <summary>
    /// Inactive texts are included in the lookup, so a hidden text returns null here instead of
    /// throwing.
    /// </summary>
    private static string Shown(string name) => Window()[name].gameObject.activeInHierarchy ? Window()[name].text : null;

    [Fact]
    public void TheSummaryTabShowsTheCurrentSession()
    {
        Start(earlier: 2);
        // Two encounters of 30 s each make 01:00, with 3 kills each for 6 in total. Both use
        // player id 7, so they form one row with the later name and 120 + 120 = 240 damage.
        Finish(10); Finish(11, "Astrid");
        Tap(KeyCode.F7);
        Assert.Equal("Combat Statistics", Shown("Title"));
        // Only this host session's encounters count; the two stored earlier do not.
        Assert.Equal("Current Session — Encounters: 2    Combat Time: 01:00    Enemies Killed: 6", Shown("CurrentOrFinished"));
        Assert.Equal("Astrid", Shown("Player0Cell0"));
        Assert.Equal("240", Shown("Player0Cell1"));
        Assert.Equal("2", Shown("Player0Cell4"));
    }

    [Fact]
    public void TheHistoryTabGroupsByDayLoadsMoreAndShowsAClickedEncounter()
    {
        // 25 earlier encounters: three on the previous day and 22 on the first day, listed newest
        // first.
        Start(earlier: 25);
        Tap(KeyCode.F7);
        Click(500, 95);
        // Newest first; only the first row of each day carries the date.
        Assert.Equal("Mar 7, 2026", Shown("HistoryDate0"));
        Assert.Equal("", Shown("HistoryDate1"));
        Assert.Equal("Load more", Shown("LoadMore"));
        // Clicking Load more fetches the rest, after which the button's text is empty.
        Click(200, 920);
        Assert.Equal("", Shown("LoadMore"));
        for (int i = 0; i < 4; i++) Scroll(200, 500, -1);
        Assert.Equal("Mar 6, 2026", Shown("HistoryDate11"));
        Assert.Equal("3 kills", Shown("HistoryKills13"));
        // Rows are 48 units tall starting at 174. The click lands 10 units into row 13, a row with
        // 2 + 1 = 3 kills that the test expects to be the oldest stored encounter.
        Click(200, 174 + 13 * 48 + 10);
        var oldest = Transport.Store.GetEncounter(Transport.Store.GetRecentEncounters(25)[^1].Identity);
        // The header shows the local finish time in the en-US short "g" format, followed by the 30
        // s duration.
        Assert.Equal(oldest.FinishedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + "    00:30", Shown("CurrentOrFinished"));
        Assert.Equal("Ragnar", Shown("Player0Cell0"));
        Assert.Equal("3", Shown("Player0Cell3"));
    }

    [Fact]
    public void TheWindowRefreshesItselfWhenTheHostsHistoryChangesAndOnRefresh()
    {
        Start(earlier: 0);
        Tap(KeyCode.F7);
        Assert.Contains("Encounters: 0", Shown("CurrentOrFinished"));
        // A new encounter appears after one frame, without a click, and the shown count becomes 1.
        Finish(1);
        _world.Frame();
        Assert.Contains("Encounters: 1", Shown("CurrentOrFinished"));
        int before = _world.Lines("StatisticsUiRefreshRequested").Length;
        // The clock moves 2 s before the click on the refresh button at (1250, 40), which the test
        // expects to log exactly one refresh request.
        _world.Frame(2f);
        Click(1250, 40);
        Assert.Equal(before + 1, _world.Lines("StatisticsUiRefreshRequested").Length);
        Assert.Contains("Encounters: 1", Shown("CurrentOrFinished"));
    }

    [Fact]
    public void TheCloseButtonClosesTheWindow()
    {
        Start(earlier: 1);
        Tap(KeyCode.F7);
        Assert.NotNull(Shown("Title"));
        // The close button at (1450, 40) hides the window and releases input capture.
        Click(1450, 40);
        Assert.Null(Shown("Title"));
        Assert.False(Plugin.StatisticsInputCaptured);
    }

    [Fact]
    public void AReadyClientPeerIsAnsweredAndHearsOfNewEncounters()
    {
        Start(earlier: 4);
        var client = new ZRpc(); var local = new ZRpc(); ZRpc.Connect(local, client);
        var handshake = new DiagnosticDamageProbe.Transport.CompatibilityHandshake(BuildInfo.Version, DiagnosticDamageProbe.Transport.CompatibilityPolicy.NetworkCompatibilityVersion);
        var replies = new List<byte[]>(); var notices = new List<byte[]>();
        // The client answers each handshake message from the host, replying only when the
        // handshake returns a reply, and collects read responses and revision notices separately.
        client.Register<ZPackage>(CompatibilityRuntime.Rpc, (rpc, package) => { byte[] reply = handshake.Receive(package.GetArray()); if (reply != null) rpc.Invoke(CompatibilityRuntime.Rpc, new ZPackage(reply)); });
        client.Register<ZPackage>(DamageCommitTransport.ResponseRpc, (_, package) => replies.Add(package.GetArray()));
        client.Register<ZPackage>(DamageCommitTransport.RevisionRpc, (_, package) => notices.Add(package.GetArray()));
        client.Invoke(CompatibilityRuntime.Rpc, new ZPackage(handshake.Offer()));
        // The connecting peer, uid 5005, is not a server, so this process answers it as the host.
        _world.Net.OnNewConnection(new ZNetPeer(local, 5005, server: false));
        var request = new HistoryReadRequest(Guid.NewGuid(), 1, Guid.Empty, HistoryQuery.Page, 0, 5);
        // A few frames with client updates let the handshake finish before the read request is
        // sent.
        for (int i = 0; i < 4; i++) { _world.Frame(); client.Update(); }
        // The request frame starts with byte 1. The reply begins with one byte too, which is
        // dropped before decoding.
        client.Invoke(DamageCommitTransport.RequestRpc, new ZPackage([1, .. HistoryReadCodec.EncodeRequest(request)]));
        for (int i = 0; i < 2; i++) { _world.Frame(); client.Update(); }
        HistoryReadResult page = StatisticsReadCodec.Decode(Assert.Single(replies)[1..]);
        Assert.Equal(HistoryReadStatus.Ok, page.Status);
        // All four stored encounters fit the limit of 5, newest first: one on the first day, then
        // three on the day before.
        Assert.Equal(new[] { "2026-03-07", "2026-03-06", "2026-03-06", "2026-03-06" }, page.Items.Select(item => item.DayKey));
        // Storing a new encounter sends the ready client one notice, with its connection id and
        // history and summary revisions of 1.
        Finish(5);
        client.Update();
        StatisticsRevision revision = StatisticsSnapshotCodec.Revision(Assert.Single(notices));
        Assert.Equal((request.ConnectionId, 1L, 1L), (revision.Connection, revision.History, revision.Summary));
    }

    [Fact]
    public void EachHistoryCommandPrintsOneProbeLine()
    {
        Start(earlier: 3);
        Finish(10);
        string identity = Transport.Store.GetRecentEncounters(1)[0].Identity;
        // Each of the six subcommands prints exactly one probe line with Success.
        var commands = new[] { "session", "metadata", "page 1 2", "detail " + identity, "days", "daily 2026-03-06" };
        foreach (string command in commands) _console.TryRunCommand("combatmeter_history " + command);
        Assert.Equal(commands.Length, _console.m_chatBuffer.Count);
        foreach (string line in _console.m_chatBuffer)
            Assert.StartsWith("CombatHistoryReadProbe kind=", line);
        Assert.All(_console.m_chatBuffer, line => Assert.Contains(" status=Success reason=Ok ", line));
        Assert.Contains("kind=Session status=Success reason=Ok", _console.m_chatBuffer[0]);
        // Session counts only the encounter stored under the host epoch, so 1 and not 4.
        Assert.Contains(" encounters=1 ", _console.m_chatBuffer[0]);
        // Four encounters are stored. At offset 1 with limit 2 that makes 4 / 2 = 2 pages, and 2
        // items are returned.
        Assert.Contains(" total=4 pages=2 offset=1 limit=2 returned=2 ", _console.m_chatBuffer[2]);
    }

    [Fact]
    public void ABadArgumentPrintsTheHelp()
    {
        Start(earlier: 1);
        // The test expects a negative offset, a limit of 51, a date that does not exist, detail
        // without an identity and an unknown subcommand each to print a failure line and then the
        // help. The help subcommand prints only the help, giving 5 × 2 + 1 = 11 lines.
        foreach (string command in new[] { "page -1", "page 0 51", "daily 2026-02-30", "detail", "weekly", "help" })
            _console.TryRunCommand("combatmeter_history " + command);
        string[] lines = _console.m_chatBuffer.ToArray();
        Assert.Equal(11, lines.Length);
        for (int i = 0; i < 10; i += 2)
        {
            Assert.Contains("status=Failed reason=InvalidCommand", lines[i]);
            Assert.Equal(HistoryProbeCommand.Help, lines[i + 1]);
        }
        Assert.Equal(HistoryProbeCommand.Help, lines[10]);
    }

    [Fact]
    public void WithoutAHostTheCommandReportsTheReadUnavailable()
    {
        // With a world uid of 0 the command fails with ReadUnavailable.
        _world.Net.m_worldUID = 0;
        _world.Frame();
        _console.TryRunCommand("combatmeter_history session");
        Assert.Equal("CombatHistoryReadProbe kind=Session status=Failed reason=ReadUnavailable", _console.m_chatBuffer[0]);
    }
}

/// <summary>
/// A client's transport: the server peer is a remote host that runs the handshake and answers
/// history reads from its own store through the codecs, as the host side of the plug-in does.
/// </summary>
public sealed class HistoryClientTests : IDisposable
{
    /// <summary>
    /// Uid of the remote server peer, which details snapshots must name as their host to be taken.
    /// </summary>
    private const long Server = 9009;
    private readonly ProbeWorld _world = new(server: false);
    private readonly Terminal _console = new GameObject("Console").AddComponent<Terminal>();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "probe-remote-" + Guid.NewGuid().ToString("N"));
    private readonly EncounterHistoryStore _store;
    private readonly HistoryReadService _service;
    private readonly ZRpc _remote = new();

    public HistoryClientTests()
    {
        _store = new EncounterHistoryStore(_root, EncounterHistoryStore.WorldKey(5));
        // The remote host's store holds one encounter under world key 5.
        _store.AddCompletedEncounter(HistoryData.Encounter(Guid.NewGuid(), 1, HistoryData.Day1));
        _service = new HistoryReadService(_store, Guid.NewGuid(), DateTimeOffset.UtcNow);
        var handshake = new DiagnosticDamageProbe.Transport.CompatibilityHandshake(BuildInfo.Version, DiagnosticDamageProbe.Transport.CompatibilityPolicy.NetworkCompatibilityVersion);
        _remote.Register<ZPackage>(CompatibilityRuntime.Rpc, (rpc, package) =>
        {
            byte[] reply = handshake.Receive(package.GetArray());
            if (reply != null) rpc.Invoke(CompatibilityRuntime.Rpc, new ZPackage(reply));
        });
        _remote.Register<ZPackage>(DamageCommitTransport.RequestRpc, (rpc, package) =>
        {
            byte[] frame = package.GetArray();
            // The first byte of the request frame is echoed ahead of the bounded reply, and the
            // rest is decoded as the request.
            byte[] reply = HistoryReadCodec.EncodeBoundedResponse(_service.Read(HistoryReadCodec.DecodeRequest(frame[1..])));
            rpc.Invoke(DamageCommitTransport.ResponseRpc, new ZPackage([frame[0], .. reply]));
        });
        var local = new ZRpc();
        ZRpc.Connect(local, _remote);
        // The remote side offers the handshake before the connection is registered, and the
        // connection is registered as the server peer. The frames that follow let the handshake
        // complete.
        _remote.Invoke(CompatibilityRuntime.Rpc, new ZPackage(handshake.Offer()));
        _world.Net.OnNewConnection(new ZNetPeer(local, Server, server: true));
        Frames();
    }

    public void Dispose()
    {
        _world.Dispose();
        UnityEngine.Object.Destroy(_console.gameObject);
        _service.Dispose(); _store.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each round runs a local frame and then the remote's update, four rounds in all.
    /// </summary>
    private void Frames() { for (int i = 0; i < 4; i++) { _world.Frame(); _remote.Update(); } }

    [Fact]
    public void ReadsGoToTheServerPeerOnceItsHandshakeIsReady()
    {
        // No line is printed until frames carry the request to the server and the reply back.
        _console.TryRunCommand("combatmeter_history metadata");
        Assert.Empty(_console.m_chatBuffer);
        Frames();
        Assert.Single(_console.m_chatBuffer);
        Assert.Contains("kind=Metadata status=Success reason=Ok ", _console.m_chatBuffer[0]);
        Assert.Contains(" world=world-0000000000000005 total=1 ", _console.m_chatBuffer[0]);
    }

    [Fact]
    public void AnOversizeDailyReadEndsAtOnceWithPayloadTooLarge()
    {
        // Four fights of 64 players, each killing 40 kinds with long prefab names: the day's
        // summary is past 1 MiB, so the host answers with its header-only fallback.
        var epoch = Guid.NewGuid(); var day = HistoryData.Day1.AddDays(1);
        for (int f = 0; f < 4; f++)
        {
            // Each kill name is a 3-digit index plus 125 characters, and each fight uses its own
            // range of player ids, f × 64 + i.
            var kills = Enumerable.Range(0, 40).Select(k => new DetailsKill(k.ToString("D3") + new string('x', 125), 1)).ToArray();
            var players = Enumerable.Range(1, 64).Select(i => new DetailsPlayer(f * 64 + i, "P" + i, 10, 1, 10, 0, new double[] { 10, 0, 0, 0, 0, 0, 0, 0, 0 }, 10, new DetailsDefense(0, 0, 0, 0, 0, 0, 0), kills)).ToArray();
            var details = new CombatDetailsEncounter(epoch, f + 1, EncounterState.Finished, 10, false, players, kills.Select(k => new DetailsEnemy(k.PrefabId, 64, 64)).ToArray());
            Assert.Equal(HistoryAddResult.Stored, _store.AddCompletedEncounter(new HistoryEncounter(details, day.AddMinutes(f).AddSeconds(-10), day.AddMinutes(f), day.AddMinutes(f).AddSeconds(1), "2026-03-08")));
        }
        _console.TryRunCommand("combatmeter_history daily 2026-03-08");
        Frames();
        Assert.Contains("kind=Daily status=Failed reason=PayloadTooLarge", Assert.Single(_console.m_chatBuffer));
    }

    [Fact]
    public void DetailsSnapshotsAreTakenFromTheServerPeerOnly()
    {
        var details = HistoryData.Encounter(Guid.NewGuid(), 3, HistoryData.Day1).Details;
        // Builds an encoded details snapshot that names the given peer uid as its host.
        byte[] Snapshot(long host) => DiagnosticDamageProbe.Snapshot.CombatDetailsCodec.Encode(new(host, details.HostEpoch, 1, 7, null, details));
        var other = new ZRpc(); var otherEnd = new ZRpc(); ZRpc.Connect(other, otherEnd);
        _world.Net.OnNewConnection(new ZNetPeer(other, 5005, server: false));
        // The test expects both snapshots to be ignored: one comes from a non-server peer, and one
        // comes from the server peer but names uid 5005 as its host.
        otherEnd.Invoke(DamageCommitTransport.DetailsRpc, new ZPackage(Snapshot(5005)));
        _remote.Invoke(DamageCommitTransport.DetailsRpc, new ZPackage(Snapshot(5005)));
        Frames();
        Assert.Null(Plugin.Details.CurrentEncounter);
        // A snapshot from the server peer that names its own uid is accepted, and the current
        // encounter becomes 3.
        _remote.Invoke(DamageCommitTransport.DetailsRpc, new ZPackage(Snapshot(Server)));
        Frames();
        Assert.Equal(3, Plugin.Details.CurrentEncounter.EncounterId);
    }
}
