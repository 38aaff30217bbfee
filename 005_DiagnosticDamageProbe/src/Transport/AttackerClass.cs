/*
 * Byte-sized attacker classification: none, player, NPC or unresolved.
 */
namespace DiagnosticDamageProbe.Transport
{
    internal enum AttackerClass : byte
    { None = 0, Player = 1, NPC = 2, Unresolved = 3 }
}
