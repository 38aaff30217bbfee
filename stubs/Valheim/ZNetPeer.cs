// Stand-in for Valheim's ZNetPeer: a connected peer, its session id and its RPC end.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZNetPeer(ZRpc rpc, long uid, bool server) { m_rpc = rpc; m_uid = uid; m_server = server; }
}
