// Stand-in for the game's chat-focused input context: the layer that holds game input while text is typed.
namespace ProjectM.UI;

public partial class ClientChatSystem
{
    public sealed class ChatFocusedInputContext : IInputContext
    {
        /// <summary>IL2CPP habit: a checked reference cast.</summary>
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{nameof(ChatFocusedInputContext)} is not {typeof(T).Name}");
    }
}
