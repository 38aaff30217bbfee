// Stand-in for Unity.Entities.World: a named set of entities and the systems that run over them.
namespace Unity.Entities;

public class World : IDisposable
{
    private static readonly List<World> s_Worlds = [];
    private readonly EntityStore _store = new();
    private readonly Dictionary<Type, SystemBase> _systems = new();

    public World(string name)
    {
        Name = name;
        EntityManager = new EntityManager(_store);
        s_Worlds.Add(this);
    }

    /// <summary>Every world not yet disposed, in creation order.</summary>
    public static IReadOnlyList<World> s_AllWorlds => s_Worlds;

    public string Name { get; }
    public EntityManager EntityManager { get; }
    public bool IsCreated => !_store.IsDisposed;

    public T GetExistingSystemManaged<T>() where T : SystemBase => _systems.TryGetValue(typeof(T), out var system) ? (T)system : null!;

    public T GetOrCreateSystemManaged<T>() where T : SystemBase, new()
    {
        if (_systems.TryGetValue(typeof(T), out var existing)) return (T)existing;
        var system = new T { World = this };
        _systems[typeof(T)] = system;
        system.OnCreate();
        return system;
    }

    public void Dispose()
    {
        _store.Dispose();
        // Systems are dropped with no teardown call, unlike Unity, whose World.Dispose destroys
        // each system.
        _systems.Clear();
        s_Worlds.Remove(this);
    }

    public override string ToString() => Name;
}
