/*
 * Wraps a NativeArray returned by an entity query so callers can index it, loop over it with
 * foreach through the public GetEnumerator, and free it with a using block. The NativeArrayQueries
 * extensions build these wrappers from ToEntityArray and ToComponentDataArray.
 */
using System.Collections;
using UnityEngine;
using Unity.Collections;
using Unity.Entities;

namespace CombatMeter.Server;

/// Owns an IL2CPP array returned by EntityQuery.ToXArray() and frees it on scope exit.
internal sealed class NativeArrayLease<T> : IDisposable where T : unmanaged
{
    private readonly NativeArray<T> _array;
    public int Length => _array.Length;
    public T this[int index] => _array[index];
    public NativeArrayLease(NativeArray<T> array) => _array = array;
    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < _array.Length; i++) yield return _array[i];
    }
    /// <summary>
    /// Frees the wrapped array, so no indexing or enumeration may follow.
    /// </summary>
    public void Dispose() => _array.Dispose();
}

internal static class NativeArrayQueries
{
    public static NativeArrayLease<Entity> ToEntityArrayAccessor(this EntityQuery query, Unity.Collections.Allocator allocator) => new(query.ToEntityArray(allocator));
    public static NativeArrayLease<T> ToComponentDataArrayAccessor<T>(this EntityQuery query, Unity.Collections.Allocator allocator) where T : unmanaged => new(query.ToComponentDataArray<T>(allocator));
}
