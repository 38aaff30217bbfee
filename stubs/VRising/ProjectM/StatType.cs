// Stand-in for ProjectM.StatType: the stat a change applies to.
namespace ProjectM;

public enum StatType
{
    Health
}
