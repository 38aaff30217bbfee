// Stand-in for UnityEngine.Application: whether the game window has focus, set by the host.
namespace UnityEngine;

public static class Application
{
    public static bool isFocused { get; set; } = true;
}
