/*
 * Turns a stat change into a named damage source. It starts from the DealDamageEvent spell source
 * and walks EntityOwner links upward. A proc buff or a named ability group ends the walk, and the
 * first named effect seen is kept unless one of those replaces it. A second walk checks whether
 * the effect came through a summoned body owned by a player, and if so joins the summon's name to
 * the result. Names come from a prefab-name table filled on first use from PrefabCollectionSystem,
 * with a per-hash lookup of converted asset data for hashes the table lacks. Results are kept in
 * the cache by entity index and version, so a later event whose effect is already gone can still
 * be named.
 */
using System.Text.RegularExpressions;
using CombatMeter.Core;
using CombatMeter.Shared;
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace CombatMeter.Server;

/// Resolves the immutable effect entity associated with a StatChangeEvent into a
/// stable ability/weapon identity. Entity references inside CombatEvents can become
/// stale after the triggering world update, so their PrefabGUIDs are captured in a
/// small TTL cache immediately. Parent walking is retained only as attribution for
/// effectors; it never becomes the displayed damage type.
internal sealed class DamageSourceResolver
{
    private readonly World _world;
    private readonly EntityManager _manager;
    /// <summary>
    /// Stays false until PrefabCollectionSystem exists with a non-empty name dictionary, so RawName
    /// retries the bulk load on each call until then.
    /// </summary>
    private bool _catalogLoaded;
    private readonly SourceOriginCache _cache = new();
    /// <summary>
    /// Maps a GuidHash to its raw prefab name. An empty string marks a hash with no usable name, so
    /// later calls return it without looking it up again.
    /// </summary>
    private readonly Dictionary<int, string> _names = new();

    public DamageSourceResolver(World world)
    {
        _world = world;
        _manager = world.EntityManager;
    }

    /// <summary>
    /// The generic static holds one ComponentType per T, so Il2CppType.Of runs once per component
    /// type rather than on each check.
    /// </summary>
    private static class Component<T>
    {
        internal static readonly ComponentType Type = ComponentType.ReadOnly(Il2CppType.Of<T>());
    }

    /// <summary>
    /// Every Read in this class comes after a Has on the same entity, so reads only happen on live
    /// entities that carry the component.
    /// </summary>
    private bool Has<T>(Entity entity) => entity != Entity.Null && _manager.Exists(entity) && _manager.HasComponent(entity, Component<T>.Type);

    /// <summary>
    /// Copies the component's bytes from the raw read-only pointer, so T must have the same layout
    /// as the stored component.
    /// </summary>
    private unsafe T Read<T>(Entity entity) where T : unmanaged => System.Runtime.CompilerServices.Unsafe.Read<T>(_manager.GetComponentDataRawRO(entity, Component<T>.Type.TypeIndex));

    /// <summary>
    /// Including Version keeps a recycled entity index from matching cache entries made for the
    /// entity that used it before.
    /// </summary>
    private static EntityKey Key(Entity entity) => new(entity.Index, entity.Version);

    /// <summary>
    /// A DealDamageEvent on the stat-change entity wins over one on the source. When neither
    /// carries one, the raw source is described as it is.
    /// </summary>
    public DamageSource Resolve(StatChangeEvent change, double now)
    {
        var effect = change.Source;
        if (Has<DealDamageEvent>(change.StatChangeEntity)) effect = Read<DealDamageEvent>(change.StatChangeEntity).SpellSource;
        else if (Has<DealDamageEvent>(effect)) effect = Read<DealDamageEvent>(effect).SpellSource;
        return Observe(effect, now) ?? DamageSource.Unknown;
    }

