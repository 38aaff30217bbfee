/*
 * Tracks which player owns a poison effect, and keeps a bounded FIFO registry that maps summon ids
 * to their owning player.
 */
using System.Collections.Generic;

namespace DiagnosticDamageProbe.Attribution;

internal sealed class PoisonAttributionState
{
    internal long? OwnerPlayerId { get; private set; }
    /// <summary>
    /// Overwrites the owner; passing null clears it.
    /// </summary>
    internal void PoolChanged(long? playerId) => OwnerPlayerId = playerId;
}

internal sealed class SummonProvenanceRegistry
{
    private readonly int _capacity;
    private readonly Dictionary<string, long> _owners = new();
    private readonly Queue<string> _order = new();
    internal SummonProvenanceRegistry(int capacity = 512) => _capacity = capacity;
    internal int Count => _owners.Count;
    internal bool Register(string summonZdoId, long playerId)
    {
        if (string.IsNullOrEmpty(summonZdoId) || playerId == 0) return false;
        // An id already registered is never reassigned; the result only reports whether the same
        // player asked.
        if (_owners.TryGetValue(summonZdoId, out var owner)) return owner == playerId;
        while (_owners.Count >= _capacity) _owners.Remove(_order.Dequeue());
        _owners.Add(summonZdoId, playerId); _order.Enqueue(summonZdoId); return true;
    }
    /// <summary>
    /// A null id is looked up as the empty string, which Register never stores.
    /// </summary>
    internal bool TryResolve(string summonZdoId, out long playerId) => _owners.TryGetValue(summonZdoId ?? "", out playerId);
    internal void Reset() { _owners.Clear(); _order.Clear(); }
}
