/*
 * Pairs a damage amount with the player id it is credited to, which may be null.
 */
namespace DiagnosticDamageProbe.Attribution
{
    internal readonly struct DamagePortion
    {
        internal readonly long? PlayerId;
        internal readonly float Damage;
        internal DamagePortion(long? playerId, float damage)
        { PlayerId = playerId; Damage = damage; }
    }
}
