// Stand-in for the AI behaviour states: resting, fighting, or walking back to the start position.
namespace ProjectM.Behaviours;

public enum GenericEnemyState
{
    Idle,
    Combat,
    ReturnToStartPosition
}
