// Stand-in for Valheim's ZDOID: a network object id made of its creator's session id and a counter.
public readonly struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}
