/*
 * Flattens an encounter analytics snapshot into LogFields. Encounter-level flags and counts come
 * first, then per-player fields ordered by key, then per-enemy-prefab fields ordered by key.
 * Numbered prefixes such as Player0 or Enemy1 keep the keys unique within one flat field set.
 */
using System.Linq;
using System.Globalization;

using DiagnosticDamageProbe.Analytics;

namespace DiagnosticDamageProbe.Diagnostics
{
    internal static class AnalyticsDiagnostics
    {
        internal static LogFields Format(EncounterAnalyticsSnapshot snapshot)
        {
            var fields = new LogFields()
                .Text("EncounterId", snapshot.EncounterId.ToString(CultureInfo.InvariantCulture))
                .Flag("Finished", snapshot.Finished)
                .Flag("MissingEnemyMetadata", snapshot.HasMissingEnemyMetadata)
                .Text("Coverage", "host accepted totals; local runtime and validated remote owner evidence")
                .Number("Players", snapshot.Players.Count)
                .Number("EnemyTypes", snapshot.Enemies.Count);
            // Players are numbered in sorted order, so Player0 is the smallest key rather than the
            // first one added.
            int index = 0;
            foreach (var player in snapshot.Players.OrderBy(p => p.Key))
            {
                var value = player.Value;
                string prefix = "Player" + index++;
                fields.Text(prefix + "ID", player.Key.ToString(CultureInfo.InvariantCulture))
                    .Number(prefix + "TotalDamage", value.TotalDamage)
                    .Number(prefix + "PolicyScaledDamage", value.PolicyScaledDamage)
                    .Number(prefix + "DamageTaken", value.Defense.DamageTaken)
                    .Number(prefix + "DamageBlocked", value.Defense.DamageBlocked)
                    .Number(prefix + "Blocks", value.Defense.SuccessfulBlocks)
                    .Number(prefix + "Parries", value.Defense.SuccessfulParries)
                    .Number(prefix + "Dodges", value.Defense.SuccessfulDodges)
                    .Number(prefix + "BarrierAbsorbed", value.Defense.BarrierAbsorbed)
                    .Number(prefix + "BarrierBreaks", value.Defense.BarrierBreaks);
                // Each damage type becomes its own field, named by the prefix followed by the type
                // key. These fields are appended in dictionary order, without sorting.
                foreach (var type in value.DamageByType) fields.Number(prefix + type.Key, type.Value);
                int kill = 0;
                // Kill entries are sorted by enemy type and numbered by a shared counter, so
                // KillType0 names the type whose count is in KillCount0.
                foreach (var type in value.KillsByEnemyType.OrderBy(t => t.Key)) fields.Text(prefix + "KillType" + kill, type.Key).Number(prefix + "KillCount" + kill++, type.Value);
            }
            // Reset so that enemy numbering starts again at zero.
            index = 0;
            foreach (var enemy in snapshot.Enemies.OrderBy(t => t.Key)) fields
                .Text("Enemy" + index + "Prefab", enemy.Key)
                .Number("Enemy" + index + "Encountered", enemy.Value.Encountered)
                .Number("Enemy" + index++ + "Killed", enemy.Value.Killed);
            return fields;
        }
    }
}
