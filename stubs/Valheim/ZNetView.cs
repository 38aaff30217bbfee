// Stand-in for Valheim's ZNetView: ties a GameObject to its network object.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}
