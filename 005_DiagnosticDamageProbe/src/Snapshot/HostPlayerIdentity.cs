/*
 * Maps a network peer to a player ID by matching that peer against the owner of each player's
 * networked object.
 */
namespace DiagnosticDamageProbe.Snapshot;
internal static class HostPlayerIdentity
{
    internal static long? ResolveLocal(long hostPeer)
        => TryObserve(Player.m_localPlayer, hostPeer, out long id) ? id : null;

    internal static long? ResolveRemote(long peer)
    {
        if (peer == 0) return null;
        long? result = null;
        foreach (Player player in Player.GetAllPlayers())
        {
            long candidate;
            if (!TryObserve(player, peer, out candidate)) continue;
            // If players owned by the peer report different IDs, null is returned. If none match,
            // the result is also null.
            if (result.HasValue && result.Value != candidate) return null;
            result = candidate;
        }
        return result;
    }

    private static bool TryObserve(Player? player, long owner, out long playerId)
    {
        playerId = 0;
        // This uses Unity's object truthiness, so destroyed players are rejected too.
        if (!player || owner == 0) return false;
        ZNetView? view = player!.GetComponent<ZNetView>();
        if (!view || !view!.IsValid()) return false;
        ZDO? zdo = view.GetZDO()!;
        if (zdo is null || zdo.GetOwner() != owner) return false;
        playerId = player.GetPlayerID();
        return playerId != 0;
    }
}
