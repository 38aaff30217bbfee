/*
 * Groups combat nodes into a cluster that owns its own encounter manager, started under the
 * cluster's id when the cluster is built. RetireInto later records the id of the cluster it merged
 * into and drops every member.
 */
namespace DiagnosticDamageProbe.Encounter;
using DiagnosticDamageProbe.Statistics;

internal sealed class CombatCluster
{
    private readonly System.Collections.Generic.HashSet<CombatNode> _members = new();
    internal long Id { get; }
    internal long? MergedIntoId { get; private set; }
    internal EncounterManager Encounter { get; }
    internal System.Collections.Generic.IEnumerable<CombatNode> Members { get { foreach (CombatNode node in _members) yield return node; } }
    internal int MemberCount => _members.Count;
    internal bool Contains(CombatNode node) => _members.Contains(node);
    internal void Add(CombatNode node) => _members.Add(node);
    /// <summary>
    /// After retiring, MemberCount is zero and Contains is false for every node, while MergedIntoId
    /// stays set.
    /// </summary>
    internal void RetireInto(long id) { MergedIntoId = id; _members.Clear(); }

    internal CombatCluster(long id, double now, EncounterSettings settings)
    {
        Id = id;
        Encounter = new EncounterManager(new CombatStatisticsAggregator(), settings, null, true);
        Encounter.BeginCluster(id, now);
    }
}
