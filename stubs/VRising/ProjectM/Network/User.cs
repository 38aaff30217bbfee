// Stand-in for ProjectM.Network.User: a player's account on the server, with its connection.
namespace ProjectM.Network;

public struct User
{
    public ulong PlatformId;
    public bool IsConnected;
    /// <summary>The connection slot the server sends this user's events to.</summary>
    public int Index;
}
