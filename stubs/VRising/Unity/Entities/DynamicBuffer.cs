// Stand-in for Unity.Entities.DynamicBuffer: an entity's growable list of elements, kept in unmanaged memory.
using System.Runtime.InteropServices;

namespace Unity.Entities;

public unsafe struct DynamicBuffer<T> where T : unmanaged
{
    /// <summary>What the entity stores as its component: where the elements are and how many.</summary>
    internal struct Header
    {
        public T* Items;
        public int Length;
        public int Capacity;
    }

    private readonly Header* _header;

    internal DynamicBuffer(Header* header) => _header = header;

    public int Length => _header->Length;

    public T this[int index]
    {
        get => _header->Items[Check(index)];
        set => _header->Items[Check(index)] = value;
    }

    public int Add(T element)
    {
        if (_header->Length == _header->Capacity)
        {
            _header->Capacity = Math.Max(4, _header->Capacity * 2);
            _header->Items = (T*)NativeMemory.Realloc(_header->Items, (nuint)(_header->Capacity * sizeof(T)));
        }
        _header->Items[_header->Length] = element;
        return _header->Length++;
    }

    private int Check(int index) => (uint)index < (uint)_header->Length ? index : throw new IndexOutOfRangeException();
}
