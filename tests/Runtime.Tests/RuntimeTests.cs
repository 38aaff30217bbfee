/*
 * Tests the CombatMeter runtime, loaded once for the whole process by the static constructor, in a
 * process that is not the server. The tests cover which Harmony patches it installs, how frame and
 * input events reach subscribers, the before-and-after health capture, the chat bridge in both
 * directions, and the bridge placed over the stat-change job's function pointer. The host's events
 * are static, so every test subscribes inside try and unsubscribes in finally; otherwise a handler
 * would leak into the tests that follow.
 */
using CombatMeter.Runtime;
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

// One class: the runtime is loaded once per process and its events are static.
public class RuntimeTests
{
    /// <summary>
    /// One host is shared by every test; the static constructor loads it before the first test
    /// runs.
    /// </summary>
    static readonly RuntimeHost Host = new();
    static RuntimeTests() => Host.Load();

    /// <summary>
    /// Index 3 and NetworkId 11 are the values the chat tests assert as the user index and the
    /// receiver.
    /// </summary>
    static Entity AddUser(EntityManager manager, bool connected)
    {
        var user = manager.CreateEntity();
        manager.AddComponentData(user, new User { PlatformId = 7, IsConnected = connected, Index = 3 });
        manager.AddComponentData(user, new NetworkId { Normal = 11 });
        return user;
    }