    public DamageSource? Observe(Entity effect, double now)
    {
        // A destroyed effect can no longer be walked, so only a cached answer can name it.
        if (!_manager.Exists(effect)) return _cache.Resolve(Key(effect), now);
        // Damage dealt directly by a player body gets no source here, and Resolve reports it as
        // Unknown.
        if (Has<PlayerCharacter>(effect)) return null;

        // The cached entry is read before the walk so it can be weighed against the fresh result
        // below.
        var cached = _cache.Resolve(Key(effect), now);
        DamageSource? fallback = null;
        var current = effect;
        var visited = new HashSet<EntityKey>();
        // The walk ends at a missing entity, at a repeated key (an owner cycle), or after 32
        // entities.
        while (_manager.Exists(current) && visited.Add(Key(current)) && visited.Count <= 32)
        {
            // A player or any body with both Health and Movement ends the walk, so a character's
            // own prefab is never used as the source.
            if (Has<PlayerCharacter>(current) || (Has<Health>(current) && Has<Movement>(current))) break;
            // A buff of type Buff reached on the chain is reported as a proc and stops the walk.
            if (Has<Buff>(current) && Read<Buff>(current).BuffEffectType == BuffEffectType.Buff)
            {
                fallback = Describe(current, DamageSourceKind.Proc);
                break;
            }
            if (Has<AbilityOwner>(current))
            {
                var owner = Read<AbilityOwner>(current);
                var group = owner.AbilityGroup.GetEntityOnServer();
                if (_manager.Exists(group))
                {
                    // The group counts as a weapon when either the group or the entity holding it
                    // looks like one. If the group has no name, the walk goes on.
                    fallback = Describe(group, IsWeapon(group) || IsWeapon(current) ? DamageSourceKind.Weapon : DamageSourceKind.Ability);
                    if (fallback is not null) break;
                }
            }
            // Only the first describable effect is kept, and a proc or ability group found further
            // up replaces it.
            fallback ??= DescribeEffect(current);
            if (!Has<EntityOwner>(current)) break;
            current = Read<EntityOwner>(current).Owner;
        }

        // For example, effect → pet body → player gives a summon named after the pet. If the chain
        // ends without reaching a player, nothing changes. With an ability found as well, the id
        // becomes "Summon:111:Ability:222".
        var summon = SummonOrigin(effect);
        if (summon is { } summoner)
        {
            var summonSource = Describe(summoner, DamageSourceKind.Summon);
            if (summonSource is not null)
            {
                // Name the entry by the summon and the contributing spell/weapon.
                fallback = fallback is null ? summonSource with { Name = summonSource.Name + " attacks" } : fallback with { Id = summonSource.Id + ":" + fallback.Id, Name = summonSource.Name + " · " + fallback.Name };
            }
        }
        // The cached result is used instead when nothing fresh was found, or when it was a summon
        // and the fresh one is not. It is also used when the fresh result only names the effect's
        // own prefab while the cached one named a different prefab.
        if (cached is not null && (fallback is null ||
            (cached.Id.StartsWith("Summon:", StringComparison.Ordinal) && !fallback.Id.StartsWith("Summon:", StringComparison.Ordinal)) ||
            (Has<PrefabGUID>(effect) && cached.PrefabHash != Read<PrefabGUID>(effect).GuidHash && fallback.PrefabHash == Read<PrefabGUID>(effect).GuidHash)))
            fallback = cached;
        // Results for character bodies are cached only when they are summons, so a creature hit
        // directly is not remembered as a source.
        if (fallback is not null && (!Has<Health>(effect) || !Has<Movement>(effect) || fallback.Kind == DamageSourceKind.Summon)) _cache.Observe(Key(effect), fallback, now);
        return fallback;
    }

    /// <summary>
    /// For example, effect → pet → player returns the pet, and effect → creature with no owner
    /// returns null.
    /// </summary>
    private Entity? SummonOrigin(Entity effect)
    {
        // A summoner's effect is owned by the pet; the first pet body on the chain
        // counts only when the same chain reaches a player.
        Entity? summonBody = null;
        var current = effect;
        var visited = new HashSet<EntityKey>();
        while (_manager.Exists(current) && visited.Add(Key(current)) && visited.Count <= 32)
        {
            if (Has<PlayerCharacter>(current)) return summonBody;
            if (Has<Health>(current) && Has<Movement>(current)) summonBody ??= current;
            if (!Has<EntityOwner>(current)) break;
            current = Read<EntityOwner>(current).Owner;
        }
        return null;
    }

