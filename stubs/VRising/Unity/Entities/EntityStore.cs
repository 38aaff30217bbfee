// Stand-in for the engine's per-world entity storage: each entity's components in unmanaged memory, by type index.
using System.Runtime.InteropServices;

namespace Unity.Entities;

internal sealed unsafe class EntityStore : IDisposable
{
    private readonly Dictionary<int, (int Version, Dictionary<int, nint> Components)> _entities = new();
    private int _nextIndex = 1;

    public bool IsDisposed { get; private set; }

    public Entity Create()
    {
        var entity = new Entity { Index = _nextIndex++, Version = 1 };
        _entities[entity.Index] = (entity.Version, new Dictionary<int, nint>());
        return entity;
    }

    public bool Exists(Entity entity) => _entities.TryGetValue(entity.Index, out var slot) && slot.Version == entity.Version;

    private Dictionary<int, nint> Components(Entity entity) =>
        Exists(entity) ? _entities[entity.Index].Components : throw new ArgumentException($"{entity} does not exist.");

    public bool Has(Entity entity, int typeIndex) => Exists(entity) && _entities[entity.Index].Components.ContainsKey(typeIndex);

    /// <summary>Adds the component zeroed; an existing one keeps its value.</summary>
    public nint Add(Entity entity, int typeIndex)
    {
        var components = Components(entity);
        if (!components.TryGetValue(typeIndex, out var pointer))
            components[typeIndex] = pointer = (nint)NativeMemory.AllocZeroed((nuint)Math.Max(1, TypeManager.GetSize(typeIndex)));
        return pointer;
    }

    public nint Get(Entity entity, int typeIndex) =>
        Components(entity).TryGetValue(typeIndex, out var pointer) ? pointer
            : throw new ArgumentException($"{entity} has no {TypeManager.GetType(typeIndex).Name}.");

    public void Destroy(Entity entity)
    {
        foreach (var pointer in Components(entity).Values) NativeMemory.Free((void*)pointer);
        _entities.Remove(entity.Index);
    }

    /// <summary>The live entities holding every listed type, in creation order.</summary>
    public IEnumerable<Entity> Matching(IReadOnlyCollection<int> all) =>
        _entities.OrderBy(x => x.Key).Where(x => all.All(x.Value.Components.ContainsKey)).Select(x => new Entity { Index = x.Key, Version = x.Value.Version });

    public void Dispose()
    {
        foreach (var slot in _entities.Values) foreach (var pointer in slot.Components.Values) NativeMemory.Free((void*)pointer);
        _entities.Clear();
        IsDisposed = true;
    }
}
