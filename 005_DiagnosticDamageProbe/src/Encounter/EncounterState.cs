/*
 * Lists the encounter lifecycle states and the outcomes of recording a player death.
 */
namespace DiagnosticDamageProbe.Encounter
{
    internal enum EncounterState
    {
        NoEncounter,
        Active,
        Recovery,
        Finished
    }

    internal enum PlayerDeathResult
    { Committed, NoActiveEncounter, NoActiveParticipant, Duplicate }
}
