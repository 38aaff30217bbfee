// Stand-in for Valheim's ZDO: a network object's id, prefab hash and owning peer.
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; m_prefab = prefab; m_owner = owner; }
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();
}