    [Fact]
    public void LoadOutsideTheServerProcessInstallsTheClientPatchesOnly()
    {
        // The input system is patched under the runtime's id and the client chat system is
        // patched. The server chat system is not patched at all, and the stat-change system has no
        // patch from the runtime; "?? []" covers the case where it has no patch info.
        Assert.Contains("io.combatmeter.runtime", Harmony.GetPatchInfo(AccessTools.Method(typeof(InputActionSystem), nameof(InputActionSystem.OnUpdate)))!.Owners);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))));
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))));
        Assert.DoesNotContain("io.combatmeter.runtime", Harmony.GetPatchInfo(AccessTools.Method(typeof(StatChangeSystem), nameof(StatChangeSystem.OnUpdate)))?.Owners ?? []);
        // The native detour refuses any platform but Windows x64.
        if (!OperatingSystem.IsWindows()) Assert.Throws<PlatformNotSupportedException>(() => new NativeHealthDetour());
    }

    [Fact]
    public void FrameHandlersEachRunAndInputReachesSubscribersOnSystemUpdate()
    {
        var ran = new List<string>(); InputActionSystem? seen = null;
        // The first frame handler throws. The second must still run, which shows each handler's
        // failure is kept apart from the rest.
        Action first = () => throw new InvalidOperationException("boom"), second = () => ran.Add("second");
        Action<InputActionSystem> failing = _ => throw new InvalidOperationException("no context"), input = x => seen = x;
        RuntimeHost.Frame += first; RuntimeHost.Frame += second;
        // Calling the behaviour's Update directly raises the Frame event.
        try { UnityEngine.Object.FindObjectOfType<RuntimeBehaviour>().Update(); }
        finally { RuntimeHost.Frame -= first; RuntimeHost.Frame -= second; }
        Assert.Equal(["second"], ran);
        using var world = new World("Client");
        var system = world.GetOrCreateSystemManaged<InputActionSystem>();
        RuntimeHost.Input += input;
        // The patched OnUpdate passes the system instance itself to Input subscribers.
        try { system.OnUpdate(); } finally { RuntimeHost.Input -= input; }
        Assert.Same(system, seen);
        // A throwing input handler is swallowed and does not break the system's update.
        RuntimeHost.Input += failing;
        // The test passes as long as this call does not throw.
        try { system.OnUpdate(); } finally { RuntimeHost.Input -= failing; }
    }

    [Fact]
    public void HealthCaptureCarriesTheValueBeforeTheChangeToAfter()
    {
        var change = new StatChangeEvent { Change = -25 }; (StatChangeEvent, float?)? after = null;
        Func<StatChangeEvent, float?> before = x => 100; Action<StatChangeEvent, float?> report = (x, v) => after = (x, v);
        // With no BeforeHealth subscriber, CaptureBefore returns null.
        Assert.Null(RuntimeHost.CaptureBefore(change));
        RuntimeHost.BeforeHealth += before; RuntimeHost.AfterHealth += report;
        // The value CaptureBefore returns is handed on unchanged. Worked example: the before
        // handler returns 100, so AfterHealth receives (change, 100).
        try { RuntimeHost.CaptureAfter(change, RuntimeHost.CaptureBefore(change)); }
        finally { RuntimeHost.BeforeHealth -= before; RuntimeHost.AfterHealth -= report; }
        Assert.Equal((change, 100f), after);
    }

    [Fact]
    public void ClientFramesReachTheServerWithTheSenderAndUntaggedChatIsLeftAlone()
    {
        using World client = new("Client"), server = new("Server");
        var sent = new List<(Entity User, string Frame)>(); Action<EntityManager, Entity, string> handler = (_, user, frame) => sent.Add((user, frame));
        var cm = client.EntityManager; var sm = server.EntityManager;
        // SendClient adds an event entity addressed to the user's NetworkId 11, tagged to be sent
        // over the network.
        MessageBridge.SendClient(client, AddUser(cm, true), "~CM4|hello");
        using var outgoing = cm.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<SendNetworkEventTag>());
        var e = outgoing.ToEntityArray(Allocator.Temp)[0];
        Assert.Equal((11, NetworkEvents.EventId_ChatMessageEvent), (cm.GetComponentData<ChatMessageEvent>(e).ReceiverEntity.Normal, cm.GetComponentData<NetworkEventType>(e).EventId));
        // The network hands the event to the server, from the sender; the other events stand beside it.
        Entity connected = AddUser(sm, true), disconnected = AddUser(sm, false);
        Entity Received(string text, Entity? from)
        {
            var received = sm.CreateEntity();
            sm.AddComponentData(received, new ChatMessageEvent { MessageText = new FixedString512Bytes(text) });
            if (from is { } user) sm.AddComponentData(received, new FromCharacter { User = user });
            return received;
        }
        Entity tagged = Received(cm.GetComponentData<ChatMessageEvent>(e).MessageText.ToString(), connected), plain = Received("hello all", connected),
            anonymous = Received("~CM4|nobody", null), offline = Received("~CM4|late", disconnected);
        MessageBridge.ServerReceived += handler;
        try { MessageBridge.Receive(sm, true); } finally { MessageBridge.ServerReceived -= handler; }
        // Only the tagged frame from the connected user reaches the handler, together with that
        // user's entity.
        Assert.Equal([(connected, "~CM4|hello")], sent);
        // Worked example of the outcome: the delivered frame and the frame from the disconnected
        // user are destroyed. The untagged chat and the sender-less frame are left in place.
        Assert.Equal((false, true, true, false), (sm.Exists(tagged), sm.Exists(plain), sm.Exists(anonymous), sm.Exists(offline)));
    }

    [Fact]
    public void ServerSystemFramesReachTheClientOnChatUpdate()
    {
        using World client = new("Client"), server = new("Server");
        var got = new List<string>(); Action<string> handler = got.Add;
        var cm = client.EntityManager; var sm = server.EntityManager;
        // SendServer addresses the message by the user's Index, 3.
        MessageBridge.SendServer(sm, sm.GetComponentData<User>(AddUser(sm, true)), "~CM4|policy");
        using var outgoing = sm.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SendEventToUser>());
        var e = outgoing.ToEntityArray(Allocator.Temp)[0];
        Assert.Equal(3, sm.GetComponentData<SendEventToUser>(e).UserIndex);
        Entity Arrive(ChatMessageServerEvent message) { var arrived = cm.CreateEntity(); cm.AddComponentData(arrived, message); return arrived; }
        // The client receives the server's own system message, a tagged frame sent as Global chat,
        // and untagged system text.
        Entity system = Arrive(sm.GetComponentData<ChatMessageServerEvent>(e)),
            global = Arrive(new() { MessageType = ServerChatMessageType.Global, MessageText = new FixedString512Bytes("~CM4|global") }),
            plain = Arrive(new() { MessageType = ServerChatMessageType.System, MessageText = new FixedString512Bytes("Server restarts soon") });
        MessageBridge.ClientReceived += handler;
        // The patched client update delivers only the tagged system message. The tagged Global
        // message is removed without being delivered, and untagged text stays.
        try { client.GetOrCreateSystemManaged<ClientChatSystem>().OnUpdate(); } finally { MessageBridge.ClientReceived -= handler; }
        Assert.Equal(["~CM4|policy"], got);
        Assert.Equal((false, false, true), (cm.Exists(system), cm.Exists(global), cm.Exists(plain)));
    }

    [Fact]
    public void StatChangeUpdateBridgesTheJobOnceAndRunsItsBody()
    {
        using var world = new World("Server");
        var system = world.GetOrCreateSystemManaged<StatChangeSystem>();
        // The server tick patch is applied here by hand, since loading in a process that is not
        // the server leaves it off, as the first test shows.
        new Harmony("tests.server").CreateClassProcessor(typeof(ServerTickPatch)).Patch();
        // HealthJobCalls is static and shared by the process, so the test measures from this
        // baseline.
        var calls = RuntimeHost.HealthJobCalls;
        system.OnUpdate();
        // The first update puts the bridge in place of the job's function pointer.
        var bridge = StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst!.Pointer;
        system.OnUpdate(); system.OnUpdate();
        // After two more updates the pointer is still the same bridge. The job body has run 3
        // times, while HealthJobCalls has risen by 2 from the baseline.
        Assert.Equal((bridge, calls + 2, 3), (StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst.Pointer, RuntimeHost.HealthJobCalls, system.Job.Runs));
        // Restore finds the job's own entry under the bridge, never the bridge itself.
        HealthJobBridge.Restore();
        Assert.NotEqual(bridge, StatChangeSystem.ApplyChanges_Job.FunctionPtrFieldBurst.Pointer);
        // The prefix bridges the put-back entry again before the job runs.
        system.OnUpdate();
        Assert.Equal((calls + 3, 4), (RuntimeHost.HealthJobCalls, system.Job.Runs));
    }
}
