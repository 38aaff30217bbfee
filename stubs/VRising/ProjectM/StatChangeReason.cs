// Stand-in for ProjectM.StatChangeReason: why a stat changed.
namespace ProjectM;

public enum StatChangeReason
{
    Default
}
