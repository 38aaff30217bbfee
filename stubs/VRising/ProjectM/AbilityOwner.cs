// Stand-in for ProjectM's AbilityOwner component: the ability group an effect was cast from.
using ProjectM.Network;

namespace ProjectM;

public struct AbilityOwner
{
    public NetworkedEntity AbilityGroup;
}
