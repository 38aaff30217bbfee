// Stand-in for Unity.Entities.EntityManager: creates and destroys a world's entities and reads and writes their components.
using System.Runtime.CompilerServices;

namespace Unity.Entities;

public unsafe struct EntityManager
{
    internal readonly EntityStore Store;

    internal EntityManager(EntityStore store) => Store = store;

    public Entity CreateEntity(params ComponentType[] types)
    {
        var entity = Store.Create();
        foreach (var type in types) Store.Add(entity, type.TypeIndex);
        return entity;
    }

    public void DestroyEntity(Entity entity) => Store.Destroy(entity);
    public bool Exists(Entity entity) => Store.Exists(entity);

    public bool HasComponent<T>(Entity entity) => Store.Has(entity, TypeManager.GetTypeIndex<T>());
    public bool HasComponent(Entity entity, ComponentType type) => Store.Has(entity, type.TypeIndex);

    public bool AddComponent<T>(Entity entity)
    {
        var added = !HasComponent<T>(entity);
        Store.Add(entity, TypeManager.GetTypeIndex<T>());
        return added;
    }

    public bool AddComponentData<T>(Entity entity, T data) where T : struct
    {
        var added = !HasComponent<T>(entity);
        Unsafe.Write((void*)Store.Add(entity, TypeManager.GetTypeIndex<T>()), data);
        return added;
    }

    public T GetComponentData<T>(Entity entity) where T : struct => Unsafe.Read<T>((void*)Store.Get(entity, TypeManager.GetTypeIndex<T>()));
    public void SetComponentData<T>(Entity entity, T data) where T : struct => Unsafe.Write((void*)Store.Get(entity, TypeManager.GetTypeIndex<T>()), data);

    /// <summary>A pointer to the stored component itself; it stays valid until the component or entity is removed.</summary>
    public void* GetComponentDataRawRO(Entity entity, int typeIndex) => (void*)Store.Get(entity, typeIndex);

    public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) => new(Store, requiredComponents);
    /// <summary>
    /// Only the description's All types filter here; Unity also applies its Any and None types.
    /// </summary>
    public EntityQuery CreateEntityQuery(EntityQueryDesc queryDesc) => new(Store, queryDesc.All);

    public bool HasBuffer<T>(Entity entity) where T : unmanaged => HasComponent<DynamicBuffer<T>.Header>(entity);
    /// <summary>
    /// isReadOnly is ignored, so writes go through; Unity's safety checks reject writes to a
    /// read-only buffer.
    /// </summary>
    public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : unmanaged => new((DynamicBuffer<T>.Header*)Store.Get(entity, TypeManager.GetTypeIndex<DynamicBuffer<T>.Header>()));
    /// <summary>An entity that already has the buffer keeps its elements.</summary>
    public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : unmanaged => new((DynamicBuffer<T>.Header*)Store.Add(entity, TypeManager.GetTypeIndex<DynamicBuffer<T>.Header>()));
}
