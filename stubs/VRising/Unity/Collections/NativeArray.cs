// Stand-in for Unity.Collections.NativeArray: a fixed-length array that its owner disposes.
namespace Unity.Collections;

public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
{
    private T[]? _items;

    /// <summary>
    /// Keeps the passed array itself, uncopied; Unity copies it into allocator-owned native memory.
    /// </summary>
    public NativeArray(T[] items, Allocator allocator) => _items = items;

    public int Length => Items.Length;

    public T this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    private T[] Items => _items ?? throw new ObjectDisposedException(nameof(NativeArray<T>));

    public void Dispose() => _items = null;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
