// Stand-in for Valheim's Humanoid: a character that blocks with an item; a block within 0.25 s of raising it is timed.
using System.Runtime.CompilerServices;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_blockItem;
    private float m_blockTimer = -1f;

    /// <summary>One frame of the block input: the timer counts from the moment the block is raised, -1 while lowered.</summary>
    public void UpdateBlocking(bool blocking, float dt) => m_blockTimer = !blocking ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + dt;
    private ItemDrop.ItemData GetCurrentBlocker() => m_blockItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (m_blockTimer < 0f || blocker == null) return false;
        bool timed = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < .25f;
        hit.BlockDamage(blocker.m_shared.m_blockPower * (timed ? blocker.m_shared.m_timedBlockBonus : 1f));
        return true;
    }
}
