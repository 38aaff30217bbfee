// Stand-in for ProjectM's VBloodUnit component: marks a V Blood boss.
namespace ProjectM;

public struct VBloodUnit
{
}
