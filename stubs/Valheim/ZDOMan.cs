// Stand-in for Valheim's ZDOMan: this process's session id and the creation of network objects.
public class ZDOMan
{
    private static long s_sessionID;
    public static ZDOMan instance;
    private uint m_nextUid;
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(int prefab) => new ZDO(new ZDOID(s_sessionID, ++m_nextUid), prefab, s_sessionID);
}
