/*
 * Resolves the display name, icon and colour for a damage source row. Colour comes from the source
 * kind and keywords in its name, lightly varied per source. Name and icon are looked up by prefab
 * hash in the game data registry of a client world and cached per hash. Incomplete entries are
 * looked up again at most every two seconds, and the whole cache is dropped when the localization
 * version changes.
 */
using System.Runtime.CompilerServices;
using CombatMeter.Core;
using CombatMeter.Shared;
using ProjectM;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;
using UnityEngine;

namespace CombatMeter.Client;

internal sealed class SourceVisuals
{
    /// <summary>
    /// Entries may be partial: a name without an icon, or the reverse.
    /// </summary>
    private readonly Dictionary<int, (string Name, Sprite? Icon)> _cache = [];
    /// <summary>
    /// Earliest time a hash with an incomplete entry may be looked up again.
    /// </summary>
    private readonly Dictionary<int, double> _retryAfter = [];
    /// <summary>
    /// The localization version the cached names were built under.
    /// </summary>
    private int _languageVersion = -1;

    public (string Name, Sprite? Icon, Color Color) Get(SourceRow source)
    {
        var hash = source.PrefabHash;
        var baseName = source.Name;
        var kind = source.Kind;
        var fallback = SourceColor(DamagePresentation.ColorKey(source), baseName, kind);
        // Hash 0 has nothing to look up, so the row's own name is used.
        if (hash == 0) return (baseName, null, fallback);
        if (_languageVersion != Localization.Version) { _cache.Clear(); _retryAfter.Clear(); _languageVersion = Localization.Version; }
        _cache.TryGetValue(hash, out var data);
        if (data.Icon == null || string.IsNullOrWhiteSpace(data.Name))
        {
            if (!_retryAfter.TryGetValue(hash, out var retry) || UnityEngine.Time.realtimeSinceStartupAsDouble >= retry)
            {
                var loaded = Find(hash);
                // Fresh values replace cached ones only where found, so a partial earlier result
                // is kept.
                data = (loaded.Name ?? data.Name, loaded.Icon == null ? data.Icon : loaded.Icon);
                _cache[hash] = data;
                _retryAfter[hash] = UnityEngine.Time.realtimeSinceStartupAsDouble + 2;
            }
        }
        // Keeps everything up to and including the last " · ", e.g. "Pack · Bite" keeps "Pack · "
        // in front of the resolved name; the +3 is the separator length.
        var prefix = baseName.Contains(" · ") ? baseName[..(baseName.LastIndexOf(" · ", StringComparison.Ordinal) + 3)] : "";
        var resolvedName = data.Name is { Length: > 0 } ? prefix + data.Name : baseName;
        if (DamagePresentation.IsTargetGroup(source)) resolvedName = DamagePresentation.TargetName(resolvedName);
        return (resolvedName, data.Icon, fallback);
    }

    private static Color SourceColor(int hash, string name, DamageSourceKind kind)
    {
        // Healing and incoming sources share one grey whatever their name.
        if (kind is DamageSourceKind.Healing or DamageSourceKind.Incoming) return new(.58f, .6f, .65f);
        // Creatures are tinted by kind first; otherwise the first matching keyword in this order
        // wins, and only then the kind.
        var tint = kind == DamageSourceKind.Creature ? new Color(.86f, .66f, .32f) :
            name.Contains("Chaos", StringComparison.OrdinalIgnoreCase) ? new(.8f, .4f, .95f) :
            name.Contains("Blood", StringComparison.OrdinalIgnoreCase) ? new(.92f, .26f, .37f) :
            name.Contains("Frost", StringComparison.OrdinalIgnoreCase) ? new(.35f, .73f, .95f) :
            name.Contains("Storm", StringComparison.OrdinalIgnoreCase) ? new(.95f, .79f, .3f) :
            name.Contains("Unholy", StringComparison.OrdinalIgnoreCase) ? new(.51f, .81f, .3f) :
            name.Contains("Illusion", StringComparison.OrdinalIgnoreCase) ? new(.3f, .83f, .7f) :
            kind switch { DamageSourceKind.Weapon => new(.87f, .43f, .29f), DamageSourceKind.Ability => new(.73f, .53f, .93f),
                DamageSourceKind.Debuff => new(.32f, .78f, .66f), _ => new(.36f, .64f, .92f) };
        // Wrapping arithmetic mixes the colour key and kind into bits that vary each source's
        // tint.
        var noise = unchecked((uint)(hash * -1640531535) + (uint)kind * 0x85ebca77);
        Color.RGBToHSV(tint, out var h, out var s, out var v);
        // The low byte moves hue by up to ±0.03, wrapping around 1; the next byte moves value by
        // up to ±0.04, clamped to 0–1; e.g. a low byte of 255 adds 0.03 to hue.
        return Color.HSVToRGB(Mathf.Repeat(h + (((noise & 255) / 255f) - .5f) * .06f, 1), s, Mathf.Clamp01(v + (((noise >> 8 & 255) / 255f) - .5f) * .08f));
    }

    private static (string? Name, Sprite? Icon) Find(int hash)
    {
        try
        {
            foreach (var world in World.s_AllWorlds)
            {
                // Only worlds named with a "Client" prefix hold the registry searched here.
                if (!world.IsCreated || !world.Name.StartsWith("Client", StringComparison.OrdinalIgnoreCase)) continue;
                var registry = world.GetExistingSystemManaged<GameDataSystem>()?.ManagedDataRegistry;
                if (registry == null) continue;
                string? name = null; Sprite? icon = null;
                // Lookups run in order: ability group, tooltip, buff bar, spell school passive;
                // each later one only fills a name or icon still missing.
                if (registry.TryGetWithoutLogging(new PrefabGUID(hash), out ManagedAbilityGroupData ability))
                {
                    name = Localization.Get(ability.Name);
                    icon = ability.Icon;
                }
                if (string.IsNullOrWhiteSpace(name) || icon == null)
                    if (registry.TryGetWithoutLogging(new PrefabGUID(hash), out AbilityTooltipData tooltip))
                    {
                        if (string.IsNullOrWhiteSpace(name)) name = Localization.Get(tooltip.Name);
                        if (icon == null) icon = tooltip.Icon;
                    }
                // The first buff bar entry with an icon supplies it; its header becomes the name
                // only if the entry does not defer to its parent's name.
                if (icon == null && registry.TryGetWithoutLogging(new PrefabGUID(hash), out ShowOnBuffBarData buff) && buff.Entries != null)
                    foreach (var entry in buff.Entries)
                        if (entry != null && entry.Icon != null)
                        {
                            if (string.IsNullOrWhiteSpace(name) && !entry.UseParentNameAndDescription) name = Localization.Get(entry.Header);
                            icon = entry.Icon;
                            break;
                        }
                if (string.IsNullOrWhiteSpace(name) || icon == null)
                    if (registry.TryGetWithoutLogging(new PrefabGUID(hash), out SpellSchoolPassiveData passive))
                    {
                        if (string.IsNullOrWhiteSpace(name)) name = Localization.Get(passive.Header);
                        if (icon == null) icon = passive.Icon;
                    }
                // The search ends at the first client world with a registry, even when nothing was
                // found there.
                return (name, icon);
            }
        }
        catch
        {
            // Any exception counts as not found, so the hash is tried again after the retry delay.
            return (null, null);
        }

        return (null, null);
    }
}
