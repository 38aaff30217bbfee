// Stand-in for Unity.Entities.Entity: an id (index and version) of an entity in a world.
namespace Unity.Entities;

public struct Entity : IEquatable<Entity>
{
    public int Index;
    public int Version;

    public static Entity Null => default;

    public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
    public override bool Equals(object? obj) => obj is Entity other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Index, Version);
    public static bool operator ==(Entity left, Entity right) => left.Equals(right);
    public static bool operator !=(Entity left, Entity right) => !left.Equals(right);
    public override string ToString() => $"Entity({Index}:{Version})";
}
