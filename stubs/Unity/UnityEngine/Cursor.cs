// Stand-in for UnityEngine.Cursor: the pointer's lock state and visibility.
namespace UnityEngine;

public static class Cursor
{
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    public static bool visible { get; set; }
}
