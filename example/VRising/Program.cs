// Stand-in host for V Rising: does the mod loader's and the games' part for the CombatMeter plug-ins, and no more.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CombatMeter.Runtime;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

const float FrameSeconds = 0.1f;
const int Frames = 60;

// The mod loader: creates each plug-in and calls Load, the runtime first since the others depend on it.
// This process is not named VRisingServer, so the runtime installs its client patches; the host below
// does the server hooks' part (chat receive, health capture) itself.
LoadPlugin(new RuntimeHost());
// server plug-in; the server admin has turned on its per-hit diagnostics.
File.WriteAllText(Path.Combine(Directory.CreateDirectory(Paths.ConfigPath).FullName, "io.combatmeter.server.cfg"), "[Diagnostics]\nLogResolvedDamage = true\n");
LoadPlugin(new CombatMeter.Server.Plugin());
// client plug-in, and the game's HUD canvas that it attaches to.
LoadPlugin(new CombatMeter.Client.Plugin());
var hud = HudCanvas();

// The server game: its clock, one connected user with a player character, and a V Blood boss.
var server = new World("Server");
var sm = server.EntityManager;
var serverChat = server.GetOrCreateSystemManaged<ChatMessageSystem>();
var statChanges = server.GetOrCreateSystemManaged<StatChangeSystem>();
var clock = sm.CreateEntity(ComponentType.ReadWrite<ServerTime>());
var user = new User { PlatformId = 76561190000000001, IsConnected = true, Index = 0 };
var serverUser = sm.CreateEntity();
sm.AddComponentData(serverUser, user);
sm.AddComponentData(serverUser, new NetworkId { Normal = 1 });
var character = sm.CreateEntity();
sm.AddComponentData(character, new PlayerCharacter { UserEntity = serverUser, Name = new FixedString64Bytes("Vlad") });
sm.AddComponentData(character, new Health { Value = 500 });
var boss = sm.CreateEntity();
sm.AddComponentData(boss, new VBloodUnit());
sm.AddComponentData(boss, new Health { Value = 1000 });
// The server plug-in's cast: the boss's name, its summon, a second player, and the prefab names of their weapons.
sm.AddComponentData(boss, new NameableInteractable { Name = new FixedString64Bytes("Grimwald the Ashen") });
var summon = sm.CreateEntity();
sm.AddComponentData(summon, new Health { Value = 200 });
sm.AddComponentData(summon, new Movement());
sm.AddComponentData(summon, new EntityOwner { Owner = boss });
var allyUser = sm.CreateEntity();
sm.AddComponentData(allyUser, new User { PlatformId = 76561190000000002, IsConnected = true, Index = 1 });
var ally = sm.CreateEntity();
sm.AddComponentData(ally, new PlayerCharacter { UserEntity = allyUser, Name = new FixedString64Bytes("Mira") });
sm.AddComponentData(ally, new Health { Value = 500 });
var prefabs = server.GetOrCreateSystemManaged<PrefabCollectionSystem>();
prefabs.SpawnableNameToPrefabGuidDictionary["AB_Vampire_Sword_Primary_Hit"] = new Stunlock.Core.PrefabGUID(1001);
prefabs.SpawnableNameToPrefabGuidDictionary["AB_Blood_BloodRite_AbilityGroup"] = new Stunlock.Core.PrefabGUID(1002);
var sword = sm.CreateEntity();
sm.AddComponentData(sword, new Stunlock.Core.PrefabGUID(1001));
sm.AddComponentData(sword, new EntityOwner { Owner = character });
var bloodRite = sm.CreateEntity();
sm.AddComponentData(bloodRite, new Stunlock.Core.PrefabGUID(1002));
sm.AddComponentData(bloodRite, new EntityOwner { Owner = ally });
var serverTap = new CombatMeter.Shared.WireInbox();

// The client game: the same user, marked local, with the client systems the runtime patches.
var client = new World("Client");
var cm = client.EntityManager;
var input = client.GetOrCreateSystemManaged<InputActionSystem>();
var clientChat = client.GetOrCreateSystemManaged<ClientChatSystem>();
var localUser = cm.CreateEntity();
cm.AddComponentData(localUser, user);
cm.AddComponentData(localUser, new NetworkId { Normal = 1 });
cm.AddComponent<LocalUser>(localUser);