    /// <summary>
    /// Buffs that reach this point were not of type Buff, so they count as debuffs. Other prefabs
    /// count only when their raw name starts with "AB_".
    /// </summary>
    private DamageSource? DescribeEffect(Entity entity)
    {
        if (!Has<PrefabGUID>(entity)) return null;
        var hash = Read<PrefabGUID>(entity).GuidHash;
        var raw = RawName(hash);
        if (IsWeapon(entity)) return Describe(entity, DamageSourceKind.Weapon);
        if (Has<Buff>(entity)) return Describe(entity, DamageSourceKind.Debuff);
        return raw.StartsWith("AB_", StringComparison.Ordinal) ? Describe(entity, DamageSourceKind.Ability) : null;
    }

    /// <summary>
    /// A weapon is an entity with WeaponAbilityData, or one whose prefab name starts with one of
    /// the listed vampire weapon ability prefixes.
    /// </summary>
    private bool IsWeapon(Entity entity)
    {
        if (Has<WeaponAbilityData>(entity)) return true;
        if (!Has<PrefabGUID>(entity)) return false;
        return Regex.IsMatch(RawName(Read<PrefabGUID>(entity).GuidHash), "^AB_Vampire_(Sword|Axe|Axes|Mace|Spear|Reaper|Slasher|Slashers|GreatSword|Pistols|Crossbow|Longbow|Whip|Rapier|Daggers|Twinblade|Twinblades|Claws)_");
    }

    private DamageSource? Describe(Entity entity, DamageSourceKind kind)
    {
        if (!Has<PrefabGUID>(entity)) return null;
        var hash = Read<PrefabGUID>(entity).GuidHash;
        var raw = RawName(hash);
        if (raw.Length == 0) return null;
        // For example, "AB_Vampire_GreatSword_Primary_AbilityGroup" loses its prefix and suffix,
        // is split at the camel case, and becomes "Vampire Great Sword Primary".
        var name = Regex.Replace(raw, "^(AB_|BUFF_|Buff_|CHAR_)", "");
        name = Regex.Replace(name, "_(AbilityGroup|Group)$", "");
        name = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ").Replace('_', ' ');
        name = Regex.Replace(name, "\\s+", " ").Trim();
        if (name.Length > 120) name = name[..120];
        // Because the id is "Kind:hash", the same prefab reported as a Weapon and as an Ability
        // makes two separate entries.
        return new($"{kind}:{hash}", name, kind, hash);
    }

    private string RawName(int hash)
    {
        if (!_catalogLoaded)
        {
            var prefabs = _world.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (prefabs is not null && prefabs.SpawnableNameToPrefabGuidDictionary.Count > 0)
            {
                var it = prefabs.SpawnableNameToPrefabGuidDictionary.GetEnumerator();
                while (it.MoveNext())
                {
                    var pair = it.Current;
                    _names[pair.Value.GuidHash] = pair.Key;
                }
                _catalogLoaded = true;
            }
        }
        if (_names.TryGetValue(hash, out var existing)) return existing;
        var prefabCollection = _world.GetExistingSystemManaged<PrefabCollectionSystem>();
        var data = default(ConvertedAssetData);
        // The converted-asset lookup is attempted only when PrefabCollectionSystem exists.
        if (prefabCollection is not null && PrefabLookupUtility.TryGetConvertedAssetDataForPrefab(new PrefabGUID(hash), ref data))
        {
            var assetName = AssetName(data);
            if (!string.IsNullOrWhiteSpace(assetName))
            {
                _names[hash] = assetName;
                return assetName;
            }
        }
        // Hashes that stay unnamed are stored as "" so they are not looked up again.
        return _names[hash] = "";
    }

    /// <summary>
    /// Reads the fixed string as a two-byte length header followed by UTF-8 bytes. It returns ""
    /// when the length is 0 or over 126, or when the text holds anything besides letters, digits
    /// and underscores.
    /// </summary>
    private static unsafe string AssetName(ConvertedAssetData data)
    {
        var value = data.AssetName;
        ushort length = value.utf8LengthInBytes;
        if (length == 0 || length > 126 || System.Runtime.CompilerServices.Unsafe.SizeOf<Unity.Collections.FixedString128Bytes>() < length + 2) return "";
        string text = System.Text.Encoding.UTF8.GetString((byte*)(&value) + 2, length);
        return Regex.IsMatch(text, "^[A-Za-z0-9_]+$") ? text : "";
    }

    /// <summary>
    /// Hands the current time to the cache.
    /// </summary>
    public void Prune(double now) => _cache.Prune(now);
}
