// Stand-in for ProjectM.UI.ClientChatSystem: the client system that shows chat from the server; the chat window is not rebuilt.
using System.Runtime.CompilerServices;
using Unity.Entities;

namespace ProjectM.UI;

public partial class ClientChatSystem : SystemBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUpdate() { }
}
