// Stand-in for Stunlock.Core.PrefabGUID: the hash that identifies a prefab, also stored as a component.
namespace Stunlock.Core;

public readonly struct PrefabGUID : IEquatable<PrefabGUID>
{
    public readonly int GuidHash;

    public PrefabGUID(int guidHash) => GuidHash = guidHash;

    public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
    public override bool Equals(object? obj) => obj is PrefabGUID other && Equals(other);
    public override int GetHashCode() => GuidHash;
    public static bool operator ==(PrefabGUID left, PrefabGUID right) => left.Equals(right);
    public static bool operator !=(PrefabGUID left, PrefabGUID right) => !left.Equals(right);
}
