/*
 * Lists the byte-sized results of admitting a damage commit and the analytics message categories:
 * damage, defense, death and player death.
 */
namespace DiagnosticDamageProbe.Transport
{
    ///<summary>Damage-commit admission result.</summary>
    internal enum Acceptance : byte
    {
        Accepted,
        Duplicate,
        TooOld,
        InvalidEvent,
        InvalidDamage,
        InvalidPayload,
        SourceCapacity,
        SenderMismatch
    }

    ///<summary>Analytics message category.</summary>
    internal enum AnalyticsWireKind : byte
    {
        Damage,
        Defense,
        Death,
        PlayerDeath
    }
}
