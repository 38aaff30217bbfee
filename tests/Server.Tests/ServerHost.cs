/*
 * Stands in for the game on a dedicated server. It writes or deletes the server plug-in's config
 * file, creates a "Server" world with a ServerTime clock entity set to 100, loads the plug-in and
 * runs one frame. Tests then build players, creatures, bosses and contests as entities, deal
 * damage through Hit and move the clock with Tick. Send encodes a packet with WireCodec into chat
 * events from a user and hands them to the server. Received decodes the server's outgoing chat
 * events for one user through that user's WireInbox. Dispose unloads the plug-in before disposing
 * the world.
 */
using BepInEx;
using CombatMeter.Runtime;
using CombatMeter.Server;
using CombatMeter.Shared;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Unity.Collections;
using Unity.Entities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CombatMeter.Server.Tests;

/// A Server world with the server plug-in loaded; it plays the game's part: health changes through the hook, chat in and out.
sealed class ServerHost : IDisposable
{
    /// <summary>
    /// Send uses this channel unless it is given another; Received always decodes with this one.
    /// </summary>
    public const string Channel = "0123456789abcdef0123456789abcdef";
    public readonly World World;
    public readonly Plugin Plugin;
    readonly Entity _clock;
    /// <summary>
    /// Holds one inbox per user index, kept between calls to Received for the life of the host.
    /// </summary>
    readonly Dictionary<int, WireInbox> _inboxes = new();
    /// <summary>
    /// Incremented before each Send, so the first packet gets serial 1.
    /// </summary>
    long _serial;

    public ServerHost(string? config = null)
    {
        var file = Path.Combine(Paths.ConfigPath, "io.combatmeter.server.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        // A null config deletes any file left from an earlier test.
        if (config is null) File.Delete(file); else File.WriteAllText(file, config);
        World = new World("Server");
        _clock = M.CreateEntity(ComponentType.ReadWrite<ServerTime>());
        Now = 100;
        Plugin = new Plugin();
        Plugin.Load();
        // The server runs its frames before any client can talk to it.
        RuntimeHost.DispatchFrame();
    }

    public EntityManager M => World.EntityManager;
    /// <summary>
    /// Read only after Load, which sets Runtime.
    /// </summary>
    public ServerRuntime Runtime => Plugin.Runtime!;
    public double Now { get => M.GetComponentData<ServerTime>(_clock).Time; set => M.SetComponentData(_clock, new ServerTime { Time = value }); }
    public EncounterSnapshot[] Active => Runtime.Tracker.Active(Now);
    public EncounterSnapshot[] History(ulong id) => Runtime.Tracker.History(id);
    public PrefabCollectionSystem Prefabs => World.GetOrCreateSystemManaged<PrefabCollectionSystem>();

    public Entity Add<T>(Entity entity, T data) where T : struct { M.AddComponentData(entity, data); return entity; }
    public Entity Spawn(params object[] components)
    {
        var entity = M.CreateEntity();
        // Components arrive boxed as object, so reflection builds AddComponentData<T> for each
        // component's runtime type.
        foreach (var component in components) typeof(EntityManager).GetMethod(nameof(EntityManager.AddComponentData))!.MakeGenericMethod(component.GetType()).Invoke(M, [entity, component]);
        return entity;
    }

    public (Entity User, Entity Character) Player(ulong id, string name)
    {
        // The user's Index equals its id, so Received matches messages by that same number.
        var user = Spawn(new User { PlatformId = id, IsConnected = true, Index = (int)id });
        return (user, Spawn(new PlayerCharacter { UserEntity = user, Name = new FixedString64Bytes(name) }, new Health { Value = 1000 }, new Movement()));
    }
    /// <summary>
    /// Health and Movement come first, followed by any extra components.
    /// </summary>
    public Entity Creature(float health, params object[] more) => Spawn([new Health { Value = health }, new Movement(), .. more]);
    public Entity Boss(string name, float health) => Creature(health, new VBloodUnit(), new NameableInteractable { Name = new FixedString64Bytes(name) });
    public Entity Contest(int id, bool duel, params (Entity Character, int Team)[] members)
    {
        // Worked example: with Now at 100, the contest is in progress, started at 90 with a
        // 5-second start duration.
        var contest = Spawn(new ProjectM.Contest.ContestInstance { CurrentContestState = ProjectM.Contest.ContestInstance.ContestState.InProgress, ActiveId = id, StartTime = Now - 10, StartDuration = 5 });
        if (duel) Add(contest, new ProjectM.Contest.DuelInstance());
        var buffer = M.AddBuffer<ProjectM.Contest.ContestParticipant>(contest);
        foreach (var (character, team) in members) buffer.Add(new() { Character = character, ContestTeam = team });
        return contest;
    }

    /// The native health hook's part: capture, apply the change, capture again.
    public void Hit(Entity source, Entity target, float amount, Entity statChange = default)
    {
        // The change is negative because it is damage.
        var change = new StatChangeEvent { Source = source, Entity = target, StatType = StatType.Health, Change = -amount, StatChangeEntity = statChange };
        // Captured before health is written; the matching CaptureAfter comes after the write.
        var before = RuntimeHost.CaptureBefore(change);
        var health = M.GetComponentData<Health>(target);
        // Health is clamped at zero. Worked example: 1000 health hit for 1200 becomes 0 and IsDead
        // is set.
        health.Value = Math.Max(0, health.Value - amount);
        health.IsDead = health.Value <= 0;
        M.SetComponentData(target, health);
        RuntimeHost.CaptureAfter(change, before);
    }

    /// <summary>
    /// Advances the clock first and then runs one frame, a quarter second by default.
    /// </summary>
    public void Tick(double seconds = .25) { Now += seconds; RuntimeHost.DispatchFrame(); }

    public void Send<T>(Entity user, T packet, string channel = Channel)
    {
        // All frames of one packet share a single serial and are all spawned before one Receive
        // call processes them.
        foreach (var frame in WireCodec.Encode(channel, ++_serial, packet)) Frame(user, frame);
        MessageBridge.Receive(M, true);
    }
    public void Frame(Entity user, string frame) => Spawn(new ChatMessageEvent { MessageText = new FixedString512Bytes(frame) }, new FromCharacter { User = user });

    /// The packets the server sent to this user since the last call.
    public List<object> Received(Entity user)
    {
        int index = M.GetComponentData<User>(user).Index;
        if (!_inboxes.TryGetValue(index, out var inbox)) _inboxes[index] = inbox = new();
        var result = new List<object>();
        var query = M.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SendEventToUser>());
        foreach (var message in query.ToEntityArray(Allocator.Temp))
        {
            // Messages for other users are skipped and left for their own Received call.
            if (M.GetComponentData<SendEventToUser>(message).UserIndex != index) continue;
            var packet = inbox.Receive(M.GetComponentData<ChatMessageServerEvent>(message).MessageText.ToString(), Channel, false, Now, out _);
            // Each message addressed to this user is destroyed whether or not decoding gave a
            // packet, so the next call sees only newer ones.
            M.DestroyEntity(message);
            if (packet is not null) result.Add(packet);
        }
        return result;
    }

    public void Dispose()
    {
        Plugin.Unload();
        World.Dispose();
    }
}
