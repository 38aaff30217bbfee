/*
 * Turns ranked damage sources into display rows by folding per-target variants into a single row.
 * A name ending in a "Target" suffix (for example "Bolt Target 2") is stripped, and rows of the
 * same kind sharing the stripped name are summed under a synthetic id. ColorKey then gives those
 * synthetic rows a stable colour from their id, while ordinary rows keep their prefab hash.
 */
using CombatMeter.Core;
using CombatMeter.Shared;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CombatMeter.Client;

internal static class DamagePresentation
{
    /// <summary>
    /// This matches a trailing "Target" plus digits with space or underscore separators, in any
    /// case, so both "Bolt Target 2" and "Bolt_target_12" reduce to "Bolt".
    /// </summary>
    private static readonly Regex TargetSuffix = new(
        "[ _]+Target[ _]*[0-9]+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const string TargetGroupPrefix = "targets:";

    public static string TargetName(string name) => TargetSuffix.Replace(name, "").TrimEnd();

    public static bool IsTargetGroup(SourceRow source) =>
        source.Id.StartsWith(TargetGroupPrefix, StringComparison.Ordinal);

    public static SourceRow[] Sources(
        SourceResponsePacket detail,
        BossTargetFilter filter) =>
        SourceDetailState.Rank(detail, filter)
            .GroupBy(source =>
            {
                var name = TargetName(source.Name);
                // SpellTarget and ProjectileTarget kinds, names without the suffix, and names that
                // strip to empty all keep their own id. For example, "Bolt Target 1" (30) and
                // "Bolt Target 2" (20) of one kind become "targets:<kind number>:Bolt" with damage
                // 50.
                return source.Kind is not (DamageSourceKind.SpellTarget or
                    DamageSourceKind.ProjectileTarget) && name.Length > 0 && name != source.Name
                        ? TargetGroupPrefix + (int)source.Kind + ":" + name
                        : source.Id;
            }, StringComparer.Ordinal)
            .Select(group =>
            {
                // The lowest ordinal id supplies the non-summed fields, so the merged row is the
                // same regardless of input order.
                var representative = group.OrderBy(x => x.Id, StringComparer.Ordinal).First();
                return representative with
                {
                    Id = group.Key,
                    Name = group.Key.StartsWith(TargetGroupPrefix, StringComparison.Ordinal)
                        ? TargetName(representative.Name)
                        : representative.Name,
                    Damage = group.Sum(x => x.Damage),
                    Dps = group.Sum(x => x.Dps),
                    Share = group.Sum(x => x.Share)
                };
            })
            .OrderByDescending(x => x.Damage)
            .ThenBy(x => x.Id, StringComparer.Ordinal)
            .ToArray();

    public static double BarMaximum(
        IEnumerable<MeterRow> players,
        IEnumerable<MeterRow> enemies) =>
        players.Concat(enemies).Select(x => x.Damage).DefaultIfEmpty().Max();

    public static int ColorKey(SourceRow source)
    {
        if (!IsTargetGroup(source))
        {
            return source.PrefabHash;
        }
        // The hash is a 32-bit FNV-1a over the id's characters with wrapping arithmetic, so a
        // group keeps the same colour across refreshes.
        unchecked
        {
            uint hash = 2166136261;
            foreach (var character in source.Id)
            {
                hash = (hash ^ character) * 16777619;
            }
            return (int)hash;
        }
    }
}
