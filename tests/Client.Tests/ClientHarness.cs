/*
 * Builds a client game for the tests to drive: a Client_Test ECS world with one connected local
 * user, a HUD canvas with a hidden tooltip template, and one runtime loop per test process, then
 * loads the client plug-in on top. Frame is the clock. Each frame runs the input and chat systems
 * and the runtime. It then plays the server's receiving end by decoding every outgoing chat frame
 * into Received. Send goes the other way: it encodes a packet into server chat entities and runs a
 * frame. The other helpers find UI by its text and press keys and the mouse through Input, and the
 * assembly runs tests one at a time because the loop, Input, Time and the culture are
 * process-wide.
 */
using BepInEx;
using CombatMeter.Runtime;
using CombatMeter.Shared;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using ClientPlugin = CombatMeter.Client.Plugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game's part around the client plug-in: a Client world with a local user and a HUD canvas, the
/// frame loop, the mouse and keys, and a server end that reads the client's chat frames and answers on its channel.</summary>
sealed class ClientHarness : IDisposable
{
    /// <summary>
    /// Loaded once per process: the first harness loads the runtime host and keeps the
    /// RuntimeBehaviour it creates, and later harnesses reuse it, so Frame's null-forgiving use
    /// depends on the constructor having run.
    /// </summary>
    static RuntimeBehaviour? s_loop;
    /// <summary>
    /// The server's side of the wire, turning the client's chat frames back into packets.
    /// </summary>
    readonly WireInbox _serverInbox = new();
    /// <summary>
    /// The channel of the client's last decoded packet, which Send encodes on; until the client has
    /// sent something it is empty.
    /// </summary>
    string _channel = "";
    /// <summary>
    /// Pre-incremented in Send, so the first server packet carries serial 1 and each later one the
    /// next number.
    /// </summary>
    long _serial;
    public readonly World World = new("Client_Test");
    public readonly ClientPlugin Plugin;
    public readonly InputActionSystem InputSystem;
    public readonly ClientChatSystem Chat;
    public readonly UICanvasBase Canvas;
    /// <summary>
    /// Every packet the server end has decoded from the client, in arrival order; tests pick from
    /// it by type, for example the last SourceRequestPacket.
    /// </summary>
    public readonly List<object> Received = [];
    /// <summary>Where a real server is joined, it is handed each chat frame the client sends.</summary>
    public Action<string>? Outgoing;

    public ClientHarness()
    {
        // Makes numbers format with a dot, as the asserted texts such as "60.0 DPS" and "10.7 %"
        // expect.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        if (s_loop == null) { new RuntimeHost().Load(); s_loop = UnityEngine.Object.FindObjectOfType<RuntimeBehaviour>(); }
        // Removes settings saved by an earlier test so each harness starts from defaults; the
        // directory is created first because File.Delete tolerates a missing file but not a
        // missing folder.
        File.Delete(Path.Combine(Directory.CreateDirectory(Paths.ConfigPath).FullName, "io.combatmeter.client.cfg"));
        var manager = World.EntityManager;
        // PlatformId 7 is the id the connection test's server world gives its user, so the two
        // worlds refer to the same player.
        var user = manager.CreateEntity(ComponentType.ReadWrite<LocalUser>(), ComponentType.ReadWrite<User>(), ComponentType.ReadWrite<NetworkId>());
        manager.SetComponentData(user, new User { PlatformId = 7, IsConnected = true });
        manager.SetComponentData(user, new NetworkId { Normal = 3 });
        InputSystem = World.GetOrCreateSystemManaged<InputActionSystem>();
        Chat = World.GetOrCreateSystemManaged<ClientChatSystem>();
        // Created here so tests can reach it with GetExistingSystemManaged and register managed
        // data, as the sources test does.
        World.GetOrCreateSystemManaged<GameDataSystem>();
        Canvas = CreateCanvas();
        Plugin = new ClientPlugin();
        Plugin.Load();
    }

