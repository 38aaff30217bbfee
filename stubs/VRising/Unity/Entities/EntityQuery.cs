// Stand-in for Unity.Entities.EntityQuery: the entities of a world that hold all the required component types.
using Unity.Collections;

namespace Unity.Entities;

public struct EntityQuery : IDisposable
{
    private readonly EntityStore _store;
    internal readonly int[] All;

    internal EntityQuery(EntityStore store, ComponentType[] all)
    {
        _store = store;
        All = all.Select(x => x.TypeIndex).Distinct().ToArray();
    }

    internal IEnumerable<Entity> Entities => _store.Matching(All);

    public int CalculateEntityCount() => Entities.Count();
    /// <summary>
    /// The allocator is passed to NativeArray, which ignores it.
    /// </summary>
    public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(Entities.ToArray(), allocator);

    public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct
    {
        var manager = new EntityManager(_store);
        return new(Entities.Select(manager.GetComponentData<T>).ToArray(), allocator);
    }

    public T GetSingleton<T>() where T : struct
    {
        var entities = Entities.Take(2).ToArray();
        if (entities.Length != 1) throw new InvalidOperationException($"GetSingleton<{typeof(T).Name}>() needs exactly one entity, found {entities.Length}.");
        return new EntityManager(_store).GetComponentData<T>(entities[0]);
    }

    public Entity GetSingletonEntity()
    {
        var entities = Entities.Take(2).ToArray();
        if (entities.Length != 1) throw new InvalidOperationException($"GetSingletonEntity() needs exactly one entity, found {entities.Length}.");
        return entities[0];
    }

    /// <summary>
    /// Does nothing here; Unity's Dispose frees the query, which must not be used afterwards.
    /// </summary>
    public void Dispose() { }
}
