// Stand-in for Unity.Collections.FixedString512Bytes: 512 bytes in place, a ushort UTF-8 length and then the UTF-8 text.
using System.Runtime.InteropServices;

namespace Unity.Collections;

[StructLayout(LayoutKind.Sequential, Size = 512)]
public unsafe struct FixedString512Bytes
{
    public const int Capacity = 509;

    public ushort utf8LengthInBytes;
    private fixed byte _bytes[510];

    /// <summary>Text longer than the capacity in UTF-8 does not fit and is refused.</summary>
    public FixedString512Bytes(string text)
    {
        fixed (byte* target = _bytes) utf8LengthInBytes = FixedStringUtf8.Write(text, target, Capacity, nameof(FixedString512Bytes));
    }

    public override string ToString()
    {
        fixed (byte* source = _bytes) return FixedStringUtf8.Read(source, utf8LengthInBytes, Capacity);
    }
}
