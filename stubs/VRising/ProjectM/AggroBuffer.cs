// Stand-in for ProjectM's AggroBuffer element: one entity on a creature's aggro list.
using Unity.Entities;

namespace ProjectM;

public struct AggroBuffer
{
    public Entity Entity;
}
