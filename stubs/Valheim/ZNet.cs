// Stand-in for Valheim's ZNet: the session's peers, server or client role, connection errors and disconnects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

    public static ZNet instance;
    private static ConnectionStatus m_externalError;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_isServer;
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    public void Awake() { instance = this; m_externalError = ConnectionStatus.None; }
    public bool IsServer() => m_isServer;
    /// <summary>Id of the loaded world; set by the host when the world loads, 0 before.</summary>
    public long m_worldUID;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public static void SetExternalError(ConnectionStatus error) => m_externalError = error;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<int>("Error", (rpc, status) => { m_connectionStatus = (ConnectionStatus)status; Disconnect(peer); });
        peer.m_rpc.Register("Disconnect", rpc => Disconnect(peer));
        if (!m_isServer) m_connectionStatus = ConnectionStatus.Connected;
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) return;
        RemovePeer(peer);
        peer.m_rpc.Close();
        if (peer.m_server && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Update() { foreach (var peer in m_peers.ToArray()) peer.m_rpc.Update(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
        if (instance == this) instance = null;
    }
}
