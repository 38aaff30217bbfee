// Stand-in for Valheim's ZCursor: the game's cursor lock, visibility and whether a UI asked for the cursor.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool IsRequested { get; set; }
    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}
