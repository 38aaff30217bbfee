// Stand-in for ProjectM's NameableInteractable component: a custom name given to an entity.
using Unity.Collections;

namespace ProjectM;

public struct NameableInteractable
{
    public FixedString64Bytes Name;
}
