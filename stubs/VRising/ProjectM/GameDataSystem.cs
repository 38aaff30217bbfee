// Stand-in for the game's GameDataSystem: a client system that holds the managed data registry.
using Unity.Entities;

namespace ProjectM;

public class GameDataSystem : SystemBase
{
    public ManagedDataRegistry ManagedDataRegistry { get; } = new();
}
