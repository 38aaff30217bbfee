using System.Collections.Generic;
using CombatMeter.Shared;

namespace CombatMeter.Core;

public sealed class TrackingPolicy
{
	/// <summary>
	/// All four encounter kinds are recorded unless replaced.
	/// </summary>
	public HashSet<EncounterKind> EnabledModes { get; init; } = new() { EncounterKind.Personal, EncounterKind.Group, EncounterKind.Faction, EncounterKind.World };
	/// <summary>
	/// Idle seconds before an encounter ends.
	/// </summary>
	public double TimeoutSeconds { get; init; } = 10d;
}
