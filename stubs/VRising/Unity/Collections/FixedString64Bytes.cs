// Stand-in for Unity.Collections.FixedString64Bytes: 64 bytes in place, a ushort UTF-8 length and then the UTF-8 text.
using System.Runtime.InteropServices;

namespace Unity.Collections;

[StructLayout(LayoutKind.Sequential, Size = 64)]
public unsafe struct FixedString64Bytes
{
    public const int Capacity = 61;

    public ushort utf8LengthInBytes;
    private fixed byte _bytes[62];

    /// <summary>Text longer than the capacity in UTF-8 does not fit and is refused.</summary>
    public FixedString64Bytes(string text)
    {
        fixed (byte* target = _bytes) utf8LengthInBytes = FixedStringUtf8.Write(text, target, Capacity, nameof(FixedString64Bytes));
    }

    public override string ToString()
    {
        fixed (byte* source = _bytes) return FixedStringUtf8.Read(source, utf8LengthInBytes, Capacity);
    }
}
