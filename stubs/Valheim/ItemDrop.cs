// Stand-in for Valheim's ItemDrop: an item's shared data, here its block power and timed-block bonus.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public float m_blockPower;
            public float m_timedBlockBonus = 1f;
        }
        public SharedData m_shared = new SharedData();
    }
}
