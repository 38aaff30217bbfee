// Stand-in for Unity.Entities.ComponentType: a component type with the access a query or system asks for.
namespace Unity.Entities;

public struct ComponentType
{
    /// <summary>
    /// Unlike Unity's ComponentType.AccessMode, which also has Exclude, this stub offers only
    /// ReadWrite and ReadOnly.
    /// </summary>
    public enum AccessMode { ReadWrite, ReadOnly }

    public int TypeIndex;
    public AccessMode AccessModeType;

    public static ComponentType ReadOnly<T>() => new() { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.ReadOnly };
    public static ComponentType ReadOnly(Type type) => new() { TypeIndex = TypeManager.GetTypeIndex(type), AccessModeType = AccessMode.ReadOnly };
    public static ComponentType ReadWrite<T>() => new() { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.ReadWrite };

    public Type GetManagedType() => TypeManager.GetType(TypeIndex);
    public override string ToString() => GetManagedType().Name;
}
