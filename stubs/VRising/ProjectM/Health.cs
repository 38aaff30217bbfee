// Stand-in for ProjectM's Health component: the current health of a unit and whether it died.
namespace ProjectM;

public struct Health
{
    public float Value;
    public bool IsDead;
}
