/*
 * Immutable value types describing one combat hit: who dealt and took it, the entity keys
 * involved, the damage amount and its source, plus two shared fallback sources.
 */
using CombatMeter.Shared;

namespace CombatMeter.Core;

public readonly record struct Participant(ulong Id, string Name, int Team = 0);
/// <summary>
/// Value equality compares Index and Version together, so equal Index values with different Version
/// values are distinct keys.
/// </summary>
public readonly record struct EntityKey(int Index, int Version);
public readonly record struct CreatureParticipant(EntityKey Entity, string Name, CreatureKind Kind, EntityKey? Boss = null);

public sealed record CombatEvent(
	string EventId,
	double Timestamp,
	EntityKey Source,
	EntityKey Target,
	Participant? Attacker,
	Participant? Victim,
	double HealthDamage,
	EncounterKind Kind,
	string? EncounterKey = null,
	DamageTarget TargetClass = DamageTarget.Other,
	CreatureParticipant? CreatureAttacker = null,
	DamageSource? DamageSource = null
);

public sealed record DamageSource(string Id, string Name, DamageSourceKind Kind, int PrefabHash = 0)
{
	public static readonly DamageSource Unknown = new("unknown", "Unknown source", DamageSourceKind.Unknown);
	/// <summary>
	/// Record equality compares every member, so any DamageSource built with these same values
	/// equals Other.
	/// </summary>
	public static readonly DamageSource Other = new("other", "Other sources", DamageSourceKind.Other);
}