// The engine updates the behaviour that the runtime added, once a frame.
var behaviour = UnityEngine.Object.FindObjectOfType<RuntimeBehaviour>();
int toServer = 0, toClient = 0;
for (var frame = 1; frame <= Frames; frame++)
{
    UnityEngine.Time.Advance(FrameSeconds);
    sm.SetComponentData(clock, new ServerTime { Time = UnityEngine.Time.realtimeSinceStartupAsDouble });
    // scripted fight: the two players, the boss's summon, and a killing blow
    if (frame is >= 12 and <= 27 && frame % 5 == 2) Hit(bloodRite, boss, 60);
    if (frame == 14) Hit(summon, character, 40);
    if (frame == 22) Hit(sword, summon, 80);
    if (frame == 35) Hit(sword, boss, 400);
    if (frame is >= 10 and <= 30 && frame % 5 == 0) Hit(character, boss, 150);

    // Server systems; the server chat patch's part first.
    MessageBridge.ReceiveSafely(sm, true);
    serverChat.OnUpdate();
    statChanges.OnUpdate();
    behaviour.Update();

    // The network carries the chat events of this frame both ways.
    toServer += CarryToServer();
    TapServerToClient();
    toClient += CarryToClient();

    // Client systems (patched by the runtime).
    input.OnUpdate();
    clientChat.OnUpdate();
}
Console.WriteLine($"[host] {Frames} frames; chat frames carried: {toServer} client to server, {toClient} server to client; boss health {sm.GetComponentData<Health>(boss).Value}.");
// client plug-in: the game data names the sword's hit; the player presses the review key, then clicks their row in it.
client.GetOrCreateSystemManaged<GameDataSystem>().ManagedDataRegistry.Register(new Stunlock.Core.PrefabGUID(1001), new ManagedAbilityGroupData { Name = new("sword_primary") });
Stunlock.Localization.Localization.Load(new Dictionary<string, string> { ["sword_primary"] = "Sword: Primary Attack" });
ClientFrame(() => UnityEngine.Input.SetKey(UnityEngine.KeyCode.F8, true));
ClientFrame(() => UnityEngine.Input.SetKey(UnityEngine.KeyCode.F8, false));
var row = hud.HUDParent.Find("CombatMeter Review")!.GetComponentsInChildren<TMPro.TextMeshProUGUI>().First(x => x.text.EndsWith(" Vlad")).transform.parent.Cast<UnityEngine.RectTransform>();
ClientFrame(() => { UnityEngine.Input.mousePosition = row.TransformPoint(row.rect.center); UnityEngine.Input.SetKey(UnityEngine.KeyCode.Mouse0, true); });
ClientFrame(() => UnityEngine.Input.SetKey(UnityEngine.KeyCode.Mouse0, false));
for (var i = 0; i < 5; i++) ClientFrame();
PrintHud("after clicking Vlad's row");

