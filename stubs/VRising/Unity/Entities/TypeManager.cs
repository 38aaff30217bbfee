// Stand-in for Unity.Entities.TypeManager: numbers each component type and knows its size.
using System.Runtime.CompilerServices;

namespace Unity.Entities;

public static class TypeManager
{
    private static readonly List<(Type Type, int Size)> s_Types = [(typeof(void), 0)];
    private static readonly Dictionary<Type, int> s_Indices = new();

    public static int GetTypeIndex<T>() => GetTypeIndex(typeof(T));

    public static int GetTypeIndex(Type type)
    {
        lock (s_Types)
        {
            if (s_Indices.TryGetValue(type, out var index)) return index;
            // Components live in unmanaged memory, as in the engine, so they may hold no references.
            if (!type.IsValueType || (bool)typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences))!.MakeGenericMethod(type).Invoke(null, null)!)
                throw new ArgumentException($"{type} is not an unmanaged component type.");
            var size = (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf))!.MakeGenericMethod(type).Invoke(null, null)!;
            s_Types.Add((type, size));
            return s_Indices[type] = s_Types.Count - 1;
        }
    }

    public static Type GetType(int typeIndex) { lock (s_Types) return s_Types[typeIndex].Type; }
    internal static int GetSize(int typeIndex) { lock (s_Types) return s_Types[typeIndex].Size; }
}
