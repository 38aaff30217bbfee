// Stand-in for Unity.Collections.FixedString128Bytes: 128 bytes in place, a ushort UTF-8 length and then the UTF-8 text.
using System.Runtime.InteropServices;

namespace Unity.Collections;

[StructLayout(LayoutKind.Sequential, Size = 128)]
public unsafe struct FixedString128Bytes
{
    public const int Capacity = 125;

    public ushort utf8LengthInBytes;
    private fixed byte _bytes[126];

    /// <summary>Text longer than the capacity in UTF-8 does not fit and is refused.</summary>
    public FixedString128Bytes(string text)
    {
        fixed (byte* target = _bytes) utf8LengthInBytes = FixedStringUtf8.Write(text, target, Capacity, nameof(FixedString128Bytes));
    }

    public override string ToString()
    {
        fixed (byte* source = _bytes) return FixedStringUtf8.Read(source, utf8LengthInBytes, Capacity);
    }
}
