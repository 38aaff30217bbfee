// Stand-in for ProjectM's PlayerCharacter component: links a character to its User entity and names it.
using Unity.Collections;
using Unity.Entities;

namespace ProjectM;

public struct PlayerCharacter
{
    public Entity UserEntity;
    public FixedString64Bytes Name;
}