// The game's HUD canvas: a screen-space canvas with a HUD layer holding one text (its font) and a tooltip template.
UICanvasBase HudCanvas()
{
    var font = new TMPro.TMP_FontAsset { material = new UnityEngine.Material(new UnityEngine.Shader("TextMeshPro/Distance Field", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness")) };
    var root = new UnityEngine.GameObject("HUD Canvas").AddComponent<UnityEngine.RectTransform>();
    root.gameObject.AddComponent<UnityEngine.Canvas>();
    var canvas = root.gameObject.AddComponent<UICanvasBase>();
    UnityEngine.RectTransform Child(UnityEngine.Transform parent, string name, bool stretch)
    {
        var rect = new UnityEngine.GameObject(name).AddComponent<UnityEngine.RectTransform>();
        rect.SetParent(parent, false);
        if (stretch) (rect.anchorMin, rect.anchorMax, rect.sizeDelta) = (UnityEngine.Vector2.zero, UnityEngine.Vector2.one, UnityEngine.Vector2.zero);
        return rect;
    }
    canvas.HUDParent = Child(root, "HUD", true);
    Child(canvas.HUDParent, "Blood text", false).gameObject.AddComponent<TMPro.TextMeshProUGUI>().font = font;
    canvas.TooltipsParent = Child(root, "Tooltips", true);
    var tooltip = Child(canvas.TooltipsParent, "Tooltip", false);
    tooltip.gameObject.AddComponent<FakeTooltip>();
    foreach (var part in new[] { "Title", "Subtitle", "Body" }) Child(tooltip, part, false).gameObject.AddComponent<TMPro.TextMeshProUGUI>().font = font;
    tooltip.gameObject.SetActive(false);
    return canvas;
}

// One more frame for the client's input: the same systems as above, with the key and mouse state set as it starts.
void ClientFrame(Action? setInput = null)
{
    UnityEngine.Time.Advance(FrameSeconds);
    setInput?.Invoke();
    sm.SetComponentData(clock, new ServerTime { Time = UnityEngine.Time.realtimeSinceStartupAsDouble });
    MessageBridge.ReceiveSafely(sm, true);
    serverChat.OnUpdate();
    statChanges.OnUpdate();
    behaviour.Update();
    CarryToServer();
    CarryToClient();
    input.OnUpdate();
    clientChat.OnUpdate();
}

// The HUD's text tree: each open CombatMeter window, one line per row, button or text.
void PrintHud(string moment)
{
    Console.WriteLine($"[hud] {moment}:");
    foreach (UnityEngine.Transform window in hud.HUDParent)
    {
        if (!window.gameObject.activeSelf || !window.name.StartsWith("CombatMeter")) continue;
        Console.WriteLine($"[hud]   {window.name}");
        foreach (var line in window.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Where(x => x.text.Length > 0)
            .GroupBy(x => x.transform.parent == window ? x : (object)x.transform.parent))
            Console.WriteLine("[hud]     " + string.Join("  |  ", line.Select(x => x.text)));
    }
}

// The game's health change, with the native health hook's part around it.
void Hit(Entity source, Entity target, float amount)
{
    var change = new StatChangeEvent { Source = source, Entity = target, StatType = StatType.Health, Change = -amount };
    var before = RuntimeHost.CaptureBefore(change);
    var health = sm.GetComponentData<Health>(target);
    health.Value = Math.Max(0, health.Value - amount);
    health.IsDead = health.Value <= 0;
    sm.SetComponentData(target, health);
    RuntimeHost.CaptureAfter(change, before);
}

// A network tap that reads the server plug-in's packets as they leave, with its own reassembly.
void TapServerToClient()
{
    using var query = sm.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SendEventToUser>());
    using var events = query.ToEntityArray(Allocator.Temp);
    foreach (var e in events)
    {
        var packet = serverTap.Receive(sm.GetComponentData<ChatMessageServerEvent>(e).MessageText.ToString(), null, false, UnityEngine.Time.realtimeSinceStartupAsDouble, out _);
        if (packet is CombatMeter.Shared.PolicyPacket policy) Console.WriteLine($"[tap] server sent policy: accepted={policy.Accepted}; modes={string.Join(",", policy.EnabledModes)}; timeout={policy.CombatTimeoutSeconds}s");
        else if (packet is CombatMeter.Shared.EncounterPacket { Encounter: var x })
            Console.WriteLine($"[tap] server sent {(packet is CombatMeter.Shared.EncounterCompletedPacket ? "final" : "live")} snapshot: {x.Kind} '{x.Label}' {x.Status} {x.DurationSeconds:0.00}s; players: {string.Join(", ", x.Players.Select(p => $"{p.Name} {p.Damage:0} (boss {p.BossDamage:0}, summons {p.SummonDamage:0})"))}; creatures: {string.Join(", ", x.Creatures.Select(c => $"{c.Name} {c.Damage:0}"))}");
        else if (packet is not null) Console.WriteLine($"[tap] server sent {packet.GetType().Name}");
    }
}

// Chat events a client sends arrive at the server from the sender's user and character.
int CarryToServer()
{
    using var query = cm.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<SendNetworkEventTag>());
    using var events = query.ToEntityArray(Allocator.Temp);
    foreach (var e in events)
    {
        var message = cm.GetComponentData<ChatMessageEvent>(e);
        cm.DestroyEntity(e);
        var received = sm.CreateEntity();
        sm.AddComponentData(received, message);
        sm.AddComponentData(received, new FromCharacter { User = serverUser, Character = character });
    }
    return events.Length;
}

// Server events addressed to a user reach that user's client; the only client here is user 0.
int CarryToClient()
{
    using var query = sm.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<SendEventToUser>());
    using var events = query.ToEntityArray(Allocator.Temp);
    var delivered = 0;
    foreach (var e in events)
    {
        var message = sm.GetComponentData<ChatMessageServerEvent>(e);
        var target = sm.GetComponentData<SendEventToUser>(e).UserIndex;
        sm.DestroyEntity(e);
        if (target != user.Index) continue;
        cm.AddComponentData(cm.CreateEntity(), message);
        delivered++;
    }
    return delivered;
}

static void LoadPlugin(BasePlugin plugin)
{
    var info = plugin.GetType().GetCustomAttribute<BepInPlugin>()!;
    Console.WriteLine($"[host] loading {info.Name} {info.Version}");
    plugin.Load();
}
