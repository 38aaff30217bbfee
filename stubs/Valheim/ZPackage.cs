// Stand-in for Valheim's ZPackage: a byte buffer carried by an RPC.
using System.IO;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    public ZPackage(byte[] data) { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}