    /// <summary>
    /// Lays out the canvas: full-size HUD and Tooltips layers, a "Health text" under HUD, and a 300
    /// by 160 tooltip template whose Title, Subtitle and Body texts all share one font.
    /// </summary>
    static UICanvasBase CreateCanvas()
    {
        var root = new GameObject("HUD Canvas").AddComponent<RectTransform>();
        root.gameObject.AddComponent<Canvas>();
        var canvas = root.gameObject.AddComponent<UICanvasBase>();
        canvas.HUDParent = Layer(root, "HUD");
        // The font's material carries a shader declaring the outline and scale-ratio properties.
        var font = new TMP_FontAsset { material = new Material(new Shader("Distance Field", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_ScaleRatioA")) };
        Child(canvas.HUDParent, "Health text").gameObject.AddComponent<TextMeshProUGUI>().font = font;
        canvas.TooltipsParent = Layer(root, "Tooltips");
        var tooltip = Child(canvas.TooltipsParent, "Tooltip template");
        tooltip.sizeDelta = new(300, 160);
        tooltip.gameObject.AddComponent<FakeTooltip>();
        foreach (var part in new[] { "Title", "Subtitle", "Body" }) Child(tooltip, part).gameObject.AddComponent<TextMeshProUGUI>().font = font;
        // The template stays inactive; the hover test looks for "CombatMeter Tooltip" under
        // TooltipsParent with inactive children included.
        tooltip.gameObject.SetActive(false);
        return canvas;
    }

    /// <summary>
    /// Anchors from 0 to 1 with a zero size delta make the layer exactly fill its parent.
    /// </summary>
    static RectTransform Layer(Transform parent, string name)
    {
        var rect = Child(parent, name);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
        return rect;
    }

    static RectTransform Child(Transform parent, string name)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        // With false the child keeps its local values instead of being moved to hold its world
        // position.
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>One game frame: the patched input and chat systems, the runtime's behaviour, then the clock moves on.</summary>
    public void Frame(int count = 1, float seconds = .1f)
    {
        // Each frame moves the clock by seconds, 0.1 by default, so Frame(50) covers 5 s of game
        // time.
        for (var i = 0; i < count; i++)
        {
            InputSystem.OnUpdate();
            Chat.OnUpdate();
            s_loop!.Update();
            // Read after the runtime's update so anything the client queued this frame reaches the
            // server end before the clock moves.
            ReadClientFrames();
            Time.Advance(seconds);
        }
    }

    void ReadClientFrames()
    {
        var manager = World.EntityManager;
        var query = manager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<SendNetworkEventTag>());
        // The entities are copied to an array first because the loop destroys them as it goes.
        foreach (var entity in query.ToEntityArray(Allocator.Temp).ToArray())
        {
            var text = manager.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
            // Hands over every raw frame, including ones that decode to no packet here.
            Outgoing?.Invoke(text);
            var value = _serverInbox.Receive(text, null, true, Time.realtimeSinceStartupAsDouble, out var channel);
            // Destroyed whatever the decode gave, so no frame is read twice; a null value means
            // this frame produced no packet.
            manager.DestroyEntity(entity);
            if (value == null) continue;
            _channel = channel;
            Received.Add(value);
        }
    }

    /// <summary>Sends a packet from the server on the client's channel and lets the chat system deliver it.</summary>
    public void Send(object packet)
    {
        var manager = World.EntityManager;
        // One packet may be encoded as several frames, and each becomes its own system chat event
        // for the client's chat system.
        foreach (var frame in WireCodec.Encode(_channel, ++_serial, packet))
        {
            var entity = manager.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
            manager.SetComponentData(entity, new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = new FixedString512Bytes(frame) });
        }
        // The frame lets the client deliver and react, so a test can assert right after Send.
        Frame();
    }

    public void Accept(params EncounterKind[] modes) => Send(new PolicyPacket { Accepted = true, ServerSessionId = "s1", EnabledModes = modes });

    /// <summary>
    /// A fixed 10 s duration makes the shown DPS one tenth of the damage, for example 600 damage
    /// gives 60.0 DPS.
    /// </summary>
    public static EncounterSnapshot Fight(string id, EncounterKind kind, double started, EncounterStatus status = EncounterStatus.Active, params PlayerTotals[] players) =>
        new() { Id = id, Kind = kind, Status = status, Sequence = 1, StartedAt = started, DurationSeconds = 10, Label = id, Players = players };

    public void Encounter(EncounterSnapshot fight) => Send(new EncounterPacket { ServerSessionId = "s1", Encounter = fight });

    public static PlayerTotals Player(ulong id, string name, double damage, int team = 0) => new() { PlayerId = id, Name = name, Damage = damage, Team = team };

    /// <summary>Answers the client's latest source request with these sources.</summary>
    public void AnswerSources(params SourceTotals[] sources)
    {
        // Last throws if the client has not asked for sources yet. The reply echoes the request's
        // ids, names the actor "Actor " plus the player id and sums the sources' damage.
        var request = Received.OfType<SourceRequestPacket>().Last();
        Send(new SourceResponsePacket
        {
            ServerSessionId = "s1", EncounterId = request.EncounterId, ActorKind = request.ActorKind, PlayerId = request.PlayerId, CreatureId = request.CreatureId,
            RequestId = request.RequestId, Revision = 1, Available = true, ActorName = "Actor " + request.PlayerId, Kind = EncounterKind.Boss,
            Status = EncounterStatus.Completed, DurationSeconds = 10, Damage = sources.Sum(x => x.Damage), EncounterLabel = request.EncounterId, Sources = sources
        });
    }

    /// <summary>
    /// Looks only at the direct children of the HUD layer.
    /// </summary>
    public GameObject Window(string name) => Canvas.HUDParent.Find(name)!.gameObject;

    /// <summary>The texts shown under a window, in tree order.</summary>
    public string[] Texts(string window) => Window(window).GetComponentsInChildren<TextMeshProUGUI>().Select(x => x.text).Where(x => x.Length > 0).ToArray();

    /// <summary>
    /// Matches the first text equal to the label and returns that text's parent, the rect a click
    /// has to hit.
    /// </summary>
    public RectTransform Button(string window, string label) =>
        Window(window).GetComponentsInChildren<TextMeshProUGUI>().First(x => x.text == label).transform.parent.Cast<RectTransform>();

    /// <summary>
    /// Matches by ending, so "Ana" finds a row text like "1. [1] Ana".
    /// </summary>
    public RectTransform Row(string window, string label) =>
        Window(window).GetComponentsInChildren<TextMeshProUGUI>().First(x => x.text.EndsWith(label)).transform.parent.Cast<RectTransform>();

    /// <summary>
    /// Puts the mouse at the rect's centre in world coordinates.
    /// </summary>
    public void Point(RectTransform rect) => Input.mousePosition = rect.TransformPoint(rect.rect.center);

    public void Click(RectTransform rect)
    {
        Point(rect);
        Press(KeyCode.Mouse0);
    }

    /// <summary>
    /// Down for one frame and up for the next, so a press costs two frames, 0.2 s by default.
    /// </summary>
    public void Press(KeyCode key)
    {
        Input.SetKey(key, true); Frame();
        Input.SetKey(key, false); Frame();
    }

    public void Dispose()
    {
        // The plug-in is unloaded before the canvas and world it uses are destroyed, and the mouse
        // is reset for the next test.
        Plugin.Unload();
        UnityEngine.Object.Destroy(Canvas.gameObject);
        World.Dispose();
        Input.mousePosition = Vector3.zero;
    }
}
