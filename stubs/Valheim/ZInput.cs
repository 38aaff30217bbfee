// Stand-in for Valheim's ZInput: named buttons bound to keys or mouse buttons, key reads and the scroll wheel.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    /// <summary>
    /// A fixed key table with no rebinding or gamepad input, unlike the game, whose button bindings
    /// can be changed.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1,
        ["Use"] = KeyCode.E, ["Remove"] = KeyCode.Mouse2, ["BuildMenu"] = KeyCode.Mouse1, ["Jump"] = KeyCode.Space
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyUp(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
