using System.Collections.Generic;
using CombatMeter.Shared;

namespace CombatMeter.Core;

public sealed class TrackingPolicy
{
	/// <summary>
	/// All encounter kinds are recorded unless replaced.
	/// </summary>
	public HashSet<EncounterKind> EnabledModes { get; init; } = new(Enum.GetValues<EncounterKind>());
	/// <summary>
	/// Idle seconds before an encounter ends.
	/// </summary>
	public double TimeoutSeconds { get; init; } = 10d;
}
