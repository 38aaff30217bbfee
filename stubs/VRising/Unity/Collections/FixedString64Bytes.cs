// Stand-in for Unity.Collections.FixedString64Bytes: 64 bytes in place, a ushort UTF-8 length and then the UTF-8 text.
using System.Runtime.InteropServices;
using System.Text;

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
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > Capacity) throw new ArgumentException($"{bytes.Length} UTF-8 bytes do not fit in FixedString64Bytes.", nameof(text));
        utf8LengthInBytes = (ushort)bytes.Length;
        fixed (byte* target = _bytes) bytes.CopyTo(new Span<byte>(target, 62));
    }

    public int Length => utf8LengthInBytes;

    public override string ToString()
    {
        fixed (byte* source = _bytes) return Encoding.UTF8.GetString(source, Math.Min((int)utf8LengthInBytes, Capacity));
    }
}
