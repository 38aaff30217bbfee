// Stand-in for ProjectM.ChatMessageSystem: the server system that takes chat events from clients; the game's chat handling is not rebuilt.
using System.Runtime.CompilerServices;
using Unity.Entities;

namespace ProjectM;

public class ChatMessageSystem : SystemBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUpdate() { }
}
