// Stand-in for UnityEngine.Input: key, mouse button, pointer and wheel state that the host sets; "down"/"up" hold for the frame of the change.
namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> s_held = [];
    private static readonly Dictionary<KeyCode, int> s_changed = [];
    private static Vector2 s_scroll;
    private static int s_scrollFrame = -1;

    public static Vector3 mousePosition { get; set; }

    public static Vector2 mouseScrollDelta
    {
        get => s_scrollFrame == Time.frameCount ? s_scroll : Vector2.zero;
        set { s_scroll = value; s_scrollFrame = Time.frameCount; }
    }

    /// <summary>Host side: presses or releases a key (or KeyCode.Mouse0 + button) in the current frame.</summary>
    public static void SetKey(KeyCode key, bool held)
    {
        if (held ? s_held.Add(key) : s_held.Remove(key)) s_changed[key] = Time.frameCount;
    }

    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && Changed(key);
    public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && Changed(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    private static bool Changed(KeyCode key) => s_changed.TryGetValue(key, out var frame) && frame == Time.frameCount;
}
