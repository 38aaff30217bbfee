// Stand-in for ProjectM.Network.NetworkId: the id that networked entities share between server and client.
namespace ProjectM.Network;

public struct NetworkId : IEquatable<NetworkId>
{
    public int Normal;

    public bool Equals(NetworkId other) => Normal == other.Normal;
    public override bool Equals(object? obj) => obj is NetworkId other && Equals(other);
    public override int GetHashCode() => Normal;
}
