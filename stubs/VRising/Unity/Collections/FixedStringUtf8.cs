// Stand-in helper shared by the FixedString stand-ins: their UTF-8 text after the ushort length.
using System.Text;

namespace Unity.Collections;

internal static unsafe class FixedStringUtf8
{
    /// <summary>Writes the text's UTF-8 bytes to target and returns their count; text longer than the capacity is refused.</summary>
    internal static ushort Write(string text, byte* target, int capacity, string type)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > capacity) throw new ArgumentException($"{bytes.Length} UTF-8 bytes do not fit in {type}.", nameof(text));
        bytes.CopyTo(new Span<byte>(target, capacity + 1));
        return (ushort)bytes.Length;
    }

    internal static string Read(byte* source, ushort length, int capacity) => Encoding.UTF8.GetString(source, Math.Min((int)length, capacity));
}
